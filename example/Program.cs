// The start: does the host's part (game world, both mods, the mod loader) around the plug-in and
// has Epic Loot's enchanting table count and take wood from the chests near the player.
using System;
using EpicLoot;
using EpicLoot_UnityLib;
using EpicLootChestBridge;
using UnityEngine;
using ValheimPlus.Configurations;

const string Wood = "$item_wood";

Configuration.Current = new Configuration();
Configuration.Current.CraftFromChest.IsEnabled = true;
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
Chest(new Vector3(5, 0, 0), 4);
Chest(new Vector3(0, 0, 12), 8);
Chest(new Vector3(60, 0, 0), 30);
EnchantingTable table = new GameObject("EnchantingTable").AddComponent<EnchantingTable>();

GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<EpicLootChestBridgePlugin>();

EnchantingTableUI.Show(table);
Console.WriteLine("Table open, Epic Loot counts " + Wood + ": " + API.CountMaterial(Wood));
Console.WriteLine("Epic Loot takes 10, gets " + API.TakeMaterial(Wood, 10));
Console.WriteLine("Epic Loot counts " + Wood + ": " + API.CountMaterial(Wood));
EnchantingTableUI.Hide();
Console.WriteLine("Table closed, Epic Loot counts " + Wood + ": " + API.CountMaterial(Wood));

UnityEngine.Object.Destroy(loader);
EnchantingTableUI.Show(table);
Console.WriteLine("Plug-in unloaded, table open, Epic Loot counts " + Wood + ": " + API.CountMaterial(Wood));

static void Chest(Vector3 position, int wood)
{
    GameObject chest = new GameObject("Chest");
    chest.transform.position = position;
    chest.AddComponent<Container>().m_items.Add(new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_name = Wood },
        m_stack = wood,
    });
}
