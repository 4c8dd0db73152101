/*
 * Builds one of every shootable kind along a line at z = 30, 20 m apart in x from x = 20, and an
 * armed scout at the origin to shoot them. Each target's component fields are wired the way the
 * tests later read them: the condor carries the scout, the spider targets it, the swarm plays
 * sound and particles, and the zombie speaks. Blast detonates one of the scout's rockets just in
 * front of a target and runs one frame, so the effect is in place when the caller asserts. All
 * returns one component per kind for the test that blasts everything with every key off.
 */
using System.Collections.Generic;
using System.Linq;
using Peak.Bazooka;
using Photon.Pun;
using UnityEngine;

namespace PeakBazooka.Tests;

/// <summary>One of every shootable kind, 20 m apart, and an armed scout at the origin to blast them.</summary>
internal sealed class TargetWorld
{
    /// <summary>
    /// Static so the frog-legs template is created and added to the ItemDatabase once, not again by
    /// each test's new world.
    /// </summary>
    static Item frogLegs;
    readonly BazookaShooter shooter;
    /// <summary>
    /// Pre-incremented in Blast, so the first rocket gets id 1 and no two rockets in a world share
    /// an id.
    /// </summary>
    int shotId;
    /// <summary>
    /// Starts at 20 so the first target stands 20 m from the scout at the origin.
    /// </summary>
    float nextX = 20f;

    internal readonly Character Scout;
    internal readonly Bugfix Tick;
    internal readonly Scoutmaster Myres;
    internal readonly Spider Spider;
    internal readonly Beetle Beetle;
    internal readonly Scorpion Scorpion;
    internal readonly Condor Condor;
    internal readonly Antlion Antlion;
    internal readonly FrogTongue Frog;
    internal readonly Beehive Beehive;
    internal readonly SlipperyJellyfish[] Jellyfish;
    internal readonly Item Coconut, LooseCoconut, HalfCoconut;
    internal readonly TumbleWeed Tumbleweed;
    internal readonly BeeSwarm Swarm;
    internal readonly BingBong BingBong, HeldBingBong;
    internal readonly TiedBalloon TiedBalloon;
    internal readonly Balloon Balloon;
    internal readonly Mandrake Mandrake;
    internal readonly Dynamite Dynamite;
    internal readonly Breakable SporeBomb;
    internal readonly BreakableEgg Egg;
    internal readonly StatusEmitter SporeCloud, ColdCloud;
    internal readonly Character Zombie;

