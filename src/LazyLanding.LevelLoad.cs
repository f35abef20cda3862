/*
 * Turns parts of level loading into queued jobs that run over later frames instead of all at once.
 * Harmony transpilers replace calls to hazard, prop, floor post-processing, scrap and map-object
 * spawning with static methods that enqueue a delegate for the same RoundManager.
 * FinishGeneratingLevel's server RPC is stored in heldRpc and sent by the runner only once the
 * queue and navBuilds are both empty. A MoveNext prefix keeps the host's LoadNewLevelWait
 * coroutine in its waiting state meanwhile. While holding, navmesh builds run as background
 * UpdateNavMesh operations tracked in navBuilds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;

public partial class LazyLanding
{
    // FinishGeneratingLevel queues SpawnOutsideHazards as a job and holds back
    // FinishedGeneratingLevelServerRpc until the queue is empty.
    static IEnumerable<CodeInstruction> QueueHazardsAndHoldRpc(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var hazards = code.FindIndex(c => c.Calls(AccessTools.Method(typeof(RoundManager), "SpawnOutsideHazards")));
        var rpc = code.FindIndex(c => c.Calls(AccessTools.Method(typeof(RoundManager), "FinishedGeneratingLevelServerRpc")));
        // If either call is missing, the method is returned unchanged and rpcHeld stays false, so
        // Holding stays false and DeferOtherMods does nothing.
        if (hazards < 0 || rpc < 0)
        {
            log.LogWarning("FinishGeneratingLevel has changed, leaving level loading as is");
            return code;
        }
        // The replacement is static and takes the RoundManager first, so the instance and
        // arguments already on the stack become its parameters; for the RPC that is the instance
        // and the ulong client id.
        code[hazards].opcode  = OpCodes.Call;
        code[hazards].operand = AccessTools.Method(typeof(LazyLanding), nameof(QueueHazards));
        code[rpc].opcode      = OpCodes.Call;
        code[rpc].operand     = AccessTools.Method(typeof(LazyLanding), nameof(HoldRpc));
        // Set only when both calls were rewritten.
        rpcHeld = true;
        return code;
    }

    private static void QueueHazards(RoundManager roundManager) =>
        Enqueue(nameof(RoundManager) + ".SpawnOutsideHazards",
            () => spawnOutsideHazards(roundManager));

    private static void HoldRpc(RoundManager roundManager, ulong clientId)
    {
        // The RPC is captured here rather than sent; Runner.Update calls it once no jobs or
        // navmesh builds remain.
        heldRpc = () => finishedGeneratingLevelServerRpc(roundManager, clientId);
        holdClock = Stopwatch.StartNew();
    }

    // LoadNewLevelWait gives the host's spawns their own jobs, and remembers the state
    // in which it then waits for them.
    static IEnumerable<CodeInstruction> QueueHostSpawns(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var syncedProps = code.FindIndex(c => c.Calls(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnSyncedProps))));
        var floorPost   = code.FindIndex(c => c.Calls(AccessTools.Method(typeof(RoundManager), "GeneratedFloorPostProcessing")));
        // Finds the first store to the state field after the floor post-processing call; the
        // instruction just before it loads the state number the coroutine resumes in.
        var state       = floorPost < 0 ? -1 : code.FindIndex(floorPost, c => c.StoresField(hostState));
        // For example, an ldc.i4.3 before the store gives a wait state of 3; any unrecognized load
        // gives -1 and the patch is abandoned.
        var waitState   = state < 0 ? -1 : ConstantInt(code[state - 1]);
        if (syncedProps < 0 || floorPost < 0 || waitState < 0)
        {
            log.LogWarning("RoundManager.LoadNewLevelWait has changed, leaving the host's spawns as they are");
            return code;
        }
        code[syncedProps].opcode  = OpCodes.Call;
        code[syncedProps].operand = AccessTools.Method(typeof(LazyLanding), nameof(QueueSyncedProps));
        code[floorPost].opcode    = OpCodes.Call;
        code[floorPost].operand   = AccessTools.Method(typeof(LazyLanding), nameof(QueueFloorPostProcessing));
        hostWaitState = waitState;
        return code;
    }

    /// <summary>
    /// Reads the constant loaded by ldc.i4.s, ldc.i4 or ldc.i4.0 to ldc.i4.8; the short forms map
    /// to their index in the array, and any other opcode gives -1.
    /// </summary>
    private static int ConstantInt(CodeInstruction c)
    {
        if (c.opcode == OpCodes.Ldc_I4_S) return (sbyte)c.operand;
        if (c.opcode == OpCodes.Ldc_I4)   return (int)c.operand;
        return Array.IndexOf(new[] { OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3,
                                     OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7,
                                     OpCodes.Ldc_I4_8 }, c.opcode);
    }

    private static void QueueSyncedProps(RoundManager roundManager) =>
        Enqueue(nameof(RoundManager) + "." + nameof(RoundManager.SpawnSyncedProps),
            () => spawnSyncedProps(roundManager));

    private static void QueueFloorPostProcessing(RoundManager roundManager) =>
        Enqueue(nameof(RoundManager) + ".GeneratedFloorPostProcessing",
            () => generatedFloorPostProcessing(roundManager));

    // In its waiting state, the coroutine does not move on until the queue is empty and no
    // job has run in this frame.
    private static bool WaitForHostJobs(object __instance, ref bool __result)
    {
        // Returning false skips MoveNext while reporting true, so the coroutine stays alive and is
        // stepped again next frame without advancing.
        if (hostWaitState < 0 || (int)hostState.GetValue(__instance) != hostWaitState) return true;
        // The frame check makes it wait at least one frame after the last job ran.
        if (queue.Count == 0 && Time.frameCount > lastJobFrame) return true;
        __result = true;
        return false;
    }

    // SpawnScrapInLevel and SpawnMapObjects are queued as jobs of their own when called from a job.
    static IEnumerable<CodeInstruction> SplitFloorPostProcessing(IEnumerable<CodeInstruction> instructions)
    {
        var scrap     = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel));
        var mapObjects = AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnMapObjects));
        foreach (var c in instructions)
        {
            if (c.Calls(scrap))
                c.operand = AccessTools.Method(typeof(LazyLanding), nameof(SpawnScrapLater));
            else if (c.Calls(mapObjects))
                c.operand = AccessTools.Method(typeof(LazyLanding), nameof(SpawnMapObjectsLater));
            else
            { yield return c; continue; }
            // The replacements are static and take the RoundManager already on the stack as their
            // argument; other instructions pass through untouched.
            c.opcode = OpCodes.Call;
            yield return c;
        }
    }

    private static void SpawnScrapLater(RoundManager roundManager) =>
        CallOrQueue(nameof(RoundManager) + "." + nameof(RoundManager.SpawnScrapInLevel),
            () => spawnScrapInLevel(roundManager));

    private static void SpawnMapObjectsLater(RoundManager roundManager) =>
        CallOrQueue(nameof(RoundManager) + "." + nameof(RoundManager.SpawnMapObjects),
            () => spawnMapObjects(roundManager));

    private static void CallOrQueue(string name, Action run)
    {
        // insertAt is non-negative only while RunJobs runs a job, so when floor post-processing
        // runs as a queued job these calls go to the front of the queue; otherwise they run at
        // once.
        if (insertAt >= 0) Enqueue(name, run);
        else run();
    }

    // A NavMeshSurface's data is rebuilt in the background, and built once more if another
    // build is asked for while one is underway.
    private class NavBuild { public AsyncOperation Op; public bool Again; public Stopwatch Clock; }

    // Builds are only made asynchronous while a load is being held.
    static bool BuildNavMeshAsync(NavMeshSurface __instance)
    {
        // The synchronous build runs as usual when not holding, when the surface has no data to
        // update, or when it is inactive.
        if (!Holding || __instance.navMeshData == null || !__instance.isActiveAndEnabled) return true;
        // A second request for a surface already building only sets Again, so CheckNavBuilds
        // starts one more build after the current one finishes.
        if (navBuilds.TryGetValue(__instance, out var underway)) { underway.Again = true; return false; }
        navBuilds[__instance] = new NavBuild { Op = StartNavBuild(__instance), Clock = Stopwatch.StartNew() };
        return false;
    }

    private static AsyncOperation StartNavBuild(NavMeshSurface surface)
    {
        var clock = Stopwatch.StartNew();
        var op = surface.UpdateNavMesh(surface.navMeshData);
        log.LogDebug($"{surface.name}: navmesh rebuild started in the background ({clock.ElapsedMilliseconds} ms on the main thread)");
        return op;
    }
}
