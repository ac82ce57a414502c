// Stands in for the host SDK Resto.Front.Api: device states, settings, tasks and results.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Print;

namespace Resto.Front.Api.Data.Device
{
    public enum State
    {
        NotInitialized = 0,
        Setupping,
        Starting,
        Started,
        /// <summary>The working state, the same value as Started.</summary>
        Online = Started,
        Stopping,
        Stopped,
        Error,
    }
}

namespace Resto.Front.Api.Data.Device.Settings
{
    public class DeviceSettings
    {
        public string Code { get; set; }
        public string FriendlyName { get; set; }
        public Guid? DeviceId { get; set; }
        public List<DeviceSetting> Settings { get; set; } = new List<DeviceSetting>();
    }

    public class CashRegisterSettings : DeviceSettings
    {
        public DeviceNumberSetting Font0Width { get; set; }
        public DeviceCustomEnumSetting OfdProtocolVersion { get; set; }
        public List<FiscalRegisterPaymentType> FiscalRegisterPaymentTypes { get; set; } = new List<FiscalRegisterPaymentType>();
        public List<FiscalRegisterTaxItem> FiscalRegisterTaxItems { get; set; } = new List<FiscalRegisterTaxItem>();
    }

    public abstract class DeviceSetting
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class DeviceStringSetting : DeviceSetting
    {
        public string Value { get; set; }
        public int MaxLength { get; set; }
    }

    public class DeviceNumberSetting : DeviceSetting
    {
        public int? Value { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public DeviceNumberSettingKind SettingKind { get; set; }
    }

    public enum DeviceNumberSettingKind { Default }

    public class DeviceBooleanSetting : DeviceSetting
    {
        public bool Value { get; set; }
    }

    public class DeviceCustomEnumSetting : DeviceSetting
    {
        public bool IsList { get; set; }
        public List<DeviceCustomEnumSettingValue> Values { get; set; } = new List<DeviceCustomEnumSettingValue>();
    }

    public class DeviceCustomEnumSettingValue
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool IsDefault { get; set; }
    }

    public class FiscalRegisterPaymentType
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class FiscalRegisterTaxItem
    {
        public FiscalRegisterTaxItem(string id, bool isDefault, bool isEnabled, decimal rate, string name)
        {
            Id = id;
            Name = name;
        }
        public string Id { get; }
        public string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class CashRegisterResult
    {
        public CashRegisterResult(decimal? cashSum, decimal? totalIncomeSum, int sessionNumber, string serialNumber,
            int documentNumber, int chequeNumber, string message, string rtcDateTime)
        {
            CashSum = cashSum;
            TotalIncomeSum = totalIncomeSum;
            SessionNumber = sessionNumber;
            SerialNumber = serialNumber;
            DocumentNumber = documentNumber;
            ChequeNumber = chequeNumber;
            RtcDateTime = rtcDateTime;
        }
        public bool Success { get; set; }
        public decimal? CashSum { get; set; }
        public decimal? TotalIncomeSum { get; set; }
        public int SessionNumber { get; }
        public string SerialNumber { get; }
        public int DocumentNumber { get; }
        public int ChequeNumber { get; }
        /// <summary>Register time, "yyyyMMddHHmmss".</summary>
        public string RtcDateTime { get; }
    }

    public class DirectIoResult
    {
        public DirectIoResult(Document document, string message)
        {
            Document = document;
            Message = message;
        }
        public Document Document { get; }
        public string Message { get; }
    }

    public class QueryInfoResult
    {
        public List<SupportedCommand> SupportedCommands { get; set; } = new List<SupportedCommand>();
    }

    public class SupportedCommand
    {
        public SupportedCommand(string name, string description)
        {
            Name = name;
            Description = description;
        }
        public string Name { get; }
        public string Description { get; }
        public List<RequiredParameter> Parameters { get; set; } = new List<RequiredParameter>();
    }

    /// <summary>A command parameter: declared by the device, filled in (Value) by the host.</summary>
    public class RequiredParameter
    {
        public RequiredParameter(string name, string id, string label, string type)
        {
            Name = name;
            Id = id;
            Label = label;
            Type = type;
        }
        public string Name { get; }
        public string Id { get; }
        public string Label { get; }
        public string Type { get; }
        public string Value { get; set; }
    }

    public class DeviceInfo
    {
        public State State { get; set; }
        public string Comment { get; set; }
        public DeviceSettings Settings { get; set; }
    }

    public class CashRegisterStatus
    {
        public string ExtendedStatus { get; set; }
        public bool HaveRegisterDateTime { get; set; }
    }

    public enum CashRegisterStatusField { }

    public class CashRegisterDriverParameters
    {
        public bool CanPrintText { get; set; }
        public bool SupportsPayInAfterSessionClose { get; set; }
        public bool CanPrintBarcode { get; set; }
        public bool CanPrintQRCode { get; set; }
        public bool CanUseFontSizes { get; set; }
        public int Font0Width { get; set; }
        public int Font1Width { get; set; }
        public int Font2Width { get; set; }
        public bool IsCancellationSupported { get; set; }
        public bool ZeroCashOnClose { get; set; }
        public bool IsBillTaskSupported { get; set; }
    }

    public class CheckFfd12MarkingResult { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    using Resto.Front.Api.Data.Device.Results;

    public class BillTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public decimal ResultSum { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
    }

    public class ChequeTask : BillTask
    {
        public Guid Id { get; set; }
        public decimal? RoundSum { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public string TextAfterCheque { get; set; }
        /// <summary>Prepayments of the order (newer hosts).</summary>
        public List<Guid> PrepaymentIds { get; set; }
        /// <summary>The prepayment of the order (older hosts).</summary>
        public Guid? PrepaymentId { get; set; }
    }

    public class ChequeSale
    {
        public Guid ProductId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Comment { get; set; }
        public string TaxId { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Sum { get; set; }
        public decimal? Discount { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? Increase { get; set; }
        public decimal? IncreaseSum { get; set; }
        public string CommodityMark { get; set; }
        public string CommodityCode { get; set; }
        public string TaricCode { get; set; }
        public UkraineChequeSaleData UkraineChequeSaleData { get; set; } = new UkraineChequeSaleData();
    }

    public class UkraineChequeSaleData
    {
        public List<string> MarkingCodes { get; set; } = new List<string>();
    }

    public class ChequePayment
    {
        public decimal Sum { get; set; }
        public string Name { get; set; }
        public string PaymentRegisterId { get; set; }
    }

    public class CorrectionTask { }

    public class CustomerDisplayTextTask { }

    public class CheckFfd12MarkingTask { }

    public class CommandExecute
    {
        public string Name { get; set; }
        /// <summary>Values in the order the command declared them.</summary>
        public List<RequiredParameter> Parameters { get; set; } = new List<RequiredParameter>();
    }
}
