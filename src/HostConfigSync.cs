/*
 * Keeps the shot count, target set and mode consistent across a Photon room: the master client
 * publishes its local settings as room custom properties, and every other client adopts them. The
 * static nullable fields hold the host's values, and the ShotCount, Shootables and Mode properties
 * fall back to local configuration while a field is null. The component receives Photon callbacks
 * only while enabled. Joining a room runs SyncFromLocalRole, property updates re-read the room,
 * becoming master republishes, and leaving clears the host values together with world tallies and
 * the shot ledger. World defeat tallies travel in the same room properties.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Peak.Bazooka
{
    internal sealed class HostConfigSync : MonoBehaviour, IInRoomCallbacks, IMatchmakingCallbacks
    {
        internal const string RoomShotsKey = "PeakBazooka_Shots";
        internal const string RoomShootablesKey = "PeakBazooka_Shootables";
        internal const string RoomWorldDownKey = "PeakBazooka_WorldDown";
        internal const string RoomModeKey = "PeakBazooka_Mode";
        /// <summary>
        /// Null means no host value is known yet, so the matching property reads the local setting
        /// instead.
        /// </summary>
        private static int? hostShots;
        private static ShootTargets? hostShootables;
        private static BazookaMode? hostMode;

        /// <summary>
        /// A negative host count is clamped to zero; the log lines in this class show a count of
        /// zero or less as infinite.
        /// </summary>
        internal static int ShotCount => hostShots.HasValue ? Mathf.Max(0, hostShots.Value) : Plugin.LocalConfiguredShots;
        internal static ShootTargets Shootables => hostShootables ?? ShootableRules.LocalShootables;
        internal static BazookaMode Mode => hostMode ?? Plugin.LocalMode;

        private void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        internal static void SyncFromLocalRole(string reason)
        {
            if (!PhotonNetwork.InRoom)
            {
                // Offline there is no host to share with, so the local setting is the rule.
                hostShots = Plugin.LocalConfiguredShots;
                // Targets are left null offline, so Shootables keeps reading the local rules live,
                // while shots and mode are frozen at their current local values.
                hostShootables = null;
                hostMode = Plugin.LocalMode;
                // Cached tallies of the last game survive a disconnect; a fresh one must start clean.
                BazookaCombat.ClearWorldHitCounts();
                Plugin.ApplyShotCountConfig();
                Plugin.Log.LogInfo($"Shots (offline/local) = {(Plugin.InfiniteShots ? "infinite" : ShotCount.ToString())} ({reason}).");
                return;
            }

            // The master client's own configuration is the rule for the room, so it writes the
            // properties rather than reading them.
            if (PhotonNetwork.IsMasterClient)
            {
                PublishHostSettings(reason);
                return;
            }

            // A client that finds no settings yet just waits; OnRoomPropertiesUpdate calls
            // TryApplyRoomSettings again once the host's properties arrive.
            if (!TryApplyRoomSettings())
                Plugin.Log.LogInfo($"Waiting for host bazooka room settings ({reason}).");
        }

        private static void PublishHostSettings(string reason)
        {
            int shots = Plugin.LocalConfiguredShots;
            ShootTargets shootables = ShootableRules.LocalShootables;
            BazookaMode mode = Plugin.LocalMode;
            // The host caches its own values at once, so its properties agree with what it
            // published without waiting for the room round trip.
            hostShots = shots;
            hostShootables = shootables;
            hostMode = mode;

            Room room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomShotsKey, shots);
            props.Add(RoomShootablesKey, (int)shootables);
            // The current world tallies go out with the settings, so a new or taken-over room
            // carries them to clients.
            props.Add(RoomWorldDownKey, BazookaCombat.PackWorldDefeats());
            props.Add(RoomModeKey, (int)mode);
            room.SetCustomProperties(props);

            Plugin.ApplyShotCountConfig();
            Plugin.Log.LogInfo($"Host published Mode = {mode}, Shots = {(shots <= 0 ? "infinite" : shots.ToString())}, Targets = {shootables} ({reason}).");
        }

        private static bool TryApplyRoomSettings()
        {
            Room room = PhotonNetwork.CurrentRoom;
            // Returns false before reading anything when there is no room or no property table.
            if (room?.CustomProperties == null)
                return false;

            // A missing key or a value of the wrong type is skipped, leaving the previous host
            // value in place.
            if (room.CustomProperties.TryGetValue(RoomShootablesKey, out object rawTargets) && rawTargets is int t)
            {
                var targets = (ShootTargets)t;
                if (hostShootables != targets)
                {
                    hostShootables = targets;
                    Plugin.Log.LogInfo($"Client applied host Targets = {hostShootables}.");
                }
            }

            if (room.CustomProperties.TryGetValue(RoomWorldDownKey, out object rawDown) && rawDown is int[] packed)
                BazookaCombat.ApplyPackedWorldDefeats(packed);

            // IsDefined rejects integers that are no BazookaMode member; such a value keeps the
            // previous mode.
            if (room.CustomProperties.TryGetValue(RoomModeKey, out object rawMode) && rawMode is int m
                && System.Enum.IsDefined(typeof(BazookaMode), m))
            {
                var mode = (BazookaMode)m;
                if (hostMode != mode)
                {
                    hostMode = mode;
                    Plugin.Log.LogInfo($"Client applied host Mode = {mode}.");
                }
            }

            int shots;
            // Without a usable shots entry the result is true only when a targets key exists. For
            // example, a room holding targets but no shots counts as applied, and shots keep their
            // earlier value.
            if (room.CustomProperties.TryGetValue(RoomShotsKey, out object rawShots) && rawShots is int s)
                shots = Mathf.Max(0, s);
            else
                return room.CustomProperties.ContainsKey(RoomShootablesKey);

            // ApplyShotCountConfig and the log run only on a change, so repeated updates carrying
            // the same count do nothing.
            if (hostShots != shots)
            {
                hostShots = shots;
                Plugin.ApplyShotCountConfig();
                Plugin.Log.LogInfo($"Client applied host Shots = {(shots <= 0 ? "infinite" : shots.ToString())}.");
            }

            return true;
        }

        /// <summary>Broadcast the world tallies. Host only — clients apply in OnRoomPropertiesUpdate.</summary>
        internal static void PublishWorldDefeats()
        {
            // Clients return without writing; only the master's tallies are broadcast.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
                return;

            Room room = PhotonNetwork.CurrentRoom;
            var props = new Hashtable();
            props.Add(RoomWorldDownKey, BazookaCombat.PackWorldDefeats());
            room.SetCustomProperties(props);
        }

        private static void ClearHostSettings()
        {
            hostShots = null;
            hostShootables = null;
            hostMode = null;
            // Tallies and the shot ledger are dropped on leaving, so the next room starts from
            // nothing.
            BazookaCombat.ClearWorldHitCounts();
            ShotLedger.Clear();
        }

        public void OnJoinedRoom()
        {
            SyncFromLocalRole("joined room");
        }

        public void OnLeftRoom()
        {
            ClearHostSettings();
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // The new master republishes its own local settings, which replace the previous host's
            // values for everyone.
            if (PhotonNetwork.IsMasterClient)
                PublishHostSettings("became host");
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            if (propertiesThatChanged == null)
                return;

            // Any one of the four keys triggers a re-read of the whole set, not only the changed
            // entries.
            if (propertiesThatChanged.ContainsKey(RoomShotsKey) || propertiesThatChanged.ContainsKey(RoomShootablesKey)
                || propertiesThatChanged.ContainsKey(RoomWorldDownKey) || propertiesThatChanged.ContainsKey(RoomModeKey))
                TryApplyRoomSettings();
        }

        // PUN callback boilerplate.
        public void OnPlayerEnteredRoom(Player newPlayer) { }
        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
    }
}
