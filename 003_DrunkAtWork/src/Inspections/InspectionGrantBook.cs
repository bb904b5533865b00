/*
 * Keeps one inspection grant per nonzero incident id, each tied to a worker object, client, seat
 * and expiry time. A grant can be used until it expires or is consumed. Consumed ids stay
 * recorded, so an incident cannot be used twice. Grants are never removed, so TryIssue also
 * refuses an id that was already issued. Available lists the usable grants sorted by incident id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace DrunkAtWork.Inspections {
	public struct InspectionGrant : INetworkSerializable, IEquatable<InspectionGrant> {
		public ulong IncidentId, WorkerObjectId, WorkerClientId; public int Seat; public double ExpiresAt;
		public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T:IReaderWriter{serializer.SerializeValue(ref IncidentId);serializer.SerializeValue(ref WorkerObjectId);serializer.SerializeValue(ref WorkerClientId);serializer.SerializeValue(ref Seat);serializer.SerializeValue(ref ExpiresAt);}
		public bool Equals(InspectionGrant other)=>IncidentId==other.IncidentId&&WorkerObjectId==other.WorkerObjectId&&WorkerClientId==other.WorkerClientId&&Seat==other.Seat&&ExpiresAt==other.ExpiresAt;
	}
	public sealed class InspectionGrantBook {
		private readonly Dictionary<ulong,InspectionGrant> grants=new(); private readonly HashSet<ulong> consumed=new();
		public bool TryIssue(ulong incident,ulong workerObject,ulong workerClient,int seat,double now,float lifetime){
			// The now+lifetime<=now test rejects a lifetime too small to change a large now in
			// double precision.
			if(incident==0||seat<0||!ValidTime(now)||float.IsNaN(lifetime)||float.IsInfinity(lifetime)||lifetime<=0||!ValidTime(now+lifetime)||now+lifetime<=now||grants.ContainsKey(incident))return false;
			grants.Add(incident,new InspectionGrant{IncidentId=incident,WorkerObjectId=workerObject,WorkerClientId=workerClient,Seat=seat,ExpiresAt=now+lifetime}); return true;
		}
		/// <summary>
		/// The lookup also needs the same worker object, so a grant cannot be used on a different
		/// worker. Consumed or expired grants fail here, and that makes TryConsume fail too.
		/// </summary>
		public bool TryGet(ulong incident,ulong workerObject,double now,out InspectionGrant grant){grant=default;if(!ValidTime(now)||consumed.Contains(incident)||!grants.TryGetValue(incident,out var g)||g.WorkerObjectId!=workerObject||now>=g.ExpiresAt)return false;grant=g;return true;}
		public bool TryConsume(ulong incident,ulong workerObject,double now){if(!TryGet(incident,workerObject,now,out _))return false;consumed.Add(incident);return true;}
		public InspectionGrant[] Available(double now)=>ValidTime(now)?grants.Values.Where(grant=>!consumed.Contains(grant.IncidentId)&&now<grant.ExpiresAt).OrderBy(grant=>grant.IncidentId).ToArray():Array.Empty<InspectionGrant>();
		private static bool ValidTime(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value)&&value>=0;
	}
}
