/*
 * Byte-backed results of an interaction attempt; Changed is zero, the default value.
 */
using Unity.Netcode;
using UnityEngine;
using DrunkAtWork.Tasks;
using DrunkAtWork.Workdays;

namespace DrunkAtWork.Interaction
{
    public enum InteractionResult : byte { Changed, InvalidTarget, OutOfReach, StaleState, CoolingDown }
}
