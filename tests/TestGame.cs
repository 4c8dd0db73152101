using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Peak.Bazooka;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakBazooka.Tests;

/// <summary>The game as the example host sets it up, with the plugin loaded afresh on a cfg the test writes.</summary>
internal static class TestGame
{
    internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), $"PeakBazookaTests-{Environment.ProcessId}");
    internal static string ConfigFile => Path.Combine(ConfigFolder, "PeakBazooka.cfg");

    /// <summary>What the game and the plugin wrote to the console since the last Start.</summary>
    internal static StringWriter Log { get; private set; } = new();

    static Plugin loaded;

    /// <summary>Offline, a new scene, and the plugin loaded on the given cfg text (none: defaults).</summary>
    internal static Plugin Start(string cfg = null, string scene = "Shore")
    {
        Log = new StringWriter();
        Console.SetOut(Log);
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        GameHost.SetUpGame(ConfigFolder);
        if (cfg == null) File.Delete(ConfigFile);
        else File.WriteAllText(ConfigFile, cfg);
        foreach (string file in Directory.GetFiles(ConfigFolder).Where(f => f != ConfigFile)) File.Delete(file);
        // The loader loads a plugin once per process; a test's fresh load first takes the last one's
        // scene hook and patches off.
        if (loaded != null)
            SceneManager.sceneLoaded -= (UnityAction<Scene, LoadSceneMode>)Delegate.CreateDelegate(
                typeof(UnityAction<Scene, LoadSceneMode>), loaded, "OnSceneLoaded");
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        Plugin plugin = loaded = GameHost.LoadPlugin();
        SceneManager.LoadScene(scene);
        Assert.True(GameHost.RunFramesUntil(() => Plugin.BazookaPrefab != null));
        MainCamera.instance.transform.rotation = Quaternion.identity;
        return plugin;
    }

    /// <summary>A local scout at the position holding a bazooka, and flat ground under the scene.</summary>
    internal static (Character scout, Item bazooka) ArmedScout(Vector3 position = default)
    {
        GameObject ground = GameHost.SpawnObject("Ground", new Vector3(0f, -0.5f, 0f), 0.5f, "Terrain");
        Object.DestroyImmediate(ground.GetComponent<SphereCollider>());
        ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
        Character scout = GameHost.SpawnScout("Scout", position);
        Item bazooka = scout.refs.items.SpawnItemInHand("Bazooka");
        Frames(2);
        return (scout, bazooka);
    }

    /// <summary>Aims the camera, presses use and runs frames until every rocket has detonated.</summary>
    internal static void Shoot(Item bazooka, Vector3 aim)
    {
        MainCamera.instance.transform.rotation = Quaternion.LookRotation(aim);
        bazooka.StartUsePrimary();
        Assert.True(GameHost.RunFramesUntil(() => Rockets.Length == 0, 400));
    }

    internal static BazookaRocket[] Rockets => Object.FindObjectsByType<BazookaRocket>(FindObjectsSortMode.None);

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame();
    }

    internal static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True((expected - actual).magnitude <= tolerance, $"Expected {expected}, got {actual}.");

    internal static float Status(Character character, CharacterAfflictions.STATUSTYPE type) =>
        character.refs.afflictions.currentStatuses[(int)type];
}
