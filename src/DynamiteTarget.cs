using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Detonates the stick: <c>RPC_Explode</c> on every client, then destroys the object, and clears its data from
/// any backpack.
/// </summary>
internal sealed class DynamiteTarget : ShotTarget<Dynamite>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Dynamite;

    internal override ShootableRule Rule => ShootableRules.Dynamite;

    protected override void Defeat(Dynamite dynamite, ShotHit hit)
    {
        if (dynamite == null) return;

        var view = dynamite.photonView != null ? dynamite.photonView : dynamite.GetComponent<PhotonView>();
        // Explode goes to every client before the destroy, so each plays the blast while the
        // object still exists.
        if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
        {
            view.RPC(nameof(Dynamite.RPC_Explode), RpcTarget.All);
            PhotonNetwork.Destroy(view.gameObject);
        }
        else
        {
            dynamite.RPC_Explode();
            Object.Destroy(dynamite.gameObject);
        }

        var item = dynamite.item != null ? dynamite.item : dynamite.GetComponent<Item>();
        // Runs after the destroy call; Unity destroys at frame end, so the item can still be read
        // here.
        item?.ClearDataFromBackpack();
    }
}
