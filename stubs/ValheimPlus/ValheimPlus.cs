// Stand-in for the Valheim Plus mod: its Craft From Chest settings and the inventory helpers that
// find the chests around a point and take materials out of them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        // Null until the host loads the settings.
        public static Configuration Current { get; set; }

        public Sections.CraftFromChestConfiguration CraftFromChest { get; } = new Sections.CraftFromChestConfiguration();
    }
}

namespace ValheimPlus.Configurations.Sections
{
    public class CraftFromChestConfiguration
    {
        public bool IsEnabled { get; set; }

        public float range { get; set; } = 20f;

        public bool checkFromWorkbench { get; set; }

        public bool ignorePrivateAreaCheck { get; set; }

        public int lookupInterval { get; set; } = 3;
    }
}

namespace ValheimPlus
{
    public static class InventoryAssistant
    {
        // The live chests within range of the target, less those a ward refuses when checkWard.
        // The last flag's meaning isn't shown by its caller; it is taken and left unused.
        public static List<Container> GetNearbyChests(GameObject target, float range, bool checkWard, bool unused)
        {
            Vector3 origin = target.transform.position;
            return Object.FindObjectsOfType<Container>()
                .Where(chest => Vector3.Distance(chest.transform.position, origin) <= range)
                .Where(chest => !checkWard || PrivateArea.CheckAccess(chest.transform.position))
                .ToList();
        }

        public static List<ItemDrop.ItemData> GetNearbyChestItemsByContainerList(List<Container> chests)
        {
            return chests.SelectMany(chest => chest.m_items).ToList();
        }

        // Takes up to amount of the material, stack by stack, dropping emptied stacks; returns how
        // many it took.
        public static int RemoveItemFromChest(Container chest, string name, int amount)
        {
            int taken = 0;
            foreach (ItemDrop.ItemData stack in chest.m_items.Where(item => item.m_shared.m_name == name).ToList())
            {
                int take = System.Math.Min(stack.m_stack, amount - taken);
                stack.m_stack -= take;
                taken += take;
                if (stack.m_stack == 0)
                {
                    chest.m_items.Remove(stack);
                }
            }

            return taken;
        }
    }
}
