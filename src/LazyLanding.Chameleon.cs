using HarmonyLib;

public partial class LazyLanding
{
    // Chameleon's types, looked up once.
    private static bool chameleonLooked;
    private static System.Type chameleonScene;
    private static System.Type chameleonCommon;

    // Runs Chameleon's setup once, then queues each part of its scene overrides as a job
    // of its own instead of running OverrideScene.
    private static bool OverrideSceneInSteps()
    {
        // Returning false always skips the original OverrideScene. The done flag makes a second
        // call do nothing.
        if ((bool)chameleonDone.GetValue(null)) return false;
        chameleonDone.SetValue(null, true);
        chameleonGetReferences();
        chameleonGetSharedAssets();
        // Each delegate in the invocation list becomes its own job, in list order. If it is null,
        // nothing is queued.
        var apply = chameleonApply.GetValue(null) as System.Action;
        if (apply != null)
            foreach (System.Action part in apply.GetInvocationList())
                Enqueue("Chameleon " + part.Method.DeclaringType.Name + "." + part.Method.Name, part);
        return false;
    }
}
