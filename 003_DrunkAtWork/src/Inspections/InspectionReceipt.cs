/*
 * Holds the outcome of one inspection as a network-serializable value: the pocket, item and
 * used-unit counts, confiscations, strikes and the server time At. InspectionEvidence pairs a
 * receipt with the worker's client id and a copy of that pocket's items. Equality compares every
 * field.
 */
using DrunkAtWork.Items;
using Unity.Netcode;

namespace DrunkAtWork.Inspections {
	public struct InspectionReceipt : INetworkSerializable, System.IEquatable<InspectionReceipt> {
		public ulong Token, IncidentId; public int WorkerSeat; public Pocket Pocket; public int ItemCount, UsedUnits, ConfiscatedCount, Strikes; public bool StrikeAdded; public double At;
		/// <summary>
		/// The serialization order differs from the declaration order (At comes after UsedUnits).
		/// Both reading and writing go through this one method, so the order only has to stay
		/// identical on both ends.
		/// </summary>
		public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter { serializer.SerializeValue(ref Token); serializer.SerializeValue(ref IncidentId); serializer.SerializeValue(ref WorkerSeat); serializer.SerializeValue(ref Pocket); serializer.SerializeValue(ref ItemCount); serializer.SerializeValue(ref UsedUnits); serializer.SerializeValue(ref At); serializer.SerializeValue(ref ConfiscatedCount); serializer.SerializeValue(ref Strikes); serializer.SerializeValue(ref StrikeAdded); }
		public bool Equals(InspectionReceipt other)=>Token==other.Token&&IncidentId==other.IncidentId&&WorkerSeat==other.WorkerSeat&&Pocket==other.Pocket&&ItemCount==other.ItemCount&&UsedUnits==other.UsedUnits&&At==other.At&&ConfiscatedCount==other.ConfiscatedCount&&Strikes==other.Strikes&&StrikeAdded==other.StrikeAdded;
	}
	/// <summary>
	/// The snapshot is cloned on construction and on every read, so callers cannot change the
	/// stored items through either array.
	/// </summary>
	public sealed class InspectionEvidence { private readonly PocketItem[] items; public InspectionReceipt Receipt { get; } public ulong WorkerClientId { get; } public PocketItem[] ReadItems()=>(PocketItem[])items.Clone(); public InspectionEvidence(InspectionReceipt receipt,ulong workerClientId,PocketItem[] snapshot){Receipt=receipt;WorkerClientId=workerClientId;items=(PocketItem[])snapshot.Clone();} }
}
