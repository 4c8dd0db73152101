using System;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Shooting a condor makes it give up its target, drops anyone it carries, and takes it out of the world.
/// </summary>
internal sealed class CondorTarget : ShotTarget<Condor>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Condor;

    internal override ShootableRule Rule => ShootableRules.Condors;

    // Every client has to switch off its own copy of the condor.
    internal override bool BroadcastsDefeat => true;

    protected override PhotonView ViewOf(Condor condor) =>
        condor.view != null ? condor.view : base.ViewOf(condor);

    /// <summary>
    /// The shooter destroys the condor; other clients only switch theirs off, through ClientDefeat.
    /// </summary>
    protected override void Defeat(Condor condor, ShotHit hit) => DefeatCondor(condor, destroy: true);

    /// <summary>Other clients switch their copy off without destroying it.</summary>
    internal override void ClientDefeat(PhotonView view, int extra) => DefeatCondor(
        view != null ? Near<Condor>(view.gameObject) : null, destroy: false);

    private static void DefeatCondor(Condor condor, bool destroy)
    {
        // Runs even for a null condor, so carriers that are already destroyed are still cleared.
        ReleaseCondorCarries(condor);

        if (condor != null)
        {
            condor.GiveUp();

            condor.enabled = false;
            if (condor.carryTrigger != null) condor.carryTrigger.SetActive(false);
            if (condor.rb != null)
            {
                condor.rb.linearVelocity = Vector3.zero;
                condor.rb.angularVelocity = Vector3.zero;
                condor.rb.isKinematic = true;
            }

            if (condor.anim != null) condor.anim.enabled = false;

            // Hide it and stop it colliding with anything.
            foreach (var r in condor.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in condor.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }

        if (!destroy || condor == null) return;

        var view = condor.view != null ? condor.view : condor.GetComponent<PhotonView>();
        // Only the master client destroys a networked condor; other clients in the room keep it
        // disabled and wait for PUN's destroy.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && view != null && view.ViewID != 0)
        {
            PhotonNetwork.Destroy(view.gameObject);
        }
        else if (!PhotonNetwork.InRoom)
        {
            UnityEngine.Object.Destroy(condor.gameObject);
        }
    }

    /// <summary>
    /// Clears the carrying condor of every character carried by this condor or by one that is already destroyed.
    /// </summary>
    private static void ReleaseCondorCarries(Condor condor)
    {
        foreach (var character in Character.AllCharacters)
        {
            var data = character != null ? character.data : null;
            var carrier = data != null ? data.carrierCondor : null;
            // "is null" tests for a missing reference, so a destroyed carrier still gets through
            // to the Unity null check below.
            if (data == null || carrier is null) continue;

            // Unity's overloaded == is true for a destroyed object that is still referenced.
            if (carrier == null || carrier == condor)
                data.carrierCondor = null;
        }
    }
}
