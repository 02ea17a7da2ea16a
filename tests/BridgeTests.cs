/*
 * Tests a plug-in that lets the enchanting table count and take materials from nearby chests
 * through Epic Loot's API. Each test places chests along the X axis, loads the plug-in, then
 * checks counts and takes against range, ward, toggle and caching rules. The player sits at the
 * origin and the opened table sits at x = 100, so a chest's x value is its distance from whichever
 * point is scanned.
 */
using System;
using System.IO;
using EpicLoot;
using EpicLoot_UnityLib;
using EpicLootChestBridge;
using UnityEngine;
using ValheimPlus.Configurations;
using ValheimPlus.Configurations.Sections;
using Xunit;

// The plug-in is joined as the example joins it: created with AddComponent, driven through Epic
// Loot's stand-in. The world, the mods and the log are static, so each test starts them afresh.
public sealed class BridgeTests : IDisposable
{
    private const string Wood = "$item_wood";

    /// <summary>
    /// Console output is redirected here so that the plug-in's log lines can be checked.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    private readonly CraftFromChestConfiguration _craftFromChest;
    private readonly EnchantingTable _table;

    public BridgeTests()
    {
        // Clears anything a previous test left behind, because the world is shared between tests.
        Dispose();
        Console.SetOut(_log);
        Time.time = 100f;
        Configuration.Current = new Configuration();
        _craftFromChest = Configuration.Current.CraftFromChest;
        _craftFromChest.IsEnabled = true;
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        _table = new GameObject("EnchantingTable").AddComponent<EnchantingTable>();
        _table.transform.position = new Vector3(100, 0, 0);
        // The table's UI must be open, or the provider counts and takes nothing.
        EnchantingTableUI.Show(_table);
    }

    public void Dispose()
    {
        foreach (Component component in UnityEngine.Object.FindObjectsOfType<Component>())
        {
            UnityEngine.Object.Destroy(component.gameObject);
        }
    }

