using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Shoot a Mesa <see cref="TumbleWeed"/>: it is pushed away from the shooter with a lift, by its owner only.
/// </summary>
internal sealed class TumbleweedTarget : ShotTarget<TumbleWeed>
{
    private const float PushSpeed = 10f;
    private const float PushLift = 5f;

    internal override ShotTargetKind Kind => ShotTargetKind.Tumbleweed;

    internal override ShootableRule Rule => ShootableRules.Tumbleweeds;

    protected override PhotonView ViewOf(TumbleWeed tumbleweed) =>
        tumbleweed.photonView != null ? tumbleweed.photonView : base.ViewOf(tumbleweed);

    protected override void Defeat(TumbleWeed tumbleweed, ShotHit hit)
    {
        // Directly away from the shooter and lifted upward, scaled like the other knockback.
        var push = (hit.DirectionTo(tumbleweed.transform.position) * PushSpeed + Vector3.up * PushLift)
                   * Plugin.KnockbackScale;
        BazookaCombat.BroadcastEffect(this, tumbleweed, hit, push);
    }

    protected override void Effect(TumbleWeed tumbleweed, Vector3 push, int variant)
    {
        // In a room everyone received this. Only the owner moves it.
        if (PhotonNetwork.InRoom && (tumbleweed.photonView == null || !tumbleweed.photonView.IsMine)) return;

        var rb = tumbleweed.rig != null ? tumbleweed.rig : tumbleweed.GetComponent<Rigidbody>();
        if (rb == null || rb.isKinematic) return;

        // VelocityChange ignores mass, so push is the speed added.
        rb.AddForce(push, ForceMode.VelocityChange);
    }
}
