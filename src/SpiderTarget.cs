/*
 * Defines four shootable classes. Spiders are matched through the spider or its trigger, counted
 * only when their body lies near the blast point, and removed by one Kill routine that is used
 * both for the local defeat and for ClientDefeat from a view. Spore bombs are breakables other
 * than eggs whose object or item name contains a spore-shroom substring, and are smashed; spore
 * clouds are status emitters of the Spores type and are destroyed through Photon when the hit
 * carries a view. Ticks are removed by an RPC chosen by ownership, or destroyed locally when not
 * networked.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Spiders are removed on the spot: whoever they hold is let go, and the spider is unregistered and
/// switched off.
/// </summary>
internal sealed class SpiderTarget : ShotTarget<global::Spider>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Spider;
    internal override ShootableRule Rule => ShootableRules.Spiders;
    /// <summary>
    /// Opts into BroadcastsDefeat; ClientDefeat below is its counterpart, running the same Kill on
    /// the spider behind a view.
    /// </summary>
    internal override bool BroadcastsDefeat => true;

    internal override Component? Classify(Collider collider)
    {
        // the collider may belong to the spider itself or to its trigger
        global::Spider? spider = collider.GetComponentInParent<global::Spider>();
        if (spider == null)
        {
            global::SpiderTrigger? trigger = collider.GetComponentInParent<global::SpiderTrigger>();
            spider = trigger != null ? trigger.spider : null;
        }

        // A spider whose spider.spider is null has no body position to measure, so it is not a
        // target.
        if (spider == null || spider.spider == null)
        {
            return null;
        }

        // only spiders whose body is within blast reach of the blast point count
        float maxDistance = Plugin.BlastReach + 1f;
        // Squared distances avoid a square root. Example: BlastReach 4 gives maxDistance 5 and a
        // limit of 25; a body 6 units away (36) is skipped.
        if ((spider.spider.transform.position - BazookaCombat.BlastPoint).sqrMagnitude > maxDistance * maxDistance)
        {
            return null;
        }
        return spider;
    }

    /// <summary>
    /// The spider's own photonView wins; the parent search is only the fallback.
    /// </summary>
    protected override PhotonView? ViewOf(global::Spider spider) =>
        spider.photonView != null ? spider.photonView : base.ViewOf(spider);

    protected override void Defeat(global::Spider spider, ShotHit hit) => Kill(spider);

    /// <summary>
    /// A null view reaches Kill as null, which returns without doing anything.
    /// </summary>
    internal override void ClientDefeat(PhotonView view, int extra) =>
        Kill(view != null ? Near<global::Spider>(view.gameObject) : null);

    private static void Kill(global::Spider? spider)
    {
        if (spider == null)
        {
            return;
        }
        // RPCA_LetGo is called as a plain method here, only when someone is held.
        if (spider.targetPlayer != null)
        {
            spider.RPCA_LetGo(); // releases the scout
        }
        if (global::SpiderManager.instance != null)
        {
            global::SpiderManager.instance.Unregister(spider);
        }
        // Deactivated rather than destroyed, after unregistering from the manager.
        spider.gameObject.SetActive(false);
    }
}

/// <summary>
/// Spore bombs (breakable shrooms, recognized by name): the rocket breaks them.
/// </summary>
internal sealed class SporeBombTarget : ShotTarget<global::Breakable>
{
    internal override ShotTargetKind Kind => ShotTargetKind.SporeBomb;
    internal override ShootableRule Rule => ShootableRules.Spores;

    internal override Component? Classify(Collider collider)
    {
        global::Breakable? breakable = collider.GetComponentInParent<global::Breakable>();
        return breakable != null && IsSporeBomb(breakable) ? breakable : null;
    }

    internal override Component? FindFromView(PhotonView view, int extra)
    {
        global::Breakable? breakable = Near<global::Breakable>(view.gameObject);
        return breakable != null && IsSporeBomb(breakable) ? breakable : null;
    }

    protected override void Defeat(global::Breakable breakable, ShotHit hit) => SmashBreakable(breakable);

    private static bool IsSporeBomb(global::Breakable breakable)
    {
        // Eggs are excluded before any name check, even if their name would match.
        if (breakable == null || breakable is global::BreakableEgg)
        {
            return false; // an egg is not a spore bomb
        }

        // the object's name first, then the item's name
        if (NameLooksLikeSporeBomb(breakable.gameObject.name))
        {
            return true;
        }

        global::Item? item = breakable.GetComponent<global::Item>();
        // The null-forgiving operator is only used after the emptiness check below.
        string? itemName = item != null ? item.UIData.itemName : null;
        return !string.IsNullOrEmpty(itemName) && NameLooksLikeSporeBomb(itemName!);
    }

    /// <summary>
    /// Case is ignored, so "sporeshroom(Clone)" and "ExploShroom_Big" both match.
    /// </summary>
    private static bool NameLooksLikeSporeBomb(string name) =>
        ContainsOrdinalIgnoreCase(name, "SporeShroom") ||
        ContainsOrdinalIgnoreCase(name, "ExploShroom") ||
        ContainsOrdinalIgnoreCase(name, "PoisonShroom") ||
        ContainsOrdinalIgnoreCase(name, "SporeMushroom") ||
        ContainsOrdinalIgnoreCase(name, "SporeFungus");
}

/// <summary>
/// Spore clouds (status emitters that give spores): the rocket clears them.
/// </summary>
internal sealed class SporeCloudTarget : ShotTarget<global::StatusEmitter>
{
    internal override ShotTargetKind Kind => ShotTargetKind.SporeCloud;
    internal override ShootableRule Rule => ShootableRules.Spores;

    internal override Component? Classify(Collider collider)
    {
        global::StatusEmitter? emitter = collider.GetComponentInParent<global::StatusEmitter>();
        return emitter != null && IsSporeCloud(emitter) ? emitter : null;
    }

    internal override Component? FindFromView(PhotonView view, int extra)
    {
        global::StatusEmitter? emitter = Near<global::StatusEmitter>(view.gameObject);
        return emitter != null && IsSporeCloud(emitter) ? emitter : null;
    }

    /// <summary>
    /// Destroys the hit's view object through Photon; with no view, only the emitter's object on
    /// this machine goes.
    /// </summary>
    protected override void Defeat(global::StatusEmitter emitter, ShotHit hit) =>
        DestroyNetworked(hit.View, emitter.gameObject);

    // only emitters of spores count
    private static bool IsSporeCloud(global::StatusEmitter emitter) =>
        emitter.statusType == global::CharacterAfflictions.STATUSTYPE.Spores;
}

/// <summary>
/// Ticks are knocked off the scout they cling to.
/// </summary>
internal sealed class TickTarget : ShotTarget<global::Bugfix>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Tick;
    internal override ShootableRule Rule => ShootableRules.Ticks;
    /// <summary>
    /// Checked in the BeforeCharacters pass instead of the default World pass.
    /// </summary>
    internal override ShotStage Stage => ShotStage.BeforeCharacters;

    protected override PhotonView? ViewOf(global::Bugfix tick) =>
        tick.photonView != null ? tick.photonView : base.ViewOf(tick);

    protected override void Defeat(global::Bugfix tick, ShotHit hit)
    {
        if (tick == null)
        {
            return;
        }

        // Falls back to a PhotonView on the same object when the field is null.
        PhotonView? view = tick.photonView != null ? tick.photonView : tick.GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
        {
            // The owner removes it for everyone, a non-owner asks the owner to remove it, and an
            // ownerless tick is removed on all machines.
            if (view.IsMine)
            {
                view.RPC(nameof(global::Bugfix.RPCA_Remove), RpcTarget.All);
            }
            else if (view.Owner != null)
            {
                view.RPC(nameof(global::Bugfix.RPCA_Remove), view.Owner);
            }
            else
            {
                view.RPC(nameof(global::Bugfix.RPCA_Remove), RpcTarget.All);
            }
        }
        else
        {
            // not networked: remove it locally
            UnityEngine.Object.Destroy(tick.gameObject);
        }
    }
}
