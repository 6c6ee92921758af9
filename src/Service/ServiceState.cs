/*
 * Names four service lifecycle states as unsigned values one to four.
 */
namespace Ixrivex.AuthProxy.Service {
    internal enum ServiceState : uint {
        /// <summary>
        /// No member is zero, so a default value matches no state.
        /// </summary>
        Stopped = 1u,
        StartPending = 2u,
        StopPending = 3u,
        Running = 4u,
    }
}
