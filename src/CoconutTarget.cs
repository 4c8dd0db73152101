using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Peak.Bazooka;

/// <summary>
/// Knocks a coconut off its tree. The coconut's own <see cref="EventOnItemCollision"/> is triggered, so the game
/// runs the same reaction as when something hits it.
///
/// Hitting one that is no longer hanging is a no-op.
/// </summary>
internal sealed class CoconutTarget : ShotTarget<Item>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Coconut;

    internal override ShootableRule Rule => ShootableRules.Coconuts;

    internal override Component Classify(Collider collider)
    {
        var coconut = collider.GetComponentInParent<Item>();
        // Only hanging coconuts qualify, so loose or halved ones fall through to other targets.
        return coconut is not null && IsTreeCoconut(coconut) ? coconut : null;
    }

    internal override Component FindFromView(PhotonView view, int extra)
    {
        var coconut = Near<Item>(view.gameObject);
        return coconut is not null && IsTreeCoconut(coconut) ? coconut : null;
    }

    protected override PhotonView ViewOf(Item item) =>
        item.photonView != null ? item.photonView : base.ViewOf(item);

    protected override void Defeat(Item coconut, ShotHit hit)
    {
        // Checked again because the coconut may have dropped between the hit and the defeat.
        if (coconut == null || !IsTreeCoconut(coconut)) return;

        // Running the coconut's own collision event gives the same result as any other hit.
        coconut.GetComponent<EventOnItemCollision>()?.TriggerEvent();

        // Let it fall.
        if (coconut.rig != null && coconut.rig.isKinematic) coconut.SetKinematicNetworked(false);
    }

    /// <summary>
    /// Only still-hanging coconuts: named like a coconut, not a half coconut, and held by a kinematic rigidbody.
    /// </summary>
    private static bool IsTreeCoconut(Item item)
    {
        if (item == null || !LooksLikeCoconut(item)) return false;

        var rb = item.rig != null ? item.rig : item.GetComponent<Rigidbody>();
        return rb != null && rb.isKinematic;
    }

    private static bool LooksLikeCoconut(Item item)
    {
        var name = item.name ?? "";
        var display = item.UIData != null ? item.UIData.itemName ?? "" : "";
        // Checked before "Coconut", because a half coconut's name contains both words.
        if (name.Contains("Half", StringComparison.OrdinalIgnoreCase)
            || display.Contains("Half", StringComparison.OrdinalIgnoreCase))
            return false;

        return name.Contains("Coconut", StringComparison.OrdinalIgnoreCase)
              || display.Contains("Coconut", StringComparison.OrdinalIgnoreCase);
    }
}
