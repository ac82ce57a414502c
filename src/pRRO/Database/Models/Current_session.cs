/*
 * EF entity keyed by DeviceId, so there is at most one row per device. It holds a session's
 * running state: cash and bank totals, starting cash, pay-ins and pay-outs, cheque, cancel and
 * return counters, the current cheque number, Packet_id, Last_MAC, last cheque id, open time,
 * Number and IsOpened.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace pRRO.Database.Models
{
    public class Current_session
    {
        [Key]
        public string DeviceId { get; set; }
        public decimal CashSum { get; set; }

        public decimal BankSum { get; set; }

        public decimal StartCashSum { get; set; }

        public decimal PayIn { get; set; }

        public decimal PayOut { get; set; }

        public int ChequeCount { get; set; }

        public int CancelChequeCount { get; set; }

        public int ChequeNumber { get; set; }
        public int ReturnedChequeCount { get; set; }

        public int Packet_id { get; set; }

        public string Last_MAC { get; set; }

        public DateTime OpenTime { get; set; }
        public string Last_cheque_id { get; set; }

        [DefaultValue(1)]
        public int Number { get; set; }

        public bool IsOpened { get; set; }
    }
}
