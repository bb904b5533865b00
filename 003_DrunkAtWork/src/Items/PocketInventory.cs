/*
 * Models two pockets, Left and Right, in one list, where each pocket's items keep their own
 * relative order and capacity caps each pocket's total Units. Positions passed in are counted
 * within a pocket, and Insert maps them to list indexes. Every successful change increments
 * Revision once. Rejected calls leave both the list and Revision unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace DrunkAtWork.Items
{
    public struct PocketItem : INetworkSerializable, IEquatable<PocketItem>
    {
        public ulong InstanceId;
        public int DefinitionId;
        public int Units;
        public Pocket Pocket;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref InstanceId);
            serializer.SerializeValue(ref DefinitionId);
            serializer.SerializeValue(ref Units);
            serializer.SerializeValue(ref Pocket);
        }

        /// <summary>
        /// Two items are equal only when all four fields match, not just the instance id.
        /// </summary>
        public bool Equals(PocketItem other)
        {
            return InstanceId == other.InstanceId && DefinitionId == other.DefinitionId &&
                Units == other.Units && Pocket == other.Pocket;
        }
    }

    public sealed class PocketInventory
    {
        readonly int capacity;
        readonly List<PocketItem> items = new List<PocketItem>();
        public IReadOnlyList<PocketItem> Items => items;
        public uint Revision { get; private set; }

        public PocketInventory(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
        }

        public int Used(Pocket pocket) => items.Where(item => item.Pocket == pocket).Sum(item => item.Units);

        /// <summary>
        /// Position counts within the target pocket, and -1 appends. With capacity 4 and 3 units
        /// already in Left, a 2-unit item is rejected because 2 &gt; 4 - 3. Duplicate ids, id 0,
        /// definition ids below 1 and zero units are also refused.
        /// </summary>
        public bool TryAdd(PocketItem item, int position = -1)
        {
            int pocketCount = items.Count(entry => entry.Pocket == item.Pocket);
            if (!ValidPocket(item.Pocket) || item.InstanceId == 0 || item.DefinitionId < 1 ||
                item.Units < 1 || position < -1 || position > pocketCount || item.Units > capacity - Used(item.Pocket) ||
                items.Any(existing => existing.InstanceId == item.InstanceId)) return false;
            Insert(item, position < 0 ? pocketCount : position);
            Revision++;
            return true;
        }

        public bool TryFind(ulong id, out PocketItem item)
        {
            int index = items.FindIndex(entry => entry.InstanceId == id);
            item = index < 0 ? default : items[index];
            return index >= 0;
        }

        /// <summary>
        /// Sends the item to the end of the other pocket; a transfer to its current pocket fails.
        /// </summary>
        public bool TryTransfer(ulong id, Pocket destination)
        {
            if (!TryFind(id, out PocketItem item) || item.Pocket == destination) return false;
            return TryMove(id, destination, items.Count(entry => entry.Pocket == destination));
        }

        public bool TryMove(ulong id, Pocket destination, int position)
        {
            int index = items.FindIndex(item => item.InstanceId == id);
            int destinationCount = items.Count(item => item.Pocket == destination);
            // The destination count is taken before removal, so for a same-pocket move the largest
            // allowed position is the pocket's current size.
            if (index < 0 || !ValidPocket(destination) || position < 0 ||
                position > destinationCount) return false;

            PocketItem item = items[index];
            // Ordinal among the item's own pocket only.
            int ordinal = items.Take(index).Count(entry => entry.Pocket == item.Pocket);
            // A no-op move is rejected. With Left = A, B, C, moving B to position 1 or 2 clamps to
            // its own ordinal 1? No: position 1 gives ordinal 1 and fails, while position 3 clamps
            // to 2 and moves B to the end.
            if (item.Pocket == destination && Math.Min(position, destinationCount - 1) == ordinal) return false;
            // Capacity is checked only when the pocket changes, since reordering within a pocket
            // does not change its usage.
            if (item.Pocket != destination && item.Units > capacity - Used(destination)) return false;

            items.RemoveAt(index);
            item.Pocket = destination;
            // The clamp uses the count after removal, since a same-pocket move has one fewer entry
            // there.
            Insert(item, Math.Min(position, items.Count(entry => entry.Pocket == destination)));
            Revision++;
            return true;
        }

        public bool TryExchange(ulong id, PocketItem incoming, out PocketItem outgoing)
        {
            outgoing = default;
            int index = items.FindIndex(item => item.InstanceId == id);
            if (index < 0 || incoming.InstanceId == 0 || incoming.DefinitionId < 1 ||
                incoming.Units < 1 || items.Any(item => item.InstanceId == incoming.InstanceId)) return false;
            PocketItem replaced = items[index];
            // The replaced item's units are freed first. With capacity 4, the pocket full and a
            // 1-unit item replaced, incoming may use at most 1 unit.
            if (incoming.Units > capacity - Used(replaced.Pocket) + replaced.Units) return false;
            incoming.Pocket = replaced.Pocket;
            items[index] = incoming;
            outgoing = replaced;
            Revision++;
            return true;
        }
        void Insert(PocketItem item, int position)
        {
            // List indexes of the target pocket's entries, in order.
            int[] indexes = items
                .Select((entry, index) => new { entry, index })
                .Where(pair => pair.entry.Pocket == item.Pocket)
                .Select(pair => pair.index).ToArray();
            // Inserts before the entry at that pocket position, otherwise just after the pocket's
            // last entry, or at the list end if the pocket is empty. For example, with the list
            // Left0, Right0, Left1, a Left item at position 1 goes to index 2.
            int listIndex = position < indexes.Length ? indexes[position]
                : indexes.Length != 0 ? indexes[indexes.Length - 1] + 1 : items.Count;
            items.Insert(listIndex, item);
        }

        public bool TryRemove(ulong id)
        {
            int index = items.FindIndex(item => item.InstanceId == id);
            if (index < 0) return false;
            items.RemoveAt(index);
            Revision++;
            return true;
        }

        public bool TryConfiscate(Pocket pocket, int contrabandDefinitionId, out PocketItem[] removed)
        {
            removed = Array.Empty<PocketItem>();
            // Fails only on an invalid pocket or definition id; finding nothing is a success that
            // does not bump Revision.
            if (!ValidPocket(pocket) || contrabandDefinitionId < 1) return false;
            removed = items.Where(item => item.Pocket == pocket && item.DefinitionId == contrabandDefinitionId).ToArray();
            if (removed.Length == 0) return true;

            items.RemoveAll(item => item.Pocket == pocket && item.DefinitionId == contrabandDefinitionId);
            Revision++;
            return true;
        }

        /// <summary>
        /// Any Pocket value other than Left or Right is rejected by every method that checks it.
        /// </summary>
        public static bool ValidPocket(Pocket pocket) => pocket == Pocket.Left || pocket == Pocket.Right;
    }
}
