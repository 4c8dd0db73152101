using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace Peak.Bazooka;

/// <summary>
/// One per character that wields a bazooka. It launches the visible rocket and turns each impact into a local blast or a server-requested result. A peer's report alone never changes a world target: the host checks each shot against the ledger before applying it.
/// </summary>
public class BazookaShooter : MonoBehaviourPun
{
    /// <summary>
    /// Injury a scout takes from a hit, at full strength.
    /// </summary>
    const float ScoutInjury = 0.4f;

    /// <summary>
    /// A loose item's slowest blast flight, at the edge of the radius.
    /// </summary>
    const float LooseItemMinSpeed = 4f;

    /// <summary>
    /// A loose item's fastest blast flight, point-blank.
    /// </summary>
    const float LooseItemMaxSpeed = 14f;

    /// <summary>
    /// Set once in Awake from the same GameObject; ApplyBlast does nothing while it is null.
    /// </summary>
    Character character;

    internal Character Character => character;

    void Awake()
    {
        character = GetComponent<Character>();
    }

    /// <summary>
    /// Online, the RPC goes to all, the sender included, so the shooter's own rocket also spawns
    /// through RPC_LaunchRocket and is never spawned twice here. Offline the rocket spawns directly
    /// and always reports its own impact.
    /// </summary>
    internal void LaunchRocket(Vector3 origin, Vector3 forward, int shotId)
    {
        if (PhotonNetwork.InRoom)
        {
            photonView.RPC(nameof(RPC_LaunchRocket), RpcTarget.All, origin, forward, shotId);
            return;
        }

        SpawnRocket(origin, forward, shotId, reportsImpact: true);
    }

    [PunRPC]
    void RPC_LaunchRocket(Vector3 origin, Vector3 forward, int shotId, PhotonMessageInfo info)
    {
        if (!FromOwner(info)) return;

        // Every peer flies a visible rocket, but only the owning client's copy reports an impact,
        // so each shot detonates once.
        SpawnRocket(origin, forward, shotId, reportsImpact: photonView.IsMine);
    }

    bool FromOwner(PhotonMessageInfo info)
    {
        // Offline, PhotonMessageInfo is a default struct whose Sender is null - comparing a null sender to the owner
        // says false and would drop the LOCAL rocket's RPC forever
        return !PhotonNetwork.InRoom || (info.Sender != null && info.Sender == photonView.Owner);
    }

    void SpawnRocket(Vector3 origin, Vector3 forward, int shotId, bool reportsImpact)
    {
        // Build the rocket model, falling back to the warhead in the bazooka bundle or a plain primitive.
        GameObject visual = BuildRocketVisual();
        visual.transform.position = origin;

        var rocket = visual.AddComponent<BazookaRocket>();
        rocket.Shooter = this;
        rocket.ShotId = shotId;
        rocket.ReportsImpact = reportsImpact;
        rocket.Launch(origin, forward, Plugin.MuzzleVelocity);
    }

