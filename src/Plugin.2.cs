/*
 * Registers a custom enemy with the game's mod loader. On startup it binds the config values,
 * exposes them in LethalConfig's in-game menu, and runs the non-public methods in this assembly
 * that carry RuntimeInitializeOnLoadMethod. It then builds one enemy config whose spawn weights
 * are the configured string with every integer scaled by the spawn-rate multiplier. If
 * registration fails, the error is logged instead of thrown, so the game hooks and the final log
 * line are still set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using UnityEngine;
using SolidLib;
using SolidLib.Registry;

namespace Gorilla
{
    [BepInPlugin("milaBex", "Gorilla", "1.0.0")]
    [BepInDependency("evaisa.lethallib")]
    [BepInDependency("solidlib")]
    public class Plugin : BaseUnityPlugin
    {
        public static class Assets
        {

            public static AssetBundle MainAssetBundle;

            public static void PopulateAssets()
            {

                // The bundle path is built from the executing assembly's folder, so the bundle
                // file must sit beside the plugin DLL.
                string sAssemblyLocation = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                MainAssetBundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(sAssemblyLocation, "bcs_gorillaenemybundle"));
                // LoadFromFile returns null when the file is missing or unreadable; in that case
                // this only logs and MainAssetBundle stays null.
                if (MainAssetBundle == null)
                {
                    Plugin.Logger.LogError("Failed to load custom assets.");
                }
            }
        }

        public static Harmony _harmony;
        public static ManualLogSource Logger;
        /// <summary>
        /// These entries are static so other classes can read them; they are only assigned in
        /// bindVars.
        /// </summary>
        public static ConfigEntry<float> spawnRateMultiplier;
        public static ConfigEntry<string> spawnWeights;
        public static ConfigEntry<float> angerMultiplier;

        private void Awake()
        {
            Logger = base.Logger;

            // Binding must come first, because the code below reads spawnWeights.Value and
            // spawnRateMultiplier.Value.
            bindVars();

            // Call initialization methods on all types
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                // Only non-public methods are searched, so a public method with the attribute is
                // not run here; each match is invoked with no target and no arguments.
                MethodInfo[] methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }

            // Initialize random number generator
            UnityEngine.Random.InitState((int)DateTime.Now.Ticks);

            // A malformed weight string or a failure inside EnemyInitializer lands in the catch,
            // so the enemy is simply not registered and Awake continues.
            try
            {
                string enemyAssetPath = "GorillaEType";
                // With the default string and a multiplier of 2, "DineLevel:17" becomes
                // "DineLevel:34" and "MarchLevel:80" becomes "MarchLevel:160".
                string weights = ScaleAllIntegers(spawnWeights.Value, spawnRateMultiplier.Value);

                var enemyConfigs = new List<EnemyConfig>
                {
                    new EnemyConfig
                    {
                        Name = "Gorilla Enemy",
                        AssetName = enemyAssetPath,
                        TerminalKeywordAsset = $"GorillaTK",
                        TerminalNodeAsset = $"GorillaTN",
                        Enabled = true,
                        MaxSpawnCount = 100,
                        PowerLevel = 2f,
                        SpawnWeights = weights
                    }
                };

                EnemyInitializer.Initialize("bcs_gorillaenemybundle", enemyConfigs);
                Debug.Log($"Gorilla Enemy loaded with the following spawn weights: {weights}");
                
            }
            catch (Exception e)
            {
                Debug.LogError($"Error initializing the Gorilla Enemy, maybe the spawn distribution you entered is malformed? : error -> {e.ToString()}");
            }

            // These hooks pass every call straight to the original method with unchanged
            // arguments.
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

            Logger.LogInfo($"Plugin milaBex is loaded!");
        }

        public static string ScaleAllIntegers(string input, float multiplier)
        {
            // The pattern \d+ matches any run of digits, including digits inside level names, and
            // leaves the separators and names untouched.
            return Regex.Replace(input, @"\d+", match =>
            {
                int value = int.Parse(match.Value);
                // Math.Round uses banker's rounding: at a multiplier of 0.5, 17 gives 8.5, which
                // rounds to 8, while 25 gives 12.5, which rounds to 12. At the menu minimum of
                // 0.01, a weight of 12 becomes 0.
                return ((int)Math.Round(value * multiplier)).ToString();
            });
        }

        public void bindVars()
        {
            spawnRateMultiplier = Config.Bind("Spawning", "Enemy Spawnrate Multiplier", 1f, "Changes the spawnrate of the Gorilla across ALL planets. Decimals are accepted, 2.0 = approximately double the spawnrate. 0.5 is half the spawnrate.");
            spawnWeights = Config.Bind("Spawning", "Enemy Spawn Weights", "ExperimentationLevel:12,AssuranceLevel:24,OffenseLevel:24,MarchLevel:80,AdamanceLevel:80,DineLevel:17,RendLevel:17,TitanLevel:17,ArtificeLevel:32,Modded:55", "The spawn weight of the Gorilla (multiplied by enemy spawnrate value) and the moons that the enemy can spawn on, in the form of a comma separated list of selectable level names and a weight value (e.g. \"ExperimentationLevel:300,DineLevel:20,RendLevel:10,Modded:10\")\r\nThe following strings: \"All\", \"Vanilla\", \"Modded\" are also valid.");
            angerMultiplier = Config.Bind("Behaviour", "Anger Multiplier", 0.3f, "The higher the value, the quicker the gorilla gets angry from player presence. Set to 0 if you want a peaceful gorilla (towards players that don't attack).");

            #region LethalConfig
            // RequiresRestart is set because this value and the weights are only read once, during
            // Awake.
            LethalConfigManager.AddConfigItem(new FloatInputFieldConfigItem(spawnRateMultiplier, new FloatInputFieldOptions
            {
                RequiresRestart = true,
                Min = 0.01f,
                Max = 100f
            }));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(spawnWeights, new TextInputFieldOptions
            {
                RequiresRestart = true
            }));
            // The anger multiplier is marked as not needing a restart, and its 0 lower bound
            // allows the peaceful setting described in the config text.
            LethalConfigManager.AddConfigItem(new FloatInputFieldConfigItem(angerMultiplier, new FloatInputFieldOptions
            {
                RequiresRestart = false,
                Min = 0f,
                Max = 100f
            }));
            #endregion
        }
    }

}
