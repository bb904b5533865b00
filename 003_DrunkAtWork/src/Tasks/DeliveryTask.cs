/*
 * Tracks one player's document delivery as a small state machine guarded by a revision counter,
 * and exposes its state as a network-serializable snapshot. Every successful change goes through
 * TryStart or SetPhase, and both raise Revision, so callers must pass the revision they last saw
 * or the request is refused. Deadlines are absolute times on the same clock as the now arguments.
 */
using System;
using Unity.Netcode;

namespace DrunkAtWork.Tasks
{
    public struct DeliverySnapshot : INetworkSerializable, IEquatable<DeliverySnapshot>
    {
        public uint Id;
        public uint Revision;
        public DeliveryPhase Phase;
        public double Deadline;

        /// <summary>
        /// Only carrying and dropped count as an open delivery; in any other phase TryStart may
        /// run, while Cancel and TryExpire do nothing.
        /// </summary>
        public bool Active => Phase == DeliveryPhase.Carrying || Phase == DeliveryPhase.Dropped;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Revision);
            serializer.SerializeValue(ref Phase);
            serializer.SerializeValue(ref Deadline);
        }

        /// <summary>
        /// Deadline is compared exactly, so a change to any field makes two snapshots unequal.
        /// </summary>
        public bool Equals(DeliverySnapshot other) =>
            Id == other.Id && Revision == other.Revision && Phase == other.Phase && Deadline == other.Deadline;
    }

    public sealed class DeliveryTask
    {
        int reward;
        public DeliverySnapshot State { get; private set; }
        public int Completed { get; private set; }
        public int Failed { get; private set; }
        public int Productivity { get; private set; }

        public bool TryStart(uint expected, double now, float duration, int points)
        {
            if (expected != State.Revision || State.Active || !ValidTime(now) ||
                float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f || points < 1) return false;
            // For now 100 and duration 60 the deadline is 160.
            double deadline = now + duration;
            // Refuses the case where rounding makes now plus a small duration equal to now, which
            // happens at very large times.
            if (!ValidTime(deadline) || deadline <= now) return false;
            reward = points;
            // Id advances once per started delivery, Revision once per change of any kind.
            State = new DeliverySnapshot { Id = State.Id + 1, Revision = State.Revision + 1,
                Phase = DeliveryPhase.Carrying, Deadline = deadline };
            return true;
        }

        public bool TryDrop(uint expected, double now) => Transition(expected, now, DeliveryPhase.Carrying, DeliveryPhase.Dropped);
        public bool TryCollect(uint expected, double now) => Transition(expected, now, DeliveryPhase.Dropped, DeliveryPhase.Carrying);

        public bool TryDeliver(uint expected, double now, out int points)
        {
            points = 0;
            if (!Transition(expected, now, DeliveryPhase.Carrying, DeliveryPhase.Succeeded)) return false;
            points = reward;
            Productivity += points;
            Completed++;
            return true;
        }

        public bool TryExpire(double now)
        {
            // Transition needs now strictly before the deadline and this needs now at or after it,
            // so for a deadline of 160 a delivery at 159.9 succeeds, and at 160 only expiry does.
            if (!State.Active || !ValidTime(now) || now < State.Deadline) return false;
            SetPhase(DeliveryPhase.Failed);
            Failed++;
            return true;
        }

        public bool Cancel()
        {
            // Needs no revision or time, and leaves Completed and Failed unchanged.
            if (!State.Active) return false;
            SetPhase(DeliveryPhase.Cancelled);
            return true;
        }

        bool Transition(uint expected, double now, DeliveryPhase from, DeliveryPhase to)
        {
            if (State.Revision != expected || State.Phase != from || !ValidTime(now) || now >= State.Deadline) return false;
            SetPhase(to);
            return true;
        }

        /// <summary>
        /// State is a property returning a struct copy, so the copy is edited and assigned back.
        /// </summary>
        void SetPhase(DeliveryPhase phase) { var next = State; next.Phase = phase; next.Revision++; State = next; }
        static bool ValidTime(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d;
    }
}
