/*
 * Byte-backed delivery phases; None, value zero, is the default.
 */
using Unity.Netcode;
using Unity.Collections;

namespace DrunkAtWork.Tasks
{
    public enum DeliveryPhase : byte
    {
        None,
        Carrying,
        Dropped,
        Succeeded,
        Failed,
        Cancelled,
    }
}
