/*
 * Fires the bazooka in a test scene and checks the rocket's path and lifetime, the shot counter,
 * the blast's effect on loose items and on the shooter, and the rocket-jump flight. ArmedScout
 * gives a scout holding the bazooka, aim comes from the main camera's rotation, and Shoot or
 * StartUsePrimary starts a shot. Frames advances physics in 0.02 s steps so rockets fly and burst.
 * Velocity reads the first ragdoll part's rigidbody.
 */
using System.Linq;
using Peak.Bazooka;
using UnityEngine;
using Xunit;

namespace PeakBazooka.Tests;

public class FiringTests
{
    static Vector3 Velocity(Character scout) => scout.refs.ragdoll.partList[0].rig.linearVelocity;

    [Fact]
    public void APressFiresOneRocketFromTheMuzzleAlongTheAimWithRecoil()
    {
        TestGame.Start();
        var (scout, bazooka) = TestGame.ArmedScout();
        // Aiming along +x means the default Recoil of 6 must push every ragdoll part at 6 m/s
        // along -x.
        MainCamera.instance.transform.rotation = Quaternion.LookRotation(Vector3.right);

        bazooka.StartUsePrimary();

        BazookaRocket rocket = Assert.Single(TestGame.Rockets);
        TestGame.Near(bazooka.transform.Find("Muzzle").position, rocket.transform.position);
        TestGame.Near(Vector3.right, rocket.transform.forward);
        foreach (Bodypart part in scout.refs.ragdoll.partList)
            TestGame.Near(-Vector3.right * 6f, part.rig.linearVelocity);

        // A press 0.2 s after the first still leaves a single rocket.
        TestGame.Frames(10);
        bazooka.StartUsePrimary();
        Assert.Single(TestGame.Rockets);
    }

    [Fact]
    public void EachBazookaHoldsShotsRocketsAndShowsTheRestInItsNameAndPrompt()
    {
        TestGame.Start("[Bazooka]\nShots = 2\n");
        var (_, bazooka) = TestGame.ArmedScout();
        // A wall 15 m ahead gives each rocket something to burst on.
        GameHost.SpawnObject("Wall", new Vector3(0f, 1f, 15f), 2f);

        Assert.Equal("Bazooka (2)", bazooka.GetItemName(bazooka.data));
        Assert.Equal("SHOOT (2)", GUIManager.instance.GetMainInteractPrompt(bazooka));
        TestGame.Shoot(bazooka, Vector3.forward);
        Assert.Equal("Bazooka (1)", bazooka.GetItemName(bazooka.data));
        // One second passes between shots so each press starts fresh.
        TestGame.Frames(50);
        TestGame.Shoot(bazooka, Vector3.forward);
        Assert.Equal("Bazooka (0)", bazooka.GetItemName(bazooka.data));
        Assert.Equal("SHOOT (0)", GUIManager.instance.GetMainInteractPrompt(bazooka));

        TestGame.Frames(50);
        bazooka.StartUsePrimary();
        Assert.Empty(TestGame.Rockets);
    }

    [Fact]
    public void ZeroShotsFiresWithoutLimitAndShowsNoCount()
    {
        TestGame.Start("[Bazooka]\nShots = 0\n");
        var (_, bazooka) = TestGame.ArmedScout();
        GameHost.SpawnObject("Wall", new Vector3(0f, 1f, 15f), 2f);

        // Seven shots, more than the default five, each give exactly one rocket. The previous
        // rocket has already burst on the wall within the 50 frames.
        for (int shot = 0; shot < 7; shot++)
        {
            bazooka.StartUsePrimary();
            Assert.Single(TestGame.Rockets);
            TestGame.Frames(50);
        }
        Assert.Equal("Bazooka", bazooka.GetItemName(bazooka.data));
        Assert.Equal("SHOOT", GUIManager.instance.GetMainInteractPrompt(bazooka));
    }

