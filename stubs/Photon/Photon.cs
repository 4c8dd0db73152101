// Stand-in for the game's network service (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon).
// No sockets and no server: this one process is offline until the host or a test puts it in a
// room, as the master client or as a client, with other players listed. RPCs reach the local
// [PunRPC] methods at once; what goes to other players is kept in SentRpcs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;

    public class Player
    {
        public Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        public override string ToString() => $"#{ActorNumber:00}";
    }

    public class FriendInfo { }

    public class Room
    {
        internal readonly Dictionary<int, Player> players = new();

        public Hashtable CustomProperties { get; } = new();
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>Merges the properties and tells every callback target what changed.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            // Applies the change and raises OnRoomPropertiesUpdate within this call, returning
            // true every time; real PUN sends the change to the server and calls back when the
            // server echoes it.
            var changed = new Hashtable();
            foreach (KeyValuePair<object, object> entry in propertiesToSet)
            {
                if (entry.Value == null) CustomProperties.Remove(entry.Key);
                else CustomProperties[entry.Key] = entry.Value;
                changed[entry.Key] = entry.Value;
            }
            PhotonNetwork.Callbacks<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
            return true;
        }
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTime = timestamp / 1000.0;
            photonView = view;
        }

        public Player Sender { get; }
        public double SentServerTime { get; }
        public PhotonView photonView { get; }
    }

    /// <summary>A call that left this process: to whom, and with what.</summary>
    public sealed record SentRpc(PhotonView View, string MethodName, RpcTarget? Target, Player TargetPlayer, object[] Parameters);

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;

        /// <summary>The owning player; a view with no owner belongs to the room.</summary>
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public bool IsMine => !PhotonNetwork.InRoom
            || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);

        public static PhotonView Find(int viewID) =>
            viewID == 0 ? null : FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // All, AllBuffered and both ViaServer targets run here at once, and nothing is
            // buffered for players who join later; real PUN runs ViaServer calls when the server
            // echoes them and keeps buffered ones in the room.
            bool local = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient,
                _ => true,
            };
            bool remote = PhotonNetwork.InRoom && (target != RpcTarget.MasterClient || !PhotonNetwork.IsMasterClient)
                && PhotonNetwork.CurrentRoom.players.Count > 1;
            if (remote) PhotonNetwork.SentRpcs.Add(new SentRpc(this, methodName, target, null, parameters));
            if (local) Deliver(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == null) return;
            if (targetPlayer.IsLocal) Deliver(methodName, parameters);
            else PhotonNetwork.SentRpcs.Add(new SentRpc(this, methodName, null, targetPlayer, parameters));
        }

        /// <summary>Calls the [PunRPC] method of that name on every component of this object, from the local player.</summary>
        void Deliver(string methodName, object[] parameters)
        {
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, (int)(Time.timeAsDouble * 1000), this);
            bool found = false;
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Takes the first [PunRPC] method of that name in each type and passes the
                    // arguments unchecked; real PUN picks the overload whose parameters match and
                    // logs an error if none does.
                    MethodInfo method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                    if (method == null) continue;
                    ParameterInfo[] declared = method.GetParameters();
                    object[] args = declared.Length > 0 && declared[^1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray() : parameters;
                    try { method.Invoke(behaviour, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    found = true;
                    break;
                }
            }
            if (!found) Debug.LogError($"RPC method '{methodName}' not found on {name}.");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;
        /// <summary>
        /// Looks only on this object; PUN's PhotonView.Get also searches the parents.
        /// </summary>
        public PhotonView photonView => view != null ? view : view = GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
    }

    public static class PhotonNetwork
    {
        static readonly List<object> targets = new();
        static int lastViewId = 5000;

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player LocalPlayer { get; private set; } = new(-1, true);
        public static bool IsMasterClient => InRoom && LocalPlayer.IsMasterClient;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        /// <summary>Calls that went to other players, oldest first.</summary>
        public static readonly List<SentRpc> SentRpcs = new();

        public static void AddCallbackTarget(object target)
        {
            if (!targets.Contains(target)) targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal static void Callbacks<T>(Action<T> call)
        {
            foreach (T target in targets.OfType<T>().ToArray()) call(target);
        }

        /// <summary>
        /// Puts this process in a room as the player with localActor, with masterActor as the master
        /// client, the properties the room already holds and the other players listed, then calls
        /// OnJoinedRoom.
        /// </summary>
        public static void JoinRoom(int localActor, int masterActor, Hashtable roomProperties = null, params int[] otherActors)
        {
            CurrentRoom = new Room { MasterClientId = masterActor };
            foreach (KeyValuePair<object, object> entry in roomProperties ?? new Hashtable())
                CurrentRoom.CustomProperties[entry.Key] = entry.Value;
            LocalPlayer = new Player(localActor, true);
            CurrentRoom.players[localActor] = LocalPlayer;
            foreach (int actor in otherActors.Append(masterActor).Where(a => a != localActor))
                CurrentRoom.players[actor] = new Player(actor, false);
            Callbacks<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
        }

        /// <summary>Another player joins the room.</summary>
        public static Player AddPlayer(int actor)
        {
            var player = new Player(actor, false);
            CurrentRoom.players[actor] = player;
            Callbacks<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        public static bool SetMasterClient(Player masterClientPlayer)
        {
            // Any caller switches the master here, at once; real PUN accepts this only from the
            // current master client, returns false otherwise, and calls back once the server
            // confirms.
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Callbacks<IInRoomCallbacks>(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            // Leaves within this call and raises OnLeftRoom at once; real PUN leaves through the
            // server and calls back later.
            CurrentRoom = null;
            LocalPlayer = new Player(-1, true);
            SentRpcs.Clear();
            Callbacks<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }

        /// <summary>
        /// Removes the local object only, with no ownership check; real PUN destroys it for every
        /// player and refuses objects this client neither owns nor controls as master.
        /// </summary>
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);

        /// <summary>Spawns a room-owned copy of the prefab found by name in the resources.</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            GameObject copy = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++lastViewId;
                view.OwnerActorNr = 0;
            }
            return copy;
        }
    }
}
