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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            CheckGrounded();
            CheckJump();
        }

        // No physics here: the grounded flag stays as it is and only the timers run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckGrounded()
        {
            if (isGrounded) { timeGrounded += Time.fixedDeltaTime; timeAirborne = 0f; }
            else { timeAirborne += Time.fixedDeltaTime; timeGrounded = 0f; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckJump() { }
    }

    public class Skateboard_Equippable : Equippable
    {
        public Skateboard SkateboardPrefab;
        public Skateboard ActiveSkateboard;
        public bool IsRiding;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }
}
