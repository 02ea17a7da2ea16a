/*
 * Connects an enchanting table to nearby storage chests entirely through reflection. Awake
 * resolves the table, player and chest-assistant members. Only if every required member is found
 * does it register a provider whose count and remove callbacks draw materials from chests. Each
 * callback first passes through Active, which checks that both settings are on, the table is
 * visible and a local player exists, and picks the scan origin before handing off to
 * ValheimPlusChests. That class reads the chest mod's live config on every call, caches the
 * nearby-chest list per origin, and invalidates the cache after each removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace EpicLootChestBridge
{
    // Lets Epic Loot's enchanting table use materials stored in chests within Valheim Plus's
    // "Craft From Chest" range. Materials are supplied through Epic Loot's inventory-provider
    // API (EpicLoot v0.14+) while the enchanting table is open.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(EpicLootGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ValheimPlusGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class EpicLootChestBridgePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "misadex.epiclootchestbridge";
        public const string PluginName = "Epic Loot Chest Bridge";
        public const string PluginVersion = "1.0.0";
        public const string EpicLootGuid = "randyknapp.mods.epicloot";
        public const string ValheimPlusGuid = "org.bepinex.plugins.valheim_plus";

        /// <summary>
        /// The same name is passed to registration and to unregistration, so both calls must use
        /// this one constant.
        /// </summary>
        private const string ProviderId = "ValheimPlus.CraftFromChest";

        /// <summary>
        /// Count and Remove dereference members that only TryResolve fills in, so they are
        /// reachable only after TryResolve has returned true in Awake.
        /// </summary>
        private readonly ValheimPlusChests _chests = new ValheimPlusChests();
        private ConfigEntry<bool> _enabled;

        /// <summary>
        /// Looked up even when registration later fails; OnDestroy invokes it only when _registered
        /// is true.
        /// </summary>
        private MethodInfo _unregister;
        private bool _registered;

        /// <summary>
        /// Read by Active on every callback. _tableInstance and _tableSource may stay null, in
        /// which case the player remains the scan origin.
        /// </summary>
        private MethodInfo _tableVisible;
        private Func<object, object> _tableInstance;
        private Func<object, object> _tableSource;
        private FieldInfo _localPlayer;

        /// <summary>
        /// Every early return below leaves the bridge unregistered, so no callback ever runs.
        /// Register is reached only when both mods' types and the table and player members resolve.
        /// </summary>
        private void Awake()
        {
            _enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Let the Epic Loot enchanting table use materials from chests in Valheim Plus's Craft From Chest range.");

            Type api = Reflect.FindType("EpicLoot.API");
            Type table = Reflect.FindType("EpicLoot_UnityLib.EnchantingTableUI");
            Type player = Reflect.FindType("Player");
            if (api == null || table == null)
            {
                Logger.LogWarning("Epic Loot not found; nothing to do.");
                return;
            }

            // TryResolve logs its own warning on failure, so this branch returns silently; a
            // missing Player type also returns without a message.
            if (player == null || !_chests.TryResolve(Logger))
            {
                return;
            }

            // IsVisible and m_localPlayer are later read with a null target, so only static
            // members work here.
            _tableVisible = Reflect.Method(table, "IsVisible");
            _tableInstance = Reflect.Getter(table, "instance");
            _tableSource = Reflect.Getter(table, "SourceTable");
            _localPlayer = Reflect.Field(player, "m_localPlayer");
            if (_tableVisible == null || _localPlayer == null)
            {
                Logger.LogWarning("This Epic Loot version's enchanting table can't be detected; bridge disabled.");
                return;
            }

            Register(api);
        }

        // API 0.14.0: RegisterInventoryProvider<T>(string uniqueName, Func<List<T>> getter,
        // Func<string, int> countItem, Func<string, int, int> removeItem, Func<T, int, int> removeItemStack).
        private void Register(Type api)
        {
            MethodInfo register = api.GetMethod(
                "RegisterInventoryProvider",
                BindingFlags.Static | BindingFlags.Public);
            // The registration is generic in T; it is closed over the game's item type before its
            // parameters are read, so they and the delegates below name a concrete T.
            if (register != null && register.IsGenericMethodDefinition)
            {
                register = register.MakeGenericMethod(Reflect.FindType("ItemDrop+ItemData"));
            }

            _unregister = api.GetMethod(
                "UnregisterInventoryProvider",
                BindingFlags.Static | BindingFlags.Public);
            ParameterInfo[] parameters = register != null ? register.GetParameters() : null;
            // Anything other than five parameters with a string first is treated as an unknown
            // API, which leaves _registered false so OnDestroy does nothing.
            if (parameters == null || parameters.Length != 5 || parameters[0].ParameterType != typeof(string))
            {
                Logger.LogWarning("Epic Loot's inventory provider API is missing or changed (needs Epic Loot 0.14+); bridge disabled.");
                return;
            }

            // The last parameter is Func<T, int, int>, so its first generic argument is T. Closing
            // NoItems and RemoveNothing over it lets CreateDelegate bind them to the exact
            // delegate types the registration expects.
            Type material = parameters[4].ParameterType.GetGenericArguments()[0];
            Type self = typeof(EpicLootChestBridgePlugin);
            // The list getter always yields an empty list and stack removal always removes
            // nothing, so chest materials reach the table only through the name-based count and
            // remove callbacks.
            Delegate getter = Delegate.CreateDelegate(
                parameters[1].ParameterType,
                self.GetMethod("NoItems", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(material));
            // Bound to this instance so the callbacks can reach _chests and the setting;
            // CreateDelegate throws unless the method signatures match the parameter types.
            Delegate count = Delegate.CreateDelegate(
                parameters[2].ParameterType,
                this,
                self.GetMethod("CountItem", BindingFlags.NonPublic | BindingFlags.Instance));
            Delegate remove = Delegate.CreateDelegate(
                parameters[3].ParameterType,
                this,
                self.GetMethod("RemoveItem", BindingFlags.NonPublic | BindingFlags.Instance));
            Delegate stackRemove = Delegate.CreateDelegate(
                parameters[4].ParameterType,
                self.GetMethod("RemoveNothing", BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(material));

            // A false result is kept in _registered so the provider is never unregistered when it
            // was never accepted.
            _registered = (bool)register.Invoke(null, new object[] { ProviderId, getter, count, remove, stackRemove });
            if (_registered)
            {
                Logger.LogInfo("Enchanting table can now use materials from Valheim Plus Craft From Chest chests.");
            }
            else
            {
                Logger.LogWarning("Epic Loot refused the chest provider registration.");
            }
        }

        private static List<T> NoItems<T>()
        {
            return new List<T>();
        }

        /// <summary>
        /// Reports zero removed for any item and amount.
        /// </summary>
        private static int RemoveNothing<T>(T item, int amount)
        {
            return 0;
        }

        /// <summary>
        /// Returns 0 whenever Active fails, so chest stock only counts while the enchanting table
        /// is visible.
        /// </summary>
        private int CountItem(string itemName)
        {
            GameObject origin;
            if (!Active(out origin))
            {
                return 0;
            }

            return _chests.Count(origin, itemName);
        }

        /// <summary>
        /// Returns the number actually taken, which can fall short: if 5 are requested and the
        /// chests hold 3, it returns 3. A non-positive amount returns 0 before Active runs, so no
        /// chest scan happens.
        /// </summary>
        private int RemoveItem(string itemName, int amount)
        {
            GameObject origin;
            if (amount <= 0 || !Active(out origin))
            {
                return 0;
            }

            int removed = _chests.Remove(origin, itemName, amount);
            if (removed > 0)
            {
                Logger.LogInfo("Took " + removed + " x " + itemName + " from nearby chests.");
            }

            return removed;
        }

        // The scan origin is the local player, or the enchanting table's source table when
        // Valheim Plus checks from the workbench.
        private bool Active(out GameObject origin)
        {
            origin = null;
            // Both the bridge setting and the chest mod's own flag are read live on each call, so
            // toggling either takes effect without a restart.
            if (!_enabled.Value || !_chests.Enabled)
            {
                return false;
            }

            if (!(bool)_tableVisible.Invoke(null, null))
            {
                return false;
            }

            // The static field is read with a null target. The as-cast plus the null check turn a
            // missing local player into an inactive result.
            Component local = _localPlayer.GetValue(null) as Component;
            if (local == null)
            {
                return false;
            }

            origin = local.gameObject;
            // The table's source object replaces the player only when the chest mod checks from
            // the workbench and the table exposes a current instance with a Component source.
            if (_chests.CheckFromWorkbench && _tableInstance != null && _tableSource != null)
            {
                object instance = _tableInstance(null);
                Component source = instance != null ? _tableSource(instance) as Component : null;
                if (source != null)
                {
                    origin = source.gameObject;
                }
            }

            return true;
        }

        private void OnDestroy()
        {
            // Unregisters under the same ProviderId, and only after a registration that returned
            // true.
            if (_registered && _unregister != null)
            {
                _unregister.Invoke(null, new object[] { ProviderId });
            }
        }
    }

    /// <summary>
    /// Wraps the chest mod's config section and inventory assistant through reflection, and holds
    /// the chest cache that Count and Remove share.
    /// </summary>
    internal sealed class ValheimPlusChests
    {
        /// <summary>
        /// _current reads the static config and _section its chest section; the other getters read
        /// members of that section. _checkFromWorkbench, _ignoreWards and _lookupInterval are
        /// optional, since Get falls back when they are null.
        /// </summary>
        private Func<object, object> _current;
        private Func<object, object> _section;
        private Func<object, object> _isEnabled;
        private Func<object, object> _range;
        private Func<object, object> _checkFromWorkbench;
        private Func<object, object> _ignoreWards;
        private Func<object, object> _lookupInterval;

        private MethodInfo _getNearbyChests;
        private MethodInfo _chestItems;      // ValheimPlus.InventoryAssistant.GetNearbyChestItemsByContainerList(list)
        private MethodInfo _removeFromChest; // ValheimPlus.InventoryAssistant.RemoveItemFromChest(container, name, amount)
        /// <summary>
        /// Fields of the game's item type, used to match chest items by shared name and to sum
        /// their stack sizes.
        /// </summary>
        private FieldInfo _itemShared;
        private FieldInfo _sharedName;
        private FieldInfo _itemStack;

        // Nearby chests are cached for the Craft From Chest lookup interval (default 3 s).
        private IList _cachedChests;
        /// <summary>
        /// The cache is reused only for the same origin object, so switching between player and
        /// workbench forces a new scan.
        /// </summary>
        private GameObject _cachedOrigin;
        /// <summary>
        /// With float.MinValue, Time.time minus _cachedAt exceeds any interval, so the first lookup
        /// and the first after each Remove always rescan.
        /// </summary>
        private float _cachedAt = float.MinValue;

        /// <summary>
        /// Returns false with a single warning whenever a required member is missing. If the
        /// section type is absent, _isEnabled stays null and the final check catches it.
        /// </summary>
        public bool TryResolve(ManualLogSource log)
        {
            Type config = Reflect.FindType("ValheimPlus.Configurations.Configuration");
            Type assistant = Reflect.FindType("ValheimPlus.InventoryAssistant");
            Type item = Reflect.FindType("ItemDrop+ItemData");
            Type container = Reflect.FindType("Container");
            if (config == null || assistant == null)
            {
                log.LogWarning("Valheim Plus not found; nothing to do.");
                return false;
            }

            _current = Reflect.Getter(config, "Current");
            _section = Reflect.Getter(config, "CraftFromChest");
            Type craftFromChest = Reflect.FindType("ValheimPlus.Configurations.Sections.CraftFromChestConfiguration");
            if (craftFromChest != null)
            {
                _isEnabled = Reflect.Getter(craftFromChest, "IsEnabled");
                _range = Reflect.Getter(craftFromChest, "range");
                _checkFromWorkbench = Reflect.Getter(craftFromChest, "checkFromWorkbench");
                _ignoreWards = Reflect.Getter(craftFromChest, "ignorePrivateAreaCheck");
                _lookupInterval = Reflect.Getter(craftFromChest, "lookupInterval");
            }

            // Needs the exact (GameObject, float, bool, bool) overload; Chests passes the range,
            // the ward flag and true.
            _getNearbyChests = Reflect.Method(
                assistant,
                "GetNearbyChests",
                typeof(GameObject),
                typeof(float),
                typeof(bool),
                typeof(bool));

            if (item != null)
            {
                // Public static methods are scanned by name and shape so that other overloads are
                // skipped. The container type is compared only when the Container type was found,
                // and a later match overwrites an earlier one.
                foreach (MethodInfo method in assistant.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.Name == "GetNearbyChestItemsByContainerList" && parameters.Length == 1)
                    {
                        _chestItems = method;
                    }
                    else if (method.Name == "RemoveItemFromChest" && parameters.Length == 3
                        && parameters[1].ParameterType == typeof(string)
                        && parameters[2].ParameterType == typeof(int)
                        && (container == null || parameters[0].ParameterType == container))
                    {
                        _removeFromChest = method;
                    }
                }

                _itemShared = Reflect.Field(item, "m_shared");
                _itemStack = Reflect.Field(item, "m_stack");
                if (_itemShared != null)
                {
                    // m_name is looked up on the declared type of m_shared, not on the item type
                    // itself.
                    _sharedName = Reflect.Field(_itemShared.FieldType, "m_name");
                }
            }

            if (_current == null || _section == null || _isEnabled == null || _range == null
                || _getNearbyChests == null || _chestItems == null || _removeFromChest == null
                || _sharedName == null || _itemStack == null)
            {
                log.LogWarning("This Valheim Plus version's Craft From Chest API is different than expected; bridge disabled.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads Current and then the section anew on every call, so reloaded config is seen.
        /// Returns null while the config is null.
        /// </summary>
        private object Section()
        {
            object cfg = _current(null);
            return cfg == null ? null : _section(cfg);
        }

        /// <summary>
        /// Returns the fallback when the section or getter is missing or the value is not exactly a
        /// T; for example, a boxed float read with an int fallback yields the fallback.
        /// </summary>
        private T Get<T>(Func<object, object> getter, T fallback)
        {
            object section = Section();
            if (section == null || getter == null)
            {
                return fallback;
            }

            object value = getter(section);
            return value is T ? (T)value : fallback;
        }

        public bool Enabled
        {
            get { return Get(_isEnabled, false); }
        }

        public bool CheckFromWorkbench
        {
            get { return Get(_checkFromWorkbench, false); }
        }

        private IList Chests(GameObject origin, bool forceRefresh)
        {
            // Clamped to 1–10 seconds: 0 becomes 1, 30 becomes 10, and a missing value becomes 3.
            float interval = Math.Max(1, Math.Min(10, Get(_lookupInterval, 3)));
            if (!forceRefresh && _cachedChests != null && _cachedOrigin == origin
                && Time.time - _cachedAt < interval)
            {
                return _cachedChests;
            }

            // Clamped to 1–50, default 20, so 80 becomes 50. Wards are checked unless the section
            // says to ignore the private-area check.
            float range = Math.Max(1f, Math.Min(50f, Get(_range, 20f)));
            bool checkWards = !Get(_ignoreWards, false);
            // A result that is not an IList becomes null, which callers treat as no chests. A null
            // result also forces a rescan next time, since the reuse test needs a non-null list.
            _cachedChests = _getNearbyChests.Invoke(null, new object[] { origin, range, checkWards, true }) as IList;
            _cachedOrigin = origin;
            _cachedAt = Time.time;
            return _cachedChests;
        }

        /// <summary>
        /// Uses the cached chest list but asks for the items anew on each call. It sums m_stack
        /// over every item whose shared name equals itemName with ordinal, case-sensitive
        /// comparison; stacks of 10 and 4 give 14.
        /// </summary>
        public int Count(GameObject origin, string itemName)
        {
            IList chests = Chests(origin, false);
            if (chests == null || chests.Count == 0)
            {
                return 0;
            }

            IList items = _chestItems.Invoke(null, new object[] { chests }) as IList;
            if (items == null)
            {
                return 0;
            }

            int count = 0;
            foreach (object entry in items)
            {
                object shared = entry != null ? _itemShared.GetValue(entry) : null;
                if (shared != null && (string)_sharedName.GetValue(shared) == itemName)
                {
                    count += (int)_itemStack.GetValue(entry);
                }
            }

            return count;
        }

        public int Remove(GameObject origin, string itemName, int amount)
        {
            // Forces a fresh scan so that removal acts on the chests that exist right now.
            IList chests = Chests(origin, true);
            if (chests == null)
            {
                return 0;
            }

            // Takes greedily in list order, asking each chest for whatever is still missing. For 7
            // requested, a first chest yielding 4 and a second asked for 3 yielding 3 end the loop
            // with 7 returned.
            int remaining = amount;
            foreach (object chest in chests)
            {
                if (remaining <= 0)
                {
                    break;
                }

                UnityEngine.Object chestObject = chest as UnityEngine.Object;
                // The object cast tests the plain reference while Unity's overloaded equality
                // detects destroyed objects. Entries that are not Unity objects pass straight
                // through.
                if ((object)chestObject != null && chestObject == null)
                {
                    // skip chests whose Unity object has been destroyed
                    continue;
                }

                remaining -= (int)_removeFromChest.Invoke(null, new object[] { chest, itemName, remaining });
            }

            // Invalidates the cache so the next Count rescans the chests instead of reusing the
            // pre-removal list.
            _cachedAt = float.MinValue;
            return amount - remaining;
        }
    }

    /// <summary>
    /// Each lookup returns null instead of throwing when nothing matches, and callers check for
    /// that.
    /// </summary>
    internal static class Reflect
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Returns the first match in assembly load order and swallows exceptions from GetType.
        /// Nested types use '+', as in ItemDrop+ItemData.
        /// </summary>
        public static Type FindType(string fullName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = null;
                try
                {
                    type = assembly.GetType(fullName);
                }
                catch (Exception)
                {
                }

                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks up the base types with DeclaredOnly so that private fields declared on a base
        /// class are found, which a lookup on the derived type alone would miss.
        /// </summary>
        public static FieldInfo Field(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, All | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// At each level it prefers a non-indexed property with a getter, then a field with the
        /// same name. The delegate ignores its argument for static members, so static ones can be
        /// called with null.
        /// </summary>
        public static Func<object, object> Getter(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(name, All | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0 && property.GetGetMethod(true) != null)
                {
                    MethodInfo getter = property.GetGetMethod(true);
                    return delegate (object o) { return getter.Invoke(getter.IsStatic ? null : o, null); };
                }

                FieldInfo field = current.GetField(name, All | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return delegate (object o) { return field.GetValue(field.IsStatic ? null : o); };
                }
            }

            return null;
        }

        /// <summary>
        /// Requires an exact parameter-type match; with no types given, only a parameterless
        /// overload matches.
        /// </summary>
        public static MethodInfo Method(Type type, string name, params Type[] parameters)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                MethodInfo method = current.GetMethod(name, All | BindingFlags.DeclaredOnly, null, parameters, null);
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }
    }
}
