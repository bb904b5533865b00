/*
 * Defines drink data and the small rules around drinking and inventory. It provides a drink asset
 * with a validity check and a single-slot drink timer that turns a start time and duration into a
 * finish time, then hands back the item id once it elapses. It also clamps drunkenness and sets
 * inventory thresholds for dropping items and choosing a pocket. UI components forward drag and
 * drop events to their owning inventory UI, and a serializable struct carries held-drink state
 * over the network.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DrunkAtWork.Items
{
    [CreateAssetMenu(menuName = "Drunk at Work/Alcohol Definition")]
    public sealed class AlcoholDefinition : ScriptableObject
    {
        public int Id = 1;
        public string DisplayName = "Beer";
        public int InventoryUnits = 1;
        public float DrunkennessGain = 15f;
        public float DrinkDurationSeconds = 2f;

        /// <summary>
        /// Gain must lie in 0–100, the same range ApplyGain accepts, and the duration must be
        /// strictly positive, as DrinkAction.TryStart requires.
        /// </summary>
        public bool IsValid => Id > 0 && !string.IsNullOrWhiteSpace(DisplayName) && InventoryUnits > 0 &&
                               !float.IsNaN(DrunkennessGain) && !float.IsInfinity(DrunkennessGain) &&
                               DrunkennessGain >= 0f && DrunkennessGain <= 100f &&
                               !float.IsNaN(DrinkDurationSeconds) && !float.IsInfinity(DrinkDurationSeconds) &&
                               DrinkDurationSeconds > 0f;
    }

    public sealed class DrinkAction
    {
        public ulong ItemId { get; private set; }
        public double FinishAt { get; private set; }
        /// <summary>
        /// An ItemId of zero marks the action as idle, so zero can never serve as a drinkable item
        /// id.
        /// </summary>
        public bool Active => ItemId != 0;

        public bool TryStart(ulong id, double now, float duration)
        {
            if (Active || id == 0 || !Finite(now) || now < 0 || float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0) return false;
            // Example: now 10 and duration 2 give FinishAt 12; the sum is checked for finiteness
            // again before anything is stored.
            var finish = now + duration;
            if (!Finite(finish)) return false;
            ItemId = id; FinishAt = finish; return true;
        }

        public bool TryComplete(double now, out ulong id)
        {
            id = 0;
            // Completion succeeds from FinishAt onward: with FinishAt 12, a call at 11.9 fails,
            // while one at 12 returns the id and resets the action to idle.
            if (!Active || !Finite(now) || now < FinishAt) return false;
            id = ItemId;
            Cancel();
            return true;
        }

        public void Cancel() { ItemId = 0; FinishAt = 0; }

        public static float ApplyGain(float current, float gain)
        {
            if (float.IsNaN(current) || float.IsInfinity(current) || current < 0 || current > 100f) throw new ArgumentOutOfRangeException(nameof(current));
            if (float.IsNaN(gain) || float.IsInfinity(gain) || gain < 0 || gain > 100f) throw new ArgumentOutOfRangeException(nameof(gain));
            // Out-of-range inputs throw rather than being clamped; only the sum is capped, so 90
            // plus 15 yields 100.
            return Math.Min(100f, current + gain);
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static class InventoryControlRules
    {
        public const float DefaultHoldSeconds = 0.35f;

        public static bool DropsReplacement(float drunkenness)
        {
            if (float.IsNaN(drunkenness) || float.IsInfinity(drunkenness) || drunkenness < 0 || drunkenness > 100f) throw new ArgumentOutOfRangeException(nameof(drunkenness));
            // Strictly greater: a drunkenness of exactly 50 does not drop the replacement.
            return drunkenness > 50f;
        }

        public static Pocket StorePocket(float heldSeconds, float threshold)
        {
            if (float.IsNaN(heldSeconds) || float.IsInfinity(heldSeconds) || heldSeconds < 0 || float.IsNaN(threshold) || float.IsInfinity(threshold) || threshold <= 0) throw new ArgumentOutOfRangeException();
            // Holding for at least the threshold picks the right pocket; with the 0.35 s default,
            // 0.35 s gives Right and 0.2 s gives Left.
            return heldSeconds >= threshold ? Pocket.Right : Pocket.Left;
        }
    }

    /// <summary>
    /// Forwards each drag phase to Owner, which is dereferenced on every event and so has to be
    /// assigned before a drag begins.
    /// </summary>
    public sealed class InventoryDragItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public PlayerInventoryUI Owner;
        public ulong ItemId;
        public bool FromHand;
        public void OnBeginDrag(PointerEventData eventData) => Owner.BeginDrag(this, eventData);
        public void OnDrag(PointerEventData eventData) => Owner.Drag(eventData);
        public void OnEndDrag(PointerEventData eventData) => Owner.EndDrag();
    }

    public sealed class InventoryDropSlot : MonoBehaviour, IDropHandler
    {
        public PlayerInventoryUI Owner;
        public Pocket Pocket;
        public int Position;
        public bool IsHand;
        public void OnDrop(PointerEventData eventData) => Owner.DropOn(this);
    }

    public struct HeldDrinkState : INetworkSerializable, IEquatable<HeldDrinkState>
    {
        public ulong ItemId;
        public bool Drinking;
        public double FinishAt;
        public uint Revision;
        /// <summary>
        /// Fields are written and read in this fixed order, so sender and receiver must serialize
        /// the same layout.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref ItemId);
            serializer.SerializeValue(ref Drinking);
            serializer.SerializeValue(ref FinishAt);
            serializer.SerializeValue(ref Revision);
        }
        /// <summary>
        /// Revision takes part in equality, so two states with the same item and timing but
        /// different revisions compare unequal.
        /// </summary>
        public bool Equals(HeldDrinkState other) => ItemId == other.ItemId && Drinking == other.Drinking && FinishAt == other.FinishAt && Revision == other.Revision;
    }
}
