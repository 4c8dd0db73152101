/*
 * Runs the plugin in a simulated Photon room to check host authority. The host publishes settings
 * as room properties that clients adopt, and it accepts or refuses shot requests. Blasts on other
 * scouts, creatures and zombies wait for an accepted shot before they take effect. From builds an
 * incoming RPC's info from a sender actor and a time in seconds, and Sent filters recorded
 * outgoing RPCs by method name. TestGame.Start is called again inside a test to begin afresh in
 * another role.
 */
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Peak.Bazooka;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace PeakBazooka.Tests;

public class MultiplayerTests
{
    static Room Room => PhotonNetwork.CurrentRoom;

    /// <summary>
    /// Seconds become an integer millisecond timestamp, so 10.1 s becomes 10100.
    /// </summary>
    static PhotonMessageInfo From(int actor, float seconds = 0f) =>
        new(Room.GetPlayer(actor), (int)(seconds * 1000), null);

    static SentRpc[] Sent(string method) => PhotonNetwork.SentRpcs.Where(r => r.MethodName == method).ToArray();

    [Fact]
    public void TheHostPublishesItsSettingsAndAClientTakesTheRoomsOverItsOwn()
    {
        TestGame.Start("[Bazooka]\nShots = 7\nMode = RocketJump\n[Targets]\nFrogs = false\n");
        // This instance joins as host, actor 1, with actor 2 present, and writes its settings into
        // the room.
        PhotonNetwork.JoinRoom(1, 1, null, 2);

        Assert.Equal(7, Room.CustomProperties[HostConfigSync.RoomShotsKey]);
        Assert.Equal((int)BazookaMode.RocketJump, Room.CustomProperties[HostConfigSync.RoomModeKey]);
        // The shootables value is a bit mask, and Frogs = false leaves the Frogs bit clear.
        Assert.Equal(0, (int)Room.CustomProperties[HostConfigSync.RoomShootablesKey] & (int)ShootTargets.Frogs);
        Assert.IsType<int[]>(Room.CustomProperties[HostConfigSync.RoomWorldDownKey]);
        File.WriteAllText(TestGame.ConfigFile, File.ReadAllText(TestGame.ConfigFile).Replace("Shots = 7", "Shots = 4"));
        // A file edit on the host reaches the room within the half-second reload.
        TestGame.Frames(25);
        Assert.Equal(4, Room.CustomProperties[HostConfigSync.RoomShotsKey]);

        PhotonNetwork.LeaveRoom();
        // As a client joining a room that already has properties, the settings follow the room
        // rather than the file. Shootables missing from the mask are switched off.
        PhotonNetwork.JoinRoom(2, 1, new Hashtable
        {
            [HostConfigSync.RoomShotsKey] = 2,
            [HostConfigSync.RoomModeKey] = (int)BazookaMode.Standard,
            [HostConfigSync.RoomShootablesKey] = (int)(ShootTargets.Scouts | ShootTargets.Frogs),
        });
        Assert.Equal(2, Plugin.ShotCount);
        Assert.Equal(BazookaMode.Standard, Plugin.Mode);
        Assert.True(ShootableRules.Frogs.Enabled);
        Assert.False(ShootableRules.Beetles.Enabled);

        // A shot count given as a string and an unknown mode 7 are ignored, keeping the last valid
        // values.
        Room.SetCustomProperties(new Hashtable { [HostConfigSync.RoomShotsKey] = "9", [HostConfigSync.RoomModeKey] = 7 });
        Assert.Equal(2, Plugin.ShotCount);
        Assert.Equal(BazookaMode.Standard, Plugin.Mode);

        // Becoming host republishes this instance's own file values and mode.
        PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
        Assert.Equal(4, Room.CustomProperties[HostConfigSync.RoomShotsKey]);
        Assert.Equal(BazookaMode.RocketJump, Plugin.Mode);

        // Leaving drops the room values back to the file and forgets recorded shots. A shot
        // recorded before leaving cannot be spent in the next room.
        ShotLedger.RecordAuthorizedShot(3, 1);
        PhotonNetwork.LeaveRoom();
        Assert.Equal(4, Plugin.ShotCount);
        Assert.False(ShootableRules.Frogs.Enabled);
        PhotonNetwork.JoinRoom(1, 1, null, 3);
        Assert.False(ShotLedger.TryConsumeShot(Room.GetPlayer(3), 1, 55));
    }

