/*
 * Adds a bazooka item to the game as a BepInEx plugin and keeps its settings live. Awake binds
 * every setting, folds retired or renamed saved keys forward out of the config file's orphan
 * table, patches the game through Harmony, adds HostConfigSync, and starts two coroutines. The
 * prefab is built once the item catalog is ready: the first item with an Action_Antizooka is
 * cloned, its firing components are swapped for Action_Gun and Action_Ammo, and it is registered
 * through PEAKLib. Blasts use a visual-only copy of a dynamite explosion. Update polls the cfg
 * file's write time and reloads on change. The static accessors clamp raw values, and the Apply
 * methods push shot and weight changes onto the prefab and onto live bazookas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace Peak.Bazooka;

[BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.github.PEAKModding.PEAKLib.Core", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("PeakBazooka", "PeakBazooka", "1.0.2")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Raw config entries, read only through the clamped static accessors below. Until Awake binds
    /// them they are null, so each accessor falls back to its default.
    /// </summary>
    static ConfigEntry<int> shots;
    internal const int DefaultShots = 5;
    static ConfigEntry<float> recoil;
    static ConfigEntry<int> carryWeight;
    internal const int DefaultCarryWeight = 4;
    internal const int MaxCarryWeight = 20;
    static ConfigEntry<float> explosionRadius;
    internal const float DynamiteExplosionRadius = 5f;
    /// <summary>
    /// Used only to recognise an untouched radius saved under the previous default, in
    /// MigrateExplosionRadiusToMatchVisual.
    /// </summary>
    const float OldDefaultExplosionRadius = 6f;
    internal const float DefaultExplosionRadius = 3.5f;
    static ConfigEntry<float> explosionVolume;
    static ConfigEntry<float> muzzleVelocity;
    static ConfigEntry<BazookaMode> mode;
    static ConfigEntry<float> selfDamage;
    static ConfigEntry<float> selfKnockback;
    static ConfigEntry<float> selfKnockbackUp;
    // Blast reach floor: hits reach at least this far, even with a smaller fireball.
    internal const float MinBlastReach = 6f;
    /// <summary>
    /// Blast knockback at the middle of a blast; KnockbackScale divides by it, so the default
    /// setting gives a scale of exactly 1.
    /// </summary>
    internal const float DefaultKnockback = 30f;
    internal const float MaxKnockback = 60f;
    static ConfigEntry<float> knockback;
    static ConfigEntry<float> jumpLaunchSpeed;
    static ConfigEntry<float> jumpLaunchUp;
    static ConfigEntry<float> jumpAirControl;
    static ConfigEntry<float> jumpGravity;
    static ConfigEntry<bool> giveBazookaOnSpawn;
    /// <summary>
    /// Write time of the cfg the last time this plugin read or saved it. Each of the plugin's own
    /// Save calls refreshes it, so Update does not treat that save as a hand edit.
    /// </summary>
    DateTime lastConfigWriteUtc;
    /// <summary>
    /// Unscaled time before which Update skips the file check.
    /// </summary>
    float nextConfigCheck;
    internal const string RocketJumpSection = "RocketJump";
    /// <summary>
    /// The old name serves twice: as the former rocket-jump section and as the former saved Mode
    /// value.
    /// </summary>
    const string OldRocketJumpSection = "TF2";
    /// <summary>
    /// Guard that stops CreateFromAntiZooka from starting a second build while one is running.
    /// </summary>
    bool buildingBazooka;
    /// <summary>
    /// Makes the missing-item error print once, not on every half-second retry.
    /// </summary>
    bool reportedMissingAntiZooka;
    /// <summary>
    /// Seconds before the explosion copy and its smoke orbs remove themselves.
    /// </summary>
    internal const float ExplosionCleanupSeconds = 7f;
    public const string Id = "PeakBazooka";
    public static string Name => Id;
    public static string Version => "1.0.2";
    internal static ManualLogSource Log { get; private set; }
    internal static Plugin Instance { get; private set; }
    internal static GameObject BazookaPrefab { get; private set; }
    internal static GameObject ExplosionPrefab { get; private set; }

    /// <summary>
    /// ShotCount and Mode come from HostConfigSync and may be the host's values, not this machine's
    /// cfg.
    /// </summary>
    internal static int ShotCount => HostConfigSync.ShotCount;
    /// <summary>
    /// A negative setting floors to 0, the infinite-shots value.
    /// </summary>
    internal static int LocalConfiguredShots => Mathf.Max(0, shots?.Value ?? DefaultShots);
    internal static bool InfiniteShots => ShotCount <= 0;
    internal static float Recoil => Mathf.Clamp(recoil?.Value ?? 6f, 0f, 10f);
    internal static int CarryWeight => Mathf.Clamp(carryWeight?.Value ?? DefaultCarryWeight, 0, MaxCarryWeight);
    /// <summary>
    /// Example: a cfg value of 0.2 reads as 1 and 35 reads as 20, matching the range declared in
    /// Awake.
    /// </summary>
    internal static float ExplosionRadius => Mathf.Clamp(explosionRadius?.Value ?? DefaultExplosionRadius, 1f, 20f);
    internal static float ExplosionVolume => Mathf.Clamp(explosionVolume?.Value ?? 0.5f, 0f, 1f);
    // Camera shake scaled along with the fireball.
    internal static float ExplosionShake => 9f * (ExplosionRadius / DefaultExplosionRadius);
    internal static float MuzzleVelocity => Mathf.Clamp(muzzleVelocity?.Value ?? 50f, 8f, 80f);
    // 'Mode' is host-owned — read the value through HostConfigSync.Mode.
    internal static BazookaMode LocalMode => mode?.Value ?? BazookaMode.Standard;
    internal static BazookaMode Mode => HostConfigSync.Mode;
    internal static bool RocketJumpMode => Mode == BazookaMode.RocketJump;
    internal static float SelfDamage => Mathf.Clamp(selfDamage?.Value ?? 0.25f, 0f, 1f);
    internal static float SelfKnockback => Mathf.Clamp(selfKnockback?.Value ?? 22f, 0f, 40f);
    internal static float SelfKnockbackUp => Mathf.Clamp(selfKnockbackUp?.Value ?? 0.75f, 0f, 2f);
    internal static float Knockback => Mathf.Clamp(knockback?.Value ?? DefaultKnockback, 0f, MaxKnockback);
    /// <summary>
    /// Example: knockback 60 gives 2; knockback 0 gives 0, so nothing is thrown.
    /// </summary>
    internal static float KnockbackScale => Knockback / DefaultKnockback;
    /// <summary>
    /// Example: radius 3.5 reaches 6 m; radius 10 reaches 10 m.
    /// </summary>
    internal static float BlastReach => Mathf.Max(ExplosionRadius, MinBlastReach);
    internal static float JumpLaunchSpeed => Mathf.Clamp(jumpLaunchSpeed?.Value ?? 20f, 0f, 40f);
    internal static float JumpLaunchUp => Mathf.Clamp(jumpLaunchUp?.Value ?? 0.6f, 0f, 2f);
    internal static float JumpAirControl => Mathf.Clamp(jumpAirControl?.Value ?? 10f, 0f, 100f);
    internal static float JumpGravity => Mathf.Clamp(jumpGravity?.Value ?? 10f, 1f, 40f);
    internal static bool GiveBazookaOnSpawn => giveBazookaOnSpawn?.Value ?? false;

    /// <summary>
    /// Order matters here. RenameOldModeValue must rewrite the orphan before Mode is bound, since
    /// Bind takes a saved value from the orphan table. The migrations must run after binding so the
    /// target entries exist, and before DropRetiredConfigKeys, which would otherwise delete the
    /// TF2RocketJump and SelfRagdoll orphans unread.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Log = Logger;
        RenameOldModeValue();

        // Each Bind is also where a value saved in the file is picked up. The ranges given here
        // match the clamps in the accessors above.
        mode = Config.Bind("Bazooka", "Mode", BazookaMode.Standard,
            "Standard: a weapon. Rockets injure and ragdoll scouts, and your own blast flings "
          + "and hurts you. RocketJump: rockets never hurt scouts (you or anyone else); "
          + "your own blast is a rocket jump you steer with WASD in the air. Creatures are hit in both modes. "
          + "Host's value is used in multiplayer.");
        shots = Config.Bind("Bazooka", "Shots", DefaultShots, new ConfigDescription(
            "Rockets in each bazooka, with no refill. 0 = infinite. Host's value is used in multiplayer.",
            new AcceptableValueRange<int>(0, 999)));
        recoil = Config.Bind("Bazooka", "Recoil", 6f, new ConfigDescription(
            "Metres per second the shooter is pushed back, opposite the aim, on each shot. 0 = no recoil.",
            new AcceptableValueRange<float>(0f, 10f)));
        // Example: the default weight of 4 shows as 10 on the stamina bar.
        carryWeight = Config.Bind("Bazooka", "CarryWeight", DefaultCarryWeight, new ConfigDescription(
            "Stamina-bar weight of a carried bazooka, in PEAK item units. 1 = 2.5. "
          + $"Default {DefaultCarryWeight} = {DefaultCarryWeight * 2.5f:0} on the bar.",
            new AcceptableValueRange<int>(0, MaxCarryWeight)));
        explosionRadius = Config.Bind("Bazooka", "ExplosionRadius", DefaultExplosionRadius, new ConfigDescription(
            $"Fireball radius in metres. Hits reach this far, but at least {MinBlastReach}m.",
            new AcceptableValueRange<float>(1f, 20f)));
        explosionVolume = Config.Bind("Bazooka", "ExplosionVolume", 0.5f, new ConfigDescription(
            "Explosion loudness vs vanilla dynamite. Takes effect on the next blast; no restart.",
            new AcceptableValueRange<float>(0f, 1f)));
        muzzleVelocity = Config.Bind("Bazooka", "MuzzleVelocity", 50f, new ConfigDescription(
            "How fast a rocket leaves the muzzle, in metres per second. Rockets drop slightly and "
          + "burn out after 6 seconds, so this is also how far and how flat "
          + "they fly: higher = straighter, longer shots; lower = a lobbed arc.",
            new AcceptableValueRange<float>(8f, 80f)));
        selfDamage = Config.Bind("Bazooka", "SelfDamage", 0.25f, new ConfigDescription(
            "Standard mode: Injury from your own blast at point-blank (0–1); half that at the edge of "
          + "the blast. RocketJump mode: none. Other scouts take 0.4.",
            new AcceptableValueRange<float>(0f, 1f)));
        knockback = Config.Bind("Bazooka", "Knockback", DefaultKnockback, new ConfigDescription(
            "How hard a blast throws zombies, other scouts, creatures and loose items, in metres per second at its middle "
          + "(40% at its edge). Your own blast is "
          + "SelfKnockback (Standard) or [RocketJump] LaunchSpeed. The shooter's value is used.",
            new AcceptableValueRange<float>(0f, MaxKnockback)));
        selfKnockback = Config.Bind("Bazooka", "SelfKnockback", 22f, new ConfigDescription(
            "Standard mode: how hard your own blast flings you (ragdolled), in metres per second at "
          + $"point-blank. Falls off to zero at the edge of the blast ({MinBlastReach}m, or ExplosionRadius if bigger). 0 = none.",
            new AcceptableValueRange<float>(0f, 40f)));
        selfKnockbackUp = Config.Bind("Bazooka", "SelfKnockbackUp", 0.75f, new ConfigDescription(
            "Standard mode: extra upward pull on a self-blast so shooting the ground pops you up instead of sideways.",
            new AcceptableValueRange<float>(0f, 2f)));
        jumpLaunchSpeed = Config.Bind(RocketJumpSection, "LaunchSpeed", 20f, new ConfigDescription(
            "Rocket jump speed in metres per second at point-blank; half that at the edge of the "
          + $"blast ({MinBlastReach}m, or ExplosionRadius if bigger). Rockets fired mid-air chain: one under you "
          + $"while falling cancels the fall, then launches you (speed capped at {RocketFlight.MaxSpeed}).",
            new AcceptableValueRange<float>(0f, 40f)));
        jumpLaunchUp = Config.Bind(RocketJumpSection, "LaunchUp", 0.6f, new ConfigDescription(
            "Extra upward pull on a rocket jump. 0 = straight away from the blast.",
            new AcceptableValueRange<float>(0f, 2f)));
        jumpAirControl = Config.Bind(RocketJumpSection, "AirControl", 10f, new ConfigDescription(
            "How fast WASD steers or brakes you during a rocket jump, in m/s². Holding forward "
            + "never pushes you past running speed.",
            new AcceptableValueRange<float>(0f, 100f)));
        jumpGravity = Config.Bind(RocketJumpSection, "Gravity", 10f, new ConfigDescription(
            "Gravity during a rocket jump, in m/s². Lower = floatier, longer jumps.",
            new AcceptableValueRange<float>(1f, 40f)));
        giveBazookaOnSpawn = Config.Bind("Bazooka", "GiveBazookaOnSpawn", false,
            "Host only: give every scout one bazooka in hand when they spawn into the climb "
          + "or join mid-run (Shore and later — not at the Airport).");
        ShootableRules.Bind(Config);
        MigrateOldRocketJumpSwitches();
        // Shipped keys whose name or section changed: fold a saved value forward once. Ordered
        // before MigrateExplosionRadiusToMatchVisual.
        MigrateRenamedSetting("Bazooka", "RocketSpeed", muzzleVelocity);
        MigrateRenamedSetting(OldRocketJumpSection, "LaunchSpeed", jumpLaunchSpeed);
        MigrateRenamedSetting(OldRocketJumpSection, "LaunchUp", jumpLaunchUp);
        MigrateRenamedSetting(OldRocketJumpSection, "AirControl", jumpAirControl);
        MigrateRenamedSetting(OldRocketJumpSection, "Gravity", jumpGravity);
        MigrateExplosionRadiusToMatchVisual();
        DropRetiredConfigKeys();

        // Each startup check is wrapped separately, so a failed member lookup or registry setup is
        // logged and the rest of Awake still runs.
        GameCompat.PatchAll(new Harmony(Id));
        RunStartupCheck("game name check", GameCompat.CheckNamedMembers);
        RunStartupCheck("shot targets", ShotTargetRegistry.Initialize);

        // Added before the coroutines start, so shot and mode values resolve through it from the
        // first frame.
        gameObject.AddComponent<HostConfigSync>();

        StartCoroutine(WaitForAntiZooka());
        StartCoroutine(StartingBazookaGiver.WhenPlayersAreReady());
        SceneManager.sceneLoaded += OnSceneLoaded;

        // Baseline for Update's change check, taken after every migration save above.
        lastConfigWriteUtc = SafeConfigWriteTime();
        Log.LogInfo($"Plugin {Name} is loaded.");
    }

    // Config keys this plugin retired keep their file section alive as orphans unless dropped.
    // Anything under a retired section plus an explicit list of retired keys elsewhere — never
    // other mods' unclaimed keys.
    void DropRetiredConfigKeys()
    {
        // Found by reflection: the public property is tried first, then the private field. If
        // neither is a dictionary, nothing is done.
        object raw = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                  ?? AccessTools.Field(typeof(ConfigFile), "orphanedEntries")?.GetValue(Config);
        if (raw is not Dictionary<ConfigDefinition, string> orphans || orphans.Count == 0)
            return;
        // Matches are collected first, because removing keys while enumerating the dictionary
        // would throw.
        var doomed = new List<ConfigDefinition>();
        foreach (ConfigDefinition d in orphans.Keys)
        {
            // Whole sections are matched by section name, while single retired keys are matched by
            // key name in any section.
            bool whole = d.Section == "HitsToDefeat" || d.Section == "Shootables" || d.Section == "Debug";
            bool key = d.Key is "EnableRecoil" or "CanSpawnOnAnyBiome"
                or "SelfRagdoll" or "TF2RocketJump" or "ExplosionVisualScale" or "ExplosionOneShot";
            if (whole || key)
                doomed.Add(d);
        }
        if (doomed.Count == 0)
            return;
        foreach (ConfigDefinition d in doomed)
        {
            orphans.Remove(d); // removes the orphan line on the next save
        }
        // The file is saved only when something was dropped. The timestamp is then refreshed so
        // the next Update does not reload this save.
        Config.Save();
        lastConfigWriteUtc = SafeConfigWriteTime();
    }

    // The rocket-jump mode was once saved as TF2; a saved Mode = TF2 becomes Mode = RocketJump.
    void RenameOldModeValue()
    {
        // There is no Save here. The rewritten string stays in memory and is picked up by the Mode
        // Bind that follows in Awake.
        object raw = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                  ?? AccessTools.Field(typeof(ConfigFile), "orphanedEntries")?.GetValue(Config);
        var key = new ConfigDefinition("Bazooka", "Mode");
        if (raw is Dictionary<ConfigDefinition, string> orphans
            && orphans.TryGetValue(key, out string value)
            && value.Trim().Equals(OldRocketJumpSection, StringComparison.OrdinalIgnoreCase))
        {
            orphans[key] = RocketJumpSection;
            Log.LogInfo("Renamed Mode = TF2 to Mode = RocketJump.");
        }
    }

    // Folds a saved value of a renamed (or moved) key forward once, then deletes the old orphan
    // line, whatever the value. A value that parses as a number is taken over; otherwise the
    // entry keeps its own value.
    void MigrateRenamedSetting(string section, string oldKey, ConfigEntry<float> renamed)
    {
        object raw = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                  ?? AccessTools.Field(typeof(ConfigFile), "orphanedEntries")?.GetValue(Config);
        var key = new ConfigDefinition(section, oldKey);
        // A null entry, a missing orphan table or an absent old key all leave the file untouched.
        if (renamed == null
            || raw is not Dictionary<ConfigDefinition, string> orphans
            || !orphans.TryGetValue(key, out string value))
            return; // key absent: nothing to migrate

        // Removed before parsing, so an unparseable old line is still deleted.
        orphans.Remove(key);
        // Invariant culture: "55.5" migrates as 55.5, while "55,5" or "fast" fails and the new
        // entry keeps its current value.
        if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out float migrated))
        {
            renamed.Value = migrated;
            Log.LogInfo($"Moved {oldKey} = {migrated} to {renamed.Definition.Key}.");
        }
        // The file is saved on every call that found the key, parsed or not.
        Config.Save();
        lastConfigWriteUtc = SafeConfigWriteTime();
    }

    // The retired TF2RocketJump and SelfRagdoll switches are dropped; an enabled TF2RocketJump or
    // a SelfRagdoll set to false becomes Mode = RocketJump.
    void MigrateOldRocketJumpSwitches()
    {
        object raw = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config)
                  ?? AccessTools.Field(typeof(ConfigFile), "orphanedEntries")?.GetValue(Config);
        if (raw is not Dictionary<ConfigDefinition, string> orphans) return;
        var doomed = new List<ConfigDefinition>();
        bool enable = false;
        // Keys are matched by name in any section. The switch is enabled if any one of them asks
        // for it: TF2RocketJump = false together with SelfRagdoll = 0 still gives RocketJump.
        foreach (KeyValuePair<ConfigDefinition, string> kv in orphans)
        {
            // A null value becomes empty and enables nothing.
            string v = kv.Value?.Trim() ?? "";
            if (kv.Key.Key == "TF2RocketJump") { doomed.Add(kv.Key); enable |= v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1"; }
            else if (kv.Key.Key == "SelfRagdoll") { doomed.Add(kv.Key); enable |= v.Equals("false", StringComparison.OrdinalIgnoreCase) || v == "0"; }
        }
        if (doomed.Count == 0)
            return;
        foreach (ConfigDefinition d in doomed) orphans.Remove(d);
        if (enable && mode != null)
        {
            mode.Value = BazookaMode.RocketJump;
            Log.LogInfo("Migrated the old TF2RocketJump switch to Mode = RocketJump.");
        }
        // The file is saved even when nothing enabled RocketJump, because the orphan lines were
        // removed.
        Config.Save();
        lastConfigWriteUtc = SafeConfigWriteTime();
    }

    // A saved radius equal to the old default is moved to the current default so the blast
    // matches the fireball.
    void MigrateExplosionRadiusToMatchVisual()
    {
        // Approximately absorbs float noise. Only a saved 6 moves to 3.5; a 6.5 or any other value
        // is left as chosen.
        if (explosionRadius == null || !Mathf.Approximately(explosionRadius.Value, OldDefaultExplosionRadius))
            return;
        explosionRadius.Value = DefaultExplosionRadius;
        Log.LogInfo($"ExplosionRadius {OldDefaultExplosionRadius} → {DefaultExplosionRadius} so the blast matches the fireball.");
        Config.Save();
        lastConfigWriteUtc = SafeConfigWriteTime();
    }

    /// <summary>
    /// Runs one startup step; a failure is logged as a warning with its cause instead of
    /// aborting startup.
    /// </summary>
    static void RunStartupCheck(string what, Action check)
    {
        try { check(); }
        catch (Exception e)
        {
            Log.LogWarning($"Startup {what} failed ({e.GetType().Name}: {e.Message}).");
        }
    }

    /// <summary>
    /// Used as the change marker. A failed read gives MinValue, and Update then reloads once
    /// whenever the real time differs.
    /// </summary>
    DateTime SafeConfigWriteTime()
    {
        try
        {
            return File.GetLastWriteTimeUtc(Config.ConfigFilePath);
        }
        catch (Exception)
        {
            return DateTime.MinValue;
        }
    }

    // ── Config: live reload ──────────────────────────────────────────

    void Update()
    {
        // Unscaled time keeps the check running while the game's time scale is paused or slowed.
        if (Time.unscaledTime < nextConfigCheck)
            return;
        nextConfigCheck = Time.unscaledTime + 0.5f;

        DateTime writtenUtc = SafeConfigWriteTime();
        // Any difference counts, not only a newer time, so a file restored to an older copy still
        // reloads.
        if (writtenUtc == lastConfigWriteUtc)
            return;
        ReloadConfigFromDisk("cfg changed");
    }

    /// <summary>
    /// Disk is the source of truth: the host reads its own cfg; clients take host values only
    /// through <see cref="HostConfigSync"/>. Called on cfg change and scene load.
    /// </summary>
    void ReloadConfigFromDisk(string reason)
    {
        try
        {
            // Recorded before Reload, so a reload that throws still moves the marker and does not
            // retry every half second.
            lastConfigWriteUtc = SafeConfigWriteTime();
            Config.Reload();
            // A hand-edit can re-add orphan lines for retired keys; drop them on each reload.
            DropRetiredConfigKeys();
            // HostConfigSync decides which values apply: the host's own, or those synced from the
            // host.
            HostConfigSync.SyncFromLocalRole(reason);
            Log.LogInfo($"Config reloaded ({reason}); shots = {(InfiniteShots ? "infinite" : ShotCount.ToString())}, Mode = {Mode}.");
        }
        catch (Exception e)
        {
            Log.LogWarning($"Config reload failed ({reason}): {e.Message}");
        }
    }

    /// <summary>
    /// Pushes the current shot setting to every live bazooka and to the prefab. In the infinite
    /// case, totalUses = -1 and the fuel bar is hidden. Carry weight is reapplied at the end
    /// because the same reload can change it.
    /// </summary>
    internal static void ApplyShotCountConfig()
    {
        // Active entries and their components are null-checked, so a destroyed bazooka still in
        // the set is skipped.
        foreach (BazookaInstanceSetup instance in BazookaInstanceSetup.Active)
        {
            instance?.ApplyLocal();
            var ammo = instance?.GetComponent<Action_Ammo>();
            // The shot count is read again for each instance, so all live bazookas end up in the
            // same mode.
            if (InfiniteShots)
                ammo?.ApplyInfinite();
            else
                ammo?.EnsureHostMagazine();
        }
        if (BazookaPrefab != null)
        {
            Item bazooka = BazookaPrefab.GetComponent<Item>();
            if (bazooka != null)
            {
                bazooka.totalUses = InfiniteShots ? -1 : ShotCount;
                bazooka.UIData.hideFuel = InfiniteShots;
            }
        }
        BazookaAmmoUI.Refresh();
        ApplyCarryWeightConfig();
    }

    internal static void ApplyCarryWeightConfig()
    {
        int weight = CarryWeight;
        // Prefab, so a bazooka spawned later adopts the value; the instances below cover the
        // ones already live.
        if (BazookaPrefab != null)
        {
            Item prefabItem = BazookaPrefab.GetComponent<Item>();
            if (prefabItem != null)
                prefabItem.carryWeight = weight;
        }
        // Instances without an Item are skipped; the rest take the same clamped weight.
        foreach (BazookaInstanceSetup instance in BazookaInstanceSetup.Active)
        {
            if (instance?.Item == null)
                continue;
            instance.Item.carryWeight = weight;
        }
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads keep the stored hit counts; only a full scene change clears them.
        if (mode == LoadSceneMode.Single)
            BazookaCombat.ClearWorldHitCounts(); // a new map is a fresh gun
        // Every scene load rereads the cfg, even when the file is unchanged.
        ReloadConfigFromDisk("map load");
    }

    // ── Bazooka creation ─────────────────────────────────────────────

    IEnumerator WaitForAntiZooka()
    {
        // Retries every half second of real time until the prefab exists. An early catalog may be
        // empty, and a failed build is logged and tried again on the next pass.
        var wait = new WaitForSecondsRealtime(0.5f);
        while (BazookaPrefab == null)
        {
            try { CreateFromAntiZooka(); }
            catch (Exception e) { Log.LogWarning($"Could not create the bazooka yet: {e.Message}"); }

            if (BazookaPrefab != null)
                break;

            yield return wait;
        }
    }

    /// <summary>
    /// Returns quietly while the catalog is empty. A full catalog without the item logs an error
    /// once. The finally block clears the guard even when the build throws, so a later retry can
    /// run.
    /// </summary>
    internal void CreateFromAntiZooka()
    {
        if (BazookaPrefab != null || buildingBazooka)
            return;

        ItemDatabase itemDatabase = SingletonAsset<ItemDatabase>.Instance;
        if (itemDatabase?.Objects == null || itemDatabase.Objects.Count == 0)
            return;

        Item antiZooka = FindAntiZooka(itemDatabase);
        if (antiZooka == null)
        {
            if (!reportedMissingAntiZooka)
            {
                reportedMissingAntiZooka = true;
                Log.LogError($"The item catalog has {itemDatabase.Objects.Count} items, and none is the AntiZooka.");
            }
            return;
        }

        buildingBazooka = true;
        try
        {
            BuildBazookaFromAntiZooka(antiZooka, itemDatabase);
        }
        finally
        {
            buildingBazooka = false;
        }
    }

    /// <summary>
    /// The clone keeps the source's model and hold setup. The ray spawner and use-reducer are
    /// destroyed at once, before registration, so no registered copy carries them. The stock shot
    /// action stays but is muted, and Action_Gun does the firing.
    /// </summary>
    void BuildBazookaFromAntiZooka(Item source, ItemDatabase database)
    {
        Log.LogInfo($"Building the bazooka from {source.name}.");
        CacheExplosionPrefab(database);

        // Clone the prefab so its meshes, hold rig and pose are inherited. Temporarily
        // deactivating the source prevents an initialised copy.
        bool reenableSource = source.gameObject.activeSelf;
        // Deactivating the source first makes the copy come out inactive, so its components do not
        // run Awake on the clone.
        if (reenableSource)
            source.gameObject.SetActive(false);
        GameObject gunObject = UnityEngine.Object.Instantiate(source.gameObject);
        if (reenableSource)
            source.gameObject.SetActive(true);

        gunObject.name = "Bazooka"; // Prevents Unity's (Clone) suffix.
        // Kept inactive and across scene loads as a template; spawned bazookas are copies of it.
        gunObject.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(gunObject);

        // The spawn point is read from the ray spawner before that component is destroyed below;
        // without one, the gun's root is used.
        Transform spawnSource = gunObject.transform;
        Action_RaycastSpawnSomething raycastSpawn = gunObject.GetComponent<Action_RaycastSpawnSomething>();
        if (raycastSpawn != null && raycastSpawn.rayOrigin != null)
            spawnSource = raycastSpawn.rayOrigin;
        foreach (Action_RaycastSpawnSomething component in gunObject.GetComponents<Action_RaycastSpawnSomething>())
            UnityEngine.Object.DestroyImmediate(component);

        foreach (Action_ReduceUses component in gunObject.GetComponents<Action_ReduceUses>())
            UnityEngine.Object.DestroyImmediate(component);

        // The gun is not pushed by antigrav; strip it immediately from the prefab copy.
        StripItemAntigrav(gunObject, true);
        BazookaPaint.Apply(gunObject);

        Action_Antizooka stockShot = gunObject.GetComponent<Action_Antizooka>();
        var gunItem = gunObject.GetComponent<Item>();
            Plugin.Log.LogInfo($"Bazooka hold: defaultPos {gunItem.defaultPos}, defaultForward {gunItem.defaultForward}, "
                + "shot recoil " + (stockShot != null ? stockShot.recoilPos.ToString() : "none")
                + " (the vanilla shot juice settles at (0, 0, 0))."
                );
        if (stockShot != null)
        {
            // The firing brain is our Action_Gun; the stock action must stay silent.
            stockShot.OnCastFinished = false;
            stockShot.OnPressed = false;
            stockShot.OnHeld = false;
            stockShot.OnReleased = false;
        }

        Item bazooka = gunObject.GetComponent<Item>();
        bazooka.usingTimePrimary = 0f; // Nothing to wait out — the rocket just leaves.
        bazooka.showUseProgress = false;
        // Set from the current config; later changes reach the prefab through ApplyShotCountConfig
        // and ApplyCarryWeightConfig.
        bazooka.totalUses = InfiniteShots ? -1 : ShotCount;
        bazooka.carryWeight = CarryWeight;
        bazooka.UIData.itemName = BazookaText.BazookaItemName;
        ApplyIcon(bazooka, "Peak.Bazooka.icons.BazookaIcon.png", BazookaText.BazookaItemName);
        bazooka.UIData.hideFuel = InfiniteShots;
        bazooka.UIData.hasMainInteract = true;
        bazooka.UIData.mainInteractPrompt = BazookaText.ShootPrompt;

        // Fires on press only. The spawn transform is the muzzle found above, so rockets leave
        // where the AntiZooka's ray started.
        Action_Gun gun = gunObject.AddComponent<Action_Gun>();
        gun.fireRate = 0.8f;
        gun.OnHeld = false;
        gun.OnPressed = true;
        gun.OnCastFinished = false;
        gun.spawnTransform = spawnSource;

        // The item's stock use sound is cleared so it does not play on top of the bazooka's own
        // shot.
        if (gunObject.TryGetComponent(out ItemUseFeedback feedback))
            feedback.sfxUsed = null;

        // Added before registration so every spawned copy has its ammo counter and setup
        // component.
        gunObject.AddComponent<Action_Ammo>();
        gunObject.AddComponent<BazookaInstanceSetup>();
        BazookaText.Inject();

        // Register through PEAKLib.
        ItemContent content = new(bazooka);
        // The bare catch destroys the half-built clone and rethrows, so CreateFromAntiZooka's
        // finally still runs and the coroutine logs the error.
        try { content.Register(ModDefinition.GetOrCreate(Info)); }
        catch { UnityEngine.Object.Destroy(gunObject); throw; }

        // The prefab is set only after registration succeeds. If registration throws, the clone
        // is destroyed, BazookaPrefab stays null and the coroutine tries the whole build again.
        BazookaPrefab = gunObject;

        // Clear the cached spawn weights so the cloned loot entry is picked up.
        LootData.AllSpawnWeightData = null;
        // The clone keeps whatever LootData the AntiZooka had. Without one the bazooka is
        // registered but never spawns as loot.
        LootData loot = gunObject.GetComponent<LootData>();
        Log.LogInfo(loot != null
            ? $"Registered the bazooka with the AntiZooka's loot: {loot.spawnLocations}, {loot.Rarity}, banInSolo = {loot.banInSolo}."
            : "Registered the bazooka; the AntiZooka has no LootData, so it does not spawn as loot.");
    }

    // Caches a visual-only copy of the first dynamite's explosion prefab found in the catalog.
    static void CacheExplosionPrefab(ItemDatabase database)
    {
        // Built only once. Later builds, such as a retry after a failed registration, reuse the
        // cached copy.
        if (ExplosionPrefab != null)
            return;

        for (int i = 0; i < database.Objects.Count; i++)
        {
            Item item = database.Objects[i];
            // The catalog's order decides which dynamite is used. If none has an explosion prefab,
            // ExplosionPrefab stays null and only the warning is logged.
            if (item?.GetComponent<Dynamite>() is Dynamite dynamite && dynamite.explosionPrefab != null)
            {
                ExplosionPrefab = BuildVisualOnlyExplosion(dynamite.explosionPrefab);
                return;
            }
        }

        Log.LogWarning("No dynamite explosion prefab was found. Blasts will still deal damage.");
    }

    // Copies the dynamite blast's visual effects without its AOE hit detector, rigidbodies and
    // colliders.
    static GameObject BuildVisualOnlyExplosion(GameObject source)
    {
        // As with the gun, the source is briefly deactivated so the copy does not initialise, then
        // its previous active state is restored.
        bool wasActive = source.activeSelf;
        source.SetActive(false);
        GameObject visual = UnityEngine.Object.Instantiate(source);
        source.SetActive(wasActive);
        visual.name = source.name + " (Bazooka)";
        UnityEngine.Object.DontDestroyOnLoad(visual);

        // Destroyed at once on the inactive copy, so no instance of this copy can detect hits,
        // collide or be pushed by physics.
        foreach (AOE aoe in visual.GetComponentsInChildren<AOE>(true))
            UnityEngine.Object.DestroyImmediate(aoe);
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
            UnityEngine.Object.DestroyImmediate(body);
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            UnityEngine.Object.DestroyImmediate(collider);

        // A sorted set gives a deduplicated, alphabetical list of component type names for the log
        // line only.
        var kept = new SortedSet<string>();
        foreach (Component component in visual.GetComponentsInChildren<Component>(true))
            if (component != null && component is not Transform)
                kept.Add(component.GetType().Name);
        Log.LogInfo("Explosion VFX uses " + source.name + " without its damage (kept: " + string.Join(", ", kept) + ").");

        var timers = new List<string>();
        // The root and each smoke orb get the same timer, and each previous setting is recorded
        // for the log.
        RemoveAfter(visual, timers);
        foreach (ExplosionEffect effect in visual.GetComponentsInChildren<ExplosionEffect>(true))
        {
            if (effect.explosionOrb == null)
                continue;
            // An orb that belongs to another prefab is copied so its timer can change without
            // touching the shared dynamite asset.
            if (!effect.explosionOrb.transform.IsChildOf(visual.transform))
                effect.explosionOrb = EffectCopy(effect.explosionOrb); // clone once, under a holder
            RemoveAfter(effect.explosionOrb, timers);
        }
        Log.LogInfo($"Explosion smoke is removed {ExplosionCleanupSeconds}s after the blast ({string.Join("; ", timers)}).");

        return visual;
    }

    // Gives the root a RemoveAfterSeconds set to the cleanup time, without shrink or network
    // removal, and notes what it had before.
    static void RemoveAfter(GameObject root, List<string> timers)
    {
        RemoveAfterSeconds r = root.GetComponent<RemoveAfterSeconds>();
        if (r == null)
        {
            r = root.AddComponent<RemoveAfterSeconds>();
            timers.Add($"{root.name}: none before");
        }
        else
        {
            timers.Add($"{root.name}: was {r.seconds:0.#}s{(r.shrink ? " + shrink" : "")}");
        }
        r.seconds = ExplosionCleanupSeconds;
        r.shrink = false;
        r.photonRemove = false;
    }

    /// <summary>
    /// Inactive, scene-persistent parent created on first use; clones under it stay dormant until
    /// copied out.
    /// </summary>
    static GameObject fxTemplateHolder;

    static GameObject EffectCopy(GameObject prefab)
    {
        if (fxTemplateHolder == null)
        {
            fxTemplateHolder = new GameObject("PeakBazooka FX templates");
            fxTemplateHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(fxTemplateHolder);
        }
        // Parenting under the inactive holder keeps the clone from running. Resetting the name
        // drops Unity's "(Clone)" suffix.
        GameObject clone = UnityEngine.Object.Instantiate(prefab, fxTemplateHolder.transform);
        clone.name = prefab.name;
        return clone;
    }

    /// <summary>
    /// Removes the Antigrav and Action_ApplyAntigrav components from a gun item and clears its
    /// antigrav reference; <paramref name="immediate"/> destroys them at once instead of at the
    /// end of the frame.
    /// </summary>
    internal static void StripItemAntigrav(GameObject gunObject, bool immediate)
    {
        // Each component is disabled and zeroed first. That way a deferred Destroy leaves nothing
        // acting for the rest of the frame.
        foreach (Antigrav ag in gunObject.GetComponents<Antigrav>())
        {
            ag.enabled = false;
            ag.intensity = 0f;
            if (immediate) UnityEngine.Object.DestroyImmediate(ag);
            else UnityEngine.Object.Destroy(ag);
        }
        foreach (Action_ApplyAntigrav action in gunObject.GetComponents<Action_ApplyAntigrav>())
        {
            action.enabled = false;
            if (immediate) UnityEngine.Object.DestroyImmediate(action);
            else UnityEngine.Object.Destroy(action);
        }
        // The Item's reference is cleared as well so it no longer points at a removed component.
        Item gunItem = gunObject.GetComponent<Item>();
        if (gunItem != null) gunItem.antigrav = null;
    }

    static void ApplyIcon(Item item, string resourceName, string displayName)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (stream == null)
        {
            Log.LogWarning($"{displayName} icon resource was not found.");
            return;
        }
        using var memory = new MemoryStream();
        stream.CopyTo(memory);

        // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image. If
        // decoding fails, the item keeps the AntiZooka's icon.
        Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!icon.LoadImage(memory.ToArray()))
        {
            Log.LogWarning($"{displayName} icon could not be decoded.");
            return;
        }

        icon.name = displayName;
        icon.wrapMode = TextureWrapMode.Clamp; // Avoid edge-colour bleeding in scaled UI
        item.UIData.icon = icon;
    }

    // Searches the whole item database for the first item carrying an Action_Antizooka.
    static Item FindAntiZooka(ItemDatabase database)
    {
        // Null catalog entries are skipped. The first match in catalog order wins, and if there is
        // none the caller logs the error once.
        for (int i = 0; i < database.Objects.Count; i++)
        {
            Item item = database.Objects[i];
            if (item != null && item.GetComponent<Action_Antizooka>() != null)
                return item;
        }
        return null;
    }
}
