/*
 * Registers a gorilla enemy through SolidLib, with per-moon spawn weights scaled by a config
 * multiplier. It also loads and registers a banana item and its network prefab, and adds three
 * settings to the LethalConfig menu. It patches emotes so the local player's point emote reaches
 * GorillaAI. Awake's order matters: config is bound before its values feed the enemy's weights,
 * and the banana bundle is loaded before the item is read from it.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using BepInEx.Configuration;
using System.Linq;
using GameNetcodeStuff;
using BepInEx.Logging;
using Gorilla.src;
using SolidLib.Registry;
using LethalLib.Modules;
using System.Text.RegularExpressions;
using Unity.Netcode;

namespace Gorilla
{
    /// <summary>
    /// BepInEx will not load this plugin unless both LethalLib and SolidLib are present, since they
    /// are hard dependencies.
    /// </summary>
    [BepInPlugin("milaBex", "Gorilla", "1.0.0")]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("solidlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static Harmony _harmony;
        /// <summary>
        /// Static so that the nested Assets class can log through it; it is set at the start of
        /// Awake.
        /// </summary>
        public static ManualLogSource Logger;

        public static GameObject bananaPrefab;
        public static Item bananaItem;
        public static class Assets
        {
            public static AssetBundle BananaBundle;
            //lightweight asset finder.
            public static void PopulateAssets()
            {
                string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // The bundle is looked up in the same folder as the plugin DLL. A missing file
                // leaves BananaBundle null, and that is only logged here.
                BananaBundle = AssetBundle.LoadFromFile(Path.Combine(assemblyLocation, "bcs_bananabundle"));
                if (BananaBundle == null)
                {
                    Logger.LogError("Failed to load custom assets.");
                }
            }

        }

        //configs
        public static ConfigEntry<float> spawnRateMultiplier;
        public static ConfigEntry<string> spawnWeights;
        public static ConfigEntry<float> angerMultiplier;


        //awake function
        private void Awake()
        {
            // Assigned before anything else because PopulateAssets and later steps log through it.
            Logger = base.Logger;
            bindVars();
            Assets.PopulateAssets(); //my attempt at populating assets quickly, efficiently, and comfortably (eh?)
            // Runs every non-public method in this assembly that carries
            // RuntimeInitializeOnLoadMethodAttribute, with no instance and no arguments.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }

            // Seeds Unity's random generator from the current tick count. The int cast keeps only
            // part of the 64-bit tick value.
            UnityEngine.Random.InitState((int)System.DateTime.Now.Ticks);

            try
            {
                string enemyName = "GorillaEType";
                // For example, with a multiplier of 0.5, "MarchLevel:80,DineLevel:17" becomes
                // "MarchLevel:40,DineLevel:8".
                string scaledSpawnWeights = ScaleAllIntegers(spawnWeights.Value, spawnRateMultiplier.Value);
                //SolidLib loads enemy via asset names in the bundle folder, not by folder name.
                //make sure the .asset files in the bundle folder have the same name as the enemy
                List<EnemyConfig> enemyConfigList = [
                new EnemyConfig {
                    //name it whatever you want, it doesnt matter
                    Name = "Gorilla Enemy",
                    //make sure the asset name is the same as the enemy name and that the .asset file is in your bundle folder
                    //if the folder bundle does not contain the asset bundle, it will throw an error
                    AssetName = enemyName,
                    //find these via unity project
                    TerminalKeywordAsset="GorillaTK",
                    TerminalNodeAsset="GorillaTN",
                    Enabled=true,
                    MaxSpawnCount=100,
                    PowerLevel=2f,
                    SpawnWeights=scaledSpawnWeights
                }
                ];
                //give the file directory, then enemy config list to initialize enemy
                EnemyInitializer.Initialize("bcs_gorillaenemybundle", enemyConfigList);
                Debug.Log("Gorilla Enemy loaded with the following spawn weights: " + scaledSpawnWeights);
            }
            catch (Exception e)
            {
                // A malformed weight string or a SolidLib failure ends up here. The banana block
                // below still runs.
                Debug.LogError("Error initializing the Gorilla Enemy, maybe the spawn distribution you entered is malformed? : error -> " + e);
            }
            try
            {
                // If the bundle failed to load, Assets.BananaBundle is null and the next line
                // throws; the catch below logs that exception.
                bananaPrefab = Assets.BananaBundle.LoadAsset<GameObject>("bcsBanana");
                bananaItem = Assets.BananaBundle.LoadAsset<Item>("BananaItem");

                // The item goes to LethalLib, and its prefab is registered with the network
                // prefabs so clients can spawn it.
                Items.RegisterItem(bananaItem);

                NetworkPrefabs.RegisterNetworkPrefab(bananaPrefab);
            }
            catch (Exception e)
            {
                Debug.LogError("Error initializing the Gorilla Banana Item : error -> " + e);
            }

            //for debugging
            On.RoundManager.SpawnScrapInLevel += (orig, self) =>
            {
                orig(self);
            };
            On.RoundManager.DespawnPropsAtEndOfRound += (orig, self, despawnAllItems) =>
            {
                orig(self, despawnAllItems);
            };
            On.GameNetcodeStuff.PlayerControllerB.DamagePlayer += (orig, self, damageNumber, hasDamageSFX, callRPC, causeOfDeath, deathAnimation, fallDamage, force) =>
            {
                orig(self, damageNumber, hasDamageSFX, callRPC, causeOfDeath, deathAnimation, fallDamage, force);
            };

            //if you are going to perform harmony patches, plz use this
            _harmony = new Harmony("milaBex");
            // Applies every Harmony-attributed class in this assembly, including PointEmotePatch
            // below.
            _harmony.PatchAll();

            //console log
            Logger.LogInfo("Plugin milaBex is loaded!");

        }
        // Function to modify all integers in the string
        // Will result in unintended behaviour if input is not a valid configuration
        // Hopefully, nobody tries

        public static string ScaleAllIntegers(string input, float multiplier)
        {
            // Every run of digits is scaled on its own, including digits inside a level name, and
            // a decimal such as "1.5" is treated as two numbers. Math.Round rounds halves to even,
            // so 17 × 0.5 = 8.5 gives 8. A run too large for int makes int.Parse throw.
            return Regex.Replace(input, @"\d+", match =>
            {
                int number = int.Parse(match.Value);
                return ((int)Math.Round(number * multiplier)).ToString();
            });
        }
        /// <summary>
        /// Config.Bind reads each entry from the plugin's config file, or creates it with the
        /// default shown. Awake reads the values right after this call.
        /// </summary>
        public void bindVars()
        {
            //this config item does not callback, it requires a restart.
            spawnRateMultiplier = Config.Bind("Spawning", "Enemy Spawnrate Multiplier", 1f,
                    "Changes the spawnrate of the Gorilla across ALL planets. Decimals are accepted, 2.0 = approximately double the spawnrate. 0.5 is half the spawnrate.");
            // Only the digits in this string are scaled; level names and separators are passed to
            // SolidLib unchanged.
            spawnWeights = Config.Bind("Spawning", "Enemy Spawn Weights", "ExperimentationLevel:12,AssuranceLevel:24,OffenseLevel:24,MarchLevel:80,AdamanceLevel:80,DineLevel:17,RendLevel:17,TitanLevel:17,ArtificeLevel:32,Modded:55",
                    "The spawn weight of the Gorilla (multiplied by enemy spawnrate value) and the moons that the enemy can spawn on, in the form of a comma separated list of selectable level names and a weight value (e.g. \"ExperimentationLevel:300,DineLevel:20,RendLevel:10,Modded:10\")\r\nThe following strings: \"All\", \"Vanilla\", \"Modded\" are also valid.");
            angerMultiplier = Config.Bind("Behaviour", "Anger Multiplier", 0.3f,
                    "The higher the value, the quicker the gorilla gets angry from player presence. Set to 0 if you want a peaceful gorilla (towards players that don't attack).");

            //config gui entries
            var spawnRateItem = new FloatInputFieldConfigItem(spawnRateMultiplier, new FloatInputFieldOptions
            {
                RequiresRestart = true,
                Min = 0.01f,
                Max = 100f
            });
            // Spawn weights are read once in Awake, so an edit takes effect only after a restart.
            var spawnWeightsItem = new TextInputFieldConfigItem(spawnWeights, new TextInputFieldOptions
            {
                RequiresRestart = true
            });
            // Not marked for restart, so a change made in the menu takes effect wherever
            // angerMultiplier.Value is read later.
            var angerItem = new FloatInputFieldConfigItem(angerMultiplier, new FloatInputFieldOptions
            {
                RequiresRestart = false,
                Min = 0f,
                Max = 100f
            });
            // Each item must be added here to appear in the in-game LethalConfig menu.
            LethalConfigManager.AddConfigItem(spawnRateItem);
            LethalConfigManager.AddConfigItem(spawnWeightsItem);
            LethalConfigManager.AddConfigItem(angerItem);
        }
        /// <summary>
        /// A postfix runs after the game's PerformEmote has finished, so the emote state it checks
        /// is already updated.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "PerformEmote")]
        private static class PointEmotePatch
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB __instance, int emoteID)
            {
                // Other players' copies are ignored, so only the owning client forwards the emote,
                // and only for emote ID 2.
                if (!__instance.IsOwner || emoteID != 2) return;
                // Forwards only while the emote's timer is still exactly zero, which skips calls
                // made after the emote has started running.
                if (__instance.timeSinceStartingEmote != 0) return;
                GorillaAI.HandleOwnerPointEmote(__instance);
            }
        }
        /// <summary>
        /// A postfix on the game's DamagePlayer: the closest enemy that is not a gorilla, within
        /// GorillaAI.enemyHitSearchRange of the hurt player, is reported to the gorillas near them.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        private static class DamagePlayerPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB __instance)
            {
                GorillaAI.ReportEnemyDamagedPlayer(__instance, GorillaAI.FindEnemyHitter(__instance.transform.position));
            }
        }

    }
}
