
/*
 * Holds the fiscal device's current state, status text and online and error flags, changed through
 * two ChangeState overloads.
 */
namespace Resto.Front.Api.pRRO
{
    public class PrroState
    {
        public Data.Device.State state;
        public string statusMessage;
        public bool isOnline;
        public bool inError;
        public bool criticalError;

        public void ChangeState(Data.Device.State new_state, string message)
        {
            state = new_state;
            statusMessage = message;
        }

        /// <summary>
        /// This overload leaves statusMessage as it was, so the previous message stays with the new
        /// state.
        /// </summary>
        public void ChangeState(Data.Device.State new_state)
        {
            state = new_state;
        }
    }
}
