/*
 * Runs a networked first-person player: the owning client reads keyboard and mouse and sends
 * throttled input to the server, and only the server moves the CharacterController. Role and seat
 * are network variables written by the server, and the role sets the body tint on every peer. Once
 * PlayerRestrictions reports the player terminated, local input stops and the owner's camera
 * follows another active player, chosen in seat order. The owner's camera is created on spawn and
 * destroyed on despawn, and the session is asked to capture and then release the view.
 */
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace DrunkAtWork.Networking
{
    [RequireComponent(typeof(NetworkObject), typeof(NetworkTransform), typeof(CharacterController))]
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Used both as the owner camera's local height and as the anchor height when spectating
        /// another player.
        /// </summary>
        public const float EyeHeight = 1.6f;
        public readonly NetworkVariable<PlayerRole> Role = new(PlayerRole.Worker);
        public readonly NetworkVariable<int> SeatIndex = new(-1);
        [SerializeField] private float movementSpeed = 4.0f;
        [SerializeField] private float lookSensitivity = 0.12f;
        [SerializeField] private float inputTimeoutSeconds = 0.4f;
        private CharacterController controller;
        private NetworkSession session;
        private Camera view;
        private Vector2 movement;
        /// <summary>
        /// lastInputTime is set on the server, nextSendTime is set on the owner, and yaw and pitch
        /// are the owner's look angles in degrees.
        /// </summary>
        private float verticalSpeed, lastInputTime, nextSendTime, yaw, pitch;
        private bool terminationApplied;
        private NetworkPlayer spectating;
        public Camera ViewCamera => view;
        /// <summary>
        /// The sqrMagnitude test means the stick length must exceed 0.1, and the last input must
        /// have arrived within inputTimeoutSeconds.
        /// </summary>
        public bool ServerWantsToMove => IsServer && Time.unscaledTime - lastInputTime <= inputTimeoutSeconds && movement.sqrMagnitude > 0.01f;
        public bool InteractionMovementLocked => PlayerRestrictions.MovementLocked(this);
        public bool IsTerminated => PlayerRestrictions.IsTerminated(this);
        /// <summary>
        /// False when there is no session or no workday manager, so gameplay counts as allowed in
        /// that case.
        /// </summary>
        public bool WorkdayGameplayBlocked => session != null && session.Workdays != null && !session.Workdays.GameplayAllowed;
        public NetworkPlayer Spectating => spectating;

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void StartWorkdayRpc(uint expected, bool quickTest) => session.Workdays.StartDay(this, expected, quickTest);

        [Rpc(SendTo.Server, RequireOwnership = true)]
        public void ReturnToSandboxRpc(uint expected) => session.Workdays.ReturnToSandbox(this, expected);

        public override void OnNetworkSpawn()
        {
            controller = GetComponent<CharacterController>();
            // Only the server simulates movement, so clients keep the controller disabled and
            // FixedUpdate returns early for them.
            controller.enabled = IsServer;
            session = FindFirstObjectByType<NetworkSession>();
            Role.OnValueChanged += RoleChanged;
            ApplyRoleColor();
            if (!IsOwner) return;

            view = new GameObject("First person view").AddComponent<Camera>();
            view.transform.SetParent(transform, false);
            view.transform.localPosition = new Vector3(0, EyeHeight, 0);
            view.nearClipPlane = 0.08f;
            view.fieldOfView = 75;
            var renderer = GetComponentInChildren<MeshRenderer>();
            // Hides the owner's own body from its camera while keeping its shadow.
            if (renderer != null) renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            session?.CaptureView();
        }

        public void SetSeat(SessionSeat seat)
        {
            // Network variables are written only by the server, so calls on clients do nothing.
            if (!IsServer) return;
            Role.Value = seat.Role;
            SeatIndex.Value = seat.Slot;
        }
        private void RoleChanged(PlayerRole before, PlayerRole after) => ApplyRoleColor();
        private void ApplyRoleColor()
        {
            var renderer = GetComponentInChildren<MeshRenderer>();
            if (renderer == null) return;
            // A property block overrides the colour per renderer without editing the shared
            // material.
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", Role.Value == PlayerRole.Manager
                ? new Color(0.95f, 0.55f, 0.2f)
                : new Color(0.2f, 0.65f, 0.85f));
            renderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            if (!IsSpawned || !IsOwner) return;
            Vector2 direction = Vector2.zero;
            var keyboard = Keyboard.current;
            // Escape is checked before the termination branch, so it works while spectating too.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) session?.ReleaseView();
            if (IsTerminated)
            {
                if (keyboard != null && keyboard.leftArrowKey.wasPressedThisFrame) CycleSpectator(-1);
                if (keyboard != null && keyboard.rightArrowKey.wasPressedThisFrame) CycleSpectator(1);
                return;
            }
            // Movement and look are read only while the cursor is locked; otherwise a zero
            // direction is sent, which stops the player.
            if (Cursor.lockState == CursorLockMode.Locked)
            {
                if (keyboard != null)
                {
                    // Holding W and D gives (1, 1) with length about 1.414, which the server
                    // clamps to 1.
                    float x = (keyboard.dKey.isPressed ? 1 : 0) - (keyboard.aKey.isPressed ? 1 : 0);
                    float z = (keyboard.wKey.isPressed ? 1 : 0) - (keyboard.sKey.isPressed ? 1 : 0);
                    direction = new Vector2(x, z);
                }
                if (Mouse.current != null)
                {
                    Vector2 delta = Mouse.current.delta.ReadValue();
                    // Yaw wraps into 0 to 360, and pitch is clamped to plus or minus 80 degrees.
                    yaw = Mathf.Repeat(yaw + delta.x * lookSensitivity, 360);
                    pitch = Mathf.Clamp(pitch - delta.y * lookSensitivity, -80, 80);
                }
            }
            // Limits sends to about 20 per second; frames in between only update the look angles.
            if (Time.unscaledTime < nextSendTime) return;
            nextSendTime = Time.unscaledTime + 0.05f;
            // A movement lock zeroes only the direction, so the heading still reaches the server.
            if (InteractionMovementLocked) direction = Vector2.zero;
            SubmitInputRpc(direction, yaw);
        }

        /// <summary>
        /// Unreliable delivery is enough because a fresh input follows every 0.05 seconds, well
        /// inside the 0.4 second timeout.
        /// </summary>
        [Rpc(SendTo.Server, RequireOwnership = true, Delivery = RpcDelivery.Unreliable)]
        private void SubmitInputRpc(Vector2 input, float heading)
        {
            // Rejected input leaves lastInputTime unchanged, so the timeout in FixedUpdate stops
            // the player.
            if (!IsValidInput(input, heading) || IsTerminated || WorkdayGameplayBlocked) return;
            movement = Vector2.ClampMagnitude(input, 1);
            transform.rotation = Quaternion.Euler(0, Mathf.Repeat(heading, 360), 0);
            lastInputTime = Time.unscaledTime;
        }
        /// <summary>
        /// The 2.01 limit admits a diagonal (1, 1), whose squared length is 2, with a little
        /// tolerance.
        /// </summary>
        public static bool IsValidInput(Vector2 input, float heading) =>
            IsFinite(input.x) && IsFinite(input.y) && IsFinite(heading) && input.sqrMagnitude <= 2.01f;
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private void FixedUpdate()
        {
            if (!IsSpawned || !IsServer || !controller.enabled) return;
            // Stale input stops the player if packets stop arriving.
            if (Time.unscaledTime - lastInputTime > inputTimeoutSeconds) movement = Vector2.zero;
            // A small downward speed keeps the controller pressed to the ground so isGrounded
            // stays true, instead of gravity piling up while standing.
            if (controller.isGrounded && verticalSpeed < 0) verticalSpeed = -2;
            // Gravity is 18 units per second squared.
            verticalSpeed += -18f * Time.fixedDeltaTime;
            Vector3 velocity = InteractionMovementLocked
                ? Vector3.zero
                : transform.rotation * new Vector3(movement.x, 0, movement.y) * movementSpeed;
            velocity.y = verticalSpeed;
            controller.Move(velocity * Time.fixedDeltaTime);
        }
        private void LateUpdate()
        {
            if (view == null) return;
            if (!IsTerminated)
            {
                view.transform.rotation = Quaternion.Euler(pitch, yaw, 0);
                return;
            }
            // Picks a new target when there is none, or when the current one has despawned or been
            // terminated.
            if (spectating == null || !spectating.IsSpawned || spectating.IsTerminated) CycleSpectator(1);
            if (spectating == null) return;
            Vector3 anchor = spectating.transform.position + Vector3.up * EyeHeight;
            // The offset is 2.2 behind and 0.35 above the target's eye, about 2.23 long.
            Vector3 desired = -spectating.transform.forward * 2.2f + Vector3.up * 0.35f;
            float distance = desired.magnitude;
            // The sphere cast checks all layers and ignores triggers; on a hit the camera stops
            // 0.05 short of the wall, never behind the anchor.
            if (Physics.SphereCast(anchor, 0.12f, desired.normalized, out var hit, distance, ~0, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0, hit.distance - 0.05f);
            view.transform.position = anchor + desired.normalized * distance;
            // Aims at a point 2 units ahead of the target at eye height.
            view.transform.rotation = Quaternion.LookRotation(
                anchor + spectating.transform.forward * 2 - view.transform.position);
        }

        public void ApplyTermination()
        {
            // The flag makes this run once, and only after the player is terminated.
            if (terminationApplied || !IsTerminated) return;
            terminationApplied = true;
            movement = Vector2.zero;
            verticalSpeed = 0;
            foreach (var collider in GetComponentsInChildren<Collider>()) collider.enabled = false;
            var body = GetComponentInChildren<MeshRenderer>();
            if (body != null) body.enabled = false;
        }

        public void CycleSpectator(int direction)
        {
            if (!IsOwner || !IsTerminated) return;
            // Sorting by seat keeps the cycling order stable between calls.
            var alive = FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None)
                .Where(p => p != this && p.IsSpawned && !p.IsTerminated)
                .OrderBy(p => p.SeatIndex.Value).ToArray();
            if (alive.Length == 0) { spectating = null; return; }
            int index = System.Array.IndexOf(alive, spectating);
            // With 3 players alive, index 2 and direction 1 give (2+1+3)%3 = 0, and index 0 and
            // direction -1 give 2; an unknown target always starts at index 0.
            spectating = alive[(index < 0 ? 0 : index + (direction < 0 ? -1 : 1) + alive.Length) % alive.Length];
        }

        private void OnGUI()
        {
            // The banner shows only to the terminated owner, outside batch mode, while workday
            // gameplay is allowed.
            if (Application.isBatchMode || !IsSpawned || !IsOwner || !IsTerminated || WorkdayGameplayBlocked) return;
            float width = Mathf.Min(620, Screen.width - 24), x = (Screen.width - width) / 2, y = 24;
            GUI.Box(new Rect(x, y, width, 140), string.Empty);
            GUI.Label(new Rect(x + 16, y + 12, width - 32, 24), "YOU'RE FIRED — SPECTATING");
            string target = spectating == null ? "Waiting for an active player" :
                $"Watching {spectating.Role.Value} {spectating.SeatIndex.Value + 1}";
            GUI.Label(new Rect(x + 16, y + 40, width - 32, 24), target);
            GUI.Label(new Rect(x + 16, y + 65, width - 32, 24), "Left / Right arrows switch players. Esc opens the session menu.");
            if (GUI.Button(new Rect(x + 16, y + 98, 130, 28), "Previous player")) CycleSpectator(-1);
            if (GUI.Button(new Rect(x + width - 146, y + 98, 130, 28), "Next player")) CycleSpectator(1);
        }

        public override void OnNetworkDespawn()
        {
            Role.OnValueChanged -= RoleChanged;
            // Only the owner captured the view on spawn, so only the owner releases it.
            if (IsOwner) session?.ReleaseView();
            if (view != null) Destroy(view.gameObject);
        }
    }
}
