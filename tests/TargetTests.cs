/*
 * These tests check, through TargetWorld, that a rocket bursting beside each shootable kind gives
 * that kind its own effect. They also check that a kind whose Targets key is false is left alone,
 * and that a kind whose game call throws is turned off with one warning while other kinds keep
 * working. Each test first calls TestGame.Start, which loads a new scene and reloads the plugin on
 * the cfg it is given, and then builds a fresh TargetWorld. Within a test, later assertions read
 * state left by earlier blasts, so the order of the blasts matters.
 */
using System;
using System.Linq;
using HarmonyLib;
using Peak.Bazooka;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakBazooka.Tests;

public class TargetTests
{
    [Fact]
    public void CreaturesEachGetTheirOwnEffect()
    {
        // Unity's overloaded == reports a destroyed object as null, so checks such as world.Tick
        // == null pass once the target is gone, where Assert.Null would still see a live
        // reference.
        TestGame.Start();
        var world = new TargetWorld();

        world.Blast(world.Tick);
        Assert.True(world.Tick == null);

        world.Blast(world.Myres);
        // Precision 1 compares after rounding to one decimal place, so any value from 2.45 to 2.55
        // passes.
        Assert.Equal(2.5f, world.Myres.character.data.fallSeconds, 1);
        // After three blasts in all, Myres is expected to have been moved down to y = -1000.
        world.Blast(world.Myres);
        world.Blast(world.Myres);
        Assert.Equal(-1000f, world.Myres.transform.position.y);

        world.Blast(world.Spider);
        Assert.Null(world.Spider.targetPlayer);
        // The spider must also leave the SpiderManager list that TargetWorld registered it in, not
        // just drop its target.
        Assert.Empty(SpiderManager.instance.spiders);
        Assert.False(world.Spider.gameObject.activeSelf);

        // Beetles and scorpions share one effect: each is killed and thrown upward faster than 5
        // m/s.
        foreach (Mob mob in new Mob[] { world.Beetle, world.Scorpion })
        {
            world.Blast(mob);
            Assert.Equal(Mob.MobState.Dead, mob.mobState);
            Assert.True(mob.GetComponent<Rigidbody>().linearVelocity.y > 5f);
        }

        // The scout's carrierCondor link must be cleared as well as the condor's own target before
        // the condor is destroyed.
        world.Blast(world.Condor);
        Assert.Null(world.Condor.target);
        Assert.Null(world.Scout.data.carrierCondor);
        Assert.True(world.Condor == null);

        world.Blast(world.Antlion);
        Assert.True(world.Antlion.inactive);
        Assert.False(world.Antlion.enabled || world.Antlion.anim.enabled);
        Assert.False(world.Antlion.head.activeSelf || world.Antlion.slideObj.activeSelf);

        // The position is read before the blast because the frog object is destroyed by it.
        Vector3 frogAt = world.Frog.transform.position;
        world.Blast(world.Frog);
        Assert.True(world.Frog == null);
        // The kept template in TargetWorld is named plain FrogLegs, so the "FrogLegs(" prefix
        // matches only spawned copies, and exactly one must exist.
        Item legs = Assert.Single(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => i.name.StartsWith("FrogLegs("));
        TestGame.Near(frogAt, legs.transform.position);
        Assert.Equal(1, legs.cooking.timesCookedLocal);
    }

    [Fact]
    public void WorldObjectsEachGetTheirOwnEffect()
    {
        TestGame.Start();
        var world = new TargetWorld();

        world.Blast(world.Beehive);
        Assert.True(world.Beehive == null);

        // Only the middle jellyfish is hit; its two neighbours must survive and stay enabled.
        world.Blast(world.Jellyfish[1]);
        Assert.True(world.Jellyfish[1] == null);
        Assert.True(world.Jellyfish[0] != null && world.Jellyfish[2] != null && world.Jellyfish[0].enabled);

        // Only the anchored kinematic coconut is knocked loose and fires its collision event once;
        // the loose whole one and the half stay at zero.
        world.Blast(world.Coconut);
        Assert.Equal(1, world.Coconut.GetComponent<EventOnItemCollision>().timesTriggered);
        Assert.False(world.Coconut.rig.isKinematic);
        world.Blast(world.LooseCoconut);
        world.Blast(world.HalfCoconut);
        Assert.Equal(0, world.LooseCoconut.GetComponent<EventOnItemCollision>().timesTriggered);
        Assert.Equal(0, world.HalfCoconut.GetComponent<EventOnItemCollision>().timesTriggered);

        world.Blast(world.Tumbleweed);
        Vector3 push = world.Tumbleweed.rig.linearVelocity;
        // A positive dot product means the velocity points partly along the line from the scout's
        // centre to the tumbleweed, away from the shooter.
        Assert.True(push.y > 0f && Vector3.Dot(push, world.Tumbleweed.transform.position - world.Scout.Center) > 0f);

        world.Blast(world.Swarm);
        Assert.True(world.Swarm.dispersing);
        // Two slots match the two particles TargetWorld seeds with a 5 s lifetime; each must now
        // be cut to 0.5 s or less and be moving.
        var bees = new ParticleSystem.Particle[2];
        world.Swarm.beeParticles.GetParticles(bees);
        Assert.All(bees, b => Assert.True(b.remainingLifetime <= 0.5f && b.velocity.magnitude > 1f));
        Assert.False(world.Swarm.beeParticles.isPlaying);
        Assert.Equal(0f, world.Swarm.beeForceField.gravity.constant);
        Assert.False(world.Swarm.GetComponent<AudioSource>().isPlaying);
        Assert.True(world.Swarm.GetComponent<Rigidbody>().isKinematic);

        world.Blast(world.Mandrake);
        Assert.True(world.Mandrake == null);
        world.Blast(world.Dynamite);
        Assert.True(world.Dynamite == null);
        // The SporeShroom Breakable is destroyed, while the BreakableEgg blasted after it must not
        // be broken.
        world.Blast(world.SporeBomb);
        world.Blast(world.Egg);
        Assert.True(world.SporeBomb == null);
        Assert.False(world.Egg.broken);
        // The spore cloud is removed, while the cold cloud is expected to survive its blast.
        world.Blast(world.SporeCloud);
        world.Blast(world.ColdCloud);
        Assert.True(world.SporeCloud == null);
        Assert.True(world.ColdCloud != null);
    }

