using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Peak.Bazooka
{
    // Blast knockback for characters, with a full knockout for mushroom zombies.
    public class GunCharacterLaunch : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Knockout length used outside this class; internal so other code can read it.
        /// </summary>
        internal const float BlastRagdollSeconds = 2f;

        /// <summary>
        /// Knockback scale at strength 0; strength 1 gives the full knockback.
        /// </summary>
        private const float EdgeShove = 0.4f; // off-centre hit: shoved only this much
        private const float ShoveUp = 0.8f; // ...plus a little lift
        /// <summary>
        /// Looked up by name at load; null when the type is absent, and then nothing counts as a
        /// zombie.
        /// </summary>
        private static readonly System.Type ZombieType = GameCompat.FindType(GameCompat.ZombieTypeName);

        public static bool IsZombie(Character character)
        {
            return ZombieType != null && character.GetComponent(ZombieType) != null;
        }

        /// <summary>
        /// Only the owner of a zombie acts on a blast; other receivers return at once.
        /// </summary>
        [PunRPC]
        public void RPC_BazookaBlast(Vector3 direction, float strength, float knockback, int shotId, PhotonMessageInfo info)
        {
            var character = GetComponent<Character>();
            if (character == null || !character.photonView.IsMine || !IsZombie(character)
                || !ShootableRules.Zombies.Enabled)
                return;

            // A hit whose shot is not known yet is deferred until the shot arrives.
            // A false return means the hit was deferred or already used; the deferred action runs
            // the blast later, so it must not run here too.
            if (!ShotLedger.TryConsumeOrDeferHit(info.Sender, shotId, character.photonView.ViewID,
                    () => Blast(direction, strength, knockback)))
                return;

            Blast(direction, strength, knockback);
        }

        private bool heldDown;
        private Coroutine flightRoutine;
        private float flightStarted;
        /// <summary>
        /// Clamp value for sinceGrounded during flight, so the character counts as just off the
        /// ground while airborne.
        /// </summary>
        private const float FlightSinceGrounded = 0.21f;
        internal bool Silenced { get; private set; }

        /// <summary>
        /// Only the local, living, standing character can fly; a character already falling keeps
        /// its fall.
        /// </summary>
        internal void BeginRocketFlight(Vector3 velocityChange)
        {
            var character = GetComponent<Character>();
            if (character == null || !character.IsLocal || character.data.dead || character.data.fallSeconds > 0f)
                return;

            RocketFlight.Begin(character);

            // Push along the rocket direction; any velocity opposing that direction is cancelled first.
            Vector3 rise = velocityChange.normalized;
            // Only the opposing part of the current velocity is cancelled. For example, falling at
            // -10 with an upward rocket gives against -10, so the shove adds 10 extra upward.
            float against = Mathf.Min(0f, Vector3.Dot(character.data.avarageVelocity, rise));
            Vector3 shove = velocityChange - rise * against;

            // Every rag-doll part and the held item get the same change.
            foreach (var part in character.refs.ragdoll.partList)
            {
                var rb = part != null ? part.Rig : null;
                if (rb != null && !rb.isKinematic)
                    rb.linearVelocity += shove;
            }
            var held = character.data.currentItem != null ? character.data.currentItem.rig : null;
            if (held != null && !held.isKinematic)
                held.linearVelocity += shove;

            // Resets the jump timer so the launch counts as a fresh jump.
            character.data.sinceJump = 0f;

            character.refs.movement.CapFallDamage(0f, 2f);
            flightStarted = Time.time;
            // A second rocket during flight only restarts the clock; the running coroutine picks
            // up the new flightStarted.
            if (flightRoutine == null)
                flightRoutine = StartCoroutine(RocketFlightRoutine(character));
        }

        private IEnumerator RocketFlightRoutine(Character character)
        {
            // One wait object is reused for every fixed step, so each tick allocates nothing.
            var step = new WaitForFixedUpdate();
            while (true)
            {
                yield return step;
                if (!KeepFlying(character, Time.time - flightStarted))
                    break;

                // NOT sticky: as soon as the character is seen on the ground, the flight ends and
                // normal grounded behaviour applies again.
                if (character.data.sinceGrounded > FlightSinceGrounded)
                    character.data.sinceGrounded = FlightSinceGrounded;
                character.refs.movement.CapFallDamage(0f, 2f);
            }

            // Cleared before End so a later BeginRocketFlight starts a new coroutine.
            flightRoutine = null;
            RocketFlight.End();
        }

        // Decided entirely from the character's OWN state and the clock.
        private static bool KeepFlying(Character character, float seconds)
        {
            if (character == null)
                return false;
            var d = character.data;
            // A flight ends after 15s at the latest.
            if (d.dead || d.passedOut || d.fullyPassedOut || d.fallSeconds > 0f || d.carrier != null
                || d.isClimbing || d.isRopeClimbing || d.isVineClimbing || seconds > 15f)
                return false;

            return !d.isGrounded;
        }

        /// <summary>
        /// A destroyed character must not leave the shared flight state set.
        /// </summary>
        private void OnDestroy()
        {
            var character = GetComponent<Character>();
            if (RocketFlight.IsFlying(character))
                RocketFlight.End();
        }

        public void Blast(Vector3 direction, float strength, float knockback)
        {
            var character = GetComponent<Character>();
            if (character == null || !character.photonView.IsMine || character.data.dead)
                return;

            // Out-of-range strength would push the Lerp calls past their ends.
            strength = Mathf.Clamp01(strength);

            // Ragdoll it so the impulse isn't stifled by joints - longer (1.5..3.0s) the harder the hit.
            character.Fall(Mathf.Lerp(1.5f, 3f, strength), 0f);
            character.data.currentRagdollControll = 0f;

            // Central hits hurl it, edge hits only rock it - then shove every part.
            float impulse = Mathf.Clamp(knockback, 0f, 60f) * Mathf.Lerp(EdgeShove, 1f, strength);
            // The lift is added before normalizing, so the push always climbs a little even on a
            // flat or downward hit.
            Vector3 shove = (direction.normalized + Vector3.up * ShoveUp).normalized * impulse;
            foreach (var p in character.refs.ragdoll.partList)
            {
                var rb = p != null ? p.Rig : null;
                if (rb != null && !rb.isKinematic)
                    rb.linearVelocity += shove;
            }

            if (IsZombie(character))
                KnockDown(character);
        }

        /// <summary>
        /// Runs after the game's own updates each frame so the knockout state set by the game is
        /// overwritten again.
        /// </summary>
        private void LateUpdate()
        {
            if (!heldDown)
                return;

            var character = GetComponent<Character>();
            if (character == null || !character.photonView.IsMine)
                return;

            // A kill ends the knockout, and the other clients are told so.
            if (character.data.dead)
            {
                heldDown = false;
                BroadcastShotState();
                return;
            }

            HoldDown(character);
        }

        private void KnockDown(Character character)
        {
            heldDown = true;
            character.PassOutInstantly();
            HoldDown(character);
            Silence();
            BroadcastShotState();
        }

        private void BroadcastShotState()
        {
            if (PhotonNetwork.InRoom && photonView != null)
                photonView.RPC(nameof(RPC_BazookaZombieShotState), RpcTarget.Others, heldDown);
        }

        [PunRPC]
        public void RPC_BazookaZombieShotState(bool down, PhotonMessageInfo info)
        {
            // Only the view's owner may change the held-down state; other senders are ignored.
            if (info.Sender == null || info.Sender != photonView.Owner)
                return;

            // Silence is never undone here, so a later false keeps it muted.
            heldDown = down;
            if (down)
                Silence();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // A late joiner would otherwise hear and see the zombie as awake; only the owner
            // sends, and only while it is held down.
            if (photonView != null && photonView.IsMine && heldDown)
                photonView.RPC(nameof(RPC_BazookaZombieShotState), newPlayer, heldDown);
        }

        private void Silence()
        {
            // Runs once; muting again would stop nothing new.
            if (Silenced)
                return;
            Silenced = true;
            // The true argument includes inactive children, so sources enabled later stay muted
            // too.
            foreach (var source in GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.mute = true;
            }
        }

        private static void HoldDown(Character character)
        {
            // Keep it drowsy and passed out while it is held down.
            character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 1f, false);
            character.data.passedOut = true;
            character.data.fullyPassedOut = true;

            // Re-arm the fall timer before it runs out.
            if (character.data.fallSeconds < 1f)
                character.data.fallSeconds = 5f;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class GunPatch
    {
        // Add the launch component to every character.
        [HarmonyPostfix]
        private static void AddLaunch(Character __instance)
        {
            // Both components go on the character object, so every client has them on every
            // character.
            __instance.gameObject.AddComponent<GunCharacterLaunch>();
            // The script is per-player, kept on the body so photonView lands on the character's view.
            __instance.gameObject.AddComponent<BazookaShooter>();
        }
    }
}
