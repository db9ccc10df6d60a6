// The host's part for the tests, done as the example does it: the plug-in loaded as BepInEx loads it,
// a round opened, the gorilla spawned from the EnemyType that SolidLib registered.
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Gorilla.src;
using SolidLib.Registry;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gorilla.Tests
{
    internal static class Host
    {
        public static readonly string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", "milaBex.cfg");
        public static string LoadLog;
        private static bool loaded;

        // once a run, from no config file, so its defaults are written
        public static void LoadPlugin()
        {
            if (loaded) return;
            loaded = true;
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            LoadLog = Capture(() => new GameObject("BepInEx manager").AddComponent<Plugin>());
        }

        // the next load of the plug-in, as at the game's next start
        public static string Reload()
        {
            LoadPlugin();
            Plugin._harmony.UnpatchAll(Plugin._harmony.Id);
            return Capture(() => new GameObject("BepInEx manager").AddComponent<Plugin>());
        }

        public static StartOfRound Open(int players = 2)
        {
            LoadPlugin();
            StartOfRound round = Round.Open(players);
            UnityEngine.Random.InitState(1);
            return round;
        }

        // spawned and started
        public static GorillaAI Spawn(Vector3 at)
        {
            EnemyType type = EnemyInitializer.Registered.Last(e => e.EnemyType.name == "GorillaEType").EnemyType;
            var gorilla = (GorillaAI)RoundManager.Instance.SpawnEnemy(type, at);
            Frame.Step(0.05f);
            return gorilla;
        }

        // a gorilla recruited by the player, following it
        public static GorillaAI Friend(PlayerControllerB owner, Vector3 at)
        {
            GorillaAI gorilla = Spawn(at);
            Recruit(gorilla, owner);
            Frame.Run(0.5f);
            return gorilla;
        }

        public static EnemyAI SpawnCrawler(Vector3 at)
        {
            return RoundManager.Instance.SpawnEnemy(CrawlerAI.CreateType(), at);
        }

        public static PlayerControllerB Player(int index)
        {
            return StartOfRound.Instance.allPlayerScripts[index];
        }

        public static void MovePlayers(Vector3 to)
        {
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts) p.transform.position = to;
        }

        // a spawned banana in the player's first slot and hands
        public static GrabbableObject GiveBanana(PlayerControllerB player)
        {
            GameObject banana = UnityEngine.Object.Instantiate(Plugin.bananaPrefab);
            banana.GetComponent<NetworkObject>().Spawn();
            var item = banana.GetComponent<GrabbableObject>();
            item.playerHeldBy = player;
            player.ItemSlots[0] = player.currentlyHeldObjectServer = item;
            return item;
        }

        // the player completes the interaction holding a banana
        public static void Recruit(GorillaAI gorilla, PlayerControllerB player)
        {
            GiveBanana(player);
            gorilla.RecruitGorillaAction(player);
        }

        // an entrance at a position, landing its users there
        public static EntranceTeleport Door(Vector3 at, bool isEntranceToBuilding, int entranceId)
        {
            var door = new GameObject("Door " + entranceId + (isEntranceToBuilding ? " outside" : " inside")).AddComponent<EntranceTeleport>();
            door.transform.position = at;
            door.isEntranceToBuilding = isEntranceToBuilding;
            door.entranceId = entranceId;
            door.entrancePoint = door.transform;
            return door;
        }

        // a wall on the Room layer
        public static void Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = 8 };
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
        }

        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // frames until the condition holds, at most the given seconds
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                if (condition()) return true;
                Frame.Step(0.05f);
            }
            return condition();
        }

        public static GorillaAI.State State(GorillaAI gorilla)
        {
            return (GorillaAI.State)gorilla.currentBehaviourStateIndex;
        }
    }
}
