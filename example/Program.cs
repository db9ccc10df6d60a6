// The start: does the host's part. The working folder stands for the game's folder: the plug-in is loaded
// as BepInEx loads it, a round opens with two players, the gorilla that SolidLib registered is spawned
// near them, and frames run for a minute.
using System.Linq;
using SolidLib.Registry;
using UnityEngine;

StartOfRound round = Round.Open(2);
round.allPlayerScripts[1].transform.position = new Vector3(-6f, 0f, 4f);
for (int i = 0; i < 6; i++)
{
    var node = new GameObject("OutsideAINode" + i) { tag = "OutsideAINode" };
    node.transform.position = Quaternion.Euler(0f, 60f * i, 0f) * new Vector3(0f, 0f, 25f);
}

new GameObject("BepInEx manager").AddComponent<Gorilla.Plugin>();

EnemyType gorilla = EnemyInitializer.Registered.Last(e => e.EnemyType.name == "GorillaEType").EnemyType;
EnemyAI spawned = RoundManager.Instance.SpawnEnemy(gorilla, new Vector3(0f, 0f, 20f));
Debug.Log("Spawned " + spawned.name + " at " + spawned.transform.position);

// the game's part in each frame: a player the gorilla walks into is touched
for (int frame = 1; frame <= 1200; frame++)
{
    Frame.Step(0.05f);
    foreach (var player in round.allPlayerScripts)
    {
        if (Vector3.Distance(player.transform.position, spawned.transform.position) < 1.5f) spawned.OnCollideWithPlayer(player.playerCollider);
    }
    if (frame % 200 == 0) Debug.Log("t=" + frame / 20 + "s gorilla at " + spawned.transform.position + ", state " + spawned.currentBehaviourStateIndex);
}