    [Fact]
    public void BingBongSpeaksOrAnswersAndBalloonsPop()
    {
        TestGame.Start();
        var world = new TargetWorld();

        // The loose BingBong plays its only response, BINGBONG_1, squishes, sounds and hops
        // upward; the held one is expected not to be asked at all.
        world.Blast(world.BingBong);
        var ask = world.BingBong.GetComponent<Action_AskBingBong>();
        Assert.Equal("BINGBONG_1", ask.subtitle);
        Assert.Contains("Squish", ask.squishAnim.triggers);
        Assert.NotNull(ask.source.lastOneShot);
        Assert.True(world.BingBong.GetComponent<Item>().rig.linearVelocity.y > 0f);
        world.Blast(world.HeldBingBong);
        Assert.Equal(0, world.HeldBingBong.GetComponent<Action_AskBingBong>().lastAsked);

        world.Blast(world.TiedBalloon);
        Assert.True(world.TiedBalloon == null);
        world.Blast(world.Balloon);
        Assert.True(world.Balloon == null);
    }

    [Fact]
    public void ABlastKnocksAZombieOutAndHoldsItDownSilenced()
    {
        TestGame.Start();
        var world = new TargetWorld();

        world.Blast(world.Zombie);
        // 300 frames give the knockout time to take full effect before its state is read.
        TestGame.Frames(300);

        Assert.True(world.Zombie.data.passedOut && world.Zombie.data.fullyPassedOut);
        Assert.True(world.Zombie.data.fallSeconds > 0f);
        Assert.Equal(1f, TestGame.Status(world.Zombie, CharacterAfflictions.STATUSTYPE.Drowsy));
        AudioSource voice = world.Zombie.GetComponent<AudioSource>();
        Assert.True(voice.mute && !voice.isPlaying);
    }

    [Fact]
    public void WithItsTargetsKeyOffAKindIsLeftUntouched()
    {
        // Every rule key becomes a "Key = false" line under [Targets], so a key named X gives the
        // line "X = false".
        TestGame.Start("[Targets]\n" + string.Concat(ShootableRules.All.Select(r => r.Key + " = false\n")));
        var world = new TargetWorld();

        foreach (Component target in world.All)
            world.Blast(target);

        // target.name is the failure message, naming whichever target was disturbed.
        Assert.All(world.All, target => Assert.True(target != null && target.gameObject.activeSelf, target.name));
        Assert.Equal(Mob.MobState.Walking, world.Beetle.mobState);
        Assert.False(world.Antlion.inactive || world.Swarm.dispersing || world.Dynamite.exploded);
        Assert.Equal(0, world.Coconut.GetComponent<EventOnItemCollision>().timesTriggered);
        Assert.Equal(Vector3.zero, world.Tumbleweed.rig.linearVelocity);
        Assert.False(world.Zombie.data.passedOut);
        Assert.Equal(0f, world.Myres.character.data.fallSeconds);
    }

    /// <summary>
    /// Patched in as a prefix on Antlion.DoInactive, so any call to it throws
    /// MissingMethodException the way a game without that method would.
    /// </summary>
    static bool ChangedGame() => throw new MissingMethodException("Antlion", "DoInactive");

    [Fact]
    public void AClassWhoseGameCallIsMissingTurnsOffWithOneWarningAndTheRestStillWork()
    {
        TestGame.Start();
        var world = new TargetWorld();
        // A separate Harmony id lets UnpatchAll in the finally block remove this test's patch
        // without touching the plugin's own patches.
        var harmony = new Harmony("tests.changed-game");
        harmony.Patch(AccessTools.Method(typeof(Antlion), nameof(Antlion.DoInactive)), new HarmonyMethod(typeof(TargetTests), nameof(ChangedGame)));
        ShotTarget antlions = ShotTargetRegistry.All.Single(t => t.Kind == ShotTargetKind.Antlion);
        try
        {
            // Two antlion blasts must still produce just one warning line, and the beetle blast
            // after them must still kill it.
            world.Blast(world.Antlion);
            world.Blast(world.Antlion);
            world.Blast(world.Beetle);

            Assert.True(antlions.Broken);
            Assert.Single(TestGame.Log.ToString().Split('\n'), l => l.Contains("Shooting Antlion is turned off"));
            Assert.Equal(Mob.MobState.Dead, world.Beetle.mobState);
        }
        finally
        {
            // The registry entry is reached statically, so the patch is removed and Broken is
            // reset through reflection; otherwise the antlion kind would stay off for later tests
            // in the process.
            harmony.UnpatchAll("tests.changed-game");
            AccessTools.Property(typeof(ShotTarget), nameof(ShotTarget.Broken)).SetValue(antlions, false);
        }
    }
}
