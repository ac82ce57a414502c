/*
 * Entity classes for per-tax running amounts, tax definitions and stored Z-reports. [Key] marks
 * each primary key, and with pluralization removed each table carries its class name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    /// <summary>
    /// One row is stored per string TaxId and holds the percentages along with sale and return
    /// sums.
    /// </summary>
    public class Taxes_Circulation
    {
        [Key]
        public string TaxId { get; set; }

        public decimal BasicTaxPercent { get; set; }

        public decimal AdditionalFeePercent { get; set; }

        public decimal SalesSumForTax { get; set; }

        public decimal ReturnsSumForTax { get; set; }

        public decimal BasicTaxSum { get; set; }
        public decimal AdditionalFeeSum { get; set; }

        public decimal BasicTaxReturnSum { get; set; }

        public decimal AdditionalFeeReturnSum { get; set; }
    }
    
    
    /// <summary>
    /// Here the key is an int, unlike the string TaxId used in Taxes_Circulation.
    /// </summary>
    public class Taxes_List
    {
        [Key]
        public int TaxId { get; set; }

        public string TaxName { get; set; }

        public string TaxLetter { get; set; }

        public decimal BasicTaxPercent { get; set; }

        public decimal AdditionalFeePercent { get; set; }

        public int Inclusion { get; set; }

        public int TaxAlgorithm { get; set; }

        public DateTime CreatedDate { get; set; }
    }


    public class Z_Reports
    {
        /// <summary>
        /// Number is the primary key, so each report number is stored once. BackupClient compares
        /// it with the server's lastReportNumber.
        /// </summary>
        [Key]
        public int Number { get; set; }

        public string Report { get; set; }

        public DateTime CreatedDate { get; set; }
        
        /// <summary>
        /// BackupClient matches this value against the server's lastReportId.
        /// </summary>
        public string Fiscal_Id { get; set; }
    }   
}
