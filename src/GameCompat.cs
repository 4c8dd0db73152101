using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Peak.Bazooka;

/// <summary>
/// Game detail the plugin relies on by name. A PEAK update can change these, and a missing member must switch its feature off rather than throw.
/// </summary>
static class GameCompat
{
    /// <summary>
    /// The zombie type the hit knocks down; its RPC_PlaySFX is used to silence it while knocked down.
    /// </summary>
    internal const string ZombieTypeName = "MushroomZombie";

    /// <summary>
    /// The mob-state sync RPC used to kill mobs owned by others.
    /// </summary>
    internal const string SyncMobStateRpc = "RPC_SyncMobState";

    const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Applies every patch class, tolerating the ones the game changed out from under them. A class with no patch methods left is counted and reported instead of silently doing nothing, and a target whose signature changed throws inside this loop alone.
    /// </summary>
    internal static void PatchAll(Harmony harmony)
    {
        var applied = 0;
        var skipped = new List<string>();
        var failed = new List<string>();

        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            // The attribute is checked with inheritance, so nested classes carrying HarmonyPatch
            // are also picked up.
            if (!type.IsDefined(typeof(HarmonyPatch), true)) continue;

            try
            {
                // Each class is patched on its own, so one failure leaves the patches of the other
                // classes in place.
                List<MethodInfo> patches = harmony.CreateClassProcessor(type).Patch();
                if (patches != null && patches.Count > 0) applied++;
                else skipped.Add(type.Name);
            }
            catch (Exception e)
            {
                failed.Add(type.Name);
                Plugin.Log.LogWarning("Patch " + type.Name + " was not applied, so that feature is off: " + Unwrap(e).Message);
            }
        }

        var summary = "Harmony patches: " + applied + " applied";
        if (skipped.Count > 0) summary += ", " + skipped.Count + " skipped (" + string.Join(", ", skipped) + ")";
        if (failed.Count > 0)
        {
            summary += ", " + failed.Count + " failed (" + string.Join(", ", failed) + "). A PEAK update may have changed the game";
            Plugin.Log.LogWarning(summary + ".");
        }
        else
        {
            Plugin.Log.LogInfo(summary + ".");
        }
    }

    /// <summary>
    /// Reports, once at load, every named PEAK member the features need, so a changed name shows up in the log immediately instead of as a feature that just never works. Nothing is patched here.
    /// </summary>
    internal static void CheckNamedMembers()
    {
        var missing = new List<string>();

        Type zombie = FindType(ZombieTypeName);
        if (zombie == null)
            missing.Add(ZombieTypeName + " (zombie knockdown)");
        else if (zombie.GetMethod("RPC_PlaySFX", AnyInstance) == null)
            missing.Add(ZombieTypeName + ".RPC_PlaySFX (knocked-down zombie silence)");

        Type mob = typeof(Mob);
        // The nested MobState type is looked up twice; if it is missing, the short-circuit skips
        // Enum.IsDefined, which would throw on null.
        if (mob.GetProperty("mobState", AnyInstance) == null || mob.GetNestedType("MobState", BindingFlags.NonPublic | BindingFlags.Public) == null || !Enum.IsDefined(mob.GetNestedType("MobState", BindingFlags.NonPublic | BindingFlags.Public), "Dead"))
            missing.Add("Mob.mobState / MobState.Dead (killing beetles and scorpions offline or as owner)");
        if (mob.GetMethod(SyncMobStateRpc, AnyInstance) == null)
            missing.Add("Mob.RPC_SyncMobState (killing beetles and scorpions owned by others)");

        // The Antizooka FX hooks find these by name.
        if (AccessTools.Method(typeof(Action_Antizooka), "RPCA_Shoot") == null)
            missing.Add("Action_Antizooka.RPCA_Shoot (muzzle flash / fire juice)");
        if (AccessTools.Method(typeof(Action_Antizooka), "PlayChargeFX") == null)
            missing.Add("Action_Antizooka.PlayChargeFX (instant-fire skip of charge SFX)");

        if (missing.Count > 0)
            Plugin.Log.LogWarning("These PEAK names were not found; a game update may have changed them: " + string.Join("; ", missing) + ".");
    }

    /// <summary>
    /// True when the exception means the game code changed shape (a renamed or removed member, or a type that no longer loads) rather than a bug in this plugin.
    /// </summary>
    internal static bool IsGameMismatch(Exception e)
    {
        Exception inner = Unwrap(e);
        return inner is MissingMemberException or TypeLoadException or BadImageFormatException;
    }

    /// <summary>
    /// Finds a type by name across every loaded assembly.
    /// </summary>
    internal static Type FindType(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Assembly.GetType needs the full name, so ZombieTypeName only matches a type in the
            // global namespace.
            Type type = assembly.GetType(name);
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>
    /// Reflection and Harmony report a target's failure wrapped; the innermost exception is the one worth reporting.
    /// </summary>
    static Exception Unwrap(Exception e)
    {
        // Loops because the wrappers may be nested; a wrapper with no inner exception is returned
        // as it is.
        while ((e is TargetInvocationException or TypeInitializationException or HarmonyException) && e.InnerException != null)
            e = e.InnerException;
        return e;
    }
}
