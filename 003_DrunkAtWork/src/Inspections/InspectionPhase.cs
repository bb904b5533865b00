/*
 * Byte-backed inspection phases; None, value zero, is the default.
 */
using Unity.Netcode;

namespace DrunkAtWork.Inspections
{
    public enum InspectionPhase : byte
    {
        None,
        WaitingStill,
        Searching,
        Choosing,
        Completed,
        Cancelled,
    }
}
