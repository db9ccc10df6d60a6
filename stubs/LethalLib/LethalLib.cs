// Stand-in for LethalLib's modules: the items and network prefabs registered with it are kept.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public static readonly List<Item> Registered = new List<Item>();

        public static void RegisterItem(Item plainItem)
        {
            Registered.Add(plainItem);
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Registered = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            Registered.Add(prefab);
        }
    }
}
