// The host's part: what the game holds before a mod loads (its singletons and an item catalog with
// the AntiZooka and the dynamite), loading the plugin the way the mod loader does, spawning scouts
// and running the game's frames. The tests set up the game through the same calls.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Peak.Bazooka;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public static class GameHost
{
    /// <summary>
    /// One counter shared by SpawnScout and SpawnObject; it is pre-incremented, so the first id
    /// handed out is 101, and it is never reset, so every id stays unique within the process.
    /// </summary>
    static int nextViewId = 100;
    /// <summary>
    /// Guards the one-time build below; the config path is still set on every call because that
    /// happens before this flag is checked.
    /// </summary>
    static bool gameReady;
    /// <summary>
    /// Holds the current plugin's GameObject so LoadPlugin can destroy it before creating the next
    /// one.
    /// </summary>
    static GameObject loader;

    public static Item AntiZooka { get; private set; }
    public static Item DynamiteItem { get; private set; }

    /// <summary>Sets the loader's config folder and builds what the game holds at start, once per process.</summary>
    public static void SetUpGame(string configFolder)
    {
        // Done before the early return, so each test's call points the loader at the folder even
        // when the game is already built; CreateDirectory does nothing when the folder exists.
        Paths.ConfigPath = configFolder;
        Directory.CreateDirectory(configFolder);
        if (gameReady) return;
        gameReady = true;

        // These are created with DontDestroyOnLoad, so a Single scene load, which destroys unkept
        // objects, leaves them in place.
        Kept("Main Camera").AddComponent<MainCamera>();
        Kept("GamefeelHandler").AddComponent<GamefeelHandler>();
        Kept("GUIManager").AddComponent<GUIManager>();
        Kept("SFX_Player").AddComponent<SFX_Player>();

        // The database is registered before its items are added; the resource holds this same
        // object, so the later Add calls still show through it.
        ItemDatabase database = ScriptableObject.CreateInstance<ItemDatabase>();
        database.name = "ItemDatabase";
        Resources.Register("ItemDatabase", database);
        AntiZooka = BuildAntiZooka();
        DynamiteItem = BuildDynamite();
        database.Objects.Add(AntiZooka);
        database.Objects.Add(DynamiteItem);
        // The inert rocket goes into the resources only, not into the item database.
        Resources.Register("InertRocket", BuildInertRocket());
    }

    /// <summary>An object that lives across scene loads.</summary>
    public static GameObject Kept(string name)
    {
        var go = new GameObject(name);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>A catalog entry: an inactive template kept across scene loads.</summary>
    public static GameObject Template(string name)
    {
        GameObject go = Kept(name);
        // Kept inactive so the catalog object itself takes no part in the frames the game runs.
        go.SetActive(false);
        return go;
    }

    static Item BuildAntiZooka()
    {
        GameObject gun = Template("AntiZooka");
        gun.AddComponent<PhotonView>();
        Item item = gun.AddComponent<Item>();
        item.UIData.itemName = "AntiZooka";
        item.UIData.mainInteractPrompt = "USE";
        // Action_Ammo falls back to totalUses when the magazine holds no data, so an unfilled item
        // carrying this value reads 3 shots.
        item.totalUses = 3;
        item.defaultPos = new Vector3(0.3f, -0.2f, 0.6f);
        gun.AddComponent<Rigidbody>().isKinematic = true;
        gun.AddComponent<SphereCollider>().radius = 0.3f;
        gun.layer = LayerMask.NameToLayer("Item");

        // The muzzle sits one unit ahead along local z; it is the ray origin set below and the
        // parent of the shell model.
        var muzzle = new GameObject("Muzzle");
        muzzle.transform.SetParent(gun.transform, false);
        muzzle.transform.localPosition = new Vector3(0f, 0f, 1f);
        Action_Antizooka cannon = gun.AddComponent<Action_Antizooka>();
        cannon.OnPressed = true;
        cannon.recoilPos = new Vector3(0f, 0.05f, -0.25f);
        cannon.sfx = ScriptableObject.CreateInstance<SFX_Instance>();
        cannon.sfx.name = "SFX Antizooka Shot";
        gun.AddComponent<Action_RaycastSpawnSomething>().rayOrigin = muzzle.transform;
        gun.AddComponent<Action_ReduceUses>().OnPressed = true;
        item.antigrav = gun.AddComponent<Antigrav>();
        gun.AddComponent<Action_ApplyAntigrav>();
        gun.AddComponent<LootData>().spawnLocations = "Everywhere";

        var model = new GameObject("Model");
        model.transform.SetParent(gun.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = AntiZookaMesh();
        // The material order matches the sub-mesh order: brass draws sub-mesh 0 and wood sub-mesh
        // 1.
        var brass = new Material(Shader.Find("W/Peak_Standard")) { name = "M_Tarnished Gold Antizooka" };
        foreach (string colour in new[] { "_Color1", "_Color2", "_Color3", "_Color4", "_HueShifts" })
            brass.SetColor(colour, Color.white);
        brass.SetFloat("_Smoothness", 0.8f);
        var wood = new Material(Shader.Find("W/Peak_Standard")) { name = "M_Antizooka_Wood" };
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { brass, wood };

        var shell = new GameObject("Shell");
        shell.transform.SetParent(muzzle.transform, false);
        shell.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Shell" };
        shell.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("W/Peak_Standard")) { name = "M_Antizooka_Shell" };
        return item;
    }

    /// <summary>
    /// The AntiZooka's mesh: sub-mesh 0 is brass (a long tube along x, a grip below z = -1.2 and
    /// two small fittings), sub-mesh 1 the wooden stock.
    /// </summary>
    public static Mesh AntiZookaMesh()
    {
        // Each Box call appends 8 vertices and 36 indices, so the five boxes give 40 vertices, 144
        // brass indices and 36 wood indices.
        var vertices = new List<Vector3>();
        var brass = new List<int>();
        var wood = new List<int>();
        Box(vertices, brass, new Vector3(-2f, -0.2f, -0.2f), new Vector3(2f, 0.2f, 0.2f));
        Box(vertices, brass, new Vector3(-0.3f, -0.1f, -1.6f), new Vector3(0f, 0.1f, -0.4f));
        Box(vertices, brass, new Vector3(1f, 0.25f, -0.1f), new Vector3(1.2f, 0.4f, 0.1f));
        Box(vertices, brass, new Vector3(-1.2f, 0.25f, -0.1f), new Vector3(-1f, 0.4f, 0.1f));
        Box(vertices, wood, new Vector3(-1.5f, -0.5f, -0.3f), new Vector3(-0.5f, -0.25f, 0.3f));
        var mesh = new Mesh { name = "AntiZooka" };
        mesh.vertices = vertices.ToArray();
        mesh.subMeshCount = 2;
        mesh.SetTriangles(brass, 0);
        mesh.SetTriangles(wood, 1);
        return mesh;
    }

    static void Box(List<Vector3> vertices, List<int> triangles, Vector3 min, Vector3 max)
    {
        // New indices are offset by the current vertex count, so each box refers only to its own 8
        // corners.
        int first = vertices.Count;
        // Bit 0 of the corner picks x, bit 1 y and bit 2 z; corner 5 (binary 101) becomes (max.x,
        // min.y, max.z).
        for (int corner = 0; corner < 8; corner++)
            vertices.Add(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
        // Twelve triangles, two per face; corners 0–3 form the min-z face, 4–7 max z, 0,1,4,5 min
        // y, 2,3,6,7 max y, 0,2,4,6 min x and 1,3,5,7 max x.
        int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        foreach (int index in faces) triangles.Add(first + index);
    }

    static Item BuildDynamite()
    {
        // The orb template is referenced by the explosion and is removed 3 seconds after it
        // appears.
        GameObject orb = Template("ExplosionOrb");
        orb.AddComponent<RemoveAfterSeconds>().seconds = 3f;

        GameObject explosion = Template("Explosion");
        ExplosionEffect effect = explosion.AddComponent<ExplosionEffect>();
        effect.explosionOrb = orb;
        explosion.AddComponent<AOE>();
        // A sphere collider of radius 5 sits on the same object as the AOE component.
        explosion.AddComponent<SphereCollider>().radius = 5f;
        AudioSource boom = explosion.AddComponent<AudioSource>();
        // playOnAwake makes the sound start as soon as an active copy of the template wakes.
        boom.playOnAwake = true;
        // The explosion is removed after 2 seconds, with shrink set.
        RemoveAfterSeconds timer = explosion.AddComponent<RemoveAfterSeconds>();
        timer.seconds = 2f;
        timer.shrink = true;

        GameObject stick = Template("Dynamite");
        stick.AddComponent<PhotonView>();
        Item item = stick.AddComponent<Item>();
        item.UIData.itemName = "Dynamite";
        // The dynamite refers to the inactive explosion template, not to a live explosion.
        stick.AddComponent<Dynamite>().explosionPrefab = explosion;
        return item;
    }

    /// <summary>The game's inert rocket: a mesh standing along its y axis, with smoke, a trail, physics and a script.</summary>
    static GameObject BuildInertRocket()
    {
        // Unlike the item templates, this object uses Kept and stays active, so it is parked 500
        // units below the origin instead.
        GameObject rocket = Kept("InertRocket");
        var body = new GameObject("Body");
        body.transform.SetParent(rocket.transform, false);
        var mesh = new Mesh { name = "Rocket" };
        // Two vertices and no triangles; they give bounds 0.44 wide and 2 tall, centred on the
        // origin along y.
        mesh.vertices = new[] { new Vector3(-0.22f, -1f, -0.22f), new Vector3(0.22f, 1f, 0.22f) };
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        body.AddComponent<MeshRenderer>();
        body.AddComponent<TrailRenderer>();
        var smoke = new GameObject("Smoke");
        smoke.transform.SetParent(rocket.transform, false);
        smoke.AddComponent<ParticleSystem>();
        smoke.AddComponent<ParticleSystemRenderer>();
        rocket.AddComponent<Rigidbody>().isKinematic = true;
        rocket.AddComponent<Joint>();
        rocket.AddComponent<SphereCollider>().isTrigger = true;
        // A float.MaxValue lifetime keeps the removal timer from running out in practice.
        rocket.AddComponent<RemoveAfterSeconds>().seconds = float.MaxValue;
        rocket.transform.position = new Vector3(0f, -500f, 0f);
        return rocket;
    }

    /// <summary>Loads the plugin on a GameObject as the mod loader does; a plugin loaded before is unloaded.</summary>
    public static Plugin LoadPlugin()
    {
        // DestroyImmediate removes the old plugin in the same call, before the new one is added.
        if (loader != null) Object.DestroyImmediate(loader);
        loader = Kept("BepInEx_Manager");
        return loader.AddComponent<Plugin>();
    }

    /// <summary>Runs frames until the condition holds; false when it never did.</summary>
    public static bool RunFramesUntil(Func<bool> done, int maxFrames = 1000)
    {
        // The condition is checked before each frame and once more after the last one; with
        // maxFrames 1000 that is at most 1000 frames and 1001 checks, and a condition already true
        // runs no frame.
        for (int frame = 0; frame < maxFrames; frame++)
        {
            if (done()) return true;
            Engine.RunFrame();
        }
        return done();
    }

    /// <summary>A scout standing at the position, facing +z, owned by the given player (0: this process).</summary>
    public static Character SpawnScout(string name, Vector3 position, int ownerActor = 0)
    {
        var go = new GameObject(name);
        // The scout stays inactive while it is built, so each component's Awake runs only at
        // activation, once every sibling component and bone exists.
        go.SetActive(false);
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer("Character");
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = ++nextViewId;
        // An owner of 0 means the local player's actor number.
        view.OwnerActorNr = ownerActor != 0 ? ownerActor : PhotonNetwork.LocalPlayer.ActorNumber;
        Character character = go.AddComponent<Character>();
        go.AddComponent<CharacterAfflictions>();
        go.AddComponent<CharacterRagdoll>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterBalloons>();
        go.AddComponent<AudioSource>();
        // Three bones at heights 1, 1.6 and 0.2. Each gets the character's layer, a rigidbody, a
        // 0.25 sphere collider and a Bodypart.
        foreach ((string part, float height) in new[] { ("Hip", 1f), ("Head", 1.6f), ("Foot", 0.2f) })
        {
            var bone = new GameObject(part) { layer = go.layer };
            bone.transform.SetParent(go.transform, false);
            bone.transform.localPosition = new Vector3(0f, height, 0f);
            bone.AddComponent<Rigidbody>();
            bone.AddComponent<SphereCollider>().radius = 0.25f;
            bone.AddComponent<Bodypart>();
        }
        go.SetActive(true);
        return character;
    }

    /// <summary>A loose item lying on the ground, with a rigidbody and a cooking state.</summary>
    public static Item SpawnLooseItem(string name, Vector3 position)
    {
        // SpawnObject supplies the position, a 0.2 collider on the Item layer and a fresh view id.
        GameObject body = SpawnObject(name, position, 0.2f, "Item");
        body.AddComponent<Rigidbody>();
        body.AddComponent<ItemCooking>();
        Item item = body.AddComponent<Item>();
        item.UIData.itemName = name;
        return item;
    }

    /// <summary>A networked object at the position with a sphere collider of that radius.</summary>
    public static GameObject SpawnObject(string name, Vector3 position, float radius = 0.5f, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = position;
        go.AddComponent<SphereCollider>().radius = radius;
        // This uses the same counter as SpawnScout, so scouts and objects never share a view id.
        go.AddComponent<PhotonView>().ViewID = ++nextViewId;
        return go;
    }
}
