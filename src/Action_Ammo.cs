using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// The bazooka's magazine. The count lives in the item's data under DataEntryKey.Uses, where
/// BazookaAmmoUI reads it, and the host shares it with the other players the way the game shares
/// item data. There is no refill; infinite shots keep no count.
/// </summary>
public class Action_Ammo : MonoBehaviourPun
{
    private Item item;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    private OptionableIntItemData Magazine => item.GetData<OptionableIntItemData>(DataEntryKey.Uses);

    /// <summary>
    /// A magazine the host has not filled yet counts as full, as the name shows it.
    /// </summary>
    private int Remaining => Magazine.HasData && Magazine.Value >= 0 ? Magazine.Value : item.totalUses;

    internal bool HasAmmo()
    {
        return Plugin.InfiniteShots || Remaining > 0;
    }

    /// <summary>
    /// The host takes one shot from the magazine; false when it is empty.
    /// </summary>
    internal bool TrySpendOne()
    {
        if (Plugin.InfiniteShots)
            return true;
        EnsureHostMagazine();
        if (Magazine.Value <= 0)
            return false;
        Magazine.Value--;
        Share();
        return true;
    }

    /// <summary>
    /// Host only: an unset or negative magazine is filled to the current shot count.
    /// </summary>
    internal void EnsureHostMagazine()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return;
        if (Plugin.InfiniteShots || (Magazine.HasData && Magazine.Value >= 0))
            return;
        Magazine.HasData = true;
        Magazine.Value = Plugin.ShotCount;
        Share();
    }

    /// <summary>
    /// Infinite shots: no count is kept, so none is shown.
    /// </summary>
    internal void ApplyInfinite()
    {
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            return;
        Magazine.HasData = false;
        Magazine.Value = -1;
        Share();
    }

    private void Share()
    {
        if (PhotonNetwork.InRoom && photonView != null)
            photonView.RPC(nameof(Item.SetItemInstanceDataRPC), RpcTarget.Others, item.data);
    }
}
