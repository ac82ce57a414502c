/*
 * Defines the operation, result, report and cash-in/out kinds used by the fiscal module. It also
 * gives an observer pair: the observable exposes a state and a status message and can attach
 * observers, and an observer takes state updates through UpdateState.
 */
using Resto.Front.Api.Data.Device;

namespace Resto.Front.Api.pRRO
{
    public enum OperationType
    {
        OpenSession,
        Zreport,
        Cheque,
        PayIO
    }

    public enum ResultTaxType
    {
        Success,
        BadHash,
        BadOfflineId,
        OtherError,
        ErrorType,
        ErrorVerefy,
        NotRegisteredSigner,
        ErrorXmlZreport,
        ErrorSave,
        ErrorCheck,
        ErrorXml
    }

    public enum ReportType
    {
        Xreport,
        Zreport
    }

    public enum PayType
    {
        PayIn,
        PayOut
    }

    public interface IObserver
    {
        void UpdateState(State _state, string status_message);

        void SetStateObject(PrroState _state);
    }

    public interface IStateObservable
    {
        void AttachObserver(IObserver observer);
        void NotifyAboutStateChange();

        State PrroState { get; set; }
        string PrroStatusMessage { get; set; }
    }
}
