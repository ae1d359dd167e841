/*
 * Shares one started game world across every test in the "Welt" collection, with parallel runs
 * turned off. The constructor runs once per collection. It points BepInEx at a fresh temporary
 * root and writes two config files there, registers itself as a log listener, loads the listed
 * assemblies through the Chainloader, starts the world as server and runs the loop for one second.
 * The static helpers then work on the local player and the game singletons: Ort resets shared
 * state and moves the player somewhere new, the other helpers place pieces, fill inventories,
 * drive frames and inputs, read the hover text or UI, and change config values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Eine Welt für alle Tests: der Chainloader lädt Jotunn, ValheimPlus, EpicLoot und die GC-Mods, die Welt startet als Server.
[CollectionDefinition("Welt", DisableParallelization = true)]
public class WeltSammlung : ICollectionFixture<Welt> { }

public class Welt : ILogListener
{
    public static readonly List<string> Log = new List<string>();
    private static int orte;

    // Die alte Datei des früheren ValheimPlusPlus und eine schon vorhandene eigene Datei von GC_Kisten.
    public Welt()
    {
        // A new Guid gives each run its own root, so files from earlier runs are not picked up.
        string root = Path.Combine(Path.GetTempPath(), "gc-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        Paths.SetRoot(root);
        // Both files are written before Chainloader.Start so they already exist when plugins load.
        // They give the same section and key different values, 80 and 40.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "sollavex.valheimplusplus.cfg"),
            "[5 - Tree Regrow]\nFallbackMinutes = 90\nUnbekannt = 3\n\n[3 - Linked Chests]\nMaxDistance = 80\n\n[9 - Weg]\nFoo = 1\n");
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "sollavex.gc.kisten.cfg"), "[3 - Linked Chests]\nMaxDistance = 40\n");
        // The listener is added before loading, so messages logged while plugins start also end up
        // in Log.
        BepInEx.Logging.Logger.Listeners.Add(this);
        Chainloader.Start(new[] { "assembly_valheim", "ValheimPlus", "EpicLoot", "GC_Mods" }.Select(Assembly.Load).ToArray());
        World.Start();
        Loop.Run(1f);
    }

    /// <summary>
    /// The lock guards the static list against LogEvent calls that overlap.
    /// </summary>
    public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Log) Log.Add(eventArgs.ToString()); }

    public static Player Spieler => Player.m_localPlayer;
    public static InventoryGui Gui => InventoryGui.instance;
    public static List<string> Meldungen => MessageHud.instance.m_shown.Select(m => m.text).ToList();

    /// <summary>Ein frischer Ort, weit weg von allem anderen: leeres Inventar, nichts offen, nichts gedrückt, keine Kiste gewählt.</summary>
    public static Vector3 Ort()
    {
        // Clears a private static field by reflection. If the field is renamed, GetField returns
        // null and the call throws.
        typeof(GC.ValheimPlusPlus.LinkedChests.Plugin).GetField("selectedMaster", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Input.ReleaseAll();
        Gui.Hide();
        // orte is incremented before use, so the first call gives x = 1000 and the second x =
        // 2000. No place is ever at the origin.
        var ort = new Vector3(++orte * 1000f, 0f, 0f);
        Spieler.transform.position = ort;
        Spieler.m_hovering = null;
        Spieler.m_buildPiece = null;
        Spieler.GetInventory().m_inventory.Clear();
        Spieler.m_foods.Clear();
        // Messages are cleared only after this frame, so messages raised by the reset itself are
        // dropped too.
        Loop.Frame();
        MessageHud.instance.m_shown.Clear();
        return ort;
    }

    /// <summary>Der Spieler baut das Bauteil an dieser Stelle.</summary>
    public static GameObject Baue(string prefab, Vector3 position)
        => Spieler.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), position).gameObject;

    public static T Baue<T>(string prefab, Vector3 position) where T : Component => Baue(prefab, position).GetComponent<T>();

    public static ItemDrop.ItemData Item(string prefab, int stack = 1)
    {
        // Cloning keeps changes to the stack from reaching the prefab's shared item data.
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    /// <summary>Legt das Item an diese Stelle des Inventars.</summary>
    public static ItemDrop.ItemData Lege(Inventory inventory, string prefab, int stack, int x, int y, int schloss = 0)
    {
        ItemDrop.ItemData item = Item(prefab, stack);
        item.m_gridPos = new Vector2i(x, y);
        // schloss 0 adds no key. A value of 1 sets gc_locked. A value of 2 or more sets both
        // gc_locked and gc_locked_red.
        if (schloss > 0) item.m_customData["gc_locked"] = "1";
        if (schloss > 1) item.m_customData["gc_locked_red"] = "1";
        inventory.m_inventory.Add(item);
        // The item goes straight into the list, so Changed is called by hand.
        inventory.Changed();
        return item;
    }

    /// <summary>
    /// Sums stacks over all slots, so stacks of 20 and 30 give 50. Items without a drop prefab are
    /// skipped.
    /// </summary>
    public static int Anzahl(Inventory inventory, string prefab)
        => inventory.m_inventory.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>Tasten für einen Frame drücken, danach loslassen.</summary>
    public static void Druecke(params KeyCode[] tasten)
    {
        // The keys stay held for exactly one frame.
        Input.Press(tasten);
        Loop.Frame();
        Input.Release(tasten);
    }

    public static void Schaue(Component ziel) => Spieler.m_hovering = ziel != null ? ziel.gameObject : null;

    /// <summary>Was der Spieler am angeschauten Objekt liest.</summary>
    public static string Hover(Component ziel)
    {
        Schaue(ziel);
        Loop.Frame();
        // The frame lets the Hud refresh the hover text before it is read.
        return Hud.instance.m_hoverText;
    }

    /// <summary>
    /// An unknown guid throws KeyNotFoundException.
    /// </summary>
    public static ConfigEntryBase Eintrag(string guid, string section, string key) => Chainloader.PluginInfos[guid].Instance.Config[section, key];

    /// <summary>Setzt eine Einstellung, bis zum Dispose.</summary>
    public static IDisposable Setze(string guid, string section, string key, object value)
    {
        ConfigEntryBase entry = Eintrag(guid, section, key);
        object old = entry.BoxedValue;
        entry.BoxedValue = value;
        // The old value is captured now and written back on Dispose, so wrap the call in a using
        // block.
        return new Zurueck(() => entry.BoxedValue = old);
    }

    public static IDisposable Zurueck(Action action) => new Zurueck(action);

    /// <summary>Die sichtbaren Zeilen eines Fensters: Beschriftung und ihre Knöpfe.</summary>
    public static Text Zeile(string anfang)
        => UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.text.StartsWith(anfang) && t.transform.parent.GetComponent<Button>() == null)
            .LastOrDefault();

    /// <summary>
    /// Single throws if no button, or more than one, carries that label.
    /// </summary>
    public static void Klicke(Text zeile, string knopf)
        => zeile.transform.parent.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == knopf).onClick.Invoke();

    public static string[] Knoepfe(Text zeile)
        => zeile.transform.parent.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text).ToArray();
}

internal sealed class Zurueck : IDisposable
{
    private Action action;
    public Zurueck(Action action) { this.action = action; }
    /// <summary>
    /// Nulling the action makes a second Dispose do nothing.
    /// </summary>
    public void Dispose() { action?.Invoke(); action = null; }
}
