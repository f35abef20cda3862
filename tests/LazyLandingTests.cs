// One test a job of the plugin, joined as the example joins it, then the rules that the jobs rest on.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Chameleon.Overrides;
using DiversityRemastered;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using Xunit;

// The plugin's state is static and its patches are made once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests' own mod: postfixes on FinishGeneratingLevel, first among them, under an ID of its own.
public static class TestMod
{
    // What the postfix does in its job, set for one test.
    public static Action<RoundManager> during;

    /// <summary>
    /// Logs its own line with the frame, then runs the action the current test set, passing the
    /// RoundManager whose FinishGeneratingLevel just ran; when no action is set it only logs.
    /// </summary>
    public static void Postfix(RoundManager __instance)
    {
        Console.WriteLine($"TestMod.Postfix (frame {Time.frameCount})");
        during?.Invoke(__instance);
    }

    /// <summary>
    /// Harmony fills a __state parameter from a prefix's state. The deferral test expects the
    /// plugin to report that this postfix has to run in place, and to run it in the same frame as
    /// FinishGeneratingLevel.
    /// </summary>
    public static void KeepState(int __state) => Console.WriteLine($"TestMod.KeepState (frame {Time.frameCount})");

    /// <summary>
    /// Each call adds one more postfix to FinishGeneratingLevel under the same Harmony ID.
    /// Priority.First makes Harmony order it ahead of other postfixes on that method.
    /// </summary>
    public static void Patch(string postfix) =>
        new Harmony("tests.TestMod").Patch(AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel"),
            postfix: new HarmonyMethod(typeof(TestMod), postfix) { priority = Priority.First });
}

public class LazyLandingTests
{
    /// <summary>
    /// These hold the console output of starting the plugins and showing the menu, and of starting
    /// a round. The patches are made only once, so tests that check startup read these logs instead
    /// of starting again.
    /// </summary>
    private static readonly string menu, round;

    /// <summary>
    /// This calls the private GeneratedFloorPostProcessing by reflection, so a test can run it from
    /// inside a job or directly and compare the two logs.
    /// </summary>
    private static readonly Action<RoundManager> floorPostProcessing = r =>
        AccessTools.Method(typeof(RoundManager), "GeneratedFloorPostProcessing").Invoke(r, null);

    // Started once, before any test, as the example does: Postfix is patched before the menu, KeepState after it.
    static LazyLandingTests()
    {
        // Postfix is patched after the plugins start and before the menu, so the menu-time look at
        // other mods finds it. KeepState is added only after the menu, so it shows up only in the
        // round log.
        menu = Capture(() => { Host.StartPlugins(); TestMod.Patch(nameof(TestMod.Postfix)); Host.ShowMenu(); });
        round = Capture(() => { TestMod.Patch(nameof(TestMod.KeepState)); Host.StartRound(); });
    }

