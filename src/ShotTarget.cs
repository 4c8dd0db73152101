using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>One rocket's hit on a target: the target's view, who fired, and the class's identity value.</summary>
internal readonly struct ShotHit
{
    internal ShotHit(PhotonView? view, BazookaShooter? shooter, int extra)
    {
        View = view;
        Shooter = shooter;
        Extra = extra;
    }

    internal PhotonView? View { get; }
    internal BazookaShooter? Shooter { get; }
    internal int Extra { get; }

    /// <summary>Direction from the shooter to a point (up when there is no shooter or no distance).</summary>
    internal Vector3 DirectionTo(Vector3 point)
    {
        // With no shooter the push goes straight up.
        if (Shooter == null)
        {
            return Vector3.up;
        }

        // The character's center is preferred over the shooter's transform when a character
        // exists.
        Vector3 from = Shooter.Character != null ? Shooter.Character.Center : Shooter.transform.position;
        Vector3 offset = point - from;
        // Below 0.0001 squared (about 1 cm) the direction is undefined, so it falls back to up
        // instead of normalizing a near-zero vector.
        return offset.sqrMagnitude > 0.0001f ? offset.normalized : Vector3.up;
    }
}

/// <summary>
/// WHAT THE ROCKET CAN BREAK, AS DATA.
///
/// Every shootable kind is one small subclass, registered in ShotTargetRegistry. Every call into a class
/// goes through the registry's guard: a game build that removed or renamed something a shootable class
/// needs turns that SHOOTABLE off (its log line names it, and the rest keep working), not the rocket.
/// </summary>
internal abstract class ShotTarget
{
    /// <summary>What this class of target is.</summary>
    internal abstract ShotTargetKind Kind { get; }

    /// <summary>The [Targets] flag that gates it.</summary>
    internal abstract ShootableRule Rule { get; }

    /// <summary>The classification pass this class is checked in.</summary>
    internal virtual ShotStage Stage => ShotStage.World;

    /// <summary>
    /// Subclasses that return true have their defeat applied on other machines through
    /// ClientDefeat.
    /// </summary>
    internal virtual bool BroadcastsDefeat => false;

    /// <summary>Physics-layer bits this player's trigger wakeup must add for this class.</summary>
    internal virtual int ExtraLayerMask => 0;

    /// <summary>Turned off for the rest of the session after a failure that points at a changed game.</summary>
    internal bool Broken { get; private set; }

    /// <summary>The target this collider belongs to, or null.</summary>
    internal abstract Component? Classify(Collider collider);

    /// <summary>The target behind a network view, or null.</summary>
    internal abstract Component? FindFromView(PhotonView view, int extra);

    /// <summary>The network view that identifies a target.</summary>
    internal abstract PhotonView? ViewOf(Component target);

    /// <summary>Identity value the classification stores with the target and CheckHit hands back.</summary>
    internal virtual int ExtraOf(Component target) => 0;

    /// <summary>A multi-hit target that survived one rocket.</summary>
    internal virtual void PartialHit(Component target, ShotHit hit) {}

    /// <summary>The target is defeated.</summary>
    internal abstract void Defeat(Component target, ShotHit hit);

    /// <summary>Local effect for a target, with the push and a variant.</summary>
    internal virtual void Effect(Component target, Vector3 push, int variant) {}

    /// <summary>Application of the host's defeat on a remote machine.</summary>
    internal virtual void ClientDefeat(PhotonView view, int extra) {}

    /// <summary>Switches this class off for the rest of the session.</summary>
    internal void MarkBroken(string step, Exception e)
    {
        // Only the first failure logs, so a broken class logs one line per session and not one per
        // shot.
        if (Broken)
        {
            return;
        }

        Broken = true;
        Plugin.Log.LogWarning($"Shooting {Kind} is turned off for this session: {step} failed ({e.GetType().Name}: {e.Message}). A PEAK update may have changed it.");
    }

    /// <summary>The component on the object or its children, otherwise one in its parents.</summary>
    protected static T? Near<T>(GameObject root) where T : Component
    {
        // Children are searched first, inactive ones included; parents only when none is found
        // below.
        T? found = root.GetComponentInChildren<T>(true);
        return found != null ? found : root.GetComponentInParent<T>();
    }

    /// <summary>Case-insensitive substring test.</summary>
    protected static bool ContainsOrdinalIgnoreCase(string haystack, string needle) =>
        haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Breaks a breakable without ragdolling a character and without kinematic item spawns.</summary>
    protected static void SmashBreakable(Breakable breakable)
    {
        // Both flags are set before Break so the break uses them.
        breakable.ragdollCharacterOnBreak = false;
        breakable.spawnsItemsKinematic = false;
        breakable.Break(null);
    }

    /// <summary>Destroys the object through Photon when it has a view, otherwise locally.</summary>
    protected static void DestroyNetworked(PhotonView? view, GameObject fallback)
    {
        // A networked object is destroyed through Photon so it goes on every machine; without a
        // view it only goes locally.
        if (view != null)
        {
            PhotonNetwork.Destroy(view.gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(fallback);
        }
    }
}

/// <summary>A target keyed by one component type.</summary>
/// <typeparam name="T">The object's root component.</typeparam>
internal abstract class ShotTarget<T> : ShotTarget where T : Component
{
    protected abstract void Defeat(T target, ShotHit hit);

    internal override Component? Classify(Collider collider) => collider.GetComponentInParent<T>();

    internal override Component? FindFromView(PhotonView view, int extra) => Near<T>(view.gameObject);

    /// <summary>The nearest PhotonView up the hierarchy; classes with their own view override this.</summary>
    protected virtual PhotonView? ViewOf(T target) => target.GetComponentInParent<PhotonView>();

    /// <summary>
    /// A component of another type still gets the nearest parent view, never an exception.
    /// </summary>
    internal sealed override PhotonView? ViewOf(Component target) => target is T t ? ViewOf(t) : target.GetComponentInParent<PhotonView>();

    /// <summary>
    /// A hard cast: the registry only passes components this class classified, and a wrong type
    /// throws into the registry's guard.
    /// </summary>
    internal sealed override void Defeat(Component target, ShotHit hit) => Defeat((T)target, hit);

    internal sealed override void PartialHit(Component target, ShotHit hit) => PartialHit((T)target, hit);

    /// <summary>
    /// Effects use a soft check, so a component of another type is ignored.
    /// </summary>
    internal sealed override void Effect(Component target, Vector3 push, int variant)
    {
        if (target is T t)
        {
            Effect(t, push, variant);
        }
    }

    protected virtual void PartialHit(T target, ShotHit hit) {}

    protected virtual void Effect(T target, Vector3 push, int variant) {}
}
