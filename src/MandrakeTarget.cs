using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Shooting a mandrake destroys it, together with its item when it has one.
/// </summary>
internal sealed class MandrakeTarget : ShotTarget<Mandrake>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Mandrake;

    internal override ShootableRule Rule => ShootableRules.Mandrake;

    protected override void Defeat(Mandrake mandrake, ShotHit hit)
    {
        var item = mandrake.item != null ? mandrake.item : mandrake.GetComponent<Item>();
        // The item's object goes when there is one, so no empty item is left behind.
        DestroyNetworked(hit.View, item != null ? item.gameObject : mandrake.gameObject);
    }
}
