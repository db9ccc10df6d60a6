// Stand-in for SolidLib's registry: loads an enemy's assets from the calling plug-in's bundle and registers it with its spawn weights.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SolidLib.Registry
{
    public class EnemyConfig
    {
        public string Name;
        public string AssetName;
        public string TerminalKeywordAsset;
        public string TerminalNodeAsset;
        public bool Enabled;
        public int MaxSpawnCount;
        public float PowerLevel;
        public string SpawnWeights;
    }

    // an enemy as registered, where the host's part finds it to spawn
    public class RegisteredEnemy
    {
        public EnemyType EnemyType;
        public TerminalNode TerminalNode;
        public TerminalKeyword TerminalKeyword;
        public Dictionary<string, int> SpawnWeights;
        public int MaxSpawnCount;
        public float PowerLevel;
    }

    public static class EnemyInitializer
    {
        public static readonly List<RegisteredEnemy> Registered = new List<RegisteredEnemy>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(string bundleName, List<EnemyConfig> configs)
        {
            string folder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(folder, bundleName))
                ?? throw new FileNotFoundException("No asset bundle " + bundleName + " in " + folder);
            foreach (EnemyConfig config in configs)
            {
                if (!config.Enabled) continue;
                Registered.Add(new RegisteredEnemy
                {
                    EnemyType = Load<EnemyType>(bundle, config.AssetName),
                    TerminalNode = Load<TerminalNode>(bundle, config.TerminalNodeAsset),
                    TerminalKeyword = Load<TerminalKeyword>(bundle, config.TerminalKeywordAsset),
                    SpawnWeights = ParseWeights(config.SpawnWeights),
                    MaxSpawnCount = config.MaxSpawnCount,
                    PowerLevel = config.PowerLevel
                });
            }
        }

        private static T Load<T>(AssetBundle bundle, string assetName) where T : UnityEngine.Object
        {
            return bundle.LoadAsset<T>(assetName) ?? throw new InvalidOperationException("No " + typeof(T).Name + " " + assetName + " in the bundle");
        }

        // "Name:weight" pairs split on commas; All, Vanilla and Modded are names like the others
        private static Dictionary<string, int> ParseWeights(string spawnWeights)
        {
            var weights = new Dictionary<string, int>();
            foreach (string pair in spawnWeights.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = pair.Split(':');
                if (parts.Length != 2 || !int.TryParse(parts[1].Trim(), out int weight)) throw new FormatException("Malformed spawn weight: " + pair);
                weights[parts[0].Trim()] = weight;
            }
            return weights;
        }
    }
}
