using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Unity.AI.Navigation;
using UnityEngine;

public partial class LazyLanding
{
    // A budget for the work of many jobs. A single job's work is not interruptible
    // once it has started, so at least one job is run each time.
    private const double FrameBudgetMs = 8;

    // Runs the queued jobs, checks the navmesh builds and sends the held RPC once
    // everything is done.
    private class Runner : MonoBehaviour
    {
        // Other mods are looked at once the menu is up and again once StartOfRound exists.
        private IEnumerator Start()
        {
            while (FindObjectOfType<MenuManager>() == null) yield return null;
            // DeferOtherMods is called twice so that patches other mods add by then are found. The
            // patched set keeps each method patched once.
            DeferOtherMods();
            while (StartOfRound.Instance == null) yield return null;
            DeferOtherMods();
        }

        private void Update()
        {
            if (Time.frameCount >= readyFrame) RunJobs();
            CheckNavBuilds();
            // The RPC waits for both the jobs and the background navmesh builds.
            if (queue.Count == 0 && navBuilds.Count == 0 && heldRpc != null)
            {
                var done = heldRpc;
                // Cleared before the call, so a throwing RPC is not sent again on every frame.
                heldRpc = null;
                log.LogInfo($"Level finished loading {holdClock.Elapsed.TotalSeconds:F1} s after generation, telling the server");
                done();
            }
        }

        private static void RunJobs()
        {
            var clock = Stopwatch.StartNew();
            var ran = false;
            // At least one job runs each frame. Example: jobs of 5, 5 and 5 ms run two this frame,
            // since 5 < 8 but 10 is not.
            while (queue.Count > 0 && (!ran || clock.Elapsed.TotalMilliseconds < FrameBudgetMs))
            {
                ran = true;
                var (name, run) = queue[0];
                // Removed before it runs, so anything it queues at insertAt 0 comes ahead of the
                // rest.
                queue.RemoveAt(0);
                var jobClock = Stopwatch.StartNew();
                lastJobFrame = Time.frameCount;
                insertAt = 0;
                try { run(); }
                catch (Exception e) { log.LogError($"{name} failed: {(e as TargetInvocationException)?.InnerException ?? e}"); }
                finally { insertAt = -1; }
                log.LogDebug($"{name}: {jobClock.ElapsedMilliseconds} ms (frame {Time.frameCount})");
            }
        }

        private static void CheckNavBuilds()
        {
            // Copied because entries are removed during the loop.
            foreach (var surface in navBuilds.Keys.ToList())
            {
                var build = navBuilds[surface];
                // A destroyed surface compares equal to null in Unity. Dropping it stops it from
                // holding back the RPC.
                if (surface == null) { navBuilds.Remove(surface); continue; }
                if (!build.Op.isDone) continue;
                if (build.Again)
                {
                    build.Again = false;
                    build.Op = StartNavBuild(surface);
                    continue;
                }
                navBuilds.Remove(surface);
                log.LogDebug($"{surface.name}: navmesh rebuild done after {build.Clock.Elapsed.TotalSeconds:F1} s");
            }
        }
    }
}
