// Stands in for the Diversity mod (Harmony ID Chaos.Diversity): a maze generated after the level, with
// the level's navmesh built again, and a step once the level is finished. Each step prints its name
// and the frame.
using BepInEx;
using HarmonyLib;
using Unity.AI.Navigation;

namespace DiversityRemastered
{
    [BepInPlugin("Chaos.Diversity", "Diversity", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(GenerateMazeAfterLevel)));
            harmony.Patch(AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterLevelFinished)));
        }

        private static void GenerateMazeAfterLevel(RoundManager __instance)
        {
            Steps.Print($"DiversityRemastered.Plugin.GenerateMazeAfterLevel: {__instance.name}");
            DiversityManager.GenerateMaze();
            __instance.GetComponent<NavMeshSurface>().BuildNavMesh();
        }

        private static void AfterLevelFinished() => Steps.Print("DiversityRemastered.Plugin.AfterLevelFinished");
    }

    public static class DiversityManager
    {
        public static void GenerateMaze()
        {
            Steps.Print("DiversityManager.GenerateMaze");
            GenerateRoom();
            CreateStairs();
        }

        public static void GenerateRoom() => Steps.Print("DiversityManager.GenerateRoom");

        public static void CreateStairs() => Steps.Print("DiversityManager.CreateStairs");
    }
}
