using Resto.Front.Api.Data.Device;

namespace DFS
{
    /// <summary>Device states set after a refusal of the tax server.</summary>
    public static class PrroStateConstants
    {
        /// <summary>The device stops fiscal work.</summary>
        public const State Blocked = State.Error;
        /// <summary>The device keeps working (Online is the host's working state).</summary>
        public const State IgnoreError = State.Online;
    }
}
