namespace Peak.Bazooka;

/// <summary>One value for each target class; the int value travels in RPCs.</summary>
internal enum ShotTargetKind
{
    Tick,
    Scoutmaster,
    Spider,
    Beetle,
    Scorpion,
    Condor,
    Antlion,
    Frog,
    Beehive,
    Jellyfish,
    Coconut,
    Tumbleweed,
    BeeSwarm,
    BingBong,
    TiedBalloon,
    Balloon,
    Mandrake,
    Dynamite,
    SporeBomb,
    SporeCloud
}

/// <summary>The classification pass a target class is checked in.</summary>
internal enum ShotStage
{
    /// <summary>World objects, tried after characters.</summary>
    World,
    /// <summary>Targets that claim a collider before the character check (ticks on a scout).</summary>
    BeforeCharacters,
    /// <summary>Scoutmaster Myres, reached through the character check.</summary>
    Scoutmaster
}
