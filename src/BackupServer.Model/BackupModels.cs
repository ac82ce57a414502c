using System;

namespace BackupServer.Model
{
    /// <summary>
    /// Z-report backup (BackupClient): the device's request, the server's answer with the last report
    /// it holds for the fiscal number, and the reports sent after it.
    /// </summary>
    public class RequestExchange
    {
        public string FN { get; set; }
        public int currentDI { get; set; }
    }

    public class RequestAnswer
    {
        public string lastReportId { get; set; }
        public int lastReportNumber { get; set; }
    }

    public class Report
    {
        public Report(string fn, string reportXml, DateTime createdDate, string fiscalId, int number)
        {
            FN = fn;
            ReportXml = reportXml;
            CreatedDate = createdDate;
            FiscalId = fiscalId;
            Number = number;
        }

        public string FN { get; }
        public string ReportXml { get; }
        public DateTime CreatedDate { get; }
        public string FiscalId { get; }
        public int Number { get; }
    }
}
