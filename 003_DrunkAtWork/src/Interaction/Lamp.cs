/*
 * Holds a lamp's on/off flag and a revision counter that are sent over the network, plus a pure
 * rule for toggling it. TryToggle never changes shared data: the caller passes the revision it
 * last saw and the current time, and gets back a result code and the proposed next state.
 */
using System;
using DrunkAtWork.Networking;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Interaction
{
    public struct LampState : INetworkSerializable, IEquatable<LampState>
    {
        public bool IsOn;
        public uint Revision;
        public LampState(bool isOn, uint revision)
        {
            IsOn = isOn;
            Revision = revision;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref IsOn);
            serializer.SerializeValue(ref Revision);
        }
        public bool Equals(LampState other) => IsOn == other.IsOn && Revision == other.Revision;
    }

    public static class LampRules
    {
        public static InteractionResult TryToggle(LampState current, uint expectedRevision, double now,
            double nextAllowedTime, out LampState next)
        {
            // Rejected calls hand back the unchanged state, so callers can read next whatever the
            // result.
            next = current;
            // A revision at uint.MaxValue is refused here, so the checked increment below can
            // never overflow and throw.
            if (expectedRevision != current.Revision || current.Revision == uint.MaxValue) return InteractionResult.StaleState;
            // NaN or infinite times are treated as cooling down, since comparisons with NaN would
            // otherwise let them through.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < nextAllowedTime) return InteractionResult.CoolingDown;
            next = new LampState(!current.IsOn, checked(current.Revision + 1));
            return InteractionResult.Changed;
        }
    }
}
