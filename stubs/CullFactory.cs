// Stands in for the CullFactory mod (Harmony ID com.fumiko.CullFactory): a step after the level's
// objects are set up, which prints its name and the frame.
using BepInEx;
using HarmonyLib;

namespace CullFactory
{
    [BepInPlugin("com.fumiko.CullFactory", "CullFactory", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(RoundManager), "SetLevelObjectVariables"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(CullAfterLevelObjects)));

        private static void CullAfterLevelObjects() => Steps.Print("CullFactory.Plugin.CullAfterLevelObjects");
    }
}
