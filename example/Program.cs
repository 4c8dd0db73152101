// Starts the plugin as the game would: the host sets up the game, the mod loader loads the plugin,
// the game runs its frames. Then a scout fires the bazooka at a beetle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

string configFolder = Path.Combine(AppContext.BaseDirectory, "config");
// The plugin's config file is read back whenever it already exists, so deleting the folder first
// makes every run start from the plugin's default settings.
if (Directory.Exists(configFolder)) Directory.Delete(configFolder, true);
GameHost.SetUpGame(configFolder);
GameHost.LoadPlugin();

ItemDatabase catalog = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
Item Bazooka() => catalog.Objects.FirstOrDefault(i => i != null && i.gameObject.name == "Bazooka");
// Frames run until the catalog lookup finds the bazooka; if that never happens, the host exits
// with code 1 before any scout is spawned.
if (!GameHost.RunFramesUntil(() => Bazooka() != null))
{
    Console.WriteLine("Host: the bazooka never reached the item catalog.");
    return 1;
}
Console.WriteLine($"Host: the catalog holds {string.Join(", ", catalog.Objects.Select(i => i.gameObject.name))}.");

Character scout = GameHost.SpawnScout("Scout", Vector3.zero);
Item bazooka = scout.refs.items.SpawnItemInHand("Bazooka");
Console.WriteLine($"Host: {scout.name} holds '{bazooka.GetItemName(bazooka.data)}'.");

GameObject beetleBody = GameHost.SpawnObject("Beetle", new Vector3(0f, 1.4f, 10f), 0.6f);
beetleBody.AddComponent<Rigidbody>();
Beetle beetle = beetleBody.AddComponent<Beetle>();
Item apple = GameHost.SpawnLooseItem("Apple", new Vector3(1.5f, 0.3f, 10f));

// Maps each rocket seen so far to its last recorded position, so a rocket that has already been
// destroyed can still report where it went off.
var rockets = new Dictionary<Transform, Vector3>();
void WatchRockets()
{
    // A rocket counts as newly launched when it is a root object named BazookaRocket that is not
    // yet in the map; objects of that name that still have a parent are ignored.
    foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
        if (t.name == "BazookaRocket" && t.parent == null && !rockets.ContainsKey(t))
        {
            rockets[t] = t.position;
            Console.WriteLine($"Host: rocket launched at {t.position}, heading {t.forward}.");
        }
    // The keys are copied first because detonated rockets are removed inside the loop; a destroyed
    // Unity object compares equal to null, which marks the detonation, and its last recorded
    // position is then printed.
    foreach (Transform t in rockets.Keys.ToArray())
    {
        if (t != null) { rockets[t] = t.position; continue; }
        Console.WriteLine($"Host: rocket detonated near {rockets[t]}.");
        rockets.Remove(t);
    }
}

for (int press = 1; press <= 3; press++)
{
    Console.WriteLine($"Host: press {press}.");
    bazooka.StartUsePrimary();
    WatchRockets();
    for (int frame = 0; frame < 50; frame++)
    {
        Engine.RunFrame();
        WatchRockets();
    }
    Console.WriteLine($"Host: the bazooka now reads '{bazooka.GetItemName(bazooka.data)}'.");
}
// After the last press, frames keep running until every tracked rocket is gone, so the final
// report below sees all of their hits.
GameHost.RunFramesUntil(() => { WatchRockets(); return rockets.Count == 0; });

Console.WriteLine($"Host: the rockets hit the beetle, which is now {beetle.mobState}; the apple flies at {apple.rig.linearVelocity} and was cooked {apple.cooking.timesCookedLocal} time(s).");
Console.WriteLine($"Host: {scout.name} has injury {scout.refs.afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Injury]:0.00}.");
return 0;