    internal TargetWorld()
    {
        Scout = TestGame.ArmedScout().scout;
        shooter = Scout.GetComponent<BazookaShooter>();
        if (frogLegs == null)
        {
            GameObject legs = GameHost.Kept("FrogLegs");
            // Parked at x = -1000, far from the line of targets.
            legs.transform.position = new Vector3(-1000f, 0f, 0f);
            legs.AddComponent<ItemCooking>();
            frogLegs = legs.AddComponent<Item>();
            frogLegs.UIData.itemName = "Frog Legs";
            Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects.Add(frogLegs);
        }

        Tick = Add<Bugfix>("Tick");
        Myres = GameHost.SpawnScout("Myres", Next()).gameObject.AddComponent<Scoutmaster>();
        Myres.character.isScoutmaster = true;
        Spider = Add<Spider>("Spider");
        // The spider body is a separate object placed on the spider, and the spider is registered
        // in a new SpiderManager so the test can see the list emptied.
        Spider.spider = new GameObject("Spider body");
        Spider.spider.transform.position = Spider.transform.position;
        Spider.targetPlayer = Scout;
        new GameObject("Spiders").AddComponent<SpiderManager>().spiders.Add(Spider);
        Beetle = Add<Beetle>("Beetle");
        Beetle.gameObject.AddComponent<Rigidbody>();
        Scorpion = Add<Scorpion>("Scorpion");
        Scorpion.gameObject.AddComponent<Rigidbody>();
        Condor = Add<Condor>("Condor");
        Condor.view = Condor.GetComponent<PhotonView>();
        Condor.rb = Condor.gameObject.AddComponent<Rigidbody>();
        Condor.anim = Condor.gameObject.AddComponent<Animator>();
        // The condor and the scout are linked both ways, through target and carrierCondor, as if
        // the scout were being carried.
        Condor.carryTrigger = Child(Condor, "Carry trigger");
        Condor.target = Scout;
        Scout.data.carrierCondor = Condor;
        Antlion = Add<Antlion>("Antlion");
        Antlion.view = Antlion.GetComponent<PhotonView>();
        Antlion.head = Child(Antlion, "Head");
        Antlion.slideObj = Child(Antlion, "Slide");
        Antlion.anim = Antlion.gameObject.AddComponent<Animator>();
        Item frogItem = AddItem("Frog");
        Frog = frogItem.gameObject.AddComponent<FrogTongue>();
        Frog.mobItem = frogItem;
        Frog._targetCharacter = Scout;
        Beehive = Add<Beehive>("Beehive");
        Beehive.gameObject.AddComponent<Breakable>();

        // The relay is a tiny sphere on the Map layer; the three bodies are parented to it while
        // keeping their world positions, each 20 m further along.
        GameObject relay = GameHost.SpawnObject("Jellyfish relay", Next(), 0.01f, "Map");
        var jellyRelay = relay.AddComponent<SlipperyJellyfishRelay>();
        jellyRelay.view = relay.GetComponent<PhotonView>();
        // Select runs lazily inside ToArray, so Next is called in order for jellyfish 0, 1 and 2.
        Jellyfish = Enumerable.Range(0, 3).Select(i =>
        {
            GameObject body = GameHost.SpawnObject($"Jellyfish {i}", Next(), 0.4f);
            body.transform.SetParent(relay.transform, true);
            SlipperyJellyfish jelly = body.AddComponent<SlipperyJellyfish>();
            jelly.relay = jellyRelay;
            body.AddComponent<MeshRenderer>();
            return jelly;
        }).ToArray();

        // Only the first coconut is whole and kinematic; the loose whole one and the kinematic
        // half are the cases expected not to trigger.
        Coconut = AddItem("Coconut", kinematic: true);
        Coconut.gameObject.AddComponent<EventOnItemCollision>();
        LooseCoconut = AddItem("Coconut", kinematic: false);
        LooseCoconut.gameObject.AddComponent<EventOnItemCollision>();
        HalfCoconut = AddItem("Coconut Half", kinematic: true);
        HalfCoconut.gameObject.AddComponent<EventOnItemCollision>();
        Tumbleweed = Add<TumbleWeed>("Tumbleweed");
        Tumbleweed.rig = Tumbleweed.gameObject.AddComponent<Rigidbody>();

        GameObject swarm = GameHost.SpawnObject("Bee swarm", Next(), 1f, "GhostCharacter");
        swarm.GetComponent<SphereCollider>().isTrigger = true;
        Swarm = swarm.AddComponent<BeeSwarm>();
        // A nonzero start velocity, playing audio and two particles with a 5 s lifetime let the
        // test see each of these stopped or cut by the blast.
        swarm.AddComponent<Rigidbody>().linearVelocity = Vector3.one;
        swarm.AddComponent<AudioSource>().Play();
        Swarm.beeParticles = swarm.AddComponent<ParticleSystem>();
        Swarm.beeParticles.Play();
        Swarm.beeParticles.SetParticles(new[] { new ParticleSystem.Particle { remainingLifetime = 5f }, new ParticleSystem.Particle { remainingLifetime = 5f } }, 2);
        Swarm.beeForceField = swarm.AddComponent<ParticleSystemForceField>();

        BingBong = AddBingBong();
        HeldBingBong = AddBingBong();
        // Marked as held by the scout so the blast can tell it apart from the loose BingBong.
        HeldBingBong.GetComponent<Item>().holderCharacter = Scout;
        HeldBingBong.GetComponent<Item>().itemState = ItemState.Held;
        TiedBalloon = Add<TiedBalloon>("Tied balloon");
        Item balloonItem = AddItem("Balloon");
        Balloon = balloonItem.gameObject.AddComponent<Balloon>();
        Balloon.item = balloonItem;
        Mandrake = AddItem("Mandrake").gameObject.AddComponent<Mandrake>();
        Dynamite = AddItem("Dynamite").gameObject.AddComponent<Dynamite>();
        SporeBomb = Add<Breakable>("SporeShroom");
        Egg = Add<BreakableEgg>("SporeShroom egg");
        SporeCloud = Add<StatusEmitter>("Spore cloud");
        // Only the spore cloud's collider is made a trigger; the cold cloud keeps a solid
        // collider.
        SporeCloud.GetComponent<SphereCollider>().isTrigger = true;
        SporeCloud.statusType = CharacterAfflictions.STATUSTYPE.Spores;
        ColdCloud = Add<StatusEmitter>("Cold cloud");
        ColdCloud.statusType = CharacterAfflictions.STATUSTYPE.Cold;

        Zombie = GameHost.SpawnScout("Zombie", Next());
        Zombie.gameObject.AddComponent<MushroomZombie>();
        // The voice is started here so the test can see it muted and stopped afterwards.
        Zombie.GetComponent<AudioSource>().Play();
    }

