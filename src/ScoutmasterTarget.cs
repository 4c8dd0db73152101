using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Scoutmaster Myres: a rocket short of ScoutmasterHits knocks him down for 2.5 seconds, and the last one
/// warps him to his hidey spot for the rest of the map.
/// </summary>
internal sealed class ScoutmasterTarget : ShotTarget<global::Scoutmaster>
{
    /// <summary>
    /// Passed to Fall as the knockdown time for every rocket short of the last one.
    /// </summary>
    private const float KnockDownSeconds = 2.5f;
    /// <summary>
    /// A chill this long never runs out within a map, so he stays put after the warp.
    /// </summary>
    private const float GoneForSeconds = 1_000_000f; // effectively the rest of the map

    internal override ShotTargetKind Kind => ShotTargetKind.Scoutmaster;
    internal override ShootableRule Rule => ShootableRules.Scoutmaster;
    internal override ShotStage Stage => ShotStage.Scoutmaster;

    internal override Component? Classify(Collider collider)
    {
        // He is found through the Character on the hit collider's parents, so hits on any of his
        // child colliders count.
        global::Character? character = collider.GetComponentInParent<global::Character>();
        return character != null ? character.GetComponent<global::Scoutmaster>() : null;
    }

    protected override void PartialHit(global::Scoutmaster scoutmaster, ShotHit hit)
    {
        if (scoutmaster != null && scoutmaster.character != null)
        {
            scoutmaster.character.Fall(KnockDownSeconds, 0f);
        }
    }

    protected override void Defeat(global::Scoutmaster scoutmaster, ShotHit hit)
    {
        if (scoutmaster == null)
        {
            return;
        }

        // Target and discovery are cleared before the warp so he does not come straight back after
        // anyone.
        scoutmaster.SetCurrentTarget(null, 0f);
        scoutmaster.discovered = null;
        scoutmaster.chillForSeconds = GoneForSeconds;
        scoutmaster.tpCounter = 5f;
        scoutmaster.TeleportFarAway();
        Plugin.Log.LogInfo("Scoutmaster defeated by rockets (warped to his hidey spot for the rest of the map).");
    }
}
