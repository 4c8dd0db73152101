using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Peak.Bazooka;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakBazooka.Tests;

/// <summary>The game as the example host sets it up, with the plugin loaded afresh on a cfg the test writes.</summary>
internal static class TestGame
{
    internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), $"PeakBazookaTests-{Environment.ProcessId}");
    internal static string ConfigFile => Path.Combine(ConfigFolder, "PeakBazooka.cfg");

    /// <summary>Offline, a new scene, and the plugin loaded on the given cfg text (none: defaults).</summary>
    internal static Plugin Start(string cfg = null, string scene = "Shore")
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        GameHost.SetUpGame(ConfigFolder);
        if (cfg == null) File.Delete(ConfigFile);
        else File.WriteAllText(ConfigFile, cfg);
        foreach (string file in Directory.GetFiles(ConfigFolder).Where(f => f != ConfigFile)) File.Delete(file);
        SceneManager.LoadScene(scene);
        // The loader loads a plugin once per process; a test's fresh load first takes the last one's patches off.
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        Plugin plugin = GameHost.LoadPlugin();
        Assert.True(GameHost.RunFramesUntil(() => Plugin.BazookaPrefab != null));
        return plugin;
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame();
    }

    internal static float Status(Character character, CharacterAfflictions.STATUSTYPE type) =>
        character.refs.afflictions.currentStatuses[(int)type];
}
