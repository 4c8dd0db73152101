using Photon.Pun;

namespace Peak.Bazooka;

/// <summary>
/// Beetles and scorpions, handled by the shared <see cref="MobTarget{T}"/> behaviour.
/// </summary>
internal sealed class BeetleTarget : MobTarget<Beetle>
{
    /// <summary>
    /// Only the kind and rule differ here; the defeat handling is shared.
    /// </summary>
    internal override ShotTargetKind Kind => ShotTargetKind.Beetle;

    internal override ShootableRule Rule => ShootableRules.Beetles;
}

internal sealed class ScorpionTarget : MobTarget<Scorpion>
{
    internal override ShotTargetKind Kind => ShotTargetKind.Scorpion;

    internal override ShootableRule Rule => ShootableRules.Scorpions;
}
