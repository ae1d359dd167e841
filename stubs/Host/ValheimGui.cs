// Stand-in für Valheims Oberfläche (InventoryGui, InventoryGrid, MessageHud, Hud, Localization und die Fenster,
// nach denen die Mods fragen). Nichts wird gezeichnet; Klicks ruft der Aufrufer wie ein Spieler auf.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>
    /// The game shows a key with no translation in square brackets, while Localize below leaves it
    /// unchanged.
    /// </summary>
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Ersetzt bekannte $-Wörter, unbekannte bleiben stehen.</summary>
    public string Localize(string text)
        => text == null ? "" : Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<(MessageType type, string text)> m_shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;

    /// <summary>
    /// Unlike the game's HUD, which shows the icon and amount next to top-left messages, this stub
    /// ignores amount and icon; it only keeps the text in m_shown and prints it to the console.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        m_shown.Add((type, text));
        System.Console.WriteLine($"[Meldung {type}] {text}");
    }
}

/// <summary>Zeigt, was der Spieler anschaut: der Text des ersten Hoverable am angeschauten Objekt.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public string m_hoverText = "";
    private void Awake() => instance = this;

    private void Update()
    {
        GameObject hovering = Player.m_localPlayer?.GetHoverObject();
        Hoverable hoverable = hovering != null ? hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverText = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

/// <summary>
/// These four windows always report closed in this stub, whereas the game returns whether each one
/// is actually open.
/// </summary>
public static class TextInput { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }

public class TextViewer
{
    public static TextViewer instance;
    /// <summary>
    /// This always returns false, unlike the game's text viewer, which reports whether it is shown.
    /// </summary>
    public bool IsVisible() => false;
}

public class SplitDialog
{
    public bool IsActive { get; set; }
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    public string m_tooltip = "";
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Ein Element je Platz, mit Menge und Tooltip des Items darauf.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory?.GetWidth() ?? 0, height = m_inventory?.GetHeight() ?? 0;
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) if (old != null) Object.DestroyImmediate(old.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var go = new GameObject("Element", typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(transform, false);
                    InventoryElement element = go.AddComponent<InventoryElement>();
                    element.Position = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_tooltip = item != null ? item.GetTooltip() : "";
        }
    }

    public InventoryElement GetElement(int x, int y) => m_elements.FirstOrDefault(e => e.Position.x == x && e.Position.y == y);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    public Container m_currentContainer;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public SplitDialog m_splitDialog = new SplitDialog();
    public Inventory m_splitInventory;
    public ItemDrop.ItemData m_splitItem;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public readonly List<GameObject> m_recipeRequirementList = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_containerGrid = new GameObject("ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();
        m_playerGrid.transform.SetParent(transform, false);
        m_containerGrid.transform.SetParent(transform, false);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The activeGroup argument is ignored here; the game uses it to choose which tab opens with
    /// the inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        UpdateContainer();
    }

    public void Hide()
    {
        CloseContainer();
        SetupDragItem(null, null, 1);
        m_visible = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer()
    {
        if (m_dragInventory != null && m_dragInventory != Player.m_localPlayer?.GetInventory()) SetupDragItem(null, null, 1);
        if (m_currentContainer != null)
        {
            m_currentContainer.SetInUse(false);
            m_currentContainer = null;
        }
        m_containerGrid.UpdateInventory(null, null, null);
    }

    private void Update()
    {
        if (!m_visible) return;
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab)) { Hide(); return; }
        UpdateContainer();
    }

    private void UpdateContainer()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer == null) return;
        if (!m_currentContainer.m_nview.IsValid()) { CloseContainer(); return; }
        if (m_currentContainer.m_nview.IsOwner()) m_currentContainer.SetInUse(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) Object.Destroy(m_dragGo);
        m_dragGo = null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item != null) m_dragGo = new GameObject("DragItem");
    }

    /// <summary>Linksklick auf einen Platz: aufnehmen, ablegen oder mit Umschalt ins andere Inventar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = grid.GetInventory();
        if (m_dragGo != null)
        {
            if (item == m_dragItem || inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y))
                SetupDragItem(null, null, 1);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            Inventory other = grid == m_playerGrid ? m_currentContainer.GetInventory() : player.GetInventory();
            ItemDrop.ItemData copy = item.Clone();
            if (other.AddItem(copy)) inventory.RemoveItem(item);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Split && item.m_stack > 1)
        {
            m_splitItem = item;
            m_splitInventory = inventory;
            m_splitDialog.IsActive = true;
        }
        else if (item != null)
        {
            SetupDragItem(item, inventory, item.m_stack);
        }
        UpdateContainer();
    }

    /// <summary>Rechtsklick: das Item benutzen (Ausrüstung an- oder ablegen).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null && grid == m_playerGrid) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    public void OnSplitCancel()
    {
        m_splitItem = null;
        m_splitInventory = null;
        m_splitDialog.IsActive = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.TakeAll(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStackAll()
    {
        if (m_currentContainer == null || Player.m_localPlayer == null) return;
        SetupDragItem(null, null, 1);
        m_currentContainer.StackAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDropOutside()
    {
        if (m_dragGo == null || Player.m_localPlayer == null) return;
        Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    /// <summary>Das gewählte Rezept: für jede Zutat eine Zeile "vorhanden/nötig".</summary>
    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        foreach (GameObject row in m_recipeRequirementList) Object.Destroy(row);
        m_recipeRequirementList.Clear();
        int quality = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            var row = new GameObject("Requirement", typeof(RectTransform), typeof(Text));
            row.transform.SetParent(transform, false);
            SetupRequirement(row.transform, req, Player.m_localPlayer, true, quality);
            m_recipeRequirementList.Add(row);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        int need = req.GetAmount(quality);
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        Text text = elementRoot.GetComponent<Text>();
        text.text = $"{have}/{need}";
        text.color = have < need ? new Color(1f, 0f, 0f) : Color.white;
        return have >= need;
    }

    /// <summary>Herstellen oder Verbessern nach dem gewählten Rezept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, 1)) return;
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        m_craftRecipe.GetAmount(quality, out _, out _);
        ItemDrop.ItemData made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        made.m_quality = quality;
        made.m_stack = m_craftRecipe.m_amount;
        made.m_durability = made.GetMaxDurability();
        made.m_crafterID = player.GetPlayerID();
        made.m_crafterName = player.GetPlayerName();
        made.m_customData = new Dictionary<string, string>();
        if (m_craftUpgradeItem != null)
        {
            Vector2i pos = m_craftUpgradeItem.m_gridPos;
            player.UnequipItem(m_craftUpgradeItem);
            inventory.RemoveItem(m_craftUpgradeItem);
            inventory.AddItem(made, made.m_stack, pos.x, pos.y, true);
            m_craftUpgradeItem = null;
        }
        else if (!inventory.AddItem(made)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
    }
}
