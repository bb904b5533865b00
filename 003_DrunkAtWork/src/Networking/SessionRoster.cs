/*
 * Assigns joining clients to numbered slots and roles. The first client gets the host's chosen
 * role, and a later client gets the manager role only while nobody holds it. Removing a client
 * frees its slot for reuse and, if no manager is left, promotes one remaining client.
 */
using System;
using System.Collections.Generic;

namespace DrunkAtWork.Networking
{
    public readonly struct SessionSeat
    {
        public readonly int Slot;
        public readonly PlayerRole Role;

        public SessionSeat(int slot, PlayerRole role)
        {
            Slot = slot;
            Role = role;
        }
    }

    /// <summary>
    /// Exclusive seat allocation. When the only manager leaves but another eligible client remains,
    /// the remaining client with the lowest slot becomes the only manager; a host that chose to be a
    /// worker is never promoted.
    /// </summary>
    public sealed class SessionRoster
    {
        private readonly int capacity;
        private readonly PlayerRole hostRole;
        private readonly Dictionary<ulong, SessionSeat> seats = new Dictionary<ulong, SessionSeat>();
        /// <summary>
        /// Set by the first TryAdd on an empty roster; Remove uses it to recognize the host.
        /// </summary>
        private ulong hostId;

        public SessionRoster(int capacity, PlayerRole hostRole)
        {
            if (capacity < 2) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
            this.hostRole = hostRole;
        }

        public IReadOnlyDictionary<ulong, SessionSeat> Seats => seats;

        public bool TryAdd(ulong clientId, out SessionSeat seat, out string reason)
        {
            seat = default;
            if (seats.ContainsKey(clientId)) { reason = "Client already has a seat."; return false; }
            if (seats.Count >= capacity) { reason = "This session is full."; return false; }

            var used = new HashSet<int>();
            var hasManager = false;
            foreach (var existing in seats.Values) { used.Add(existing.Slot); hasManager |= existing.Role == PlayerRole.Manager; }
            var slot = 0;
            while (used.Contains(slot)) slot++;
            // Example with a worker host: the host gets slot 0 as Worker, the next client becomes
            // Manager, and later clients are Workers.
            var role = seats.Count == 0 ? hostRole : (hasManager ? PlayerRole.Worker : PlayerRole.Manager);
            if (seats.Count == 0) hostId = clientId;
            seat = new SessionSeat(slot, role);
            seats.Add(clientId, seat);
            reason = string.Empty;
            return true;
        }

        public void Remove(ulong clientId, Func<ulong, bool> eligibleManager = null)
        {
            seats.Remove(clientId);
            // The promotion check runs even when clientId had no seat, and it stops as soon as any
            // manager remains.
            foreach (var seat in seats.Values) if (seat.Role == PlayerRole.Manager) return;

            var selected = 0UL;
            var selectedSlot = int.MaxValue;
            foreach (var candidate in seats)
            {
                // A null predicate treats every remaining client as eligible.
                if (eligibleManager != null && !eligibleManager(candidate.Key)) continue;
                if (candidate.Key == hostId && hostRole == PlayerRole.Worker) continue;
                if (candidate.Value.Slot < selectedSlot)
                {
                    selected = candidate.Key;
                    selectedSlot = candidate.Value.Slot;
                }
            }
            // A selectedSlot still at int.MaxValue means no candidate qualified, leaving the
            // session without a manager; otherwise the winner keeps its slot and only its role
            // changes.
            if (selectedSlot != int.MaxValue) seats[selected] = new SessionSeat(selectedSlot, PlayerRole.Manager);
        }
    }
}
