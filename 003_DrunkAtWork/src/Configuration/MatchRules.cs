/*
 * Holds the match-wide tunables and a validator that reports the first rule they break;
 * MatchRulesAsset wraps one instance so it can be edited as an asset.
 */
using UnityEngine;

namespace DrunkAtWork.Configuration
{
    [System.Serializable]
    public sealed class MatchRules
    {
        public int MinimumPlayers = 3;
        public int MaximumPlayers = 6;
        public float RoundDurationSeconds = 900f;

        public int PersonalProductivityQuota = 30;
        public int OfficeQuotaPerWorker = 30;

        public float StartingDrunkenness = 40f;
        public float DrunkennessDepletionPerSecond = 0.2f;

        public int PocketCapacityUnits = 3;

        public int StrikesToTerminate = 3;
        /// <summary>
        /// Percentage at or above which a breathalyzer reading fails.
        /// </summary>
        public float BreathalyzerFailureThreshold = 50f;
        public float CrashOutRecoveryThreshold = 20f;

        public float EscapeHiddenDurationSeconds = 5f;

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, whose message goes into
        /// error; on success it returns true with an empty string.
        /// </summary>
        public bool TryValidate(out string error)
        {
            // A minimum of 2 also keeps MaximumPlayers at 2 or more, which the division in the
            // quota check relies on.
            if (MinimumPlayers < 2 || MaximumPlayers < MinimumPlayers)
            {
                error = "Player limits must allow at least one manager and one worker, with maximum >= minimum.";
            }
            else if (!IsFinite(RoundDurationSeconds) || RoundDurationSeconds <= 0f)
            {
                error = "Round duration must be finite and greater than zero.";
            }
            else if (PersonalProductivityQuota < 1
                || OfficeQuotaPerWorker < 1
                || OfficeQuotaPerWorker > int.MaxValue / MaximumPlayers)
            {
                error = "Productivity quotas must be positive and the office total must fit an integer.";
            }
            else if (!IsPercentage(StartingDrunkenness))
            {
                error = "Starting drunkenness must be finite and between 0 and 100.";
            }
            else if (!IsFinite(DrunkennessDepletionPerSecond) || DrunkennessDepletionPerSecond < 0f)
            {
                error = "Drunkenness depletion must be finite and nonnegative.";
            }
            else if (PocketCapacityUnits < 1)
            {
                error = "Each pocket must have at least one inventory unit.";
            }
            else if (StrikesToTerminate < 1)
            {
                error = "Termination must require at least one strike.";
            }
            else if (!IsPercentage(BreathalyzerFailureThreshold))
            {
                error = "Breathalyzer failure threshold must be finite and between 0 and 100.";
            }
            else if (!IsPercentage(CrashOutRecoveryThreshold))
            {
                error = "Crash-out recovery threshold must be finite and between 0 and 100.";
            }
            else if (!IsFinite(EscapeHiddenDurationSeconds) || EscapeHiddenDurationSeconds <= 0f)
            {
                error = "Escape hidden duration must be finite and greater than zero.";
            }
            else
            {
                error = string.Empty;
                return true;
            }

            return false;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Inclusive range from 0 to 100, rejecting NaN and infinities.
        /// </summary>
        private static bool IsPercentage(float value)
        {
            return IsFinite(value) && value >= 0f && value <= 100f;
        }
    }

    [CreateAssetMenu(fileName = "MatchRules", menuName = "Drunk at Work/Match Rules")]
    public sealed class MatchRulesAsset : ScriptableObject
    {
        [SerializeField]
        private MatchRules rules = new MatchRules();

        public MatchRules Rules => rules;
    }
}
