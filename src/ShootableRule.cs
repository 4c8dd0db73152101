using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// One class of world stuff the rocket breaks: its [Targets] config entry and its flag.
///
/// The room applies the RULE FLAGS, not each player's own config: so in multiplayer the host's choice
/// is what every member fires with.
/// </summary>
internal sealed class ShootableRule
{
    /// <summary>
    /// Read on every query, not at construction, so a changed config or synced value takes effect
    /// at once.
    /// </summary>
    private readonly Func<int>? hitsToDefeat;
    private ConfigEntry<bool>? entry;

    internal ShootableRule(string key, ShootTargets flag, string effect, Func<int>? hitsToDefeat = null)
    {
        Key = key;
        Flag = flag;
        Effect = effect;
        this.hitsToDefeat = hitsToDefeat;
    }

    /// <summary>Config and log key.</summary>
    internal string Key { get; }
    /// <summary>Scene-lookup flag.</summary>
    internal ShootTargets Flag { get; }
    /// <summary>What the rocket does to this kind of object, for the config description.</summary>
    internal string Effect { get; }

    /// <summary>This player's own [Targets] choice (singleplayer and host reading).</summary>
    internal bool LocalEnabled => entry?.Value ?? true;

    /// <summary>The effective setting: the room's (= host's) choice in multiplayer.</summary>
    internal bool Enabled => (HostConfigSync.Shootables & Flag) != 0;

    /// <summary>Hits needed per instance (more than one for Scoutmaster Myres). Host's value in multiplayer.</summary>
    internal int HitsToDefeat => Mathf.Max(1, hitsToDefeat?.Invoke() ?? 1);

    internal void Bind(ConfigFile config)
    {
        entry = config.Bind(ShootableRules.Section, Key, true, $"Rockets {Effect}. Host's value in multiplayer.");
    }
}

/// <summary>The complete list of everything the rocket can break.</summary>
internal static class ShootableRules
{
    internal const string Section = "Targets";
    internal const int DefaultScoutmasterHits = 3;

    private static ConfigEntry<int>? scoutmasterHits;

    /// <summary>Binds every rule's [Targets] entry and the Scoutmaster hit count.</summary>
    internal static void Bind(ConfigFile config)
    {
        foreach (ShootableRule rule in All)
        {
            rule.Bind(config);
            // The hit count is bound right after the Scoutmaster entry so it sits next to it in
            // the config file.
            if (rule == Scoutmaster)
            {
                scoutmasterHits = config.Bind(Section, "ScoutmasterHits", DefaultScoutmasterHits,
                    new ConfigDescription(
                        "Rockets it takes to get rid of Scoutmaster Myres. " +
                        "Each earlier rocket knocks him down. Host's value in multiplayer.",
                        new AcceptableValueRange<int>(1, 10)));
            }
        }
    }

    /// <summary>The union of the individual checkboxes: what this player would allow (offline value).</summary>
    internal static ShootTargets LocalShootables
    {
        get
        {
            // Starts empty and adds each checked flag; with every box cleared the result is None.
            ShootTargets result = ShootTargets.None;
            foreach (ShootableRule rule in All)
            {
                if (rule.LocalEnabled)
                {
                    result |= rule.Flag;
                }
            }
            return result;
        }
    }

    internal static readonly ShootableRule Scouts = new(
        "Scouts", ShootTargets.Scouts, "injure and knock down other scouts (Standard mode only; RocketJump mode never hurts scouts)");
    internal static readonly ShootableRule Zombies = new(
        "Zombies", ShootTargets.Zombies, "knock out zombies");
    /// <summary>
    /// The delegate reads the entry lazily; before binding it falls back to the default of 3.
    /// </summary>
    internal static readonly ShootableRule Scoutmaster = new(
        "Scoutmaster", ShootTargets.Scoutmaster, "knock down Scoutmaster Myres; after ScoutmasterHits rockets he is gone for good",
        () => scoutmasterHits?.Value ?? DefaultScoutmasterHits);
    internal static readonly ShootableRule Spiders = new(
        "Spiders", ShootTargets.Spiders, "kill spiders (they drop whoever they were holding)");
    internal static readonly ShootableRule Beetles = new(
        "Beetles", ShootTargets.Beetles, "kill beetles");
    internal static readonly ShootableRule Scorpions = new(
        "Scorpions", ShootTargets.Scorpions, "kill scorpions");
    internal static readonly ShootableRule Frogs = new(
        "Frogs", ShootTargets.Frogs, "kill Gloom frogs (they drop cooked frog legs)");
    internal static readonly ShootableRule Condors = new(
        "Condors", ShootTargets.Condors, "kill Caldera condors (they drop whoever they were carrying)");
    internal static readonly ShootableRule Antlions = new(
        "Antlions", ShootTargets.Antlions, "kill Mesa antlions");
    internal static readonly ShootableRule Ticks = new(
        "Ticks", ShootTargets.Ticks, "knock ticks off scouts");
    internal static readonly ShootableRule Jellyfish = new(
        "Jellyfish", ShootTargets.Jellyfish, "smash Shore jellyfish");
    internal static readonly ShootableRule BeeSwarms = new(
        "BeeSwarms", ShootTargets.BeeSwarms, "scatter bee swarms");
    internal static readonly ShootableRule Beehives = new(
        "Beehives", ShootTargets.Beehives, "smash beehives (honeycomb drops, bees get angry)");
    internal static readonly ShootableRule Mandrake = new(
        "Mandrakes", ShootTargets.Mandrake, "destroy mandrakes");
    internal static readonly ShootableRule Spores = new(
        "Spores", ShootTargets.Spores, "break spore bombs and clear spore clouds");
    internal static readonly ShootableRule Dynamite = new(
        "Dynamite", ShootTargets.Dynamite, "set off dynamite");
    internal static readonly ShootableRule Coconuts = new(
        "Coconuts", ShootTargets.Coconuts, "knock coconuts off palm trees");
    internal static readonly ShootableRule Tumbleweeds = new(
        "Tumbleweeds", ShootTargets.Tumbleweeds, "push Mesa tumbleweeds");
    internal static readonly ShootableRule BingBong = new(
        "BingBong", ShootTargets.BingBong, "make Bing Bong squeak and fly");
    internal static readonly ShootableRule Balloons = new(
        "Balloons", ShootTargets.Balloons, "pop balloons");

    /// <summary>Every rule, in the order they are bound to the config file.</summary>
    internal static readonly IReadOnlyList<ShootableRule> All = new[]
    {
        Scouts, Zombies, Scoutmaster, Spiders, Beetles, Scorpions, Frogs, Condors, Antlions, Ticks,
        Jellyfish, BeeSwarms, Beehives, Mandrake, Spores, Dynamite, Coconuts, Tumbleweeds,
        BingBong, Balloons
    };
}
