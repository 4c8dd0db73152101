/*
 * Exercises the plugin's config file through TestGame.Start, which can take starting file text,
 * and checks what the plugin writes back: described defaults on a first start, clamped values,
 * migrated and dropped keys, and live reloads. Edit rewrites one key in place to mimic a hand
 * edit. TestGame.Frames then advances time so the plugin can notice the change. Lines rereads the
 * file on every access, so each assertion sees the latest contents.
 */
using System;
using System.IO;
using System.Linq;
using Peak.Bazooka;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PeakBazooka.Tests;

public class ConfigTests
{
    static string[] Lines => File.ReadAllLines(TestGame.ConfigFile);

    static void Edit(string key, string value)
    {
        // Only lines starting with the key, a space and "=" are replaced, so "Shots" cannot match
        // a longer key such as "ShotsX". A key missing from the file stays missing rather than
        // being added.
        string[] lines = Lines.Select(l => l.StartsWith(key + " =") ? $"{key} = {value}" : l).ToArray();
        File.WriteAllLines(TestGame.ConfigFile, lines);
    }

    [Fact]
    public void TheFirstStartWritesEveryKeyWithItsDescriptionAndDefault()
    {
        TestGame.Start();

        string[] lines = Lines;
        string[] keys =
        {
            "Mode = Standard", "Shots = 5", "Recoil = 6", "CarryWeight = 4", "ExplosionRadius = 3.5", "ExplosionVolume = 0.5",
            "MuzzleVelocity = 50", "SelfDamage = 0.25", "Knockback = 30", "SelfKnockback = 22", "SelfKnockbackUp = 0.75",
            "GiveBazookaOnSpawn = false", "LaunchSpeed = 20", "LaunchUp = 0.6", "AirControl = 10", "Gravity = 10",
        };
        // Every shootable rule is also expected as a key set to true, so a rule added to
        // ShootableRules.All is checked without editing this list.
        foreach (string key in keys.Concat(ShootableRules.All.Select(r => r.Key + " = true")))
        {
            int at = Array.IndexOf(lines, key);
            // The index must be above 0, not just found, because a key on the first line could
            // have no description above it.
            Assert.True(at > 0, key);
            // Skipping Default and Acceptable lines, the nearest line above the key must be the
            // setting-type line. For example, "## text", "# Setting type ...", "# Default ...",
            // "Shots = 5" passes.
            Assert.StartsWith("# Setting type", lines.Take(at).Last(l => !l.StartsWith("# Default") && !l.StartsWith("# Acceptable")));
            // The line just above that setting-type line must start with "##", where the
            // description sits.
            Assert.StartsWith("##", lines[lines.Take(at).ToList().FindLastIndex(l => l.StartsWith("# Setting type")) - 1]);
        }
        int scoutmaster = Array.IndexOf(lines, "Scoutmaster = true");
        // ScoutmasterHits must be the first real setting after Scoutmaster, ignoring blank and
        // comment lines, so the two stay adjacent.
        Assert.Equal("ScoutmasterHits = 3", lines.Skip(scoutmaster + 1).First(l => l.Length > 0 && !l.StartsWith("#")));
        Assert.Contains("[RocketJump]", lines);
        Assert.Contains("[Targets]", lines);
    }

    [Fact]
    public void AValueOutOfRangeComesBackClamped()
    {
        // Shots 5000 lands on the upper limit 999 and radius 0.2 on the lower limit 1. The clamped
        // value is also written back to the file.
        TestGame.Start("[Bazooka]\nShots = 5000\nExplosionRadius = 0.2\n");

        Assert.Equal(999, Plugin.ShotCount);
        Assert.Equal(1f, Plugin.ExplosionRadius);
        Assert.Contains("Shots = 999", Lines);
    }

    [Fact]
    public void OldKeysFoldForwardOnceAndRetiredOnesAreDropped()
    {
        // The old file mixes a padded, lower-case mode, a renamed key (RocketSpeed), [TF2] values
        // that feed the rocket-jump settings, retired keys and sections, and a foreign [OtherMod]
        // section that must survive.
        TestGame.Start("[Bazooka]\nMode =  tf2 \nRocketSpeed = 30\nExplosionRadius = 6\nEnableRecoil = true\n"
            + "CanSpawnOnAnyBiome = true\nExplosionVisualScale = 2\nExplosionOneShot = false\n"
            + "[TF2]\nLaunchSpeed = 25\nLaunchUp = 1.5\nAirControl = fast\nGravity = 12\n"
            + "[HitsToDefeat]\nBeetles = 2\n[Shootables]\nFrogs = false\n[Debug]\nVerbose = true\n[OtherMod]\nKeep = yes\n");

        Assert.Equal(BazookaMode.RocketJump, Plugin.LocalMode);
        Assert.Equal(30f, Plugin.MuzzleVelocity);
        // A migrated radius of 6 comes back as the default 3.5, while the theory below keeps 6.5.
        Assert.Equal(3.5f, Plugin.ExplosionRadius);
        Assert.Equal(25f, Plugin.JumpLaunchSpeed);
        Assert.Equal(1.5f, Plugin.JumpLaunchUp);
        // "fast" cannot be parsed, so the default of 10 is used.
        Assert.Equal(10f, Plugin.JumpAirControl);
        Assert.Equal(12f, Plugin.JumpGravity);
        string text = File.ReadAllText(TestGame.ConfigFile);
        // Because "tf2" is in the list, the old spelling may not remain anywhere in the file, not
        // only on the Mode line.
        foreach (string gone in new[] { "[TF2]", "RocketSpeed", "EnableRecoil", "CanSpawnOnAnyBiome", "ExplosionVisualScale",
                     "ExplosionOneShot", "[HitsToDefeat]", "[Shootables]", "[Debug]", "tf2" })
            Assert.DoesNotContain(gone, text);
        Assert.Contains("Mode = RocketJump", Lines);
        Assert.Contains("[OtherMod]", Lines);
        Assert.Contains("Keep = yes", Lines);

        // A second start on the migrated file changes nothing.
        string migrated = File.ReadAllText(TestGame.ConfigFile);
        TestGame.Start(migrated);
        Assert.Equal(migrated, File.ReadAllText(TestGame.ConfigFile));
    }

