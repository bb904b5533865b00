/*
 * Runs one inspection as a timed state machine: wait until the worker stands still long enough,
 * then a search window, then a choice window. Each window has its own deadline, and every deadline
 * is capped by the grant's expiry. Tick must be called repeatedly with the current time, and
 * TryComplete succeeds only inside the choice window.
 */
using System;

namespace DrunkAtWork.Inspections {
	public sealed class InspectionAttempt {
		private readonly float stillSeconds, searchSeconds, choiceSeconds; private double stillSince=-1;
		public InspectionPhase Phase { get; private set; } = InspectionPhase.WaitingStill;
		public double Deadline { get; private set; }
		public double GrantExpiresAt { get; }
		public bool Ended => Phase==InspectionPhase.Completed || Phase==InspectionPhase.Cancelled;
		public InspectionAttempt(double now,double expiresAt,float still,float search,float request,float choice) {
			// A time that is not finite or is negative, an expiry not later than now, or any
			// non-positive duration throws. The request duration is used only for the first
			// deadline.
			if(double.IsNaN(now)||double.IsInfinity(now)||now<0||double.IsNaN(expiresAt)||double.IsInfinity(expiresAt)||expiresAt<=now||!Positive(still)||!Positive(search)||!Positive(request)||!Positive(choice)) throw new ArgumentOutOfRangeException(nameof(now));
			GrantExpiresAt=expiresAt; stillSeconds=still; searchSeconds=search; choiceSeconds=choice; Deadline=Math.Min(expiresAt,now+request);
		}
		public void Tick(double now,bool workerStanding) {
			if(Ended) return; if(double.IsNaN(now)||double.IsInfinity(now)||now<0||now>=GrantExpiresAt){Cancel();return;}
			// Stillness must be continuous, because a tick with the worker not standing resets
			// stillSince. With stillSeconds 0.75, moving at 0.5s restarts the count from the next
			// standing tick.
			if(Phase==InspectionPhase.WaitingStill) { if(now>=Deadline){Cancel();return;} if(!workerStanding){stillSince=-1;return;} if(stillSince<0)stillSince=now; if(now-stillSince>=stillSeconds){Phase=InspectionPhase.Searching;Deadline=Math.Min(GrantExpiresAt,now+searchSeconds);} }
			else if(Phase==InspectionPhase.Searching && now>=Deadline){Phase=InspectionPhase.Choosing;Deadline=Math.Min(GrantExpiresAt,now+choiceSeconds);}
			else if(Phase==InspectionPhase.Choosing && now>=Deadline) Cancel();
		}
		public bool TryComplete(double now) { if(Phase!=InspectionPhase.Choosing||double.IsNaN(now)||double.IsInfinity(now)||now<0||now>=Deadline||now>=GrantExpiresAt)return false; Phase=InspectionPhase.Completed; return true; }
		public void Cancel() { if(!Ended)Phase=InspectionPhase.Cancelled; }
		private static bool Positive(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value)&&value>0;
	}
}