    [Fact]
    public void TheHostAcceptsAShotOnlyFromTheHolderAtTheFireRateAndSpendsOneShot()
    {
        TestGame.Start();
        // Actor 1 is host, with guests 2 and 3. The guest's bazooka starts at the default 5 shots.
        PhotonNetwork.JoinRoom(1, 1, null, 2, 3);
        Character scout = GameHost.SpawnScout("Guest", Vector3.zero, 2);
        Item bazooka = scout.refs.items.SpawnItemInHand("Bazooka");
        TestGame.Frames(2);
        var gun = bazooka.GetComponent<Action_Gun>();
        int Left() => bazooka.GetData<OptionableIntItemData>(DataEntryKey.Uses).Value;

        // The holder's first request, at 10 s, is accepted for everyone and spends a shot (5 to
        // 4). It is recorded in the ledger, and the new uses go to the others.
        gun.RPC_RequestShot(1, From(2, 10f));
        SentRpc accepted = Assert.Single(Sent("RPC_ShotResult"));
        Assert.Equal(RpcTarget.All, accepted.Target);
        Assert.Equal(new object[] { 2, 1, true }, accepted.Parameters);
        Assert.Equal(4, Left());
        Assert.True(ShotLedger.TryConsumeShot(Room.GetPlayer(2), 1, 77));
        Assert.Contains(Sent(nameof(Item.SetItemInstanceDataRPC)), r => r.Target == RpcTarget.Others);

        PhotonNetwork.SentRpcs.Clear();
        // The same id 0.1 s later is answered as accepted again but spends nothing.
        gun.RPC_RequestShot(1, From(2, 10.1f));
        Assert.Equal(new object[] { 2, 1, true }, Assert.Single(Sent("RPC_ShotResult")).Parameters);
        // A new id 0.5 s after the accepted shot is refused. A repeat of id 1 at 10.6 s gets no
        // reply. Actor 3, who does not hold the gun, is refused. Refusals go only to the asker.
        gun.RPC_RequestShot(2, From(2, 10.5f));
        gun.RPC_RequestShot(1, From(2, 10.6f));
        gun.RPC_RequestShot(3, From(3, 11f));
        Assert.Equal(4, Left());
        SentRpc[] refused = Sent("RPC_ShotResult").Skip(1).ToArray();
        Assert.Equal(2, refused.Length);
        Assert.Equal(new object[] { 2, 2, false }, refused[0].Parameters);
        Assert.Equal(2, refused[0].TargetPlayer.ActorNumber);
        Assert.Equal(3, refused[1].TargetPlayer.ActorNumber);
        // A refused id is never recorded.
        Assert.False(ShotLedger.TryConsumeShot(Room.GetPlayer(2), 2, 77));

        // A request 0.9 × 0.8 = 0.72 s after the first accepted shot is accepted and spends one
        // shot (4 to 3).
        gun.RPC_RequestShot(4, From(2, 10f + 0.8f * 0.9f));
        Assert.Equal(3, Left());
    }

