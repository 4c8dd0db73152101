using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Peak.Bazooka
{
    // While a player rides a rocket, the game's drag and movement forces on
    // body parts and on the held item are replaced: drag is applied relative to
    // the player's speed-capped bulk velocity, and movement becomes a limited
    // air acceleration toward the player's input.
    internal static class RocketFlight
    {
        // Speed cap applied to the player's bulk velocity during flight.
        internal const float MaxSpeed = 40f;

        internal static bool IsFlying(Character character)
        {
            // A null character never matches, and only one character can be the rider at a time.
            return !(flyer is null) && ReferenceEquals(character, flyer);
        }

        /// <summary>
        /// The current rider, or null when nobody is flying.
        /// </summary>
        static Character flyer;

        static readonly List<(Rigidbody Rig, CollisionDetectionMode Mode)> savedModes =
            new List<(Rigidbody, CollisionDetectionMode)>();

        internal static void Begin(Character character)
        {
            // A second Begin for the same rider is ignored, so the saved modes are not overwritten
            // with ContinuousDynamic.
            if (IsFlying(character))
            {
                return;
            }
            // Any previous rider's collision modes are restored before the new rider's are saved.
            End();
            flyer = character;

            // Continuous collision detection on every body part for the flight;
            // the previous modes are saved and restored by End.
            foreach (Bodypart part in character.refs.ragdoll.partList)
            {
                Rigidbody rig = part != null ? part.Rig : null;
                // Missing body parts or rigidbodies are skipped, so they are neither saved nor
                // restored.
                if (rig == null)
                {
                    continue;
                }
                savedModes.Add((rig, rig.collisionDetectionMode));
                rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            }
        }

        /// <summary>
        /// Restore the collision detection modes Begin changed and end the flight.
        /// </summary>
        internal static void End()
        {
            foreach ((Rigidbody rig, CollisionDetectionMode mode) in savedModes)
            {
                // Rigidbodies destroyed since Begin are skipped.
                if (rig != null)
                {
                    rig.collisionDetectionMode = mode;
                }
            }
            savedModes.Clear();
            flyer = null;
        }

        /// <summary>
        /// The character's average velocity clamped to <see cref="MaxSpeed"/>;
        /// the unclamped value is returned in <paramref name="raw"/>.
        /// </summary>
        static Vector3 Bulk(Character character, out Vector3 raw)
        {
            raw = character.data.avarageVelocity;
            return Vector3.ClampMagnitude(raw, MaxSpeed);
        }

        /// <summary>
        /// Applies drag to a rigidbody's velocity relative to the player's
        /// clamped bulk velocity, and to its angular velocity.
        /// </summary>
        internal static void BulkPreservingDrag(Character character, Rigidbody rig, float drag)
        {
            // Kinematic bodies are moved by their transform, so their velocity is left alone.
            if (rig.isKinematic)
            {
                return;
            }
            Vector3 bulk = Bulk(character, out Vector3 raw);
            // Each body keeps its offset from the raw bulk velocity, scaled by drag, on top of the
            // capped bulk. With raw 50, capped 40, body 52 and drag 0.9, the result is 40 + 2 ×
            // 0.9 = 41.8.
            rig.linearVelocity = bulk + (rig.linearVelocity - raw) * drag;
            rig.angularVelocity *= drag;
        }

        // Target speed of the rider's air acceleration at full input.
        const float AirWishSpeed = 6f;

        /// <summary>
        /// The rider's air acceleration this physics step: toward the horizontal
        /// movement input, only up to the wish speed along that direction, and
        /// limited to Plugin.JumpAirControl per second.
        /// </summary>
        internal static Vector3 AirAcceleration(Character character)
        {
            Vector3 input = character.data.worldMovementInput_Lerp;
            input.y = 0f;
            // The input is capped at length 1, and anything under 0.05 counts as no input.
            float strength = Mathf.Clamp01(input.magnitude);
            if (strength < 0.05f)
            {
                return Vector3.zero;
            }
            Vector3 wishDirection = input.normalized;
            // This is the speed still missing along the input. At full input with 4 already along
            // it, the headroom is 6 − 4 = 2.
            float headroom = AirWishSpeed * strength
                - Vector3.Dot(character.data.avarageVelocity, wishDirection);
            if (headroom <= 0f)
            {
                return Vector3.zero;
            }
            float fixedDeltaTime = Time.fixedDeltaTime;
            // The velocity gained in one step is at most the headroom, so acceleration alone never
            // pushes past the wish speed. Dividing by the step turns that velocity change into an
            // acceleration. With a 0.02 s step and a headroom of 0.05 below JumpAirControl × 0.02,
            // the result is 2.5.
            return wishDirection * (Mathf.Min(Plugin.JumpAirControl * fixedDeltaTime, headroom) / fixedDeltaTime);
        }
    }

    /// <summary>
    /// Body part drag during flight: applied relative to the bulk velocity,
    /// blended by the character's ragdoll control.
    /// </summary>
    [HarmonyPatch(typeof(Bodypart), nameof(Bodypart.Drag))]
    static class RocketFlightBodyDragPatch
    {
        static bool Prefix(Bodypart __instance, float drag, bool ignoreRagdoll)
        {
            Character character = __instance.character;
            if (ignoreRagdoll || !RocketFlight.IsFlying(character))
            {
                return true;
            }
            // With ragdoll control 0 the factor is 1, so there is no drag. With full control it is
            // the game's drag.
            RocketFlight.BulkPreservingDrag(character, __instance.rig,
                Mathf.Lerp(1f, drag, character.data.currentRagdollControll));
            // False skips the game's own Drag.
            return false;
        }
    }

    /// <summary>
    /// Body part movement force during flight: replaced by the rider's air
    /// acceleration.
    /// </summary>
    [HarmonyPatch(typeof(Bodypart), nameof(Bodypart.AddMovementForce))]
    static class RocketFlightBodyMovePatch
    {
        static bool Prefix(Bodypart __instance, float movementForce)
        {
            Character character = __instance.character;
            if (!RocketFlight.IsFlying(character))
            {
                return true;
            }
            // The game's movement force is never applied while flying. A force of zero or less
            // adds nothing.
            if (movementForce > 0f)
            {
                __instance.AddForce(RocketFlight.AirAcceleration(character), ForceMode.Acceleration);
            }
            return false;
        }
    }

    /// <summary>
    /// Gravity while flying and not grounded: straight down at Plugin.JumpGravity.
    /// </summary>
    [HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.GetGravityForce))]
    static class RocketFlightGravityPatch
    {
        static void Postfix(CharacterMovement __instance, ref Vector3 __result)
        {
            Character character = __instance.character;
            // While grounded, the game's own gravity is kept.
            if (RocketFlight.IsFlying(character) && !character.data.isGrounded)
            {
                __result = Vector3.down * Plugin.JumpGravity;
            }
        }
    }

    /// <summary>
    /// Held item drag during flight: applied relative to the bulk velocity.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.AddDrag))]
    static class RocketFlightItemDragPatch
    {
        static bool Prefix(CharacterItems __instance, float drag, float factor)
        {
            Character character = __instance.character;
            // The item is only looked up for the rider. Everyone else, and a rider without an item
            // rigidbody, falls through to the game's method.
            Item item = RocketFlight.IsFlying(character) ? character.data.currentItem : null;
            Rigidbody rig = item != null ? item.rig : null;
            if (rig == null)
            {
                return true;
            }
            RocketFlight.BulkPreservingDrag(character, rig,
                factor != 1f ? Mathf.Lerp(1f, drag, factor) : drag);
            return false;
        }
    }

    /// <summary>
    /// Held item movement force during flight is replaced by the rider's air acceleration.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.AddMovementForce))]
    static class RocketFlightItemMovePatch
    {
        static bool Prefix(CharacterItems __instance, float movementForce)
        {
            Character character = __instance.character;
            Item item = RocketFlight.IsFlying(character) ? character.data.currentItem : null;
            Rigidbody rig = item != null ? item.rig : null;
            if (rig == null)
            {
                return true;
            }
            if (movementForce > 0f)
            {
                rig.AddForce(RocketFlight.AirAcceleration(character), ForceMode.Acceleration);
            }
            return false;
        }
    }
}
