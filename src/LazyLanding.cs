using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;

[BepInPlugin("local.LazyLanding", "LazyLanding", "1.0.0")]
public partial class LazyLanding : BaseUnityPlugin
{
    // Patches on these RoundManager methods, by the Harmony ID of the mod that owns them,
    // which are always run as jobs of their own.
    private static readonly (string method, string owner)[] DeferPatches = {
        ("FinishGeneratingNewLevelClientRpc", "butterystancakes.lethalcompany.chameleon"),
        ("FinishGeneratingNewLevelClientRpc", "Chaos.Diversity"),
        ("SetLevelObjectVariables",           "com.fumiko.CullFactory"),
    };

    // Methods of other mods that, when called from inside a job, become jobs of their own.
    private static readonly string[] SplitInsideJobs = {
        "DiversityRemastered.DiversityManager:GenerateRoom",
        "DiversityRemastered.DiversityManager:CreateStairs",
        "DiversityRemastered.DiversityManager:GenerateMaze",
    };

    // The work that has been put aside while its load waits for it to be done, and
    // the navmesh builds that are underway.
    private static readonly List<(string name, Action run)> queue = new List<(string, Action)>();
    /// <summary>
    /// At most one entry per surface; a second build request on the same surface only sets Again on
    /// the existing entry.
    /// </summary>
    private static readonly Dictionary<NavMeshSurface, NavBuild> navBuilds = new Dictionary<NavMeshSurface, NavBuild>();
    /// <summary>
    /// RunJobs does not start before this frame. Each Enqueue moves it to the frame after the
    /// current one.
    /// </summary>
    private static int readyFrame;
    /// <summary>
    /// WaitForHostJobs holds the host until a frame after this one, so the last job's frame has
    /// ended first.
    /// </summary>
    private static int lastJobFrame;

    // While a job is being run, anything it queues is put at the front, in order.
    private static int insertAt = -1;

    // The state of LoadNewLevelWait's MoveNext in which the host waits for the jobs.
    private static int hostWaitState = -1;
    /// <summary>
    /// Null when nothing is held. Update sends it and clears it once the queue and navBuilds are
    /// both empty.
    /// </summary>
    private static Action heldRpc;
    private static Stopwatch holdClock;
    private static bool inFinishGeneratingLevel;
    /// <summary>
    /// Set only when the FinishGeneratingLevel transpiler found both calls it replaces. Without it
    /// nothing is deferred and navmeshes build in place.
    /// </summary>
    private static bool rpcHeld;
    /// <summary>
    /// Set only for the length of a replay, and restored afterwards, so a replay nested inside
    /// another puts back the outer method.
    /// </summary>
    private static MethodBase replaying;
    /// <summary>
    /// The transpiler of LoadNewLevelWait reads this during harmony.Patch, so it must be set before
    /// that patch.
    /// </summary>
    private static FieldInfo hostState;
    private static Action<RoundManager> spawnOutsideHazards;
    private static Action<RoundManager> spawnSyncedProps;
    private static Action<RoundManager> generatedFloorPostProcessing;
    private static Action<RoundManager> spawnScrapInLevel;
    private static Action<RoundManager> spawnMapObjects;
    private static Action<RoundManager, ulong> finishedGeneratingLevelServerRpc;
    private static ManualLogSource log;
    private static Harmony harmony;

    // Methods that have already been looked at, so that each is patched only once.
    private static readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();

    /// <summary>
    /// Navmesh builds go to the background only while FinishGeneratingLevel runs or its RPC is
    /// still held.
    /// </summary>
    private static bool Holding => rpcHeld && (inFinishGeneratingLevel || heldRpc != null);