    [Fact]
    public void ARocketDropsUnderReducedGravityAndBurstsWhereItIsAfterSixSeconds()
    {
        TestGame.Start();
        var (_, bazooka) = TestGame.ArmedScout();
        Vector3 aim = new Vector3(0f, 1f, 1f).normalized;
        MainCamera.instance.transform.rotation = Quaternion.LookRotation(aim);
        bazooka.StartUsePrimary();
        BazookaRocket rocket = Assert.Single(TestGame.Rockets);
        Vector3 start = rocket.transform.position;

        TestGame.Frames(30);
        // Each 0.02 s step adds 0.28 × 9.81 × 0.02 to the downward speed before moving. Over 30
        // steps that sums to 0.28 × 9.81 × 0.0004 × 465 ≈ 0.511 m. Meanwhile the default 50 m/s
        // covers 30 m along the aim in 0.6 s.
        float drop = 0.28f * 9.81f * 0.02f * 0.02f * 30 * 31 / 2;
        TestGame.Near(start + aim * 30f + Vector3.down * drop, rocket.transform.position);

        Vector3 last = start;
        int frames = 30;
        // The loop keeps the last position seen before the rocket is destroyed, so the burst can
        // be compared with it.
        while (rocket != null)
        {
            last = rocket.transform.position;
            TestGame.Frames(1);
            frames++;
        }
        // Six seconds are 300 frames, with a frame either side allowed.
        Assert.InRange(frames, 299, 302);
        ExplosionEffect fx = Assert.Single(Object.FindObjectsByType<ExplosionEffect>(FindObjectsSortMode.None));
        TestGame.Near(last, fx.transform.position, 1f);
        // The effect scales with radius over 5: the default 3.5 gives 0.7.
        TestGame.Near(Vector3.one * (3.5f / 5f), fx.transform.localScale);
        Assert.Equal(0.5f, fx.GetComponent<AudioSource>().volume, 3);

        // The effect survives 349 more frames and is gone by 351.
        TestGame.Frames(349);
        Assert.True(fx != null);
        TestGame.Frames(2);
        Assert.True(fx == null);
    }

    [Fact]
    public void ARocketPassesItsShooterAndLauncherAndBurstsOnTheFirstColliderInItsPath()
    {
        TestGame.Start();
        var (_, bazooka) = TestGame.ArmedScout();
        // A trigger sphere right at the muzzle must not stop the rocket.
        GameObject trigger = GameHost.SpawnObject("Trigger", bazooka.transform.Find("Muzzle").position, 0.5f);
        trigger.GetComponent<SphereCollider>().isTrigger = true;
        GameHost.SpawnObject("Near wall", new Vector3(0f, 1f, -7f), 1f);
        GameHost.SpawnObject("Far wall", new Vector3(0f, 1f, -10f), 1f);

        TestGame.Shoot(bazooka, -Vector3.forward);

        ExplosionEffect fx = Assert.Single(Object.FindObjectsByType<ExplosionEffect>(FindObjectsSortMode.None));
        // The burst must sit about 1 m short of the near wall's centre at -7, not at the far wall.
        Assert.InRange(fx.transform.position.z, -6.2f, -5.8f);
    }

    [Fact]
    public void ABlastThrowsLooseItemsInReachAwayFasterNearerAndFinishesTheirCooking()
    {
        TestGame.Start();
        var (_, bazooka) = TestGame.ArmedScout();
        GameHost.SpawnObject("Wall", new Vector3(0f, 1f, 20f), 1f);
        // Near is 1 m to the right and Far 4 m to the left of the burst line, so they must fly
        // apart sideways and upward. The item 9 m out stays untouched.
        Item near = GameHost.SpawnLooseItem("Near", new Vector3(1f, 1f, 19f));
        Item far = GameHost.SpawnLooseItem("Far", new Vector3(-4f, 1f, 19f));
        Item away = GameHost.SpawnLooseItem("Out of reach", new Vector3(9f, 1f, 19f));

        TestGame.Shoot(bazooka, Vector3.forward);

        Assert.True(near.rig.linearVelocity.x > 0f && near.rig.linearVelocity.y > 0f);
        Assert.True(far.rig.linearVelocity.x < 0f && far.rig.linearVelocity.y > 0f);
        Assert.True(near.rig.linearVelocity.magnitude > far.rig.linearVelocity.magnitude);
        // Each item in reach is cooked exactly once by the blast.
        Assert.Equal(1, near.cooking.timesCookedLocal);
        Assert.Equal(1, far.cooking.timesCookedLocal);
        Assert.Equal(Vector3.zero, away.rig.linearVelocity);
        Assert.Equal(0, away.cooking.timesCookedLocal);
    }