    [Theory]
    [InlineData("TF2RocketJump = true", "6.5")]
    [InlineData("SelfRagdoll = false", "6.5")]
    public void TheOldRocketJumpSwitchesBecomeRocketJumpModeAndAnUnusualRadiusStays(string oldSwitch, string radius)
    {
        TestGame.Start($"[Bazooka]\n{oldSwitch}\nExplosionRadius = {radius}\n");

        Assert.Equal(BazookaMode.RocketJump, Plugin.LocalMode);
        Assert.Equal(6.5f, Plugin.ExplosionRadius);
        Assert.DoesNotContain(oldSwitch, File.ReadAllText(TestGame.ConfigFile));
    }

    [Fact]
    public void AnEditOfTheFileReachesThePrefabAndEveryLiveBazookaWithinHalfASecond()
    {
        // Shots 0 means unlimited, which the item shows as totalUses -1. The edit to 3 must turn
        // the counter back on.
        TestGame.Start("[Bazooka]\nShots = 0\n");
        var (_, bazooka) = TestGame.ArmedScout();
        Item prefab = Plugin.BazookaPrefab.GetComponent<Item>();
        Assert.Equal(-1, bazooka.totalUses);

        Edit("Shots", "3");
        Edit("CarryWeight", "7");
        // At 0.02 s per frame, 25 frames are the half second named in the test.
        TestGame.Frames(25);

        foreach (Item item in new[] { prefab, bazooka })
        {
            Assert.Equal(3, item.totalUses);
            Assert.False(item.UIData.hideFuel);
            Assert.Equal(7, item.carryWeight);
        }
        // The live item's per-instance Uses data is reset to the new count as well as its totals.
        Assert.Equal(3, bazooka.GetData<OptionableIntItemData>(DataEntryKey.Uses).Value);
        Assert.Equal("Bazooka (3)", bazooka.GetItemName(bazooka.data));
    }

    [Fact]
    public void ThePluginsOwnSavesAreNotTakenForHandEdits()
    {
        // This start migrates RocketSpeed and drops [Debug], so the plugin rewrites the file
        // itself. Two seconds of frames must pass without that save being logged as a hand edit.
        TestGame.Start("[Bazooka]\nRocketSpeed = 30\n[Debug]\nVerbose = true\n");

        TestGame.Frames(100);

        Assert.DoesNotContain("Config reloaded (cfg changed)", TestGame.Log.ToString());
    }

    [Fact]
    public void ASceneLoadReloadsTheFileAndASingleLoadClearsTheWorldDefeats()
    {
        TestGame.Start();
        // A single world defeat packs into three ints here.
        BazookaCombat.ApplyPackedWorldDefeats(new[] { 4242, (int)ShotTargetKind.Condor, 0 });
        Assert.Equal(3, BazookaCombat.PackWorldDefeats().Length);

        Edit("Shots", "8");
        // The additive load rereads the file immediately, with no frames run in between.
        SceneManager.LoadScene("Extra", LoadSceneMode.Additive);
        Assert.Equal(8, Plugin.ShotCount);

        // A single load, unlike the additive one, is expected to empty the packed defeat list.
        SceneManager.LoadScene("Tropics");
        Assert.Empty(BazookaCombat.PackWorldDefeats());
    }

    [Fact]
    public void AHandEditThatAddsARetiredKeyBackIsDroppedOnTheNextReload()
    {
        TestGame.Start();

        // The appended text brings back a retired section and key outside the plugin. After the
        // reload window both are gone, and the log records a hand-edit reload.
        File.AppendAllText(TestGame.ConfigFile, "[Debug]\nVerbose = true\n[Bazooka]\nEnableRecoil = true\n");
        TestGame.Frames(25);

        string text = File.ReadAllText(TestGame.ConfigFile);
        Assert.DoesNotContain("[Debug]", text);
        Assert.DoesNotContain("EnableRecoil", text);
        Assert.Contains("Config reloaded (cfg changed)", TestGame.Log.ToString());
    }
}
