// The host's part, as BepInEx and the game do it: the Chainloader starts three other mods and the
// plugin, the menu comes up, the round starts and one level is loaded, with frames run in between.
// The tests join the plugin through the same steps.
using BepInEx.Bootstrap;
using Unity.AI.Navigation;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        StartPlugins();
        ShowMenu();
        StartRound();
        LoadLevel();
    }

    // The other mods come first, as BepInEx would start them.
    public static void StartPlugins() =>
        Chainloader.Start(typeof(Chameleon.Plugin), typeof(DiversityRemastered.Plugin), typeof(CullFactory.Plugin), typeof(LazyLanding));

    public static void ShowMenu()
    {
        new GameObject("MenuManager").AddComponent<MenuManager>();
        Engine.RunFrame();
    }

    public static void StartRound()
    {
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Engine.RunFrame();
    }

    // Frames run until the level is loaded, for 100 frames at most, and then a few more for what
    // was deferred past it.
    public static RoundManager LoadLevel()
    {
        var level = new GameObject("Level");
        var round = level.AddComponent<RoundManager>();
        level.AddComponent<NavMeshSurface>().BuildNavMesh();
        round.StartCoroutine(round.LoadNewLevelWait());
        for (var frames = 0; frames < 100 && !round.levelLoaded; frames++) Engine.RunFrame();
        for (var frames = 0; frames < 5; frames++) Engine.RunFrame();
        return round;
    }
}