    /// <summary>
    /// Adds a chest holding a single wood stack of the given size.
    /// </summary>
    private static Container Chest(float x, int wood)
    {
        Container chest = new GameObject("Chest").AddComponent<Container>();
        chest.transform.position = new Vector3(x, 0, 0);
        chest.m_items.Add(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = Wood }, m_stack = wood });
        return chest;
    }

    private static EpicLootChestBridgePlugin Load()
    {
        return new GameObject("BepInEx_Manager").AddComponent<EpicLootChestBridgePlugin>();
    }

    [Fact]
    public void StartRegistersTheProviderAndLogsIt()
    {
        Load();

        Assert.Contains("[Info   :Epic Loot Chest Bridge] Enchanting table can now use materials from Valheim Plus Craft From Chest chests.", _log.ToString());
        Assert.False(API.RegisterInventoryProvider<ItemDrop.ItemData>("ValheimPlus.CraftFromChest", null, null, null, null));
    }

    [Fact]
    public void CountsTheMaterialInChestsWithinRangeOfThePlayer()
    {
        Chest(5, 4);
        Chest(-15, 8);
        Chest(25, 30);
        Load();

        // 5 + (-15) gives 4 + 8 = 12, so the default range reaches 15 units but not 25.
        Assert.Equal(12, API.CountMaterial(Wood));
        Assert.Equal(0, API.CountMaterial("$item_stone"));
    }

    [Fact]
    public void CheckFromWorkbenchScansAroundTheOpenedTable()
    {
        Chest(5, 4);
        Chest(110, 8);
        _craftFromChest.checkFromWorkbench = true;
        Load();

        // Only the chest at 110 counts, because it is 10 units from the table while the one at 5
        // is 95 away.
        Assert.Equal(8, API.CountMaterial(Wood));
    }

    [Fact]
    public void TakesFromTheChestsInTurnAndLogsIt()
    {
        Container first = Chest(5, 4);
        Container second = Chest(6, 8);
        Load();

        // The first chest is emptied (4), then 6 comes from the second, leaving it with 2.
        Assert.Equal(10, API.TakeMaterial(Wood, 10));
        Assert.Empty(first.m_items);
        Assert.Equal(2, second.m_items[0].m_stack);
        Assert.Contains("Took 10 x $item_wood from nearby chests.", _log.ToString());
        Assert.Equal(2, API.CountMaterial(Wood));
    }

    [Fact]
    public void DestroyingThePluginUnregistersItsProvider()
    {
        Chest(5, 4);
        EpicLootChestBridgePlugin plugin = Load();

        UnityEngine.Object.Destroy(plugin.gameObject);

        // The count drops to zero right after the destroy, so unregistering happens when the
        // plug-in goes away.
        Assert.Equal(0, API.CountMaterial(Wood));
    }

    [Fact]
    public void NothingIsCountedOrTakenWhileAToggleIsOffAndCountingComesBackWithoutARestart()
    {
        Chest(5, 4);
        EpicLootChestBridgePlugin plugin = Load();

        EnchantingTableUI.Hide();
        Assert.Equal(0, API.CountMaterial(Wood));
        Assert.Equal(0, API.TakeMaterial(Wood, 1));
        EnchantingTableUI.Show(_table);

        // Binding an existing key returns the same entry, so setting its value toggles the live
        // setting.
        plugin.Config.Bind("General", "Enabled", true, "").Value = false;
        Assert.Equal(0, API.CountMaterial(Wood));
        Assert.Equal(0, API.TakeMaterial(Wood, 1));
        plugin.Config.Bind("General", "Enabled", true, "").Value = true;

        _craftFromChest.IsEnabled = false;
        Assert.Equal(0, API.CountMaterial(Wood));
        Assert.Equal(0, API.TakeMaterial(Wood, 1));
        _craftFromChest.IsEnabled = true;

        // Counting works again after every toggle is restored, without reloading the plug-in.
        Assert.Equal(4, API.CountMaterial(Wood));
    }

    [Fact]
    public void RangeIsClampedToOneThroughFifty()
    {
        Chest(0.9f, 1);
        Chest(1.5f, 2);
        Chest(-40, 4);
        Chest(60, 8);
        Load();

        _craftFromChest.range = 80;
        // A range of 80 is held to 50: the chests at 0.9, 1.5 and -40 count (1 + 2 + 4), and the
        // one at 60 does not.
        Assert.Equal(7, API.CountMaterial(Wood));

        // Moves time past the cached list, so the next count scans again with the new range.
        Time.time += 10;
        _craftFromChest.range = 0.5f;
        // A range of 0.5 is raised to 1, which still includes the chest at 0.9.
        Assert.Equal(1, API.CountMaterial(Wood));
    }

    [Fact]
    public void ChestsInAWardThePlayerMayNotOpenAreLeftOutUnlessTheCheckIsIgnored()
    {
        Chest(5, 4);
        Chest(-15, 8);
        new GameObject("Ward").AddComponent<PrivateArea>().transform.position = new Vector3(-15, 0, 0);
        Load();

        Assert.Equal(4, API.CountMaterial(Wood));

        Time.time += 10;
        _craftFromChest.ignorePrivateAreaCheck = true;
        Assert.Equal(12, API.CountMaterial(Wood));
    }

    [Fact]
    public void ChestListIsCachedForTheIntervalAndPerOriginAndATakeRescans()
    {
        Chest(5, 4);
        Load();
        Assert.Equal(4, API.CountMaterial(Wood));

        Chest(6, 8);
        // The chest added at 6 is not seen yet, because the earlier scan is still cached.
        Assert.Equal(4, API.CountMaterial(Wood));
        Assert.Equal(10, API.TakeMaterial(Wood, 10));
        Chest(7, 16);
        // The take scanned again and found both chests (4 + 6 taken), and the next count sees 2 +
        // 16 = 18.
        Assert.Equal(18, API.CountMaterial(Wood));

        _craftFromChest.lookupInterval = 60;
        Chest(8, 32);
        Time.time += 9.5f;
        // Even with lookupInterval at 60, the cache still holds after 9.5 seconds and is refreshed
        // at 10, giving 18 + 32 = 50.
        Assert.Equal(18, API.CountMaterial(Wood));
        Time.time += 0.5f;
        Assert.Equal(50, API.CountMaterial(Wood));

        Chest(110, 64);
        _craftFromChest.checkFromWorkbench = true;
        // Switching the scan point to the table rescans at once, because each origin keeps its own
        // cache.
        Assert.Equal(64, API.CountMaterial(Wood));
    }

    [Fact]
    public void TakingNothingNeitherScansNorLogsAndTakingTooMuchTakesWhatIsHeld()
    {
        Chest(5, 4);
        Load();
        Assert.Equal(4, API.CountMaterial(Wood));

        Chest(6, 8);
        Assert.Equal(0, API.TakeMaterial(Wood, 0));
        Assert.DoesNotContain("Took", _log.ToString());
        // A take of zero left the cache alone, so the chest at 6 is still not counted.
        Assert.Equal(4, API.CountMaterial(Wood));

        // Asking for 20 rescans and takes only the 4 + 8 that the chests hold.
        Assert.Equal(12, API.TakeMaterial(Wood, 20));
        Assert.Equal(0, API.CountMaterial(Wood));
    }

    [Fact]
    public void ASecondPluginIsRefusedAndDestroyingItLeavesTheFirstRegistered()
    {
        Chest(5, 4);
        Load();

        EpicLootChestBridgePlugin second = Load();
        Assert.Contains("[Warning:Epic Loot Chest Bridge] Epic Loot refused the chest provider registration.", _log.ToString());

        // The refused second instance never registered, so destroying it leaves the first one's
        // provider working.
        UnityEngine.Object.Destroy(second.gameObject);
        Assert.Equal(4, API.CountMaterial(Wood));
    }
}
