/*
 * Many checks here reach private static state through Harmony's AccessTools, such as BazookaText's
 * rows cache and RocketModel's tried flag. Tests that change shared resources, files, names or
 * language put them back in finally blocks, so later tests load the stock table and rocket.
 * AntiZookaCopy gives each paint pass its own gun instance to repaint.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Peak.Bazooka;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakBazooka.Tests;

/// <summary>The starting bazooka, translations, paint, rocket model and shot juice.</summary>
public class LookAndFeelTests
{
    /// <summary>
    /// Finds every live bazooka in the scene by its Action_Gun component.
    /// </summary>
    static Action_Gun[] Bazookas => Object.FindObjectsByType<Action_Gun>(FindObjectsSortMode.None);

    [Fact]
    public void TheHostGivesEveryScoutOneBazookaInHandOnSpawningIntoTheClimb()
    {
        TestGame.Start("[Bazooka]\nGiveBazookaOnSpawn = true\n");
        Character scout = GameHost.SpawnScout("Scout", Vector3.zero);
        // This scout is kept across scene loads so the Alpine step can show that its bazooka
        // survives.
        Object.DontDestroyOnLoad(scout.gameObject);
        Character myres = GameHost.SpawnScout("Myres", Vector3.right);
        // The scoutmaster gets no bazooka. The later count of two shows the mushroom zombie got
        // none either.
        myres.isScoutmaster = true;
        GameHost.SpawnScout("Zombie", -Vector3.right).gameObject.AddComponent<MushroomZombie>();
        TestGame.Frames(30);
        Assert.Equal("Bazooka", scout.data.currentItem.name);
        Assert.Null(myres.data.currentItem);

        // A scout spawning later still gets one within another 60 frames.
        Character late = GameHost.SpawnScout("Late", -Vector3.forward);
        TestGame.Frames(60);
        Assert.Equal("Bazooka", late.data.currentItem.name);
        Assert.Equal(2, Bazookas.Length);

        SceneManager.LoadScene("Alpine");
        TestGame.Frames(30);
        // After Alpine loads, only the persistent scout's bazooka is left.
        Assert.Single(Bazookas);
        Object.Destroy(scout.gameObject);

        // A fresh scout in Airport gets nothing, and neither does one in Shore after this instance
        // joins a room as a client.
        SceneManager.LoadScene("Airport");
        GameHost.SpawnScout("Scout", Vector3.zero);
        TestGame.Frames(30);
        Assert.Empty(Bazookas);

        SceneManager.LoadScene("Shore");
        PhotonNetwork.JoinRoom(2, 1);
        GameHost.SpawnScout("Scout", Vector3.zero);
        TestGame.Frames(30);
        Assert.Empty(Bazookas);
    }

    [Fact]
    public void TheBundledTableAndTheOverlayAreMergedAndAppliedOnEveryTableReload()
    {
        TestGame.Start();
        // The overlay has a leading byte-order mark and a quoted French cell holding a comma,
        // doubled quotes and a newline. It also has a column that is not a language, empty cells,
        // and a key with no text at all.
        File.WriteAllText(Path.Combine(TestGame.ConfigFolder, BazookaText.OverrideFileName),
            "\uFEFFKey,French,Klingon,German\nbazooka,\"Bazooka, le \"\"grand\"\"\ncanon\",qIj,\nSHOOT,TIRER,,\nNEWKEY,,,\n");
        var rows = AccessTools.Field(typeof(BazookaText), "rows");
        try
        {
            // Clearing the private rows cache makes the next LoadMainTable read the bundled table
            // and the overlay again.
            rows.SetValue(null, null);
            LocalizedText.LoadMainTable();

            // The overlay's lower-case "bazooka" row lands under the upper-case key.
            var bazooka = LocalizedText.mainTable["BAZOOKA"];
            Assert.Equal("Bazooka", bazooka[(int)LocalizedText.Language.English]);
            Assert.Equal("Bazooka, le \"grand\"\ncanon", bazooka[(int)LocalizedText.Language.French]);
            // An empty overlay cell does not blank the German text.
            Assert.Equal("Bazooka", bazooka[(int)LocalizedText.Language.German]);
            Assert.Equal("TIRER", LocalizedText.mainTable["SHOOT"][(int)LocalizedText.Language.French]);
            // A key with no text fills every language with the key itself.
            Assert.All(LocalizedText.mainTable["NEWKEY"], cell => Assert.Equal("NEWKEY", cell));
            Assert.Contains("column 'Klingon' is not a PEAK language", TestGame.Log.ToString());

            // A second reload, without clearing the cache, must still apply the overlay. The
            // prompt then shows the French word with the default count of 5.
            LocalizedText.LoadMainTable();
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.French;
            Assert.Equal("TIRER (5)", GUIManager.instance.GetMainInteractPrompt(Plugin.BazookaPrefab.GetComponent<Item>()));
        }
        finally
        {
            // Restores English, deletes the overlay and reloads, so later tests see the stock
            // table.
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
            File.Delete(Path.Combine(TestGame.ConfigFolder, BazookaText.OverrideFileName));
            rows.SetValue(null, null);
            LocalizedText.LoadMainTable();
        }
    }

    /// <summary>
    /// Copies the source gun and swaps its model's mesh for the one from GameHost.AntiZookaMesh, so
    /// each paint pass works on its own instance.
    /// </summary>
    static (GameObject gun, MeshRenderer renderer, Mesh mesh) AntiZookaCopy()
    {
        GameObject gun = Object.Instantiate(GameHost.AntiZooka.gameObject);
        MeshRenderer renderer = gun.transform.Find("Model").GetComponent<MeshRenderer>();
        Mesh mesh = GameHost.AntiZookaMesh();
        renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
        return (gun, renderer, mesh);
    }

    [Fact]
    public void ThePaintKeepsTubeAndGripBrassPaintsFittingsRedAndTheRestWhite()
    {
        TestGame.Start();
        foreach (bool gpuOnly in new[] { false, true })
        {
            var (gun, renderer, mesh) = AntiZookaCopy();
            // On the second pass the mesh is uploaded as no longer readable, so its vertex data
            // cannot be read from the CPU. The split must still come out the same.
            if (gpuOnly) mesh.UploadMeshData(true);

            BazookaPaint.Apply(gun);

            Assert.Equal(new[] { "M_Bazooka_Red", "M_Tarnished Gold Antizooka", "M_Bazooka_White" },
                renderer.sharedMaterials.Select(m => m.name));
            Mesh painted = renderer.GetComponent<MeshFilter>().sharedMesh;
            // Triangles per submesh, in material order: 24 red, 24 kept, 12 white.
            Assert.Equal(new[] { 24, 24, 12 }, Enumerable.Range(0, 3).Select(i => painted.GetTriangles(i).Length / 3));
            Assert.False(gun.transform.Find("Muzzle/Shell").GetComponent<MeshRenderer>().enabled);
        }
        // Both passes log the same split, so the unreadable mesh is painted like the readable one.
        Assert.Equal(2, TestGame.Log.ToString().Split('\n').Count(l => l.Contains("Bazooka paint: Red 24, Original 24, White 12 triangles.")));

        var (broken, brokenRenderer, brokenMesh) = AntiZookaCopy();
        brokenMesh.UploadMeshData(true);
        // With the data unreadable and the bounds moved 50 m away, the split fails. The gun falls
        // back to two materials, as the log message describes.
        brokenMesh.bounds = new Bounds(Vector3.one * 50f, Vector3.one);
        BazookaPaint.Apply(broken);
        Assert.Equal(new[] { "M_Bazooka_Red", "M_Bazooka_White" }, brokenRenderer.sharedMaterials.Select(m => m.name));
        Assert.Contains("could not be read; red fittings and grips, white tube", TestGame.Log.ToString());
    }

    [Fact]
    public void TheRocketIsTheInertRocketStrippedAndTurnedElseTheShellElseASphere()
    {
        TestGame.Start();
        GameObject inert = Resources.Load<GameObject>("InertRocket");
        var (_, bazooka) = TestGame.ArmedScout();
        var model = AccessTools.TypeByName("Peak.Bazooka.RocketModel");

        GameObject Fire()
        {
            // Resetting tried before each shot makes the model be chosen again. Each Fire then
            // sees the current resource and shell name.
            AccessTools.Field(model, "tried").SetValue(null, false);
            TestGame.Frames(50);
            bazooka.StartUsePrimary();
            TestGame.Frames(1);
            return Assert.Single(TestGame.Rockets).gameObject;
        }

        GameObject rocket = Fire();
        Transform copy = rocket.transform.Find("InertRocket");
        // The copied rocket keeps only its look: no particles, trails, joints, colliders, bodies
        // or scripts.
        Assert.DoesNotContain(copy.GetComponentsInChildren<Component>(true), c =>
            c is ParticleSystem or ParticleSystemRenderer or TrailRenderer or Joint or Collider or Rigidbody or MonoBehaviour);
        // The copy's up axis points along the flight and it is scaled to half.
        TestGame.Near(rocket.transform.forward, copy.rotation * Vector3.up);
        TestGame.Near(Vector3.one * 0.5f, copy.localScale);

        Transform shell = Plugin.BazookaPrefab.transform.Find("Muzzle/Shell");
        try
        {
            // Without the InertRocket resource, the rocket reuses the muzzle shell's mesh. Once
            // the shell is renamed it cannot be found, and a 0.22 m sphere with no collider is
            // used instead.
            Resources.Register("InertRocket", null);
            rocket = Fire();
            Assert.Equal("BazookaRocket", rocket.name);
            Assert.True(rocket.GetComponent<MeshRenderer>().enabled);
            Assert.Equal("Shell", rocket.GetComponent<MeshFilter>().sharedMesh.name);

            shell.name = "Stowed";
            rocket = Fire();
            Assert.Equal("Sphere", rocket.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Null(rocket.GetComponent<Collider>());
            TestGame.Near(Vector3.one * 0.22f, rocket.transform.localScale);
        }
        finally
        {
            // Puts the shell name and the resource back for later tests.
            shell.name = "Shell";
            Resources.Register("InertRocket", inert);
        }
    }

    [Fact]
    public void FiringPlaysTheBazookasOwnShakeSoundAndKickWhileTheAntiZookaKeepsItsStockShot()
    {
        TestGame.Start();
        var (_, bazooka) = TestGame.ArmedScout();
        var juice = bazooka.GetComponent<Action_Antizooka>();
        Vector3 hold = bazooka.defaultPos;
        // Counts are taken before firing so the new shake and sound can be read at those indexes.
        int shakes = GamefeelHandler.instance.shakes.Count, sounds = SFX_Player.instance.played.Count;

        bazooka.StartUsePrimary();

        Assert.Equal(juice.shakeAmount, GamefeelHandler.instance.shakes[shakes].amount);
        Assert.Same(juice.sfx, SFX_Player.instance.played[sounds].sfx);
        // The kick settles at 4 per second, and the first step runs as it starts.
        TestGame.Near(hold + juice.recoilPos * 0.92f, bazooka.defaultPos, 0.001f);
        // Playing the charge effect directly must not leave the gun charging.
        AccessTools.Method(typeof(Action_Antizooka), "PlayChargeFX").Invoke(juice, null);
        Assert.False(juice.charging);
        // Thirteen more frames bring the hold position back to rest.
        TestGame.Frames(13);
        TestGame.Near(hold, bazooka.defaultPos, 0.001f);

        // A stock copy fired through its private RPC still shakes at its own position and keeps
        // its hold position. The bazooka's kick does not carry over to the stock item.
        GameObject stock = Object.Instantiate(GameHost.AntiZooka.gameObject);
        stock.SetActive(true);
        Item antiZooka = stock.GetComponent<Item>();
        AccessTools.Method(typeof(Action_Antizooka), "RPCA_Shoot").Invoke(stock.GetComponent<Action_Antizooka>(), null);
        Assert.Equal(stock.transform.position, GamefeelHandler.instance.shakes.Last().position);
        Assert.Equal(GameHost.AntiZooka.defaultPos, antiZooka.defaultPos);
    }
}
