/*
 * When ValheimPlus, EpicLoot and every needed member are found, registers an EpicLoot inventory
 * provider so an open enchanting table can count and take materials from chests. Count and Remove
 * find the table through EpicLoot's visible UI, use the station's assigned chests or else
 * ValheimPlus's nearby-chest search, and read or drain them through InventoryAssistant. The chest
 * list is cached per table for one second; Remove bypasses it and then expires it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.ValheimPlusPlus.StationStorage
{
  internal static class EnchantingChests
  {
    internal const string TableKey = "mat";
    private const string ProviderId = "sollavex.gc.kisten.verzaubertisch";

    internal static bool Ready { get; private set; }

    internal static System.Type TableType { get; private set; }

    /// <summary>
    /// Filled by Register and called without null checks behind On, which requires Ready, set only
    /// after all of them were found.
    /// </summary>
    private static PropertyInfo uiInstance, uiSource;
    private static MethodInfo uiVisible, nearbyChests, chestItems, removeFromChest;
    private static PropertyInfo configCurrent;
    private static MonoBehaviour cachedTable;
    private static float cachedUntil;
    internal static void Register(Harmony harmony)
    {
      if (Ready || !Gc.VPlusLoaded) return;
      try
      {
        MethodInfo register = AccessTools.TypeByName("EpicLoot.API")
          ?.GetMethod("RegisterInventoryProvider", BindingFlags.Public | BindingFlags.Static);
        TableType = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTable");
        System.Type ui = AccessTools.TypeByName("EpicLoot_UnityLib.EnchantingTableUI");
        System.Type assistant = AccessTools.TypeByName("ValheimPlus.InventoryAssistant");
        // A missing type returns quietly, leaving Ready false and nothing patched.
        if (register == null || TableType == null || ui == null || assistant == null) return;

        uiInstance = AccessTools.Property(ui, "instance");
        uiSource = AccessTools.Property(ui, "SourceTable");
        uiVisible = AccessTools.Method(ui, "IsVisible");
        // Picks the first public static GetNearbyChests with at least three parameters and a
        // GameObject first; Chests fills the rest from defaults.
        nearbyChests = assistant.GetMethods(BindingFlags.Public | BindingFlags.Static)
          .FirstOrDefault(m => m.Name == "GetNearbyChests" && m.GetParameters().Length >= 3
                               && m.GetParameters()[0].ParameterType == typeof(GameObject));
        chestItems = AccessTools.Method(assistant, "GetNearbyChestItemsByContainerList", new[] { typeof(List<Container>) });
        removeFromChest = AccessTools.Method(assistant, "RemoveItemFromChest",
          new[] { typeof(Container), typeof(string), typeof(int) });
        configCurrent = AccessTools.Property(AccessTools.TypeByName("ValheimPlus.Configurations.Configuration"), "Current");
        if (uiInstance == null || uiSource == null || uiVisible == null || nearbyChests == null
            || chestItems == null || removeFromChest == null || configCurrent == null)
        {
          Plugin.Log.LogWarning("Verzaubertisch aus Kisten: Teile von EpicLoot oder ValheimPlus nicht gefunden, der Tisch nimmt nur aus dem Inventar.");
          return;
        }

        // These patches remain if EpicLoot later refuses; their handlers check On, so they then do
        // nothing.
        harmony.Patch(AccessTools.Method(TableType, "Interact"), prefix: new HarmonyMethod(typeof(EnchantingChests), "InteractPrefix"));
        harmony.Patch(AccessTools.Method(TableType, "GetHoverText"), postfix: new HarmonyMethod(typeof(EnchantingChests), "HoverPostfix"));
        harmony.Patch(AccessTools.Method(TableType, "Start"), postfix: new HarmonyMethod(typeof(EnchantingChests), "StartPostfix"));
        // Provider id, a null second argument, the count and remove callbacks, and an item
        // callback that always answers 0.
        var apiArguments = new object[] { ProviderId, null, (System.Func<string, int>)Count, (System.Func<string, int, int>)Remove, (System.Func<ItemDrop.ItemData, int, int>)((_, _) => 0) };
        object ok = register.Invoke(null, apiArguments);
        // Any result other than a boxed true, null included, counts as refusal.
        Ready = ok is bool b && b;
        Plugin.Log.LogInfo(Ready
          ? "Verzaubertisch aus Kisten: EpicLoot und ValheimPlus erkannt, der Tisch bezahlt auch aus Kisten."
          : "Verzaubertisch aus Kisten: EpicLoot lehnte die Anmeldung ab.");
      }
      catch (Exception e)
      {
        Ready = false;
        Plugin.Log.LogWarning("Verzaubertisch aus Kisten: nicht angebunden: " + e.Message);
      }
    }

    internal static bool IsTable(MonoBehaviour component) => component != null && TableType != null && TableType.IsInstanceOfType(component);

    private static bool On => Ready && Plugin.ChestsOn && Plugin.TableChests.Value;

    private static MonoBehaviour CurrentTable()
    {
      // Null unless EpicLoot's table UI reports itself visible, so Count and Remove answer 0 while
      // it is closed.
      if (!On || Player.m_localPlayer == null || !(uiVisible.Invoke(null, null) is bool visible && visible)) return null;
      object ui = uiInstance.GetValue(null);
      return ui == null ? null : uiSource.GetValue(ui) as MonoBehaviour;
    }

    internal static bool VPlusSettings(out float range, out bool fromTable, out bool checkWard)
    {
      // Fallbacks when the config cannot be read: range 20, search from the table, ward check on.
      range = 20f; fromTable = true; checkWard = true;
      try
      {
        object config = configCurrent?.GetValue(null);
        object craftFromChest = config == null ? null : AccessTools.Property(config.GetType(), "CraftFromChest")?.GetValue(config);
        if (craftFromChest == null) return false;
        System.Type t = craftFromChest.GetType();
        // A missing or non-float range becomes 20 and is then clamped to 1–50, so a configured 80
        // yields 50.
        range = Mathf.Clamp(AccessTools.Property(t, "range")?.GetValue(craftFromChest) is float f ? f : 20f, 1f, 50f);
        // fromTable is false only for an explicit false checkFromWorkbench; checkWard is false
        // only for an explicit true ignorePrivateAreaCheck.
        fromTable = !(AccessTools.Property(t, "checkFromWorkbench")?.GetValue(craftFromChest) is bool fromWorkbench && !fromWorkbench);
        checkWard = !(AccessTools.Property(t, "ignorePrivateAreaCheck")?.GetValue(craftFromChest) is bool ignoreWard && ignoreWard);
        // Returns whether CraftFromChest is enabled; the out values are set even when it is not,
        // and any exception returns false.
        return AccessTools.Property(t, "IsEnabled")?.GetValue(craftFromChest) is bool enabled && enabled;
      }
      catch { return false; }
    }

    private static List<Container> cached = new List<Container>();

    private static List<Container> Chests(MonoBehaviour table, bool fresh)
    {
      // Reuses the list for the same table within one second unless fresh is requested.
      if (!fresh && table == cachedTable && Time.time < cachedUntil) return cached;
      List<Container> result = new List<Container>();
      Station station = Station.Of(table);
      List<string> assigned = station != null ? Plugin.Assigned(station, TableKey) : new List<string>();
      // Assigned chests take precedence, keeping those within MaxChestDistance plus 2 of the
      // station, e.g. a limit of 30 keeps chests up to 32 away; the ValheimPlus search runs only
      // without a station or assignments.
      if (station != null && assigned.Count > 0)
        result = Plugin.Resolve(station, assigned)
          .Where(c => Vector3.Distance(c.transform.position, station.Position) <= Plugin.MaxChestDistance.Value + 2f)
          .ToList();
      else if (VPlusSettings(out float range, out bool fromTable, out bool checkWard))
      {
        // Player.m_localPlayer is non-null here because CurrentTable checked it before Count or
        // Remove got this far.
        GameObject origin = fromTable ? table.gameObject : Player.m_localPlayer.gameObject;
        ParameterInfo[] parameters = nearbyChests.GetParameters();
        object[] arguments = new object[parameters.Length];
        // Arguments by position: origin, range, ward check, then each extra parameter's default,
        // or true without one.
        for (int i = 0; i < parameters.Length; i++)
          arguments[i] = i switch
          {
            0 => origin,
            1 => range,
            2 => checkWard,
            _ => parameters[i].HasDefaultValue ? parameters[i].DefaultValue : true,
          };
        result = nearbyChests.Invoke(null, arguments) is List<Container> found ? found : new List<Container>();
      }
      cachedTable = table; cachedUntil = Time.time + 1f; cached = result;
      return result;
    }

    private static int Count(string sharedName)
    {
      MonoBehaviour table = CurrentTable();
      if (table == null || string.IsNullOrEmpty(sharedName)) return 0;
      List<Container> chests = Chests(table, false);
      if (chests.Count == 0
          || !(chestItems.Invoke(null, new object[] { chests }) is List<ItemDrop.ItemData> items)) return 0;
      // Sums stacks with the exact shared name at or above the current world level, e.g. stacks of
      // 5 and 3 give 8.
      return items.Where(i => i.m_shared.m_name == sharedName && i.m_worldLevel >= Game.m_worldLevel).Sum(i => i.m_stack);
    }

    private static int Remove(string sharedName, int amount)
    {
      MonoBehaviour table = CurrentTable();
      if (table == null || amount <= 0 || string.IsNullOrEmpty(sharedName)) return 0;
      int taken = 0;
      // Bypasses the cache; each chest is asked for what remains, e.g. 10 wanted with 4 from the
      // first chest leaves 6.
      foreach (Container chest in Chests(table, true))
      {
        if (taken >= amount) break;
        if (chest != null && removeFromChest.Invoke(null, new object[] { chest, sharedName, amount - taken }) is int n) taken += n;
      }
      // Expires the cache so the next Count rebuilds the list after removal.
      cachedUntil = -1f;
      return taken;
    }

    private static bool InteractPrefix(MonoBehaviour __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
    {
      // Only a non-repeated alt-interact by the local player with everything enabled goes to the
      // station menu; otherwise the table's own Interact runs.
      if (!On || !Plugin.MenuOn || !alt || repeat || user != Player.m_localPlayer) return true;
      return OpenMenu.Try(Station.Of(__instance), ref __result);
    }

    private static void HoverPostfix(ref string __result)
    {
      if (On && Plugin.MenuOn && !string.IsNullOrEmpty(__result)) __result += "\n" + OpenMenu.Hover;
    }

    private static void StartPostfix(MonoBehaviour __instance) => ProducerRpcs.Register(__instance.GetComponent<ZNetView>());

    internal static string Describe(Station station)
    {
      // Assigned chests are reported first; otherwise the ValheimPlus range, rounded to whole
      // units, or a disabled message.
      int assigned = Plugin.Assigned(station, TableKey).Count;
      if (assigned > 0) return GcLoc.Get("gcss_table_assigned", assigned);
      return VPlusSettings(out float range, out _, out _)
        ? GcLoc.Get("gcss_table_vplus", range.ToString("0"))
        : GcLoc.Get("gcss_table_vplus_off");
    }

  }
}
