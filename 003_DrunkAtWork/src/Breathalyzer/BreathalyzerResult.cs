/*
 * Defines the networked grant and result data and the book that issues grants. BreathGrantBook
 * adds a per-drink guard on top of InspectionGrantBook: each pair of worker object and client gets
 * at most one grant per drink revision. It stores the drink revision per grant id, so TryGet and
 * Available can rebuild BreathGrant values. BreathalyzerRules decides pass or fail.
 */
using System;
using Unity.Netcode;
using DrunkAtWork.Inspections;

namespace DrunkAtWork.Breathalyzer
{
    public struct BreathGrant : INetworkSerializable, IEquatable<BreathGrant>
    {
        public InspectionGrant Authorization;
        public uint DrinkRevision;
        /// <summary>
        /// A grant's id is the incident id of its authorization.
        /// </summary>
        public ulong Id => Authorization.IncidentId;
        /// <summary>
        /// The order of fields here sets the wire format on both ends.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Authorization);
            serializer.SerializeValue(ref DrinkRevision);
        }
        public bool Equals(BreathGrant other) => Authorization.Equals(other.Authorization) && DrinkRevision == other.DrinkRevision;
    }

    public sealed class BreathGrantBook
    {
        private readonly InspectionGrantBook authorizations = new InspectionGrantBook();
        /// <summary>
        /// Entries are only ever added, so a drink that received a grant can never be witnessed
        /// again, even after the grant expires or is used.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<(ulong workerObject, ulong client, uint revision), ulong> witnessed = new();
        private readonly System.Collections.Generic.Dictionary<ulong, uint> revisions = new();
        private ulong nextId;

        /// <summary>
        /// Revision 0 is rejected. The new id is nextId + 1, and nextId only advances once
        /// InspectionGrantBook accepts it, so ids run 1, 2, 3 without gaps from refused issues.
        /// </summary>
        public bool TryWitness(ulong workerObject, ulong client, int seat, uint drinkRevision, double now, float lifetime)
        {
            var key = (workerObject, client, drinkRevision);
            if (drinkRevision == 0 || witnessed.ContainsKey(key) || !authorizations.TryIssue(nextId + 1, workerObject, client, seat, now, lifetime)) return false;
            nextId++; witnessed.Add(key, nextId); revisions.Add(nextId, drinkRevision); return true;
        }

        public bool TryGet(ulong id, ulong workerObject, double now, out BreathGrant grant)
        {
            grant = default;
            if (!authorizations.TryGet(id, workerObject, now, out InspectionGrant authorization)) return false;
            // revisions holds every id this book issued, so this lookup succeeds for any
            // authorization it returns.
            grant = new BreathGrant { Authorization = authorization, DrinkRevision = revisions[id] };
            return true;
        }
        public bool TryConsume(ulong id, ulong workerObject, double now) => authorizations.TryConsume(id, workerObject, now);
        public BreathGrant[] Available(double now)
        {
            var values = authorizations.Available(now);
            var result = new BreathGrant[values.Length];
            for (int i=0;i<values.Length;i++) result[i] = new BreathGrant { Authorization = values[i], DrinkRevision = revisions[values[i].IncidentId] };
            return result;
        }
    }

    public static class BreathalyzerRules
    {
        /// <summary>
        /// Throws unless both arguments are finite values from 0 to 100. The boundary counts as a
        /// failure: 50 against a threshold of 50 fails, while 49.9 passes.
        /// </summary>
        public static bool Fails(float value, float threshold)
        {
            if (!Percentage(value) || !Percentage(threshold)) throw new ArgumentOutOfRangeException(nameof(value));
            return value >= threshold;
        }
        private static bool Percentage(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0 && value <= 100;
    }

    /// <summary>
    /// Sent to both participants; At is the server time of completion, which the HUD uses to time
    /// the result card.
    /// </summary>
    public struct BreathReceipt : INetworkSerializable, IEquatable<BreathReceipt>
    {
        public ulong GrantId;
        public int WorkerSeat;
        public bool Failed;
        public int Strikes;
        public double At;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref GrantId); serializer.SerializeValue(ref WorkerSeat);
            serializer.SerializeValue(ref Failed); serializer.SerializeValue(ref Strikes); serializer.SerializeValue(ref At);
        }
        public bool Equals(BreathReceipt other) => GrantId == other.GrantId && WorkerSeat == other.WorkerSeat && Failed == other.Failed && Strikes == other.Strikes && At == other.At;
    }
}
