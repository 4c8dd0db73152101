using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Shoot a <see cref="SlipperyJellyfish"/>. The jellyfish share their relay's photon view, so the defeated one is
/// named by its <see cref="Transform.GetSiblingIndex"/> under it. A shot one is switched off and destroyed.
/// </summary>
internal sealed class JellyfishTarget : ShotTarget<SlipperyJellyfish>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Jellyfish;

    internal override ShootableRule Rule => ShootableRules.Jellyfish;

    internal override bool BroadcastsDefeat => true;

    /// <summary>
    /// The sibling index tells the jellyfish apart, since they all share the relay's view.
    /// </summary>
    internal override int ExtraOf(Component target) => target.transform.GetSiblingIndex();

    internal override Component FindFromView(PhotonView view, int extra) => FindJellyfish(view, extra);

    protected override PhotonView ViewOf(SlipperyJellyfish jellyfish) =>
        jellyfish.relay != null && jellyfish.relay.view != null ? jellyfish.relay.view : base.ViewOf(jellyfish);

    protected override void Defeat(SlipperyJellyfish jellyfish, ShotHit hit) => Smash(jellyfish);

    internal override void ClientDefeat(PhotonView view, int extra)
    {
        if (view != null) Smash(FindJellyfish(view, extra));
    }

    private static SlipperyJellyfish FindJellyfish(PhotonView view, int extra)
    {
        var transform = view.transform;
        // An index out of range or pointing at a different child falls back to the nearest
        // jellyfish.
        if (extra >= 0 && extra < transform.childCount)
        {
            var named = transform.GetChild(extra).GetComponent<SlipperyJellyfish>();
            if (named != null) return named;
        }

        return Near<SlipperyJellyfish>(view.gameObject);
    }

    private static void Smash(SlipperyJellyfish jellyfish)
    {
        // Null when a client can no longer find its copy; then nothing happens.
        if (jellyfish == null) return;

        // Switch off its behaviour, triggers and visuals on every client.
        jellyfish.enabled = false;
        foreach (var collider in jellyfish.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var renderer in jellyfish.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;

        // Destroyed locally on every client, because the shared view cannot be network-destroyed
        // for one jellyfish alone.
        Object.Destroy(jellyfish.gameObject);
    }
}