    static GameObject BuildRocketVisual()
    {
        // RocketModel.Create may return null, in which case the bundle's Shell or a sphere stands
        // in.
        GameObject rocket = RocketModel.Create();
        if (rocket != null)
        {
            rocket.name = "BazookaRocket";
            return rocket;
        }

        // Prefer the "Shell" warhead model shipped in the bazooka bundle. Keep its renderers and visual children, but remove its colliders.
        GameObject prefab = Plugin.BazookaPrefab;
        Transform shell = null;
        if (prefab != null)
        {
            // Includes inactive children, since the Shell may be disabled inside the prefab.
            foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child.name == BazookaPaint.ShellName) { shell = child; break; }
            }
        }

        GameObject visual;
        if (shell != null)
        {
            visual = UnityEngine.Object.Instantiate(shell.gameObject);
            visual.SetActive(true);
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }
            // A collider left on the visual could be struck by the rocket's own impact test or by
            // other physics queries.
            foreach (Collider col in visual.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(col);
            }
        }
        else
        {
            visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.transform.localScale = Vector3.one * 0.22f;
            // The primitive's built-in collider is removed for the same reason as the Shell's.
            UnityEngine.Object.Destroy(visual.GetComponent<Collider>());
            // Tint it like the bazooka so the primitive still reads as a projectile of that weapon.
            MeshRenderer src = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            var rend = visual.GetComponent<MeshRenderer>();
            if (rend != null && src != null) rend.sharedMaterial = src.sharedMaterial;
        }

        visual.name = "BazookaRocket";
        return visual;
    }

    internal void DetonateRocket(int shotId, Vector3 point, Vector3 direction)
    {
        // The RPC also reaches the shooter, so the explosion effect plays once on every client,
        // this one included.
        if (PhotonNetwork.InRoom)
            photonView.RPC(nameof(RPC_RocketExplode), RpcTarget.All, point, shotId);
        else
            PlayExplosion(point);
        // The blast itself runs only here, on the detonating client, and never inside the RPC.
        ApplyBlast(shotId, point, direction);
    }

    [PunRPC]
    void RPC_RocketExplode(Vector3 point, int shotId, PhotonMessageInfo info)
    {
        if (!FromOwner(info)) return;

        PlayExplosion(point);
        // Remote copies of this shot's rocket are removed by matching shooter and shot id, since
        // they carry no network identity of their own.
        foreach (BazookaRocket rocket in FindObjectsByType<BazookaRocket>(FindObjectsSortMode.None))
        {
            if (rocket != null && rocket.Shooter == this && rocket.ShotId == shotId)
            {
                UnityEngine.Object.Destroy(rocket.gameObject);
            }
        }
    }

    static void PlayExplosion(Vector3 point)
    {
        if (Plugin.ExplosionPrefab != null)
        {
            GameObject fx = UnityEngine.Object.Instantiate(Plugin.ExplosionPrefab, point, Quaternion.identity);

            // Scale the whole effect to the configured radius, so the cloud stays inside the area the blast reaches.
            float scale = Plugin.ExplosionRadius / Plugin.DynamiteExplosionRadius;
            fx.transform.localScale = Vector3.one * scale;

            var ball = fx.GetComponent<ExplosionEffect>() ?? fx.GetComponentInChildren<ExplosionEffect>();
            if (ball != null)
            {
                // The effect's own sphere is sized in world units and is not scaled by the parent, so scale it by the same factor.
                ball.baseScale *= scale;
                ball.explosionRadius = Plugin.ExplosionRadius;
                // One burst rather than a cascade.
                ball.explosionPointCount = 1;
                ball.subExplosionPointCount = 0;
                ball.minDelay = 0f;
                ball.maxDelay = 0f;
            }

            float volume = Plugin.ExplosionVolume;
            foreach (AudioSource src in fx.GetComponentsInChildren<AudioSource>(true))
            {
                src.volume *= volume;
                // Sources that already started playing at the old volume are restarted so the new
                // volume is heard from the start.
                if (src.isPlaying) { src.Stop(); src.Play(); }
            }

            fx.SetActive(true);
            // The effect is destroyed after 7 seconds no matter how long its particles or audio
            // last.
            UnityEngine.Object.Destroy(fx, Plugin.ExplosionCleanupSeconds);
        }

        GamefeelHandler.instance.AddPerlinShakeProximity(point, Plugin.ExplosionShake, 0.2f, 15f, 10f);
        // Runs on every client that plays the explosion, and each blasts only the items it owns.
        BlastLooseItems(point);
    }

    /// <summary>
    /// Knocks loose items clear of the impact point and finishes cooking any that were cooking.
    /// </summary>
    static void BlastLooseItems(Vector3 point)
    {
        float radius = Plugin.BlastReach;
        var seen = new HashSet<Item>();

        // HelperFunctions.DefaultMask is the layers items live on.
        foreach (Collider col in Physics.OverlapSphere(point, radius, HelperFunctions.DefaultMask, QueryTriggerInteraction.Ignore))
        {
            Item item = col != null ? col.GetComponentInParent<Item>() : null;
            if (item == null || item.itemState != ItemState.Ground) continue;

            // Owner only: the owner syncs the rigidbody to the network, so a force applied elsewhere would be overwritten. Each client blasts its own loose items, so no item is pushed twice.
            if (!item.photonView.IsMine) continue;
            // One item can return several colliders; the set makes sure each is pushed and cooked
            // only once.
            if (!seen.Add(item)) continue;

            if (item.cooking != null) item.cooking.FinishCooking();

            // Cooking finishes before this check, so kinematic or rigidbody-less items are still
            // cooked, just not pushed.
            if (item.rig == null || item.rig.isKinematic) continue;

            Vector3 awayDir = item.Center() - point;
            // Example with a reach of 5: an item 1 away gives a closeness of 0.8, a speed of 4 +
            // 0.8 × 10 = 12 before the knockback scale.
            float closeness = Mathf.Clamp01(1f - awayDir.magnitude / radius);
            // Points straight up when the item sits exactly on the impact point, where the away
            // vector has no direction.
            Vector3 liftDir = (awayDir.sqrMagnitude < 0.0001f ? Vector3.up : awayDir.normalized + Vector3.up * 0.6f).normalized;

            // VelocityChange: mass-independent. At the edge of the radius the kick is LooseItemMinSpeed, point-blank LooseItemMaxSpeed, both scaled by the knockback setting.
            item.rig.AddForce(liftDir * (Mathf.Lerp(LooseItemMinSpeed, LooseItemMaxSpeed, closeness) * Plugin.KnockbackScale), ForceMode.VelocityChange);
        }
    }

    void ApplyBlast(int shotId, Vector3 point, Vector3 fallbackDirection)
    {
        // Only the shooting character's client applies the blast, which ties every hit to its own shot.
        if (character == null || !character.IsLocal) return;

        // The self blast comes first and is not part of the target sweep, which skips the
        // shooter's own colliders.
        ApplySelfBlast(character, point);

        // One best target per character, drawn from any of its colliders.
        var targets = new Dictionary<int, (Collider collider, Vector3 point, float distance)>();
        int layerMask = HelperFunctions.CharacterAndDefaultMask | ShotTargetRegistry.ExtraLayerMask;
        int terrainMask = HelperFunctions.terrainMapMask.value;
        float gameplayRadius = Plugin.BlastReach;

        // Triggers are collected too, so bodies made only of trigger colliders can still be hit.
        foreach (Collider col in Physics.OverlapSphere(point, gameplayRadius, layerMask, QueryTriggerInteraction.Collide))
        {
            if (col == null) continue;

            // Terrain and map geometry is never a target.
            if ((1 << col.gameObject.layer & terrainMask) != 0) continue;

            Character hitCharacter = col.GetComponentInParent<Character>();
            if (hitCharacter == character) continue;

            int key;
            if (hitCharacter != null) key = hitCharacter.GetInstanceID();
            else
            {
                // A body without a Character is keyed by its owning view so all its colliders boil down to one target.
                var owningView = col.GetComponentInParent<PhotonView>();
                // A ViewID of 0 means no network identity, so the collider itself becomes the key.
                key = owningView != null && owningView.ViewID != 0 ? owningView.ViewID : col.GetInstanceID();
            }

            Vector3 closest = col.transform.position;
            // ClosestPoint throws for some collider types, such as non-convex mesh colliders; the
            // transform position stands in.
            try { closest = col.ClosestPoint(point); }
            catch (Exception) { }

            float distance = Vector3.Distance(closest, point);
            if (!targets.TryGetValue(key, out var best) || distance < best.distance)
                targets[key] = (col, closest, distance);
        }

        // Set before the hits so TryHit can read the blast centre for this shot.
        BazookaCombat.BlastPoint = point;
        foreach (var target in targets.Values)
        {
            Collider col = target.collider;
            Vector3 closest = target.point;
            float distance = target.distance;

            Vector3 direction = closest - point;
            // When the closest point falls on the blast centre, the rocket's travel direction
            // stands in for the push direction.
            direction = direction.sqrMagnitude < 0.0001f ? fallbackDirection : direction.normalized;

            // Linear falloff: full strength at the centre, 0 at the edge of the reach.
            float strength = Mathf.Clamp01(1f - distance / gameplayRadius);

            BazookaCombat.TryHit(col, character, this, shotId, closest, direction, strength);
        }
    }

    [PunRPC]
    public void RPC_GunImpact(Player hitPlayer, Vector3 direction, float strength, float knockback, int shotId, PhotonMessageInfo info)
    {
        if (hitPlayer == null || !hitPlayer.IsLocal) return;

        Character local = Character.localCharacter;
        if (local == null) return;

        // The hit waits for the shot's confirmation in the ledger, or is rejected when the ledger proves it invalid.
        // Returns true only when the hit may apply now; a deferred hit runs later through the
        // callback, and a rejected one never runs.
        if (!ShotLedger.TryConsumeOrDeferHit(info.Sender, shotId, local.photonView.ViewID,
                () => ApplyGunImpact(local, direction, strength, knockback))) return;
        ApplyGunImpact(local, direction, strength, knockback);
    }

    static void ApplyGunImpact(Character local, Vector3 direction, float strength, float knockback)
    {
        // Nothing happens to scouts when they are not shootable or in rocket-jump mode. Strength is
        // clamped at the application site, like every other reported value.
        if (!ShootableRules.Scouts.Enabled || Plugin.RocketJumpMode) return;

        strength = Mathf.Clamp01(strength);
        local.GetComponent<GunCharacterLaunch>().Blast(direction, strength, knockback);

        // Injury runs from half of ScoutInjury at the edge to the full amount point-blank: 0.2 to
        // 0.4.
        local.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, ScoutInjury * Mathf.Lerp(0.5f, 1f, strength)));
    }

    [PunRPC]
    public void RPC_HostShootTarget(int viewId, int kind, int shotId, int extra, PhotonMessageInfo info)
    {
        // Only the host applies world results.
        if (!PhotonNetwork.IsMasterClient) return;

        // Each reported shot id must be valid for this peer and is consumed once.
        if (!ShotLedger.TryConsumeShot(info.Sender, shotId, viewId)) return;

        PhotonView view = PhotonView.Find(viewId);
        if (view != null) BazookaCombat.HostApply(view, (ShotTargetKind)kind, this, extra);
    }

    [PunRPC]
    public void RPC_ApplyWorldDefeat(int viewId, int kind, int extra, PhotonMessageInfo info)
    {
        // World results are accepted only when sent by the host.
        if (info.Sender == null || !info.Sender.IsMasterClient) return;
        BazookaCombat.ClientApplyDefeat(PhotonView.Find(viewId), (ShotTargetKind)kind, extra);
    }

    [PunRPC]
    public void RPC_ShotEffect(int viewId, int kind, int extra, Vector3 push, int variant, PhotonMessageInfo info)
    {
        if (info.Sender == null || !info.Sender.IsMasterClient) return;
        BazookaCombat.ApplyEffect(PhotonView.Find(viewId), (ShotTargetKind)kind, extra, push, variant);
    }

    // The shooter's own blast: a launch and an injury scaled by closeness, or a rocket jump in rocket-jump mode.
    static void ApplySelfBlast(Character shooter, Vector3 point)
    {
        // A dead shooter takes neither knockback nor a rocket jump.
        if (shooter.data.dead)
        {
            return;
        }

        // Distance is to the nearest body collider, not the center, so a blast against the body counts as point-blank.
        Vector3 center = shooter.Center;
        float distance = NearestBlastDistance(shooter, point, center);
        Vector3 away = center - point;
        // Straight up when the blast lands exactly at the body centre.
        if (away.sqrMagnitude < 0.0001f) away = Vector3.up;

        if (Plugin.RocketJumpMode)
        {
            RocketJump(shooter, distance, away.normalized);
            return;
        }

        float radius = Plugin.BlastReach;
        if (distance > radius)
        {
            return;
        }

        float closeness = 1f - distance / radius;
        // Squared falloff, so a blast halfway to the edge gives a quarter of the launch speed.
        float selfBlast = closeness * closeness;
        shooter.Fall(GunCharacterLaunch.BlastRagdollSeconds, 0f);

        // The force is divided by the fixed time step so the launch speed is reached in one physics step.
        float launchSpeed = Plugin.SelfKnockback * selfBlast;
        if (launchSpeed > 0.01f)
        {
            Vector3 launchDir = (away.normalized + Vector3.up * Plugin.SelfKnockbackUp).normalized;
            // Example: a launch speed of 10 at a 0.02 s step applies a force of 500.
            shooter.AddForce(launchDir * (launchSpeed / Time.fixedDeltaTime), 1f, 1f);
        }

        // Injury goes from half SelfDamage at the edge to full point-blank, while the launch uses
        // the squared falloff.
        float injury = Plugin.SelfDamage * Mathf.Lerp(0.5f, 1f, closeness);
        if (injury > 0.0001f)
        {
            shooter.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, injury));
        }
    }

    static void RocketJump(Character shooter, float distance, Vector3 away)
    {
        float radius = Plugin.BlastReach;
        // The launch drops linearly to half strength at the edge of the reach, never to zero
        // inside it.
        float launch = Plugin.JumpLaunchSpeed * (1f - 0.5f * (distance / radius));
        if (distance > radius || launch < 0.01f) return;

        Vector3 jump = (away + Vector3.up * Plugin.JumpLaunchUp).normalized;
        shooter.GetComponent<GunCharacterLaunch>()?.BeginRocketFlight(jump * launch);
    }

    /// <summary>
    /// Distance from the shot point to the shooter's own body, measured to its nearest ragdoll collider point. Falls back to the character center when the bodypart list is not reachable.
    /// </summary>
    static float NearestBlastDistance(Character shooter, Vector3 point, Vector3 fallback)
    {
        // The centre distance is the upper bound; any body collider nearer than it wins.
        float best = Vector3.Distance(fallback, point);
        CharacterRagdoll ragdoll = shooter.refs != null ? shooter.refs.ragdoll : null;
        List<Bodypart> parts = ragdoll != null ? ragdoll.partList : null;
        if (parts == null) return best;

        foreach (Bodypart part in parts)
        {
            if (part == null) continue;
            foreach (Collider col in part.GetComponents<Collider>())
            {
                if (col == null || !col.enabled) continue;
                try
                {
                    float d = (col.ClosestPoint(point) - point).magnitude;
                    if (d < best) best = d;
                }
                catch (Exception) { }
            }
        }
        return best;
    }
}
