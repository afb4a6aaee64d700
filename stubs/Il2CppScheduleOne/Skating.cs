// Stand-in for the game's Il2CppScheduleOne.Skating (only what the mod uses).
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Skating
{
    public class SkateboardSettings : Il2CppSystem.Object
    {
        public float TopSpeed_Kmh;
        public float PushForceMultiplier;
        public float TurnForce;
        public float LateralFrictionForceMultiplier;
    }

    public class Skateboard : NetworkBehaviour
    {
        public float TopSpeed_Kmh;
        public float PushForceMultiplier;
        public float TurnForce;
        public float LateralFrictionForceMultiplier;
        public float HoverHeight;
        public float HoverRayLength;
        public LayerMask GroundDetectionMask;
        public SkateboardSettings CurentSettings;
        public Rigidbody Rb;
        public Player Rider;
        public bool isGrounded;
        public float timeGrounded;
        public float timeAirborne;

        private const float JumpSpeed = 4f;

        // The board starts out with the settings its fields give.
        private void Awake()
        {
            CurentSettings = new SkateboardSettings { TopSpeed_Kmh = TopSpeed_Kmh, PushForceMultiplier = PushForceMultiplier, TurnForce = TurnForce, LateralFrictionForceMultiplier = LateralFrictionForceMultiplier };
        }

        // Each physics step: ground check, then jump; the engine's physics step then carries the board by its velocity.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            CheckGrounded();
            CheckJump();
        }

        // Grounded while ground (GroundDetectionMask, not the board or its rider) lies within HoverRayLength below.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckGrounded()
        {
            var from = transform.position + Vector3.up * 0.5f;
            isGrounded = Physics.RaycastAll(from, Vector3.down, 0.5f + HoverRayLength, GroundDetectionMask, QueryTriggerInteraction.Ignore)
                .Any(h => h.collider != null && !h.collider.transform.IsChildOf(transform) && (Rider == null || !h.collider.transform.IsChildOf(Rider.transform)));
            if (isGrounded) { timeGrounded += Time.fixedDeltaTime; timeAirborne = 0f; }
            else { timeAirborne += Time.fixedDeltaTime; timeGrounded = 0f; }
        }

        // The rider jumps with Space while on the ground.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckJump()
        {
            if (isGrounded && Rb != null && Input.GetKeyDown(KeyCode.Space)) Rb.velocity += Vector3.up * JumpSpeed;
        }
    }

    public class Skateboard_Equippable : Equippable
    {
        public Skateboard SkateboardPrefab;
        public Skateboard ActiveSkateboard;
        public bool IsRiding;

        // A primary click gets on the board (a clone of SkateboardPrefab at the rider's feet) or off it again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!Input.GetKeyDown(KeyCode.Mouse0)) return;
            if (IsRiding) Dismount();
            else Mount();
        }

        void Mount()
        {
            var rider = GetComponentInParent<Player>(true);
            if (SkateboardPrefab == null || rider == null) return;
            var board = UnityEngine.Object.Instantiate(SkateboardPrefab, rider.transform.position, Quaternion.Euler(0f, rider.transform.eulerAngles.y, 0f));
            board.gameObject.SetActive(true);
            board.Rider = rider;
            ActiveSkateboard = board;
            IsRiding = true;
        }

        void Dismount()
        {
            if (ActiveSkateboard != null) UnityEngine.Object.Destroy(ActiveSkateboard.gameObject);
            ActiveSkateboard = null;
            IsRiding = false;
        }

        public override void Unequip()
        {
            Dismount();
            base.Unequip();
        }
    }
}
