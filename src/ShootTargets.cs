using System;

namespace Peak.Bazooka;

/// <summary>
/// One flag for each rule in ShootableRules. The int value travels in a room property, so the
/// host's choice is what every member fires with.
/// </summary>
[Flags]
public enum ShootTargets
{
    None = 0,
    Scouts = 1 << 0,
    Zombies = 1 << 1,
    Scoutmaster = 1 << 2,
    Spiders = 1 << 3,
    Beetles = 1 << 4,
    Scorpions = 1 << 5,
    Frogs = 1 << 6,
    Condors = 1 << 7,
    Antlions = 1 << 8,
    Ticks = 1 << 9,
    Jellyfish = 1 << 10,
    BeeSwarms = 1 << 11,
    Beehives = 1 << 12,
    Mandrake = 1 << 13,
    Spores = 1 << 14,
    Dynamite = 1 << 15,
    Coconuts = 1 << 16,
    Tumbleweeds = 1 << 17,
    BingBong = 1 << 18,
    Balloons = 1 << 19
}