    [Fact]
    public void InStandardModeTheShootersOwnBlastRagdollsFlingsAndInjuresThem()
    {
        // Recoil 0 removes the firing kick, so any velocity afterwards comes from the blast alone.
        TestGame.Start("[Bazooka]\nRecoil = 0\n");
        var (scout, bazooka) = TestGame.ArmedScout();

        // Aiming mostly down puts the burst in front of the feet, throwing the scout up and back
        // along -z.
        TestGame.Shoot(bazooka, new Vector3(0f, -1f, 0.3f));

        Assert.True(scout.data.fallSeconds > 1.5f);
        Assert.True(Velocity(scout).y > 1f && Velocity(scout).z < 0f);
        // The injury must be more than half of the 0.25 SelfDamage default and at most all of it.
        Assert.InRange(TestGame.Status(scout, CharacterAfflictions.STATUSTYPE.Injury), 0.126f, 0.25f);
    }

    [Fact]
    public void ASelfBlastAtTheEdgeOfTheReachGivesHalfTheInjuryAndOneBeyondItNothing()
    {
        TestGame.Start();
        var (scout, _) = TestGame.ArmedScout();
        BazookaShooter shooter = scout.GetComponent<BazookaShooter>();

        // The foot's collider reaches 0.25 m from its centre at height 0.2.
        shooter.DetonateRocket(1, new Vector3(0f, 0.2f, -6.5f), -Vector3.forward);
        // Moving the burst 0.25 m closer turns no effect at all into 0.125, half of the 0.25
        // default.
        Assert.Equal(0f, TestGame.Status(scout, CharacterAfflictions.STATUSTYPE.Injury));
        Assert.Equal(0f, scout.data.fallSeconds);

        shooter.DetonateRocket(2, new Vector3(0f, 0.2f, -6.25f), -Vector3.forward);
        Assert.Equal(0.125f, TestGame.Status(scout, CharacterAfflictions.STATUSTYPE.Injury), 3);
    }

    [Fact]
    public void InRocketJumpModeTheOwnBlastStartsASteerableFlightThatEndsOnLanding()
    {
        TestGame.Start("[Bazooka]\nMode = RocketJump\n");
        var (scout, bazooka) = TestGame.ArmedScout();
        // The scout starts airborne so the landing check does not end the flight at once.
        scout.data.isGrounded = false;

        MainCamera.instance.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -1f, 0.3f));
        bazooka.StartUsePrimary();
        // In this mode firing gives no recoil velocity; the lift comes only when the rocket
        // bursts.
        Assert.Equal(Vector3.zero, Velocity(scout));
        Assert.True(GameHost.RunFramesUntil(() => TestGame.Rockets.Length == 0));

        Assert.True(RocketFlight.IsFlying(scout));
        Assert.True(Velocity(scout).y > 5f);
        Assert.Equal(0f, TestGame.Status(scout, CharacterAfflictions.STATUSTYPE.Injury));
        Assert.Equal(0f, scout.data.fallSeconds);
        // During flight, gravity is the Gravity setting of 10, straight down.
        TestGame.Near(Vector3.down * 10f, scout.refs.movement.GetGravityForce());

        TestGame.Frames(1);
        scout.data.worldMovementInput_Lerp = Vector3.right;
        Vector3 before = Velocity(scout);
        TestGame.Frames(1);
        // With input to the right, one 0.02 s frame adds AirControl 10 × 0.02 = 0.2 m/s sideways
        // and gravity 10 × 0.02 = 0.2 m/s downward.
        TestGame.Near(before + new Vector3(10f * 0.02f, -10f * 0.02f, 0f), Velocity(scout), 0.001f);

        scout.data.isGrounded = true;
        TestGame.Frames(1);
        Assert.False(RocketFlight.IsFlying(scout));
        // Landing ends the flight and restores world gravity.
        TestGame.Near(Physics.gravity, scout.refs.movement.GetGravityForce());
    }
}
