using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka
{
    /// <summary>
    /// Authorized shots and the targets each one has already hit, so a shot
    /// applies to each target once. Hits that arrive before their shot is
    /// authorized are held and applied when the authorization arrives.
    /// </summary>
    internal static class ShotLedger
    {
        /// <summary>
        /// Seconds after which an authorized shot and its records, or a queued hit of a shot never
        /// authorized, are dropped.
        /// </summary>
        const float AuthorizedShotLifetime = 10f;

        static long ShotKey(int shooterActor, int shotId)
        {
            // The shot id is cast to uint so a negative id cannot sign-extend into the actor bits.
            // Actor 3 with shot 7 gives 0x0000000300000007.
            return ((long)shooterActor << 32) | (uint)shotId;
        }

        /// <summary>
        /// Each shot maps to the Time.time of its latest authorization.
        /// </summary>
        static readonly Dictionary<long, float> authorizedShots = new Dictionary<long, float>();
        static readonly Dictionary<long, HashSet<int>> consumedTargets = new Dictionary<long, HashSet<int>>();
        static readonly Dictionary<long, List<PendingHit>> pendingHits = new Dictionary<long, List<PendingHit>>();

        readonly struct PendingHit
        {
            public readonly int TargetId;
            public readonly Action Apply;
            public readonly float Queued;

            public PendingHit(int targetId, Action apply, float queued)
            {
                TargetId = targetId;
                Apply = apply;
                Queued = queued;
            }
        }

        internal static void Clear()
        {
            authorizedShots.Clear();
            consumedTargets.Clear();
            pendingHits.Clear();
        }

        /// <summary>
        /// Registers the shot as authorized, drops expired shots, and applies
        /// any hits of this shot that arrived before the authorization.
        /// </summary>
        internal static void RecordAuthorizedShot(int shooterActor, int shotId)
        {
            float now = Time.time;
            var dead = new List<long>();
            // Expiry only runs when a shot is authorized. Keys are collected first, because a
            // dictionary cannot be changed while it is enumerated.
            foreach (KeyValuePair<long, float> entry in authorizedShots)
            {
                if (now - entry.Value > AuthorizedShotLifetime)
                {
                    dead.Add(entry.Key);
                }
            }
            // A queue is as old as its first hit.
            foreach (KeyValuePair<long, List<PendingHit>> entry in pendingHits)
            {
                if (now - entry.Value[0].Queued > AuthorizedShotLifetime)
                {
                    dead.Add(entry.Key);
                }
            }
            foreach (long key in dead)
            {
                authorizedShots.Remove(key);
                consumedTargets.Remove(key);
                pendingHits.Remove(key);
            }

            long ledgerKey = ShotKey(shooterActor, shotId);
            // Re-authorizing a shot refreshes its time and keeps the targets it has already hit.
            authorizedShots[ledgerKey] = now;
            FlushPendingHits(ledgerKey);
        }

        /// <summary>
        /// True if the shot is authorized and has not yet hit this target.
        /// Always true outside a room.
        /// </summary>
        internal static bool TryConsumeShot(Photon.Realtime.Player sender, int shotId, int targetId)
        {
            // Offline, every hit applies.
            if (!PhotonNetwork.InRoom)
            {
                return true;
            }
            if (sender == null)
            {
                return false;
            }

            long key = ShotKey(sender.ActorNumber, shotId);
            // An unauthorized shot records no target.
            return authorizedShots.ContainsKey(key) && ConsumeTarget(key, targetId);
        }

        /// <summary>
        /// True if the shot is authorized and has not yet hit this target.
        /// If the shot is not authorized yet, the hit is queued and
        /// <paramref name="apply"/> runs once the authorization arrives.
        /// Always true outside a room.
        /// </summary>
        internal static bool TryConsumeOrDeferHit(Photon.Realtime.Player sender, int shotId, int targetId, Action apply)
        {
            if (!PhotonNetwork.InRoom)
            {
                return true;
            }
            if (sender == null)
            {
                return false;
            }

            long key = ShotKey(sender.ActorNumber, shotId);
            if (!authorizedShots.ContainsKey(key))
            {
                if (!pendingHits.TryGetValue(key, out List<PendingHit> queue))
                {
                    queue = new List<PendingHit>();
                    pendingHits[key] = queue;
                }

                // Repeated hits on the same target are all queued. At flush only the first is
                // applied.
                queue.Add(new PendingHit(targetId, apply, Time.time));
                // The caller must not apply a queued hit now, because the callback applies it
                // later.
                return false;
            }

            return ConsumeTarget(key, targetId);
        }

        static bool ConsumeTarget(long key, int targetId)
        {
            if (!consumedTargets.TryGetValue(key, out HashSet<int> targets))
            {
                targets = new HashSet<int>();
                consumedTargets[key] = targets;
            }

            // False when this shot already hit the target.
            return targets.Add(targetId);
        }

        static void FlushPendingHits(long key)
        {
            if (!pendingHits.TryGetValue(key, out List<PendingHit> queue))
            {
                return;
            }

            // The queue is removed before the callbacks run, so it is applied only once.
            pendingHits.Remove(key);
            foreach (PendingHit hit in queue)
            {
                if (ConsumeTarget(key, hit.TargetId))
                {
                    hit.Apply();
                }
            }
        }
    }
}
