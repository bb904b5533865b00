/*
 * Network-serializable view of an inspection for one participant: the token, the other party's
 * client id and seat, the phase and its deadline. Active covers the three in-progress phases.
 * Movement locks only from Searching onward, so a worker can still walk away while the inspection
 * waits for them to stand still.
 */
using Unity.Netcode;

namespace DrunkAtWork.Inspections {
	public struct InspectionState : INetworkSerializable, System.IEquatable<InspectionState> {
		public ulong Token, CounterpartClientId; public int CounterpartSeat; public InspectionPhase Phase; public double Deadline;
		public bool Active => Phase==InspectionPhase.WaitingStill || Phase==InspectionPhase.Searching || Phase==InspectionPhase.Choosing;
		public bool MovementLocked => Phase==InspectionPhase.Searching || Phase==InspectionPhase.Choosing;
		public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter { serializer.SerializeValue(ref Token); serializer.SerializeValue(ref CounterpartClientId); serializer.SerializeValue(ref CounterpartSeat); serializer.SerializeValue(ref Phase); serializer.SerializeValue(ref Deadline); }
		public bool Equals(InspectionState other)=>Token==other.Token&&CounterpartClientId==other.CounterpartClientId&&CounterpartSeat==other.CounterpartSeat&&Phase==other.Phase&&Deadline==other.Deadline;
	}
}