    private void Awake()
    {
        log = Logger;
        // DeferOtherMods uses this ID to leave the mod's own postfixes out.
        harmony = new Harmony(Info.Metadata.GUID);
        spawnOutsideHazards = AccessTools.MethodDelegate<Action<RoundManager>>(AccessTools.Method(typeof(RoundManager), "SpawnOutsideHazards"));
        finishedGeneratingLevelServerRpc = AccessTools.MethodDelegate<Action<RoundManager, ulong>>(AccessTools.Method(typeof(RoundManager), "FinishedGeneratingLevelServerRpc"));
        // Enter runs first among prefixes. Exit is a finalizer, so it runs after every postfix and
        // even when the method throws. The flag is therefore set for all other mods' patches and
        // never left set.
        harmony.Patch(
            AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel"),
            prefix:    new HarmonyMethod(typeof(LazyLanding), nameof(Enter)) { priority = Priority.First },
            transpiler: new HarmonyMethod(typeof(LazyLanding), nameof(QueueHazardsAndHoldRpc)),
            finalizer: new HarmonyMethod(typeof(LazyLanding), nameof(Exit)));
        harmony.Patch(AccessTools.Method(typeof(NavMeshSurface), "BuildNavMesh"),
            prefix: new HarmonyMethod(typeof(LazyLanding), nameof(BuildNavMeshAsync)));
        spawnSyncedProps              = AccessTools.MethodDelegate<Action<RoundManager>>(AccessTools.Method(typeof(RoundManager), "SpawnSyncedProps"));
        generatedFloorPostProcessing  = AccessTools.MethodDelegate<Action<RoundManager>>(AccessTools.Method(typeof(RoundManager), "GeneratedFloorPostProcessing"));
        // LoadNewLevelWait is a coroutine, so its MoveNext is what is patched.
        var moveNext = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(RoundManager), "LoadNewLevelWait"));
        // WaitForHostJobs compares this field against hostWaitState on every MoveNext.
        hostState = AccessTools.Field(moveNext.DeclaringType, "<>1__state");
        harmony.Patch(moveNext,
            prefix: new HarmonyMethod(typeof(LazyLanding), nameof(WaitForHostJobs)),
            transpiler: new HarmonyMethod(typeof(LazyLanding), nameof(QueueHostSpawns)));
        // GeneratedFloorPostProcessing's scrap and map objects are spawned one job each.
        spawnScrapInLevel = AccessTools.MethodDelegate<Action<RoundManager>>(AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel"));
        spawnMapObjects   = AccessTools.MethodDelegate<Action<RoundManager>>(AccessTools.Method(typeof(RoundManager), "SpawnMapObjects"));
        harmony.Patch(AccessTools.Method(typeof(RoundManager), "GeneratedFloorPostProcessing"),
            transpiler: new HarmonyMethod(typeof(LazyLanding), nameof(SplitFloorPostProcessing)));
        // Hidden and kept across scene loads, so the Runner keeps running jobs while scenes
        // change.
        var runner = new GameObject("LazyLanding");
        runner.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();
    }

    private static void Enter() => inFinishGeneratingLevel = true;

    /// <summary>
    /// Returning the exception unchanged lets it propagate as before.
    /// </summary>
    private static Exception Exit(Exception __exception)
    {
        inFinishGeneratingLevel = false;
        return __exception;
    }

    // A replay is played through the jobs with the mod's prefix still in the way, so the replay
    // goes past that prefix to the method underneath.
    private static bool DeferPostfix(MethodBase __originalMethod, object[] __args)
    {
        // Calls made outside FinishGeneratingLevel run in place.
        if (__originalMethod == replaying || !inFinishGeneratingLevel) return true;
        Defer(__originalMethod, __args);
        return false;
    }

    private static bool DeferAlways(MethodBase __originalMethod, object[] __args)
    {
        if (__originalMethod == replaying) return true;
        Defer(__originalMethod, __args);
        return false;
    }

    // Only calls made while a job is running are deferred; all others run in place.
    private static bool DeferInsideJob(MethodBase __originalMethod, object[] __args)
    {
        // insertAt is -1 whenever no job is running.
        if (__originalMethod == replaying || insertAt < 0) return true;
        Defer(__originalMethod, __args);
        return false;
    }

    private static void Defer(MethodBase method, object[] args)
    {
        // The queued call keeps its own copy of the array. Array.Clone is shallow, so the objects
        // in it are shared.
        args = (object[])args.Clone();
        Enqueue(method.DeclaringType.FullName + "." + method.Name, delegate
        {
            var previous = replaying;
            replaying = method;
            // Invoke with a null target works only for static methods; patch methods and the
            // SplitInsideJobs methods kept are static. Exceptions arrive wrapped in
            // TargetInvocationException, which RunJobs unwraps.
            try { method.Invoke(null, args); }
            finally { replaying = previous; }
        });
    }

    private static void Enqueue(string name, Action run)
    {
        // Example: a job that queues A and then B leaves the queue as A, B, then whatever was
        // already waiting.
        if (insertAt >= 0) queue.Insert(insertAt++, (name, run));
        else queue.Add((name, run));
        // Newly queued work is not run before the next frame.
        readyFrame = Time.frameCount + 1;
    }

    // Called once the menu is up and again once StartOfRound exists.
    private static void DeferOtherMods()
    {
        // If the RPC is not being held there is no wait to fill, so other mods are left as they
        // are.
        if (!rpcHeld) return;
        Patch(Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel"))
            .Postfixes
            .Where(p => p.owner != harmony.Id)
            .Select(p => p.PatchMethod), "DeferPostfix");
        // Only void patches are deferred, since a bool prefix decides whether the original runs,
        // and a later call cannot give that answer.
        Patch(DeferPatches.SelectMany(d =>
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), d.method));
            // Null when no mod has patched the method.
            if (info == null) return Enumerable.Empty<MethodInfo>();
            return info.Prefixes.Concat(info.Postfixes)
                .Where(p => p.owner == d.owner && p.PatchMethod.ReturnType == typeof(void))
                .Select(p => p.PatchMethod);
        }), "DeferAlways");
        // Resolved once and reused by the second call. Only static void methods are kept, as Defer
        // invokes them with no instance and ignores any result.
        splitInside ??= Resolve(SplitInsideJobs).Where(m => m.IsStatic && m.ReturnType == typeof(void)).ToList();
        Patch(splitInside, "DeferInsideJob");
        if (!chameleonLooked)
        {
            chameleonLooked = true;
            chameleonScene  = AccessTools.TypeByName("Chameleon.Overrides.SceneOverrides");
            chameleonCommon = AccessTools.TypeByName("Chameleon.Common");
        }
        // Chameleon is not loaded.
        if (chameleonScene == null || chameleonCommon == null) return;
        chameleonDone     = AccessTools.Field(chameleonScene, "done");
        chameleonApply    = AccessTools.Field(chameleonScene, "applyOverrides");
        var references  = AccessTools.Method(chameleonCommon, "GetReferences");
        var sharedAssets = AccessTools.Method(chameleonCommon, "GetSharedAssets");
        var overrideScene = AccessTools.Method(chameleonScene, "OverrideScene");
        // Already split by an earlier call.
        if (overrideScene != null && patched.Contains(overrideScene)) return;
        // If any member is missing, OverrideScene stays unpatched, so it runs whole.
        if (chameleonDone == null || chameleonApply == null || references == null || sharedAssets == null || overrideScene == null)
        {
            log.LogWarning("Chameleon has changed, leaving its retexture in one piece");
            return;
        }
        chameleonGetReferences   = AccessTools.MethodDelegate<Action>(references);
        chameleonGetSharedAssets = AccessTools.MethodDelegate<Action>(sharedAssets);
        harmony.Patch(overrideScene, prefix: new HarmonyMethod(typeof(LazyLanding), nameof(OverrideSceneInSteps)));
        patched.Add(overrideScene);
        log.LogInfo("Splitting Chameleon.Overrides.SceneOverrides.OverrideScene");
    }

    /// <summary>
    /// Names that do not resolve are dropped without a message.
    /// </summary>
    private static IEnumerable<MethodInfo> Resolve(IEnumerable<string> names) =>
        names.Select(name => AccessTools.Method(name)).Where(m => m != null);

    private static void Patch(IEnumerable<MethodInfo> methods, string prefix)
    {
        foreach (var method in methods)
        {
            // The patched set lets the second DeferOtherMods call skip what the first one already
            // handled.
            if (!patched.Add(method)) continue;
            // A deferred call cannot write back through ref or out parameters. A __state prefix is
            // tied to its postfix, so it has to run in place.
            if (method.GetParameters().Any(p => p.ParameterType.IsByRef || p.Name == "__state"))
            {
                log.LogInfo($"Not deferring {method.DeclaringType.FullName}.{method.Name}: it has to run in place");
                continue;
            }
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(LazyLanding), prefix));
            log.LogInfo($"Deferring {method.DeclaringType.FullName}.{method.Name}");
        }
    }
}
