// Stand-in for the Epic Loot mod: its inventory-provider API, what its enchanting table does with
// the providers (count a material, take an amount), and the enchanting table UI that the host
// opens on a table in the world and closes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLoot
{
    public static class API
    {
        private static readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();

        public static bool RegisterInventoryProvider<T>(
            string uniqueName,
            Func<List<T>> getter,
            Func<string, int> countItem,
            Func<string, int, int> removeItem,
            Func<T, int, int> removeItemStack)
        {
            if (Providers.ContainsKey(uniqueName))
            {
                return false;
            }

            Providers.Add(uniqueName, new Provider { CountItem = countItem, RemoveItem = removeItem });
            return true;
        }

        public static void UnregisterInventoryProvider(string uniqueName)
        {
            Providers.Remove(uniqueName);
        }

        // The table's count of a material: what every provider holds of it.
        public static int CountMaterial(string itemName)
        {
            int count = 0;
            foreach (Provider provider in Providers.Values)
            {
                count += provider.CountItem(itemName);
            }

            return count;
        }

        // The table's payment: taken from the providers in turn until paid; returns what was taken.
        public static int TakeMaterial(string itemName, int amount)
        {
            int taken = 0;
            foreach (Provider provider in Providers.Values)
            {
                taken += provider.RemoveItem(itemName, amount - taken);
                if (taken >= amount)
                {
                    break;
                }
            }

            return taken;
        }

        private sealed class Provider
        {
            public Func<string, int> CountItem;
            public Func<string, int, int> RemoveItem;
        }
    }
}

namespace EpicLoot_UnityLib
{
    // The enchanting table in the world.
    public class EnchantingTable : MonoBehaviour
    {
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;

        private bool _visible;

        public EnchantingTable SourceTable { get; private set; }

        public static bool IsVisible()
        {
            return instance != null && instance._visible;
        }

        public static void Show(EnchantingTable table)
        {
            if (instance == null)
            {
                instance = new GameObject("EnchantingTableUI").AddComponent<EnchantingTableUI>();
            }

            instance.SourceTable = table;
            instance._visible = true;
        }

        public static void Hide()
        {
            if (instance != null)
            {
                instance._visible = false;
            }
        }
    }
}
