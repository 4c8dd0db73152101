using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// A mob is killed when the rocket defeats it: its owner sets its state to Dead, and it gets a shove.
/// </summary>
/// <typeparam name="T">The mob component type.</typeparam>
internal abstract class MobTarget<T> : ShotTarget<T> where T : global::Mob
{
    private static PropertyInfo? mobStateProperty;
    private static object? mobStateDead;

    protected override void Defeat(T mob, ShotHit hit)
    {
        if (mob == null)
        {
            return;
        }

        PhotonView? view = mob.photonView;
        // Networked only with a room and a real view; ViewID 0 is an unassigned view, so such a
        // mob is handled locally like offline.
        bool networked = PhotonNetwork.InRoom && view != null && view.ViewID != 0;
        // A non-owner's local change would be overwritten by the owner, so the Dead state goes as
        // an RPC to whoever owns it.
        if (networked && !view!.IsMine)
        {
            // not ours: the owner sets it Dead, or everybody does when it has no owner
            if (view.Owner != null)
            {
                view.RPC(GameCompat.SyncMobStateRpc, view.Owner, (int)global::Mob.MobState.Dead);
            }
            else
            {
                view.RPC(GameCompat.SyncMobStateRpc, RpcTarget.All, (int)global::Mob.MobState.Dead);
            }
            return;
        }

        // Runs before every local kill, but the lookup happens only while the property is still
        // unfound.
        EnsureMobDeadCache();

        // If either reflection lookup failed, the kill step is skipped and the mob still gets the
        // shove below.
        if (mobStateProperty != null && mobStateDead != null)
        {
            try
            {
                mobStateProperty.SetValue(mob, mobStateDead);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Could not kill mob '{mob.name}': {e.Message}");
            }
        }

        Rigidbody? body = mob.GetComponent<Rigidbody>();
        // Force on a kinematic body has no effect, so only simulated bodies are pushed.
        if (body != null && !body.isKinematic)
        {
            // An upward impulse of 10 plus a random spread of up to 5, both times the knockback
            // scale; with scale 1 the shove is about 10 up, up to 5 in any direction.
            body.AddForce((Vector3.up * 10f + UnityEngine.Random.insideUnitSphere * 5f) * Plugin.KnockbackScale, ForceMode.Impulse);
        }
    }

    private static void EnsureMobDeadCache()
    {
        // A non-null property marks the cache as filled; if the property was never found, the
        // lookup repeats on each call.
        if (mobStateProperty != null)
        {
            return;
        }

        Type mobType = typeof(global::Mob);
        // looked up by reflection, once: a game build that changed the state only loses this step
        mobStateProperty = mobType.GetProperty("mobState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        Type? stateType = mobType.GetNestedType("MobState", BindingFlags.Public | BindingFlags.NonPublic);
        if (stateType != null)
        {
            // The Dead value is parsed by name from the type found at runtime, so it matches that
            // type even when the compiled enum differs.
            mobStateDead = Enum.Parse(stateType, nameof(global::Mob.MobState.Dead));
        }
    }
}
