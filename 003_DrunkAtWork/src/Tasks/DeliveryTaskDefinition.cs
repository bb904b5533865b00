/*
 * Designer-editable asset holding a delivery's name, deadline and reward; IsValid checks the full
 * ranges, since the inspector Min attributes set only lower bounds.
 */
using UnityEngine;

namespace DrunkAtWork.Tasks
{
    [CreateAssetMenu(menuName = "Drunk at Work/Document Delivery")]
    public sealed class DeliveryTaskDefinition : ScriptableObject
    {
        [SerializeField] string displayName = "Document delivery";
        [SerializeField, Min(1f)] float deadlineSeconds = 60f;
        [SerializeField, Min(1)] int productivityReward = 10;

        public string DisplayName => displayName;
        public float DeadlineSeconds => deadlineSeconds;
        public int ProductivityReward => productivityReward;
        /// <summary>
        /// Accepts deadlines from 1 to 600 seconds and rewards from 1 to 10000 points.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(displayName) && !float.IsNaN(deadlineSeconds) &&
            !float.IsInfinity(deadlineSeconds) && deadlineSeconds >= 1f && deadlineSeconds <= 600f &&
            productivityReward >= 1 && productivityReward <= 10000;
    }
}
