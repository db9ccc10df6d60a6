// Stand-in for the game's round: RoundManager, StartOfRound, HUDManager, and Round.Open, the plain way for the host's part to open a round.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public enum ScreenShakeType
{
    Small,
    Big,
    VeryStrong
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public StartOfRound playersManager;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake()
    {
        Instance = this;
    }

    // the enemy's prefab instantiated at the position, spawned on the network and counted in the round
    public EnemyAI SpawnEnemy(EnemyType enemyType, Vector3 position)
    {
        GameObject enemy = Instantiate(enemyType.enemyPrefab, position, Quaternion.identity);
        enemy.GetComponent<NetworkObject>().Spawn(true);
        EnemyAI ai = enemy.GetComponent<EnemyAI>();
        SpawnedEnemies.Add(ai);
        return ai;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public Image[] itemSlotIcons = new Image[0];

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Only printed to the console, with isWarning, useSave and prefsKey ignored; the game shows
    /// the tip on the player's HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Console.WriteLine("[HUD tip] " + headerText + ": " + bodyText);
    }

    /// <summary>
    /// Only printed; the game shakes the local player's view.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType)
    {
        Console.WriteLine("[HUD] camera shake: " + shakeType);
    }

    // the stand-in HUD shows no control tips
    public void ClearControlTips()
    {
    }
}

public static class Round
{
    // a new scene with the host started, a floor, the players (the first the local one) and the round's managers
    public static StartOfRound Open(int playerCount)
    {
        Frame.Clear();
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(2000f, 1f, 2000f);
        StartOfRound start = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        start.allPlayerScripts = new PlayerControllerB[playerCount];
        for (int i = 0; i < playerCount; i++)
        {
            var body = new GameObject("Player" + i) { layer = 3 };
            body.transform.position = new Vector3(2f * i, 0f, 0f);
            NetworkObject net = body.AddComponent<NetworkObject>();
            net.Spawn();
            net.ChangeOwnership((ulong)i);
            PlayerControllerB player = body.AddComponent<PlayerControllerB>();
            player.playerUsername = "Player " + i;
            player.isPlayerControlled = true;
            BoxCollider box = body.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(0.8f, 2f, 0.8f);
            player.playerCollider = box;
            var eye = new GameObject("Camera");
            eye.transform.SetParent(body.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = eye.AddComponent<Camera>();
            start.allPlayerScripts[i] = player;
        }
        start.localPlayerController = start.allPlayerScripts[0];
        new GameObject("RoundManager").AddComponent<RoundManager>().playersManager = start;
        HUDManager hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.itemSlotIcons = new Image[4];
        for (int i = 0; i < hud.itemSlotIcons.Length; i++) hud.itemSlotIcons[i] = hud.gameObject.AddComponent<Image>();
        return start;
    }
}
