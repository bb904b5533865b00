/*
 * Stores the tunable timings and reach for pocket inspections as a Unity asset. The Min attributes
 * only limit values in the inspector. IsValid also rejects NaN and infinity and adds upper bounds,
 * such as 1–300 seconds for the grant lifetime and 1–30 seconds for both timeouts.
 */
using UnityEngine;

namespace DrunkAtWork.Inspections {
	[CreateAssetMenu(menuName="Drunk at Work/Pocket Inspection Rules")]
	public sealed class InspectionRulesAsset : ScriptableObject {
		[SerializeField,Min(1)] private float grantLifetimeSeconds=90f; [SerializeField,Min(.1f)] private float reachMeters=2.5f; [SerializeField,Min(.1f)] private float standStillSeconds=.75f; [SerializeField,Min(.1f)] private float searchSeconds=1f; [SerializeField,Min(1)] private float requestTimeoutSeconds=10f; [SerializeField,Min(1)] private float choiceTimeoutSeconds=10f;
		public float GrantLifetimeSeconds=>grantLifetimeSeconds;
		public float ReachMeters => reachMeters;
		public float StandStillSeconds => standStillSeconds;
		public float SearchSeconds => searchSeconds;
		public float RequestTimeoutSeconds => requestTimeoutSeconds;
		public float ChoiceTimeoutSeconds => choiceTimeoutSeconds;
		/// <summary>
		/// The bounds here are stricter than the Min attributes, so an asset can pass the inspector
		/// and still fail this check, for example with a 400-second grant lifetime.
		/// </summary>
		public bool IsValid => Valid(grantLifetimeSeconds,1,300)&&Valid(reachMeters,.1f,5)&&Valid(standStillSeconds,.1f,3)&&Valid(searchSeconds,.1f,5)&&Valid(requestTimeoutSeconds,1,30)&&Valid(choiceTimeoutSeconds,1,30);
		private static bool Valid(float value,float min,float max)=>!float.IsNaN(value)&&!float.IsInfinity(value)&&value>=min&&value<=max;
	}
}
