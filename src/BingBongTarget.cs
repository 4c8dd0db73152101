using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Shoot a <see cref="BingBong"/>. A held one answers through <see cref="Action_AskBingBong.Ask"/>; one lying on
/// the ground squeaks and speaks via <see cref="Speak"/> and is knocked away from the shooter.
/// </summary>
internal sealed class BingBongTarget : ShotTarget<BingBong>
{
    private const float PushSpeed = 8f;
    private const float PushLift = 6f;

    /// <summary>Random spin added to a knocked BingBong.</summary>
    private const float Spin = 15f;

    internal override ShotTargetKind Kind => ShotTargetKind.BingBong;

    internal override ShootableRule Rule => ShootableRules.BingBong;

    protected override PhotonView ViewOf(BingBong bingBong)
    {
        // The item's view goes first, since a BingBong with an item is networked through it.
        var item = ItemOf(bingBong);
        return item != null && item.photonView != null ? item.photonView : base.ViewOf(bingBong);
    }

    protected override void Defeat(BingBong bingBong, ShotHit hit)
    {
        var ask = AskOf(bingBong);
        var responses = ask != null ? ask.responses : null;

        // Pick the line once and broadcast it, so every client plays the same subtitle and sound.
        var line = responses != null && responses.Length > 0 ? UnityEngine.Random.Range(0, responses.Length) : -1;

        // Directly away from the shooter and lifted upward, scaled like the other knockback.
        var push = (hit.DirectionTo(bingBong.transform.position) * PushSpeed + Vector3.up * PushLift)
                   * Plugin.KnockbackScale;

        // The chosen line rides as the variant, so all clients index the same response.
        BazookaCombat.BroadcastEffect(this, bingBong, hit, push, line);
    }

    protected override void Effect(BingBong bingBong, Vector3 push, int line)
    {
        var item = ItemOf(bingBong);
        var ask = AskOf(bingBong);

        // The index is checked again on the receiving side, since that client's response array may
        // differ in length.
        if (ask != null && ask.responses != null && line >= 0 && line < ask.responses.Length)
        {
            if (item != null && item.holderCharacter != null)
                ask.Ask(line, false);
            else
                Speak(ask, line);
        }

        // Only a BingBong lying on the ground is knocked; one that is held or in a backpack only
        // speaks.
        if (item == null || item.itemState != ItemState.Ground) return;

        // In a room everyone received this. Only one client moves it.
        if (PhotonNetwork.InRoom && (item.photonView == null || !item.photonView.IsMine)) return;

        // A kinematic body ignores forces, so switch it back over first.
        var rb = item.rig != null ? item.rig : item.GetComponent<Rigidbody>();
        if (rb == null) return;

        // Switches it over through the networked call, so other clients see the body become
        // dynamic too.
        if (rb.isKinematic) item.SetKinematicNetworked(false);

        // VelocityChange ignores mass, so push is the speed added: 8 away and 6 up before
        // KnockbackScale.
        rb.AddForce(push, ForceMode.VelocityChange);
        rb.AddTorque(UnityEngine.Random.insideUnitSphere * Spin, ForceMode.VelocityChange);
    }

    /// <summary>
    /// What a shot does to a BingBong that is not held: squish, squeak, subtitle and voice line.
    /// </summary>
    private static void Speak(Action_AskBingBong ask, int line)
    {
        if (ask.squishAnim != null) ask.squishAnim.SetTrigger("Squish");

        if (ask.squeak != null && SFX_Player.instance != null)
            SFX_Player.instance.PlaySFX(ask.squeak, ask.transform.position, ask.transform);

        var response = ask.responses[line];

        // Cancel the previous subtitle before starting the next one.
        if (ask.subtitles != null && !string.IsNullOrEmpty(response.subtitleID))
        {
            // Stops the previous subtitle routine so two subtitles never overlap.
            if (ask.subtitleRoutine != null) ask.StopCoroutine(ask.subtitleRoutine);
            ask.subtitleRoutine = ask.StartCoroutine(ask.SubtitleRoutine(response.subtitleID));
        }

        if (ask.source != null && response.sfx != null && response.sfx.clips != null && response.sfx.clips.Length > 0)
        {
            ask.source.Stop();
            // Always the first clip of the response, so every client hears the same sound.
            ask.source.PlayOneShot(response.sfx.clips[0]);
        }
    }

    private static Item ItemOf(BingBong bingBong) =>
        bingBong.GetComponent<Item>() ?? bingBong.GetComponentInParent<Item>();

    private static Action_AskBingBong AskOf(BingBong bingBong) =>
        bingBong.GetComponent<Action_AskBingBong>() ?? bingBong.GetComponentInChildren<Action_AskBingBong>(true);
}
