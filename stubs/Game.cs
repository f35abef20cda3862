// Stands in for the game: the main menu, StartOfRound, and the RoundManager steps of a level load
// that the plugin patches. Each step prints its name and the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MenuManager : MonoBehaviour { }

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    // The clients that have finished generating the level; this one is client 0.
    private readonly List<ulong> finishedClients = new List<ulong>();
    public bool levelLoaded;

    public IEnumerator LoadNewLevelWait()
    {
        Steps.Print("RoundManager.LoadNewLevelWait: generating the dungeon");
        FinishGeneratingLevel();
        while (finishedClients.Count == 0) yield return null;
        SpawnSyncedProps();
        GeneratedFloorPostProcessing();
        yield return null;
        FinishGeneratingNewLevelClientRpc();
        levelLoaded = true;
    }

    private void FinishGeneratingLevel()
    {
        Steps.Print("RoundManager.FinishGeneratingLevel");
        SpawnOutsideHazards();
        FinishedGeneratingLevelServerRpc(0);
    }

    private void SpawnOutsideHazards() => Steps.Print("RoundManager.SpawnOutsideHazards");

    private void FinishedGeneratingLevelServerRpc(ulong clientId)
    {
        Steps.Print($"RoundManager.FinishedGeneratingLevelServerRpc: client {clientId}");
        finishedClients.Add(clientId);
    }

    public void SpawnSyncedProps() => Steps.Print("RoundManager.SpawnSyncedProps");

    private void GeneratedFloorPostProcessing()
    {
        Steps.Print("RoundManager.GeneratedFloorPostProcessing");
        SpawnScrapInLevel();
        SpawnMapObjects();
    }

    public void SpawnScrapInLevel() => Steps.Print("RoundManager.SpawnScrapInLevel");

    public void SpawnMapObjects() => Steps.Print("RoundManager.SpawnMapObjects");

    private void FinishGeneratingNewLevelClientRpc()
    {
        Steps.Print("RoundManager.FinishGeneratingNewLevelClientRpc");
        SetLevelObjectVariables();
    }

    private void SetLevelObjectVariables() => Steps.Print("RoundManager.SetLevelObjectVariables");
}

internal static class Steps
{
    internal static void Print(string step) => Console.WriteLine($"{step} (frame {Time.frameCount})");
}
