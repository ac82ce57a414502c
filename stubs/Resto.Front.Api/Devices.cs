// Stands in for the host SDK Resto.Front.Api: the cash-register device contract.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Devices
{
    public interface ICashRegister
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        void Setup(DeviceSettings settings);
        void Start();
        void Stop();
        void RemoveDevice();
        DeviceInfo GetDeviceInfo();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(CommandExecute execute);
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager);
        void DoCorrection(CorrectionTask task, IViewManager viewManager);
        void DoOpenSession(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        void DoOpenSession(IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(decimal sum, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoXReport(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        CashRegisterResult DoXReport(IUser cashier, IViewManager viewManager);
        CashRegisterResult DoZReport(string cashierName, string cashierTaxpayerId, bool printEklzReport, IViewManager viewManager);
        CashRegisterResult DoZReport(ICafeSession cafeSession, IUser cashier, bool printEklzReport, IViewManager viewManager);
        CashRegisterResult GetCashRegisterData();
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
        CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields);
        bool IsDrawerOpened();
        void OpenDrawer(string cashierName, string cashierTaxpayerId, IViewManager viewManager);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        void PrintText(string text);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        CheckFfd12MarkingResult CheckFfd12Marking(CheckFfd12MarkingTask task);
    }

    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }
}
