/*
 * Byte-backed player roles, with Worker as the zero default, and an int-backed coarse connection
 * state, the only enum here with no byte base.
 */
using DrunkAtWork.Breathalyzer;
using DrunkAtWork.Inspections;
using DrunkAtWork.Items;

namespace DrunkAtWork.Networking
{
    public enum PlayerRole : byte { Worker, Manager }

    // Coarse connection/session state.
    public enum ConnectionState
    {
        Offline,
        Connecting,
        Hosting,
        Connected,
        Stopping,
        PreparingOnline,
    }
}
