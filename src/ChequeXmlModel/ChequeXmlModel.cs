using System.Collections.Generic;

namespace ChequeXmlModel
{
    /// <summary>
    /// Read model of a stored cheque (the RQ document written by XMLCreator.createRQ_Check), built by
    /// Extensions.StringExtension.DeserializeString. Money is in hryvnias and quantities in units:
    /// the kopecks and thousandths of the XML are already converted.
    /// </summary>
    public class ChequeXmlModel
    {
        /// <summary>RQ/DAT.</summary>
        public ChequeData ChequeData { get; set; }

        /// <summary>RQ/MAC; never null, ID is null when the document has no offline id.</summary>
        public MacInfo MAC { get; set; } = new MacInfo();
    }

    public class MacInfo
    {
        /// <summary>MAC@ID, the offline id.</summary>
        public string ID { get; set; }
    }

    public class ChequeData
    {
        public string TN { get; set; }
        public string FN { get; set; }
        /// <summary>The DAT/TS element text, yyyyMMddHHmmss.</summary>
        public string CreateDateTime { get; set; }
        public ChequeEntity Cheque { get; set; }
    }

    public class ChequeEntity
    {
        /// <summary>C@T: 0 sale, 1 refund.</summary>
        public int ChequeType { get; set; }
        /// <summary>The P, D, S, M and L rows of C in document order (D and S follow their P).</summary>
        public List<ChequeRowItem> ChequeItemsUniversal { get; set; } = new List<ChequeRowItem>();
        /// <summary>C/E.</summary>
        public SubTotal SubTotal { get; set; }
    }

    public class SubTotal
    {
        public decimal SM { get; set; }
        /// <summary>One per E/TX child, or a single one from E's own attributes.</summary>
        public List<Tax> Taxes { get; set; } = new List<Tax>();
    }

    public class Tax
    {
        public int TX { get; set; }
        public int TXAL { get; set; }
        public decimal TXPR { get; set; }
        public decimal DTPR { get; set; }
        public decimal TXSM { get; set; }
        public decimal DTSM { get; set; }
    }

    public abstract class ChequeRowItem
    {
    }

    /// <summary>P row.</summary>
    public sealed class SaleProduct : ChequeRowItem
    {
        public string Name { get; set; }
        public string CZD { get; set; }
        public decimal PRC { get; set; }
        public decimal Quantity { get; set; }
        public int TX { get; set; }
        public List<ExciseMark> ExciseStamps { get; set; } = new List<ExciseMark>();
    }

    /// <summary>P/CA.</summary>
    public class ExciseMark
    {
        public string CA { get; set; }
    }

    /// <summary>D row.</summary>
    public sealed class Discount : ChequeRowItem
    {
        public decimal Sum { get; set; }
    }

    /// <summary>S row.</summary>
    public sealed class Increase : ChequeRowItem
    {
        public decimal Sum { get; set; }
    }

    /// <summary>M row.</summary>
    public sealed class Payment : ChequeRowItem
    {
        /// <summary>M@T: 0 cash, 1 card.</summary>
        public int PaymentType { get; set; }
        public string NM { get; set; }
        public decimal Sum { get; set; }
        public string RRN { get; set; }
        public string PA { get; set; }
        public string PB { get; set; }
        public string PD { get; set; }
        public string PE { get; set; }
        /// <summary>Commission in hryvnias (M@PF holds kopecks).</summary>
        public string PF { get; set; }
        public decimal SMM { get; set; }
        public decimal RM { get; set; }
    }

    /// <summary>L row.</summary>
    public sealed class Comment : ChequeRowItem
    {
        public string Text { get; set; }
    }
}