    /// <summary>
    /// Returns the current slot and then moves on, so the first call gives (20, 1, 30) and the
    /// second (40, 1, 30).
    /// </summary>
    Vector3 Next()
    {
        var at = new Vector3(nextX, 1f, 30f);
        nextX += 20f;
        return at;
    }

    T Add<T>(string name) where T : Component => GameHost.SpawnObject(name, Next()).AddComponent<T>();

    /// <summary>
    /// SetParent with false keeps a zero local position, so the child sits exactly on its parent.
    /// </summary>
    static GameObject Child(Component parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    Item AddItem(string name, bool kinematic = false)
    {
        Item item = GameHost.SpawnLooseItem(name, Next());
        item.rig.isKinematic = kinematic;
        return item;
    }

    /// <summary>
    /// The single response and the squeak share one SFX_Instance holding an empty AudioClip, which
    /// gives the source a one-shot to record.
    /// </summary>
    BingBong AddBingBong()
    {
        Item item = AddItem("BingBong");
        var ask = item.gameObject.AddComponent<Action_AskBingBong>();
        var clip = ScriptableObject.CreateInstance<SFX_Instance>();
        clip.clips = new[] { new AudioClip() };
        ask.responses = new[] { new Action_AskBingBong.BingBongResponse { subtitleID = "BINGBONG_1", sfx = clip } };
        ask.squishAnim = item.gameObject.AddComponent<Animator>();
        ask.squeak = clip;
        ask.subtitles = Child(item, "Subtitles");
        ask.source = item.gameObject.AddComponent<AudioSource>();
        return item.gameObject.AddComponent<BingBong>();
    }

    /// <summary>A rocket of the scout's bursting beside the target, then one frame.</summary>
    internal void Blast(Component target)
    {
        // The -0.5 z offset puts the burst half a metre on the scout's side of the target, facing
        // it along +z.
        shooter.DetonateRocket(++shotId, target.transform.position + new Vector3(0f, 0f, -0.5f), Vector3.forward);
        TestGame.Frames(1);
    }

    /// <summary>
    /// A new array is built on each read, with one representative per kind: the middle jellyfish,
    /// only the first coconut and BingBong, and no egg or cold cloud.
    /// </summary>
    internal IEnumerable<Component> All => new Component[]
    {
        Tick, Myres, Spider, Beetle, Scorpion, Condor, Antlion, Frog, Beehive, Jellyfish[1], Coconut, Tumbleweed, Swarm,
        BingBong, TiedBalloon, Balloon, Mandrake, Dynamite, SporeBomb, SporeCloud, Zombie,
    };
}
