// Stand-in for LethalLib (an outside mod, replaced here): network prefabs made outside the running
// scene, and the list of items that mods register.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject prefabContainer;

        // The prefab sits under an inactive container, so it never runs and FindObjectsOfType
        // passes over it, while its copies made elsewhere are active.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!prefabContainer)
            {
                prefabContainer = new GameObject("NetworkPrefabs");
                prefabContainer.SetActive(false);
            }
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabContainer.transform);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Items
    {
        // Host-facing: every registered item, in order.
        public static readonly List<Item> RegisteredItems = new List<Item>();

        public static void RegisterItem(Item plainItem) => RegisteredItems.Add(plainItem);
    }
}
