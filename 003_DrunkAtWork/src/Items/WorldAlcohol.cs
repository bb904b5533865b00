/*
 * Places an alcohol item in the world. The id given to Initialize waits in pendingId until spawn,
 * when only the server copies it into a replicated variable; calls made after spawn never reach
 * InstanceId.
 */
using DrunkAtWork.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DrunkAtWork.Items
{
    [RequireComponent(typeof(NetworkObject))]
    public sealed class WorldAlcohol : NetworkBehaviour
    {
        [SerializeField] AlcoholDefinition definition;
        readonly NetworkVariable<ulong> instanceId = new NetworkVariable<ulong>();
        ulong pendingId;
        public AlcoholDefinition Definition => definition;
        public ulong InstanceId => instanceId.Value;
        public void Configure(AlcoholDefinition data) => definition = data;
        public void Initialize(ulong id) => pendingId = id;
        public override void OnNetworkSpawn()
        {
            if (IsServer) instanceId.Value = pendingId;
        }
    }
}
