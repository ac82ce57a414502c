using Resto.Front.Api.Data.Device;

namespace Resto.Front.Api.pRRO
{
    /// <summary>
    /// IStateObservable over stateObject: observers hear of every change made through these members
    /// and ChangeStatePrro.
    /// </summary>
    sealed partial class PrroCashRegister
    {
        public void AttachObserver(IObserver observer)
        {
            stateObserversList.Add(observer);
        }

        public State PrroState
        {
            get => stateObject.state;
            set { stateObject.state = value; NotifyAboutStateChange(); }
        }

        public string PrroStatusMessage
        {
            get => stateObject.statusMessage;
            set { stateObject.statusMessage = value; NotifyAboutStateChange(); }
        }
    }
}
