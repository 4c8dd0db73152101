/*
 * Fires the held bazooka through a request and confirm exchange. The shooting client picks a shot
 * id and asks the master client, which checks the holder, fire rate and ammo, stores its verdict
 * for each sender, and broadcasts accepted shots so every peer records them in ShotLedger. Only
 * the client whose pending id comes back accepted launches the rocket, applies recoil and plays
 * the shot effects. Offline, the same path runs locally without RPCs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Peak.Bazooka;

public class Action_Gun : ItemAction
{
    public Transform spawnTransform;

    public Action OnShoot;

    public float fireRate = 0.8f;
    /// <summary>
    /// Local throttle for input only; starting at negative infinity lets the first shot through.
    /// </summary>
    private float lastShootTime = float.NegativeInfinity;

    private const float PendingShotRetry = 1.5f;
    private const float HostFireRateTolerance = 0.9f;
    /// <summary>
    /// Shared by every gun on this client and pre-incremented, so ids start at 1 and 0 can mean no
    /// shot is pending.
    /// </summary>
    private static int nextShotId;
    /// <summary>
    /// Host-side record keyed by actor number (0 offline) holding the last shot id and its verdict,
    /// so a resent request gets the same answer instead of spending ammo again.
    /// </summary>
    private readonly Dictionary<int, (int shotId, bool accepted)> lastShotBySender = new();

    private int pendingShotId;
    private float pendingShotSentTime;
    private Vector3 pendingForward;
    /// <summary>
    /// Host-side timestamp of the last accepted shot, in the sender's server time.
    /// </summary>
    private double lastAcceptedShotTime = double.NegativeInfinity;

    private Coroutine recoilRoutine;

    public override void RunAction()
    {
        // While a shot awaits an answer, input only resends it after 1.5 s, with the current aim
        // direction.
        if (this.pendingShotId != 0)
        {
            if (Time.time >= this.pendingShotSentTime + PendingShotRetry)
            {
                this.pendingForward = MainCamera.instance.transform.forward;
                this.SendShotRequest();
            }

            return;
        }

        // With fireRate 0.8, a shot at 10.0 blocks new shots until Time.time passes 10.8.
        if (Time.time <= this.lastShootTime + this.fireRate || this.spawnTransform == null)
            return;

        Action_Ammo ammo = this.GetComponent<Action_Ammo>();
        // Only a local precheck; the host does the actual spending.
        if (ammo != null && !ammo.HasAmmo())
            return;

        this.lastShootTime = Time.time;
        this.pendingShotId = ++nextShotId;
        this.pendingForward = MainCamera.instance.transform.forward;
        this.SendShotRequest();
    }

    private void SendShotRequest()
    {
        this.pendingShotSentTime = Time.time;
        if (!PhotonNetwork.InRoom)
        {
            // Offline, the request is handled at once with a null sender and local time.
            this.HandleShotRequest(this.pendingShotId, null, Time.timeAsDouble);
            return;
        }

        this.photonView.RPC("RPC_RequestShot", RpcTarget.MasterClient, this.pendingShotId);
    }

    [PunRPC]
    public void RPC_RequestShot(int shotId, PhotonMessageInfo info)
    {
        if (!PhotonNetwork.IsMasterClient)
            return;

        this.HandleShotRequest(shotId, info.Sender, info.SentServerTime);
    }

    private void HandleShotRequest(int shotId, Player sender, double sentTime)
    {
        int shooterActor = sender?.ActorNumber ?? 0;
        if (this.lastShotBySender.TryGetValue(shooterActor, out var last))
        {
            // Older ids are stale and get no reply.
            if (shotId < last.shotId)
                return;
            // A repeated id gets back the stored verdict without being checked again.
            if (shotId == last.shotId)
            {
                this.SendShotResult(shooterActor, shotId, last.accepted);
                return;
            }
        }

        double elapsed = sentTime - this.lastAcceptedShotTime;
        // With fireRate 0.8 the host accepts a gap of 0.72 s, below the client's own 0.8 s gate. A
        // gap more negative than -60 s also passes.
        bool rateOk = elapsed >= this.fireRate * HostFireRateTolerance || elapsed < -60.0;
        Action_Ammo ammo = this.GetComponent<Action_Ammo>();
        // The && chain spends ammo only when the holder and rate checks have already passed.
        bool accepted = this.IsHeldBy(sender) && rateOk && (ammo == null || ammo.TrySpendOne());
        if (accepted)
            this.lastAcceptedShotTime = sentTime;

        this.lastShotBySender[shooterActor] = (shotId, accepted);
        this.SendShotResult(shooterActor, shotId, accepted);
    }

    private bool IsHeldBy(Player sender)
    {
        Character holder = this.item.holderCharacter;
        if (this.item.itemState != ItemState.Held || holder == null)
            return false;
        // A null sender, which only happens offline, counts as the holder whenever the item is
        // held.
        return sender == null || (holder.photonView != null && holder.photonView.Owner == sender);
    }

    private void SendShotResult(int shooterActor, int shotId, bool accepted)
    {
        if (!PhotonNetwork.InRoom)
        {
            this.OnShotResult(shotId, accepted);
            return;
        }

        // Accepted shots go to all peers so each one records them in the ledger; rejections go
        // only to the shooter.
        if (accepted)
        {
            this.photonView.RPC("RPC_ShotResult", RpcTarget.All, shooterActor, shotId, true);
            return;
        }

        Player shooter = PhotonNetwork.CurrentRoom?.GetPlayer(shooterActor);
        if (shooter != null)
            this.photonView.RPC("RPC_ShotResult", shooter, shooterActor, shotId, false);
    }

    [PunRPC]
    public void RPC_ShotResult(int shooterActor, int shotId, bool accepted, PhotonMessageInfo info)
    {
        // Results are honored only when the master client sent them.
        if (info.Sender == null || !info.Sender.IsMasterClient)
            return;

        if (accepted)
            ShotLedger.RecordAuthorizedShot(shooterActor, shotId);

        if (PhotonNetwork.LocalPlayer != null && shooterActor == PhotonNetwork.LocalPlayer.ActorNumber)
            this.OnShotResult(shotId, accepted);
    }

    private void OnShotResult(int shotId, bool accepted)
    {
        // Results for an id that is no longer pending are ignored.
        if (shotId != this.pendingShotId)
            return;

        this.pendingShotId = 0;
        if (accepted)
            this.Fire(shotId, this.pendingForward);
    }

    private void Fire(int shotId, Vector3 forward)
    {
        BazookaShooter shooter = this.character != null
            ? this.character.GetComponent<BazookaShooter>()
            : null;
        if (this.spawnTransform == null || this.character == null || !this.character.IsLocal || shooter == null)
            return;

        this.OnShoot?.Invoke();
        Vector3 spawn = this.spawnTransform.position;

        if (Plugin.Recoil > 0f && !Plugin.RocketJumpMode)
            this.character.AddForce(-forward * (Plugin.Recoil / Time.fixedDeltaTime));

        shooter.LaunchRocket(spawn, forward, shotId);

        this.PlayVanillaShootJuice();
    }

    private void PlayVanillaShootJuice()
    {
        // Online, RPCA_Shoot reaches every peer, and AntizookaShotJuicePatch redirects it to
        // PlayShotJuice. Offline, the Antizooka method is called directly through reflection.
        if (PhotonNetwork.InRoom)
        {
            this.photonView.RPC("RPCA_Shoot", RpcTarget.All);
            return;
        }

        Action_Antizooka cannon = this.GetComponent<Action_Antizooka>();
        if (cannon != null)
            AccessTools.Method(typeof(Action_Antizooka), "RPCA_Shoot")?.Invoke(cannon, null);
    }

    internal void PlayShotJuice(Action_Antizooka juice)
    {
        GamefeelHandler.instance.AddPerlinShakeProximity(this.transform.position, juice.shakeAmount, 0.3f, 15f, 10f);
        if (juice.sfx != null)
            juice.sfx.Play(this.item.transform.position);
        // Restarting the coroutine keeps overlapping kicks from fighting over defaultPos.
        if (this.recoilRoutine != null)
            this.StopCoroutine(this.recoilRoutine);
        this.recoilRoutine = this.StartCoroutine(this.Recoil(juice.recoilPos));
    }

    /// <summary>
    /// Reads the rest position from the prefab when there is one, so a kick never becomes the new
    /// rest position.
    /// </summary>
    private Vector3 HoldPosition =>
        Plugin.BazookaPrefab != null && Plugin.BazookaPrefab.GetComponent<Item>() is { } prefab
            ? prefab.defaultPos
            : this.item.defaultPos;

    private IEnumerator Recoil(Vector3 kick)
    {
        Vector3 hold = this.HoldPosition;
        float t = 0f;
        this.item.defaultPos = hold + kick;
        while (t < 1f)
        {
            // t grows by 4 per second, so the kick eases back over about 0.25 s.
            t += Time.deltaTime * 4f;
            this.item.defaultPos = Vector3.Lerp(hold + kick, hold, t);
            yield return null;
        }

        this.item.defaultPos = hold;
        this.recoilRoutine = null;
    }
}
