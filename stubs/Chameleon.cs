// Stands in for the Chameleon mod (Harmony ID butterystancakes.lethalcompany.chameleon): its scene
// overrides, applied once the level is finished. Each step prints its name and the frame.
using System;
using BepInEx;
using Chameleon.Overrides;
using HarmonyLib;

namespace Chameleon
{
    [BepInPlugin("butterystancakes.lethalcompany.chameleon", "Chameleon", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake() =>
            new Harmony(Info.Metadata.GUID).Patch(AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(OverrideSceneAfterLevel)));

        private static void OverrideSceneAfterLevel()
        {
            Steps.Print("Chameleon.Plugin.OverrideSceneAfterLevel");
            SceneOverrides.OverrideScene();
        }
    }

    public static class Common
    {
        public static void GetReferences() => Steps.Print("Chameleon.Common.GetReferences");

        public static void GetSharedAssets() => Steps.Print("Chameleon.Common.GetSharedAssets");
    }
}

namespace Chameleon.Overrides
{
    public static class SceneOverrides
    {
        public static bool done;
        public static Action applyOverrides = (Action)RetextureInterior + OverrideFog;

        public static void OverrideScene()
        {
            Steps.Print("SceneOverrides.OverrideScene");
            if (done) return;
            done = true;
            Common.GetReferences();
            Common.GetSharedAssets();
            applyOverrides();
        }

        private static void RetextureInterior() => Steps.Print("SceneOverrides.RetextureInterior");

        private static void OverrideFog() => Steps.Print("SceneOverrides.OverrideFog");
    }
}
