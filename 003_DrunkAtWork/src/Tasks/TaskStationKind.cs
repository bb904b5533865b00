/*
 * Byte-backed task station kinds: InTray is zero, OutTray one.
 */
using Unity.Netcode;
using UnityEngine;

namespace DrunkAtWork.Tasks
{
    public enum TaskStationKind : byte { InTray, OutTray }
}