    /// <summary>
    /// Returns everything written to the console while run executes, including every Steps.Print
    /// line.
    /// </summary>
    private static string Capture(Action run)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // The finally block restores the previous writer even when run throws, so later output
        // never lands in a buffer that is no longer read.
        try { run(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Sets the postfix's action for a single level load and clears it in finally, even if the load
    /// throws, so the next load's postfix only logs.
    /// </summary>
    private static string Load(Action<RoundManager> during = null)
    {
        TestMod.during = during;
        try { return Capture(() => Host.LoadLevel()); }
        finally { TestMod.during = null; }
    }

    // The frames of the lines that start with this text, in order; a job's own line starts with "[Debug".
    private static int[] Frames(string log, string start) =>
        Regex.Matches(log, "(?m)^" + Regex.Escape(start) + @".* \(frame (\d+)\)\r?$")
            .Select(m => int.Parse(m.Groups[1].Value)).ToArray();

    /// <summary>
    /// Gives the position of the plugin's debug line for the named job, or -1 if that work never
    /// ran as a job. For example, "TestMod.Postfix" finds "[Debug:LazyLanding] TestMod.Postfix: ".
    /// Comparing two positions gives the order in which the jobs were logged.
    /// </summary>
    private static int Job(string log, string name) => log.IndexOf($"[Debug:LazyLanding] {name}: ");

    [Fact]
    public void StartPatchesTheLoadAndLooksAtOtherModsWithTheMenuAndAgainWithStartOfRound()
    {
        // Neither startup log may say that something "has changed". The postfix added before the
        // menu is deferred, while KeepState is reported as not deferred.
        Assert.DoesNotContain("has changed", menu + round);
        Assert.Contains("Deferring TestMod.Postfix", menu);
        Assert.Contains("Not deferring TestMod.KeepState", round);
    }

    [Fact]
    public void HeldRpcReachesTheServerOnceAfterTheJobs()
    {
        var log = Load();
        // Work queued in a frame waits for the next one.
        Assert.True(Frames(log, "RoundManager.SpawnOutsideHazards")[0] > Frames(log, "RoundManager.FinishGeneratingLevel")[0]);
        // The server RPC is logged exactly once, so holding it back and releasing it later does
        // not send it twice.
        Assert.Single(Frames(log, "RoundManager.FinishedGeneratingLevelServerRpc"));
        var lines = log.Split('\n');
        // The line right after "Level finished loading" must be the released RPC, so nothing runs
        // between the load being declared finished and the server hearing of it.
        var released = Array.FindIndex(lines, l => l.Contains("Level finished loading"));
        Assert.StartsWith("RoundManager.FinishedGeneratingLevelServerRpc", lines[released + 1]);
        // SpawnOutsideHazards is queued from inside FinishGeneratingLevel, before any postfix
        // runs, so its job line precedes the postfix's even though Priority.First puts that
        // postfix first among postfixes.
        Assert.True(Job(log, "RoundManager.SpawnOutsideHazards") < Job(log, "TestMod.Postfix"));
        Assert.True(Job(log, "TestMod.Postfix") < log.IndexOf("Level finished loading"));
        // The last "navmesh rebuild done" must sit between 0 and the finish line: at least one
        // background rebuild completes, and none completes after the level is declared loaded.
        Assert.InRange(log.LastIndexOf("navmesh rebuild done"), 0, log.IndexOf("Level finished loading"));
    }

    [Fact]
    public void HostWaitsForItsSpawnJobsAndAFrameBeforeFinishingTheLevel()
    {
        var log = Load();
        // finishedClients stays empty until the held RPC is released, so the coroutine cannot
        // reach SpawnSyncedProps, and its job line falls after "Level finished loading".
        Assert.True(Job(log, "RoundManager.SpawnSyncedProps") > log.IndexOf("Level finished loading"));
        Assert.True(Job(log, "RoundManager.GeneratedFloorPostProcessing") > Job(log, "RoundManager.SpawnSyncedProps"));
        // The client RPC runs in a later frame than SpawnMapObjects, so the host waits for its
        // spawn jobs and then a further frame.
        Assert.True(Frames(log, "RoundManager.FinishGeneratingNewLevelClientRpc")[0] > Frames(log, "RoundManager.SpawnMapObjects")[0]);
    }

    [Fact]
    public void FloorPostProcessingQueuesScrapThenMapObjectsAheadOnlyInsideAJob()
    {
        // The postfix is itself a job, so running GeneratedFloorPostProcessing from it turns the
        // scrap and map-object calls into jobs too.
        var log = Load(floorPostProcessing);
        var scrap = Job(log, "RoundManager.SpawnScrapInLevel");
        Assert.True(Job(log, "TestMod.Postfix") < scrap && scrap < Job(log, "RoundManager.SpawnMapObjects"));
        // SpawnMapObjects' job is logged before the job of DiversityRemastered's deferred postfix,
        // so work queued from inside a job runs ahead of jobs already waiting.
        Assert.True(Job(log, "RoundManager.SpawnMapObjects") < Job(log, "DiversityRemastered.Plugin.GenerateMazeAfterLevel"));
        // Called outside any job on a fresh RoundManager, the same method runs its calls directly.
        // The steps still print, but no "[Debug" job line appears.
        var inPlace = Capture(() => floorPostProcessing(new GameObject("Floor").AddComponent<RoundManager>()));
        Assert.Contains("RoundManager.SpawnMapObjects", inPlace);
        Assert.DoesNotContain("[Debug", inPlace);
    }

    [Fact]
    public void JobsPastTheFrameBudgetWaitForTheNextFrame()
    {
        // The 20 ms sleep makes the postfix's job run long enough that the jobs it queues move to
        // the next frame. SpawnOutsideHazards, queued earlier, still shares the slow job's frame.
        var log = Load(r => { Thread.Sleep(20); floorPostProcessing(r); });
        var slow = Frames(log, "TestMod.Postfix")[0];
        Assert.Equal(slow, Frames(log, "RoundManager.SpawnOutsideHazards")[0]);
        Assert.Equal(slow + 1, Frames(log, "RoundManager.SpawnScrapInLevel")[0]);
        Assert.Equal(slow + 1, Frames(log, "RoundManager.SpawnMapObjects")[0]);
    }

    [Fact]
    public void FailingJobIsLoggedAndTheOthersStillRun()
    {
        // The postfix throws inside its job. The error line names the job and the exception, and
        // the load still goes on to SetLevelObjectVariables.
        var log = Load(_ => throw new InvalidOperationException("no scrap today"));
        Assert.Contains("[Error:LazyLanding] TestMod.Postfix failed: System.InvalidOperationException: no scrap today", log);
        Assert.Contains("RoundManager.SetLevelObjectVariables", log);
    }

    [Fact]
    public void NavmeshBuildsGoToTheBackgroundOnlyWhileALoadIsHeld()
    {
        NavMeshSurface surface = null;
        var log = Load(r =>
        {
            // The level's surface is built three times while the load is held, and a surface on
            // the separate "Bare" object is built once.
            surface = r.GetComponent<NavMeshSurface>();
            surface.BuildNavMesh();
            surface.BuildNavMesh();
            surface.BuildNavMesh();
            new GameObject("Bare").AddComponent<NavMeshSurface>().BuildNavMesh();
        });
        // The three builds of the level's surface start only two background rebuilds, and the last
        // one finishes before the level is declared loaded.
        Assert.Equal(2, Regex.Matches(log, "navmesh rebuild started").Count);
        Assert.True(log.LastIndexOf("navmesh rebuild done") < log.IndexOf("Level finished loading"));
        Assert.Contains("NavMeshSurface.BuildNavMesh: Bare baked in place", log);
        // After the load, building the same surface again bakes it in place, so background
        // rebuilds happen only while a load is held.
        Assert.Contains("NavMeshSurface.BuildNavMesh: Level baked in place", Capture(surface.BuildNavMesh));
    }

    [Fact]
    public void OtherModsPatchesAreDeferredOnceAndRunAsJobsUnlessTheyHaveToRunInPlace()
    {
        var deferred = new[] { "DiversityRemastered.Plugin.GenerateMazeAfterLevel", "DiversityRemastered.Plugin.AfterLevelFinished",
            "Chameleon.Plugin.OverrideSceneAfterLevel", "CullFactory.Plugin.CullAfterLevelObjects" };
        // Together, the two startup logs must name each deferred method exactly once, whether it
        // was found at the menu or at round start.
        var lines = (menu + round).Split('\n').Select(l => l.TrimEnd()).ToList();
        foreach (var method in deferred.Concat(new[] { "GenerateMaze", "GenerateRoom", "CreateStairs" }.Select(m => "DiversityRemastered.DiversityManager." + m)))
            Assert.Single(lines, "[Info:LazyLanding] Deferring " + method);
        var log = Load();
        var generated = Frames(log, "RoundManager.FinishGeneratingLevel")[0];
        // DiversityRemastered's GenerateMazeAfterLevel runs in a frame after
        // FinishGeneratingLevel's. The other three deferred postfixes must each run as a job in a
        // frame after SetLevelObjectVariables.
        Assert.True(Frames(log, "DiversityRemastered.Plugin.GenerateMazeAfterLevel: Level")[0] > generated);
        var finished = Frames(log, "RoundManager.SetLevelObjectVariables")[0];
        foreach (var patch in deferred.Skip(1))
            Assert.True(Job(log, patch) >= 0 && Frames(log, patch)[0] > finished);
        Assert.Contains("Not deferring TestMod.KeepState: it has to run in place", round);
        // KeepState, left in place, runs in the same frame as FinishGeneratingLevel.
        Assert.Equal(generated, Frames(log, "TestMod.KeepState")[0]);
    }

    [Fact]
    public void DiversitysStepsBecomeJobsInCallOrderOnlyInsideAJob()
    {
        var log = Load();
        var jobs = new[] { "Plugin.GenerateMazeAfterLevel", "DiversityManager.GenerateMaze", "DiversityManager.GenerateRoom", "DiversityManager.CreateStairs" }
            .Select(j => Job(log, "DiversityRemastered." + j)).ToArray();
        // Each DiversityRemastered step's job line follows the previous one, matching the order in
        // which the steps call one another.
        Assert.True(jobs[0] >= 0 && jobs[0] < jobs[1] && jobs[1] < jobs[2] && jobs[2] < jobs[3]);
        Assert.Contains("Level: navmesh rebuild started in the background", log);
        // Run directly, GenerateMaze still reaches CreateStairs but logs no job lines.
        var inPlace = Capture(DiversityManager.GenerateMaze);
        Assert.Contains("DiversityManager.CreateStairs", inPlace);
        Assert.DoesNotContain("[Debug", inPlace);
    }

    [Fact]
    public void ChameleonsSceneOverridesRunOnceWithEachPartAJob()
    {
        Assert.Contains("Splitting Chameleon.Overrides.SceneOverrides.OverrideScene", menu);
        // This clears the done flag so that this load takes the first-run path, whatever earlier
        // loads left behind.
        SceneOverrides.done = false;
        var log = Load();
        // GetReferences and GetSharedAssets each run exactly once for the split scene override.
        Assert.Single(Frames(log, "Chameleon.Common.GetReferences"));
        Assert.Single(Frames(log, "Chameleon.Common.GetSharedAssets"));
        var jobs = new[] { "Chameleon.Plugin.OverrideSceneAfterLevel", "Chameleon SceneOverrides.RetextureInterior", "Chameleon SceneOverrides.OverrideFog" }
            .Select(j => Job(log, j)).ToArray();
        Assert.True(jobs[0] >= 0 && jobs[0] < jobs[1] && jobs[1] < jobs[2]);
        // No line printed by OverrideScene itself appears, so the load runs its parts as jobs
        // without running OverrideScene whole.
        Assert.DoesNotContain("SceneOverrides.OverrideScene (frame", log);
        // Calling OverrideScene directly after the load prints nothing at all, not even its own
        // first step.
        Assert.Equal("", Capture(SceneOverrides.OverrideScene));
    }
}
