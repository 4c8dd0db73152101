using System;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace Peak.Bazooka;

/// <summary>
/// Shoot a <see cref="BeeSwarm"/>. Dispersing it, then scattering its particles and switching off its force field,
/// takes it out of play.
/// </summary>
internal sealed class BeeSwarmTarget : ShotTarget<BeeSwarm>
{
    /// <summary>
    /// Added on top of each bee's current velocity in a random direction, so bees fly apart rather
    /// than stopping.
    /// </summary>
    private const float ScatterSpeed = 7f;

    /// <summary>Each scattered particle fades out within this window.</summary>
    private const float FadeMin = 0.15f;
    /// <summary>
    /// Capped lifetimes fall between these, so every bee is gone at most 0.5 s after the shot.
    /// </summary>
    private const float FadeMax = 0.5f;

    /// <summary>The swarm's trigger volume sits on this layer, so shots have to be able to hit it.</summary>
    private readonly int swarmLayers = LayerMask.GetMask("GhostCharacter");

    internal override ShotTargetKind Kind => ShotTargetKind.BeeSwarm;

    internal override ShootableRule Rule => ShootableRules.BeeSwarms;

    internal override int ExtraLayerMask => swarmLayers;

    protected override PhotonView ViewOf(BeeSwarm swarm) =>
        swarm.photonView != null ? swarm.photonView : base.ViewOf(swarm);

    protected override void Defeat(BeeSwarm swarm, ShotHit hit)
    {
        // A swarm already dispersing is skipped, so a second shot sends no second disperse.
        if (swarm == null || swarm.dispersing) return;

        // DisperseRPC owns the particles, sounds and destroy.
        var view = ViewOf(swarm);
        // A ViewID of 0 has no network identity, so the RPC is sent only for a registered view and
        // the disperse runs locally otherwise.
        if (PhotonNetwork.InRoom && view != null && view.ViewID != 0)
            view.RPC(nameof(BeeSwarm.DisperseRPC), RpcTarget.All);
        else
            swarm.DisperseRPC();

        // The effect goes out even when the swarm ran DisperseRPC locally, so every client
        // scatters and silences its own copy.
        BazookaCombat.BroadcastEffect(this, swarm, hit, Vector3.zero, 0);
    }

    protected override void Effect(BeeSwarm swarm, Vector3 push, int variant)
    {
        ScatterParticles(swarm.beeParticles);

        // The force field is what drags a player into the swarm.
        if (swarm.beeForceField != null)
            swarm.beeForceField.gravity = new ParticleSystem.MinMaxCurve(0f);

        // Silence the swarm's looping sounds.
        foreach (var source in swarm.GetComponentsInChildren<AudioSource>(true))
            source.Stop();

        // Stop the body from simulating on the client that owns it.
        if (swarm.photonView == null || swarm.photonView.IsMine)
        {
            // Only the owner or an unnetworked swarm freezes the body; other clients leave it to
            // the owner's sync.
            var body = swarm.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.isKinematic = true;
            }
        }
    }

    /// <summary>
    /// Throws every bee outward and fades it. Walking the live particles rather than rebuilding the system keeps
    /// the renderer's material and trail settings intact.
    /// </summary>
    private static void ScatterParticles(ParticleSystem bees)
    {
        if (bees == null) return;

        // Stop emitting first, or new bees appear in a swarm that is supposedly dispersing.
        bees.Stop(true, ParticleSystemStopBehavior.StopEmitting);

        // Sized to the count after emission stopped; GetParticles returns how many it filled, and
        // only that many are written back.
        var particles = new ParticleSystem.Particle[bees.particleCount];
        var count = bees.GetParticles(particles);
        for (var i = 0; i < count; i++)
        {
            particles[i].velocity += UnityEngine.Random.onUnitSphere * ScatterSpeed;

            // The fade has to run down in particle time, so cap the remaining lifetime directly.
            particles[i].remainingLifetime = Mathf.Min(particles[i].remainingLifetime,
                UnityEngine.Random.Range(FadeMin, FadeMax));
        }

        bees.SetParticles(particles, count);
    }
}
