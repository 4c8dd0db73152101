/*
 * Keeps one instance of each shootable class in a list and a dictionary keyed by its kind, filled
 * lazily the first time All or For is read. Callers first get a class through For (or All), then
 * pass it back into the wrapper methods here, each of which funnels its call through Run. Run
 * turns a game-mismatch exception into a permanent Broken flag on that class, so For and
 * ExtraLayerMask skip it from then on, while any other exception only logs and loses that one
 * call. A broken or failing call yields the type's default: null, 0 or false.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Peak.Bazooka;

/// <summary>
/// Every shootable class, with each call guarded so a failing class is turned off (and named) without touching the rest.
/// </summary>
internal static class ShotTargetRegistry
{
    /// <summary>
    /// Registration order, broken classes included; the wrappers and ExtraLayerMask walk this.
    /// </summary>
    private static readonly List<ShotTarget> all = new();
    /// <summary>
    /// Lookup by kind; when two classes report the same kind, only the first is kept.
    /// </summary>
    private static readonly Dictionary<ShotTargetKind, ShotTarget> byKind = new();
    private static bool initialized;

    /// <summary>Every registered shootable, including broken ones (for diagnostics).</summary>
    internal static IReadOnlyList<ShotTarget> All
    {
        get
        {
            Initialize();
            return all;
        }
    }

    /// <summary>Runs once per process: a class that cannot be created is left out and logged.</summary>
    internal static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        // Set before any Add, so the list is built once even when some constructors throw (Add
        // swallows those).
        initialized = true;

        // SporeBombTarget and SporeCloudTarget below share the Spores rule but have separate
        // kinds, so both register.
        Add(() => new TickTarget());
        Add(() => new ScoutmasterTarget());
        Add(() => new SpiderTarget());
        Add(() => new BeetleTarget());
        Add(() => new ScorpionTarget());
        Add(() => new CondorTarget());
        Add(() => new AntlionTarget());
        Add(() => new FrogTarget());
        Add(() => new BeehiveTarget());
        Add(() => new JellyfishTarget());
        Add(() => new CoconutTarget());
        Add(() => new TumbleweedTarget());
        Add(() => new BeeSwarmTarget());
        Add(() => new BingBongTarget());
        Add(() => new TiedBalloonTarget());
        Add(() => new BalloonItemTarget());
        Add(() => new MandrakeTarget());
        Add(() => new DynamiteTarget());
        Add(() => new SporeBombTarget());
        Add(() => new SporeCloudTarget());

        Plugin.Log.LogInfo($"Shot targets ready: {all.Count} registered.");
    }

    private static void Add(Func<ShotTarget> create)
    {
        try
        {
            ShotTarget target = create();
            // The duplicate has already been constructed at this point; it is simply dropped.
            if (byKind.ContainsKey(target.Kind))
            {
                Plugin.Log.LogError($"Shot target {target.Kind} is registered twice; keeping the first.");
                return;
            }
            all.Add(target);
            byKind[target.Kind] = target;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("A shot target could not be created and is turned off (" + e.GetType().Name + ": " + e.Message + "). A PEAK update may have changed it.");
        }
    }

    /// <summary>The registered target for a kind (null if the kind has none or it is turned off).</summary>
    internal static ShotTarget? For(ShotTargetKind kind)
    {
        Initialize();
        // A broken class answers null, exactly like a kind that was never registered.
        return byKind.TryGetValue(kind, out ShotTarget? target) && !target.Broken ? target : null;
    }

    /// <summary>Extra physics layers the wakeup must also trigger on, for shootables not turned off.</summary>
    internal static int ExtraLayerMask
    {
        get
        {
            // Example: masks 0b0100 and 0b1000 from two working classes give 0b1100; a class
            // marked broken later drops its bits on the next read.
            int mask = 0;
            foreach (ShotTarget target in All)
            {
                if (!target.Broken)
                {
                    mask |= target.ExtraLayerMask;
                }
            }
            return mask;
        }
    }

    internal static Component? Classify(ShotTarget target, Collider collider) =>
        Run(target, "classify", () => target.Classify(collider));

    internal static Component? FindFromView(ShotTarget target, PhotonView view, int extra) =>
        Run(target, "host lookup", () => target.FindFromView(view, extra));

    internal static PhotonView? ViewOf(ShotTarget target, Component component) =>
        Run(target, "view lookup", () => target.ViewOf(component));

    internal static int ExtraOf(ShotTarget target, Component component) =>
        Run(target, "extra id", () => target.ExtraOf(component));

    /// <summary>
    /// True only when Defeat ran to the end; a broken class or any exception gives default(bool),
    /// which is false.
    /// </summary>
    internal static bool Defeat(ShotTarget target, Component component, ShotHit hit) =>
        Run(target, "defeat", () =>
        {
            target.Defeat(component, hit);
            return true;
        });

    internal static void PartialHit(ShotTarget target, Component component, ShotHit hit) =>
        Run(target, "partial hit", () =>
        {
            target.PartialHit(component, hit);
            return true;
        });

    internal static void Effect(ShotTarget target, Component component, Vector3 push, int variant) =>
        Run(target, "effect", () =>
        {
            target.Effect(component, push, variant);
            return true;
        });

    internal static void ClientDefeat(ShotTarget target, PhotonView view, int extra) =>
        Run(target, "client defeat", () =>
        {
            target.ClientDefeat(view, extra);
            return true;
        });

    /// <summary>Runs one call for a class: a game mismatch switches the class off; anything else loses
    /// that one call and keeps the class.</summary>
    private static TResult? Run<TResult>(ShotTarget target, string step, Func<TResult> action)
    {
        // Already switched off: the class's code is not called at all.
        if (target.Broken)
        {
            return default;
        }

        try
        {
            return action();
        }
        catch (Exception e) when (GameCompat.IsGameMismatch(e))
        {
            // MarkBroken logs only the first time, so repeated failures stay quiet.
            target.MarkBroken(step, e);
            return default;
        }
        catch (Exception e)
        {
            // The class stays enabled; only this single call is lost.
            Plugin.Log.LogWarning($"Shooting {target.Kind}: {step} failed ({e.GetType().Name}: {e.Message}).");
            return default;
        }
    }
}
