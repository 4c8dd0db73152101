/*
 * Starts the plugin once and checks the registered bazooka item. It is found by name in the item
 * database, carries gun, ammo and per-instance setup components, and lacks the source item's
 * spawn, use-count and antigravity parts. The test also expects 20 shot targets and a single
 * config-sync object.
 */
using System.Linq;
using Peak.Bazooka;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace PeakBazooka.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingThePluginRegistersTheBazookaBuiltFromTheAntiZooka()
    {
        TestGame.Start();

        Item bazooka = SingletonAsset<ItemDatabase>.Instance.Objects.Single(i => i.gameObject.name == "Bazooka");
        Assert.Equal("Bazooka", bazooka.UIData.itemName);
        Assert.NotNull(bazooka.GetComponent<Action_Gun>());
        Assert.NotNull(bazooka.GetComponent<Action_Ammo>());
        Assert.NotNull(bazooka.GetComponent<BazookaInstanceSetup>());
        Assert.Null(bazooka.GetComponent<Action_RaycastSpawnSomething>());
        Assert.Null(bazooka.GetComponent<Action_ReduceUses>());
        Assert.Null(bazooka.GetComponent<Antigrav>());
        Assert.Equal(20, ShotTargetRegistry.All.Count);
        Assert.NotNull(Object.FindObjectsByType<HostConfigSync>(FindObjectsSortMode.None).SingleOrDefault());
    }
}
