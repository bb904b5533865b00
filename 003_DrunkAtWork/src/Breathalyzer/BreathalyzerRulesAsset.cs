/*
 * An editor-made asset holding a manager's breathalyzer distances and timings, exposed read-only,
 * with IsValid checking each value against a fixed inclusive range.
 */
using UnityEngine;

namespace DrunkAtWork.Breathalyzer
{
    [CreateAssetMenu(menuName = "Drunk at Work/Breathalyzer Rules")]
    public sealed class BreathalyzerRulesAsset : ScriptableObject
    {
        [SerializeField] private float witnessReach = 6f;
        [SerializeField] private float testReach = 2.5f;
        [SerializeField] private float grantLifetime = 30f;
        [SerializeField] private float standStillSeconds = .75f, testSeconds = 2f;
        [SerializeField] private float requestTimeout = 10f;

        public float WitnessReach => witnessReach;
        public float TestReach => testReach;
        public float GrantLifetime => grantLifetime;
        public float StandStillSeconds => standStillSeconds;
        public float TestSeconds => testSeconds;
        public float RequestTimeout => requestTimeout;
        /// <summary>
        /// Every default lies inside its range, for example witnessReach 6 within 1 to 15 and
        /// testReach 2.5 within 0.5 to 5; the coordinator rejects a manager whose asset fails this
        /// check.
        /// </summary>
        public bool IsValid =>
            Valid(witnessReach, 1f, 15f) && Valid(testReach, .5f, 5f) && Valid(grantLifetime, 5f, 180f)
            && Valid(standStillSeconds,.1f,3f) && Valid(testSeconds,.1f,10f) && Valid(requestTimeout,1f,30f);
        private static bool Valid(float value, float min, float max) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
    }
}