    [Fact]
    public void AnotherScoutIsHitOncePerAuthorisedShotWhenItsOwnerHearsOfIt()
    {
        TestGame.Start();
        PhotonNetwork.JoinRoom(1, 1, null, 2);
        // As host, a burst near guest 2 sends the impact to that guest and leaves the local copy
        // of the guest unhurt.
        var (_, bazooka) = TestGame.ArmedScout();
        Character guest = GameHost.SpawnScout("Guest", new Vector3(0f, 0f, 4f), 2);
        bazooka.GetComponent<Action_Gun>().RPC_ShotResult(1, 9, true, From(1));
        Character.localCharacter.GetComponent<BazookaShooter>().DetonateRocket(9, new Vector3(0f, 1f, 4.5f), Vector3.forward);
        SentRpc impact = Assert.Single(Sent(nameof(BazookaShooter.RPC_GunImpact)));
        Assert.Same(Room.GetPlayer(2), impact.Parameters[0]);
        Assert.Equal(0f, TestGame.Status(guest, CharacterAfflictions.STATUSTYPE.Injury));

        // Now this instance is client 2, and the host's scout sends impacts aimed at it.
        TestGame.Start();
        PhotonNetwork.JoinRoom(2, 1);
        var (me, myBazooka) = TestGame.ArmedScout();
        Character host = GameHost.SpawnScout("Host", new Vector3(5f, 0f, 0f), 1);
        var shooter = host.GetComponent<BazookaShooter>();
        var gun = myBazooka.GetComponent<Action_Gun>();

        // An impact for shot 5 that arrives before the host's verdict is held. Once shot 5 is
        // accepted, it lands with 0.4 injury and a fall.
        shooter.RPC_GunImpact(PhotonNetwork.LocalPlayer, -Vector3.right, 1f, 30f, 5, From(1));
        Assert.Equal(0f, TestGame.Status(me, CharacterAfflictions.STATUSTYPE.Injury));
        gun.RPC_ShotResult(1, 5, true, From(1));
        Assert.Equal(0.4f, TestGame.Status(me, CharacterAfflictions.STATUSTYPE.Injury), 3);
        Assert.True(me.data.fallSeconds > 1f);
        // The same impact again adds nothing: one hit per shot.
        shooter.RPC_GunImpact(PhotonNetwork.LocalPlayer, -Vector3.right, 1f, 30f, 5, From(1));
        Assert.Equal(0.4f, TestGame.Status(me, CharacterAfflictions.STATUSTYPE.Injury), 3);

        gun.RPC_ShotResult(1, 6, true, From(1));
        // Shot 6, with the fourth argument 0, adds 0.2 more for a total of 0.6.
        shooter.RPC_GunImpact(PhotonNetwork.LocalPlayer, -Vector3.right, 0f, 30f, 6, From(1));
        Assert.Equal(0.6f, TestGame.Status(me, CharacterAfflictions.STATUSTYPE.Injury), 3);

        // Each pass resets the room to standard mode with scouts shootable, then changes one
        // value. It removes scouts from the mask or sets RocketJump mode; either way, an accepted
        // hit adds no injury. 7 + value gives each pass its own shot id.
        foreach (var (key, value) in new (string, int)[] {
                     (HostConfigSync.RoomShootablesKey, (int)ShootTargets.Zombies),
                     (HostConfigSync.RoomModeKey, (int)BazookaMode.RocketJump) })
        {
            Room.SetCustomProperties(new Hashtable { [HostConfigSync.RoomShootablesKey] = (int)ShootTargets.Scouts, [HostConfigSync.RoomModeKey] = 0 });
            Room.SetCustomProperties(new Hashtable { [key] = value });
            gun.RPC_ShotResult(1, 7 + value, true, From(1));
            shooter.RPC_GunImpact(PhotonNetwork.LocalPlayer, -Vector3.right, 1f, 30f, 7 + value, From(1));
            Assert.Equal(0.6f, TestGame.Status(me, CharacterAfflictions.STATUSTYPE.Injury), 3);
        }
    }

