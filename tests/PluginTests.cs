/*
 * Checks what loading the plug-in sets up and how settings change it: the closing log line,
 * Harmony postfixes on PlayerControllerB.PerformEmote and DamagePlayer, the config file written
 * with defaults and read back, three LethalConfig menu items, the gorilla and banana
 * registrations, error logging when weights are malformed or the asset bundle is missing, pointing
 * orders, and Plugin.ScaleAllIntegers. Host.Reload unpatches Harmony and adds a fresh Plugin
 * component, standing in for the next game start. Every test that edits the config file or moves
 * the bundle undoes it in finally, deletes the file and reloads, so the next test sees defaults
 * again. Tests run one at a time because they share the config file and the static registries.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Gorilla.src;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalLib.Modules;
using SolidLib.Registry;
using UnityEngine;
using Xunit;

namespace Gorilla.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Default spawn weights as comma-separated level:weight pairs; the malformed-weights test
        /// replaces exactly this text in the file.
        /// </summary>
        private const string DefaultWeights = "ExperimentationLevel:12,AssuranceLevel:24,OffenseLevel:24,MarchLevel:80,AdamanceLevel:80,DineLevel:17,RendLevel:17,TitanLevel:17,ArtificeLevel:32,Modded:55";

        [Fact]
        public void LoadLogsLastAndAppliesThePatches()
        {
            Host.LoadPlugin();
            // The load message is the last line logged; Trim drops the trailing newline.
            Assert.EndsWith("Plugin milaBex is loaded!", Host.LoadLog.Trim());
            Assert.Contains("milaBex", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "PerformEmote")).Postfixes.Select(p => p.owner));
            Assert.Contains("milaBex", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer")).Postfixes.Select(p => p.owner));
        }

        [Fact]
        public void SettingsAreWrittenWithDefaultsAndReadBackAtTheNextLoad()
        {
            Host.LoadPlugin();
            string written = File.ReadAllText(Host.ConfigPath);
            Assert.Contains("[Spawning]", written);
            Assert.Contains("Enemy Spawnrate Multiplier = 1", written);
            Assert.Contains("Enemy Spawn Weights = " + DefaultWeights, written);
            Assert.Contains("[Behaviour]", written);
            Assert.Contains("Anger Multiplier = 0.3", written);
            try
            {
                // Only the anger multiplier is changed, so after the reload it reads 0.75 while
                // the spawn rate keeps its default of 1.
                File.WriteAllText(Host.ConfigPath, written.Replace("Anger Multiplier = 0.3", "Anger Multiplier = 0.75"));
                Host.Reload();
                Assert.Equal(0.75f, Plugin.angerMultiplier.Value);
                Assert.Equal(1f, Plugin.spawnRateMultiplier.Value);
            }
            finally
            {
                // Deleting the file before reloading makes the plug-in write fresh defaults again.
                File.Delete(Host.ConfigPath);
                Host.Reload();
            }
        }

        [Fact]
        public void ThreeItemsReachTheConfigMenu()
        {
            Host.LoadPlugin();
            // The plug-in's items are the last three added, in the order spawn rate, spawn
            // weights, anger multiplier.
            BaseConfigItem[] items = LethalConfigManager.Items.TakeLast(3).ToArray();
            var rate = Assert.IsType<FloatInputFieldOptions>(Assert.IsType<FloatInputFieldConfigItem>(items[0]).Options);
            Assert.Same(Plugin.spawnRateMultiplier, items[0].Entry);
            // The spawn rate and the weights require a restart, and the rate is limited to 0.01 to
            // 100; the anger multiplier applies without a restart and ranges from 0 to 100.
            Assert.True(rate.RequiresRestart);
            Assert.Equal((0.01f, 100f), (rate.Min, rate.Max));
            Assert.Same(Plugin.spawnWeights, Assert.IsType<TextInputFieldConfigItem>(items[1]).Entry);
            Assert.True(items[1].Options.RequiresRestart);
            var anger = Assert.IsType<FloatInputFieldOptions>(items[2].Options);
            Assert.Same(Plugin.angerMultiplier, items[2].Entry);
            Assert.False(anger.RequiresRestart);
            Assert.Equal((0f, 100f), (anger.Min, anger.Max));
        }

        [Fact]
        public void ScaledWeightsAreRegisteredWithTheBundlesAssetsAndLogged()
        {
            Host.LoadPlugin();
            try
            {
                // Halving the rate scales every default weight: 12 to 6, 24 to 12 and 80 to 40,
                // while 17 (8.5) becomes 8 and 55 (27.5) becomes 28 because halves round to even.
                File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace("Enemy Spawnrate Multiplier = 1", "Enemy Spawnrate Multiplier = 0.5"));
                string log = Host.Reload();
                Assert.Contains("Gorilla Enemy loaded with the following spawn weights: ExperimentationLevel:6,AssuranceLevel:12,", log);
                // Each reload adds another registration, so the newest one is last.
                RegisteredEnemy gorilla = EnemyInitializer.Registered.Last();
                Assert.Equal("GorillaEType", gorilla.EnemyType.name);
                Assert.Equal("GorillaTN", gorilla.TerminalNode.name);
                Assert.Equal("GorillaTK", gorilla.TerminalKeyword.name);
                Assert.Equal(40, gorilla.SpawnWeights["MarchLevel"]);
                Assert.Equal(8, gorilla.SpawnWeights["DineLevel"]);
                Assert.Equal(28, gorilla.SpawnWeights["Modded"]);
                Assert.Equal((100, 2f), (gorilla.MaxSpawnCount, gorilla.PowerLevel));
            }
            finally
            {
                File.Delete(Host.ConfigPath);
                Host.Reload();
            }
        }

        [Fact]
        public void MalformedWeightsAreLoggedAndLoadingGoesOn()
        {
            Host.LoadPlugin();
            int registered = EnemyInitializer.Registered.Count;
            try
            {
                // The whole weight list becomes MarchLevel:abc, which cannot be parsed as an
                // integer.
                File.WriteAllText(Host.ConfigPath, File.ReadAllText(Host.ConfigPath).Replace(DefaultWeights, "MarchLevel:abc"));
                string log = Host.Reload();
                Assert.Contains("Error initializing the Gorilla Enemy, maybe the spawn distribution you entered is malformed?", log);
                // The failure is logged, no enemy is registered and the banana step is not logged,
                // yet loading still finishes with its closing message.
                Assert.Equal(registered, EnemyInitializer.Registered.Count);
                Assert.DoesNotContain("Gorilla Banana Item", log);
                Assert.EndsWith("Plugin milaBex is loaded!", log.Trim());
            }
            finally
            {
                File.Delete(Host.ConfigPath);
                Host.Reload();
            }
        }

        [Fact]
        public void TheBananaIsRegisteredAndAMissingBundleIsLogged()
        {
            Host.LoadPlugin();
            Assert.Equal("Banana", Plugin.bananaItem.itemName);
            Assert.Same(Plugin.bananaItem, Items.Registered.Last());
            Assert.Same(Plugin.bananaPrefab, NetworkPrefabs.Registered.Last());
            Assert.Same(Plugin.bananaItem, Plugin.bananaPrefab.GetComponent<GrabbableObject>().itemProperties);

            // The asset bundle file sits next to the plug-in assembly; renaming it makes the asset
            // load fail, and it is moved back in finally.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "bcs_bananabundle");
            File.Move(bundle, bundle + ".away");
            try
            {
                string log = Host.Reload();
                Assert.Contains("Failed to load custom assets.", log);
                Assert.Contains("Error initializing the Gorilla Banana Item", log);
                Assert.EndsWith("Plugin milaBex is loaded!", log.Trim());
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
                Host.Reload();
            }
        }

        [Fact]
        public void OnlyTheLocalPlayersPointEmoteOrdersTheirGorilla()
        {
            Host.Open();
            GorillaAI mine = Host.Friend(Host.Player(0), new Vector3(0f, 0f, -10f));
            GorillaAI theirs = Host.Friend(Host.Player(1), new Vector3(5f, 0f, -10f));

            // Emote 1 orders nobody, and player 1 pointing orders neither gorilla; only player 0
            // pointing puts its own gorilla into Command.
            Host.Player(0).PerformEmote(1);
            Host.Player(1).PerformEmote(2);
            Assert.NotEqual(GorillaAI.State.Command, Host.State(mine));
            Assert.NotEqual(GorillaAI.State.Command, Host.State(theirs));

            Host.Player(0).PerformEmote(2);
            Assert.Equal(GorillaAI.State.Command, Host.State(mine));
            Assert.NotEqual(GorillaAI.State.Command, Host.State(theirs));
        }

        [Fact]
        public void PointEmoteIsNotForwardedOnceTheEmoteIsRunning()
        {
            Host.Open();
            GorillaAI mine = Host.Friend(Host.Player(0), new Vector3(0f, 0f, -10f));
            // With isPlayerDead set, the emote still changes timeSinceStartingEmote, but the
            // gorilla is not ordered.
            Host.Player(0).isPlayerDead = true;

            Host.Player(0).PerformEmote(2);
            Assert.NotEqual(0f, Host.Player(0).timeSinceStartingEmote);
            Assert.NotEqual(GorillaAI.State.Command, Host.State(mine));
        }

        [Fact]
        public void ScaleAllIntegersScalesEveryRunOfDigitsRoundingHalvesToEven()
        {
            // Every run of digits is scaled, including the 2 in Level2 (to 1); 17 x 0.5 = 8.5
            // rounds to 8 and 55 x 0.5 = 27.5 to 28, halves going to the even neighbour.
            Assert.Equal("Level1:8,Modded:28", Plugin.ScaleAllIntegers("Level2:17,Modded:55", 0.5f));
            // The dot splits 1.1 into two runs, each scaled 1 to 3.
            Assert.Equal("A:3.3", Plugin.ScaleAllIntegers("A:1.1", 3f));
            // Eleven nines exceed the int range, so parsing the run throws OverflowException even
            // at factor 1.
            Assert.Throws<OverflowException>(() => Plugin.ScaleAllIntegers("A:99999999999", 1f));
        }
    }
}
