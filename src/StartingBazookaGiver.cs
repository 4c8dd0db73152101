using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peak.Bazooka;

/// <summary>
/// GiveBazookaOnSpawn: the host puts one bazooka in the hand of every scout that spawns into the
/// climb, a scout who joins mid-run included. Not at the Airport; a new run gives every scout one
/// again.
/// </summary>
internal static class StartingBazookaGiver
{
    private const string AirportScene = "Airport";

    /// <summary>
    /// Scouts given a bazooka this run; cleared when a scene replaces everything.
    /// </summary>
    private static readonly HashSet<Character> given = new();

    internal static IEnumerator WhenPlayersAreReady()
    {
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            if (mode == LoadSceneMode.Single)
                given.Clear();
        };

        var wait = new WaitForSecondsRealtime(0.5f);
        // Runs for the whole session; the checks are repeated each time, so a changed setting or
        // a host switch takes effect on the next pass.
        while (true)
        {
            yield return wait;
            if (!Plugin.GiveBazookaOnSpawn || Plugin.BazookaPrefab == null)
                continue;
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                continue;
            if (SceneManager.GetActiveScene().name == AirportScene)
                continue;

            foreach (Character scout in Character.AllCharacters.ToArray())
            {
                if (scout == null || scout.data.dead || scout.isScoutmaster || GunCharacterLaunch.IsZombie(scout))
                    continue;
                // Add is false for a scout who already got one this run.
                if (!given.Add(scout))
                    continue;
                scout.refs.items.SpawnItemInHand(Plugin.BazookaPrefab.name);
                Plugin.Log.LogInfo($"Gave {scout.name} a starting bazooka.");
            }
        }
    }
}