    [Fact]
    public void TheHostAppliesAClientsWorldHitOnlyForAnAuthorisedShotOnTheSameView()
    {
        TestGame.Start();
        // As a client, a burst near a beetle asks the host to shoot it, sending the view id, kind,
        // shot id 3 and 0. The local beetle keeps walking.
        PhotonNetwork.JoinRoom(2, 1);
        var (me, _) = TestGame.ArmedScout();
        var beetle = GameHost.SpawnObject("Beetle", new Vector3(0f, 1f, 10f)).AddComponent<Beetle>();
        me.GetComponent<BazookaShooter>().DetonateRocket(3, new Vector3(0f, 1f, 9.5f), Vector3.forward);
        SentRpc ask = Assert.Single(Sent(nameof(BazookaShooter.RPC_HostShootTarget)));
        Assert.Equal(RpcTarget.MasterClient, ask.Target);
        Assert.Equal(new object[] { beetle.photonView.ViewID, (int)ShotTargetKind.Beetle, 3, 0 }, ask.Parameters);
        Assert.Equal(Mob.MobState.Walking, beetle.mobState);

        TestGame.Start();
        PhotonNetwork.JoinRoom(1, 1, null, 2);
        var (_, bazooka) = TestGame.ArmedScout();
        var gun = bazooka.GetComponent<Action_Gun>();
        var guest = GameHost.SpawnScout("Guest", new Vector3(-30f, 0f, 0f), 2).GetComponent<BazookaShooter>();
        Spider spider = GameHost.SpawnObject("Spider", new Vector3(0f, 1f, 20f)).AddComponent<Spider>();
        spider.spider = spider.gameObject;
        GameObject nest = GameHost.SpawnObject("Nest", new Vector3(20f, 1f, 20f));
        GameObject inner = GameHost.SpawnObject("Nested spider", new Vector3(20f, 1f, 20f));
        inner.transform.SetParent(nest.transform, true);
        Spider nested = inner.AddComponent<Spider>();
        nested.spider = inner;
        int spiderKind = (int)ShotTargetKind.Spider;

        // As host, the guest's request for shot 4 does nothing until shot 4 from actor 2 is
        // accepted.
        guest.RPC_HostShootTarget(spider.photonView.ViewID, spiderKind, 4, 0, From(2));
        Assert.True(spider.gameObject.activeSelf);
        gun.RPC_ShotResult(2, 4, true, From(1));
        // Naming the nest's view leaves the spider nested under it active; only the spider's own
        // view defeats it.
        guest.RPC_HostShootTarget(nest.GetComponent<PhotonView>().ViewID, spiderKind, 4, 0, From(2));
        Assert.True(nested.gameObject.activeSelf);
        guest.RPC_HostShootTarget(spider.photonView.ViewID, spiderKind, 4, 0, From(2));
        Assert.False(spider.gameObject.activeSelf);

        // The host stores the defeat in the room as three ints and tells every other player.
        int[] down = { spider.photonView.ViewID, spiderKind, 0 };
        Assert.Equal(down, Room.CustomProperties[HostConfigSync.RoomWorldDownKey]);
        SentRpc defeat = Assert.Single(Sent(nameof(BazookaShooter.RPC_ApplyWorldDefeat)));
        Assert.Equal(RpcTarget.Others, defeat.Target);

        // A late client whose spider has the same view id sees it defeated on joining, from the
        // room property alone.
        TestGame.Start();
        Spider late = GameHost.SpawnObject("Spider", Vector3.zero).AddComponent<Spider>();
        late.spider = late.gameObject;
        late.photonView.ViewID = down[0];
        PhotonNetwork.JoinRoom(3, 1, new Hashtable { [HostConfigSync.RoomWorldDownKey] = down }, 2);
        Assert.False(late.gameObject.activeSelf);
    }

    [Fact]
    public void AZombieOfAnotherPlayerIsKnockedDownByItsOwnerAndTheStateReachesEveryone()
    {
        TestGame.Start();
        PhotonNetwork.JoinRoom(1, 1, null, 2);
        var (me, _) = TestGame.ArmedScout();
        // As host, a zombie owned by actor 2 is not knocked down locally; the blast goes to its
        // owner.
        Character theirs = GameHost.SpawnScout("Zombie", new Vector3(0f, 0f, 10f), 2);
        theirs.gameObject.AddComponent<MushroomZombie>();
        me.GetComponent<BazookaShooter>().DetonateRocket(8, new Vector3(0f, 1f, 9.5f), Vector3.forward);
        SentRpc blast = Assert.Single(Sent(nameof(GunCharacterLaunch.RPC_BazookaBlast)));
        Assert.Equal(2, blast.TargetPlayer.ActorNumber);
        Assert.False(theirs.data.passedOut);

        TestGame.Start();
        PhotonNetwork.JoinRoom(2, 1);
        var (_, bazooka) = TestGame.ArmedScout();
        Character zombie = GameHost.SpawnScout("Zombie", new Vector3(0f, 0f, 10f));
        zombie.gameObject.AddComponent<MushroomZombie>();
        var launch = zombie.GetComponent<GunCharacterLaunch>();

        // As the owner, the blast waits for shot 8 to be accepted. The zombie then passes out, and
        // its state goes to the other players.
        launch.RPC_BazookaBlast(Vector3.forward, 1f, 30f, 8, From(1));
        Assert.False(zombie.data.passedOut);
        bazooka.GetComponent<Action_Gun>().RPC_ShotResult(1, 8, true, From(1));
        Assert.True(zombie.data.passedOut);
        SentRpc state = Assert.Single(Sent(nameof(GunCharacterLaunch.RPC_BazookaZombieShotState)));
        Assert.Equal(RpcTarget.Others, state.Target);
        Assert.Equal(new object[] { true }, state.Parameters);

        // A player joining later is sent the zombie's state too.
        Player late = PhotonNetwork.AddPlayer(3);
        Assert.Contains(Sent(nameof(GunCharacterLaunch.RPC_BazookaZombieShotState)), r => r.TargetPlayer == late);
    }
}
