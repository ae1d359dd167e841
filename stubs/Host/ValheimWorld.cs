// Stand-in für Valheims Welt-Klassen (Spieler, Kisten, Grabstein, Bauteile, Schutzzonen, Bäume, Schmelzofen,
// Bienenstock, Saftzapfer, Feuer, Kochstelle, Gärbottich, Game): schlichtes Verhalten, wo ein Job hindurchläuft.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Gives the world objects only enough behaviour for a job to run through them. Most keep their
/// state in their ZNetView's ZDO and read it back on each call. Actions such as opening a container
/// or extracting honey go as RPCs to the ZDO owner. Repeating timers started in Awake drive the
/// smelter, beehive, sap collector, container reload and fermenter.
/// </summary>
public class EffectList
{
    /// <summary>
    /// Spawns nothing and always returns an empty array, whereas the game's EffectList instantiates
    /// its effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
        => new GameObject[0];
}

public class PlayerProfile
{
    private readonly long id;
    private readonly string name;
    public PlayerProfile(long id, string name) { this.id = id; this.name = name; }
    public long GetPlayerID() => id;
    public string GetName() => name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    /// <summary>
    /// Every profile starts with the same fixed ID and name instead of one loaded for the player.
    /// </summary>
    public PlayerProfile m_playerProfile = new PlayerProfile(1001L, "Sigrun");
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public int m_attacks;

    public Inventory GetInventory() => m_inventory;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.ContainsItem(item);
    public void EquipItem(ItemDrop.ItemData item) => item.m_equipped = item.IsEquipable();
    public void UnequipItem(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // Only counts the call and always reports success, while the game's StartAttack first
        // checks the equipped weapon, stamina and the character's current state.
        m_attacks++;
        return true;
    }

    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!item.IsEquipable()) return;
        if (item.m_equipped) UnequipItem(item); else EquipItem(item);
        inventory.Changed();
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || !inventory.ContainsItem(item)) return false;
        UnequipItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name = "";
        public float m_time;
    }

    public List<Food> m_foods = new List<Food>();
    public GameObject m_hovering;
    public Piece m_buildPiece;
    public long m_playerID;
    public string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_buildPiece != null;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        m_playerID = profile.GetPlayerID();
        m_playerName = profile.GetName();
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateFood(Time.deltaTime, false);
        bool takeInput = !InventoryGui.IsVisible() && !Jotunn.Managers.GUIManager.IsInputBlocked;
        if (InPlaceMode()) UpdatePlacement(takeInput, Time.deltaTime);
        else if (takeInput && Input.GetMouseButtonDown(0)) StartAttack(null, false);
    }

    /// <summary>Essen verliert mit der Spielzeit an Dauer, abgelaufenes fällt weg.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
    }

    /// <summary>Im Baumodus setzt ein Linksklick das gewählte Bauteil vor den Spieler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && Input.GetMouseButtonDown(0) && m_buildPiece != null)
            PlacePiece(m_buildPiece, transform.position + transform.forward * 2f);
    }

    public Piece PlacePiece(Piece piece, Vector3 position)
    {
        if (!HaveRequirements(piece, RequirementMode.CanBuild)) return null;
        ConsumeResources(piece.m_resources, 0);
        Piece placed = Instantiate(piece.gameObject, position, Quaternion.identity).GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        return placed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            int need = req.GetAmount(qualityLevel) * amount;
            if (discover) { if (m_inventory.HaveItem(req.m_resItem.m_itemData.m_shared.m_name)) continue; return false; }
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild ? m_inventory.CountItems(name) < req.m_amount : !m_inventory.HaveItem(name)) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>Bei einem Rezept "nur eine Zutat": die erste Zutat, von der genug da ist.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            int need = req.GetAmount(qualityLevel) * craftMultiplier;
            if (inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) continue;
            amount = need;
            extraAmount = 0;
            return inventory.GetItem(req.m_resItem.m_itemData.m_shared.m_name);
        }
        amount = extraAmount = 0;
        return null;
    }

    /// <summary>Der Tod: das ganze Inventar kommt an seinen Plätzen in einen Grabstein.</summary>
    public TombStone CreateTombStone()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
        GameObject grave = Instantiate(prefab, transform.position, transform.rotation);
        Container container = grave.GetComponent<Container>();
        foreach (ItemDrop.ItemData item in m_inventory.m_inventory.ToList())
        {
            UnequipItem(item);
            container.GetInventory().m_inventory.Add(item);
        }
        m_inventory.m_inventory.Clear();
        m_inventory.Changed();
        container.GetInventory().Changed();
        TombStone tomb = grave.GetComponent<TombStone>();
        tomb.Setup(GetPlayerName(), GetPlayerID());
        return tomb;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public void SetCreator(long uid)
    {
        m_creator = uid;
        m_nview?.GetZDO()?.Set(ZDOVars.s_creator, uid);
    }
}

/// <summary>Der Wächterstein: innerhalb seines Radius hat nur der Erbauer Zugriff.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public ZNetView m_nview;
    public Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
        if (m_nview.GetZDO() != null && m_nview.GetZDO().GetInt(ZDOVars.s_enabled, -1) < 0) SetEnabled(true);
    }
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    /// <summary>
    /// Only the ward's creator counts here; the game's ward also grants access to players its owner
    /// has added to a permitted list.
    /// </summary>
    public bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return m_piece == null || m_piece.GetCreator() == id;
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                if (flash) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        return true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);
    public float GetStationBuildRange() => m_rangeBuild;
}

/// <summary>Eine Kiste: Inventar im ZDO, Öffnen, Alles nehmen und Stapeln über RPCs beim Besitzer.</summary>
public class Container : MonoBehaviour, Hoverable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse;
    public uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
        Load();
        InvokeRepeating(nameof(CheckForChanges), 1f, 1f);
    }

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview.IsOwner()) return;
        Save();
    }

    private void CheckForChanges()
    {
        if (!m_nview.IsValid()) return;
        Load();
        if (!m_nview.IsOwner()) m_inUse = m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); } finally { m_loading = false; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || m_piece == null || m_piece.GetCreator() == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string empty = m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return Localization.instance.Localize(m_name + empty + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if ((m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) || !CheckAccess(playerID))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RPC_RequestOpen", playerID);
        return true;
    }


    // Beim Besitzer: wer nicht darf oder wenn ein anderer sie offen hat, bekommt eine Absage.
    private bool Grant(long uid, long playerID) => CheckAccess(playerID) && !(IsInUse() && uid != ZNet.GetUID());

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = Grant(uid, playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public bool TakeAll(Humanoid character)
    {
        long playerID = Game.instance.GetPlayerProfile().GetPlayerID();
        if (!CheckAccess(playerID)) return false;
        m_nview.InvokeRPC("RPC_RequestTakeAll", playerID);
        return true;
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = Grant(uid, playerID);
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_TakeAllResponse", granted);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public void StackAll()
    {
        m_nview.InvokeRPC("RPC_RequestStack", Game.instance.GetPlayerProfile().GetPlayerID());
    }

    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.InvokeRPC(uid, "RPC_StackResponse", Grant(uid, playerID));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
    }

    /// <summary>Die Kiste wird abgerissen: der Inhalt fällt heraus.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_nview.IsOwner())
        {
            foreach (ItemDrop.ItemData item in m_inventory.m_inventory.ToList())
                ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
            m_inventory.m_inventory.Clear();
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
    public long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner);
    public bool IsOwner() => GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
}

public class HitData
{
    public float m_damage;
    public Vector3 m_dir = Vector3.forward;
}

public class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growTime = 10f;
    public float m_growTimeMax = 20f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

/// <summary>Ein Baum: gefällt fällt er als Stamm und hinterlässt seinen Stumpf.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public ZNetView m_nview;
    public float m_growStarted = -1f;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health > 0f) return;
        SpawnLog(hit.m_dir);
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null) Instantiate(m_logPrefab, transform.position + Vector3.up, transform.rotation);
        if (m_stubPrefab == null) return;
        GameObject stub = Instantiate(m_stubPrefab, transform.position, transform.rotation);
        stub.GetComponent<ZNetView>()?.SetLocalScale(transform.localScale);
    }

    /// <summary>Der Baum wächst sichtbar heran.</summary>
    public void Grow() => m_growStarted = Time.time;
}

public class Switch : MonoBehaviour, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
        => !hold && m_onUse != null && m_onUse(this, character, null);


    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
}

/// <summary>Schmelzofen: Erz und Brennstoff in der Warteschlange (ZDO item0.., queued, fuel), das Ergebnis stapelt sich am Auslass.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_addOreSwitch) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        if (m_emptyOreSwitch) { m_emptyOreSwitch.m_onUse = OnEmpty; m_emptyOreSwitch.m_onHover = () => Localization.instance.Localize(m_name); }
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    public ItemConversion GetItemConversion(string itemName) => m_conversion.FirstOrDefault(c => c.m_from.gameObject.name == itemName);
    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    public void QueueOre(string name, bool cheated)
    {
        int count = GetQueueSize();
        m_nview.GetZDO().Set("item" + count, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, count + 1);
    }

    private string RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = GetQueueSize();
        if (count == 0) return "";
        string first = zdo.GetString("item0");
        for (int i = 1; i < count; i++) zdo.Set("item" + (i - 1), zdo.GetString("item" + i));
        zdo.Set(ZDOVars.s_queued, count - 1);
        return first;
    }

    private string OnHoverAddOre() => Localization.instance.Localize($"{m_name} ( {GetQueueSize()}/{m_maxOre} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
    private string OnHoverAddFuel() => Localization.instance.Localize($"{m_name} ( {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");

    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= user.GetInventory().m_inventory.FirstOrDefault(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
        if (item == null || !IsItemAllowed(item.m_dropPrefab.name) || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        QueueOre(item.m_dropPrefab.name, false);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
        return true;
    }

    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel) || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        SetFuel(GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation, transform);
        return true;
    }

    private bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        ZDO zdo = m_nview.GetZDO();
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount <= 0) return false;
        string ore = zdo.GetString(ZDOVars.s_spawnOre);
        zdo.Set(ZDOVars.s_spawnOre, "");
        zdo.Set(ZDOVars.s_spawnAmount, 0);
        Spawn(ore, amount);
        return true;
    }

    /// <summary>Jede Sekunde beim Besitzer: mit Erz und Brennstoff wird gebacken, Fertiges sammelt sich am Auslass.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (GetQueueSize() == 0 || (m_fuelItem != null && GetFuel() < m_fuelPerProduct)) return;
        // Adds exactly one second per tick whatever time really passed, while the game's smelter
        // measures elapsed network time between updates.
        float acc = zdo.GetFloat(ZDOVars.s_accTime) + 1f;
        if (acc < m_secPerProduct) { zdo.Set(ZDOVars.s_accTime, acc); return; }
        zdo.Set(ZDOVars.s_accTime, 0f);
        string ore = RemoveOneOre();
        if (m_fuelItem != null) SetFuel(GetFuel() - m_fuelPerProduct);
        string waiting = zdo.GetString(ZDOVars.s_spawnOre);
        int amount = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (amount > 0 && waiting != ore) { Spawn(waiting, amount); amount = 0; }
        zdo.Set(ZDOVars.s_spawnOre, ore);
        zdo.Set(ZDOVars.s_spawnAmount, amount + 1);
    }

    /// <summary>Das Ergebnis zu diesem Erz als Stapel vor den Ofen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null) return;
        ItemDrop drop = Instantiate(conversion.m_to.gameObject, transform.position + transform.forward, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = stack;
    }
}

/// <summary>Bienenstock: Honig sammelt sich über die Zeit, Entnehmen legt ihn vor den Stock.</summary>
public class Beehive : MonoBehaviour, Hoverable
{
    public string m_name = "Beehive";
    public int m_maxHoney = 4;
    public float m_secPerUnit = 60f;
    public ItemDrop m_honeyItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateBees), 0f, m_secPerUnit);
    }

    private void UpdateBees()
    {
        // Adds one level per interval with no biome or cover check, both of which the game's
        // beehive applies before producing honey.
        if (m_nview.IsOwner() && GetHoneyLevel() < m_maxHoney) m_nview.GetZDO().Set(ZDOVars.s_level, GetHoneyLevel() + 1);
    }

    public int GetHoneyLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);
    public void Extract() => m_nview.InvokeRPC("RPC_Extract");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        ItemDrop.DropItem(m_honeyItem.m_itemData, level, transform.position + Vector3.up, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0) return false;
        Extract();
        return true;
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize($"{m_name} ( {GetHoneyLevel()}/{m_maxHoney} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_beehive_extract");
    public string GetHoverName() => m_name;
}

/// <summary>Saftzapfer: wie der Bienenstock, mit Saft.</summary>
public class SapCollector : MonoBehaviour, Hoverable
{
    public string m_name = "SapCollector";
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    public ItemDrop m_spawnItem;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateTick), 0f, m_secPerUnit);
    }

    private void UpdateTick()
    {
        if (m_nview.IsOwner() && GetLevel() < m_maxLevel) m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() + 1);
    }

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level);
    public void Extract() => m_nview.InvokeRPC("RPC_Extract");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (level <= 0) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        ItemDrop.DropItem(m_spawnItem.m_itemData, level, transform.position + Vector3.up, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetLevel() <= 0) return false;
        Extract();
        return true;
    }


    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize($"{m_name} ( {GetLevel()}/{m_maxLevel} )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_sapcollector_extract");
    public string GetHoverName() => m_name;
}

/// <summary>Feuerstelle: Benutzen legt ein Stück Brennstoff aus dem Inventar nach.</summary>
public class Fireplace : MonoBehaviour, Hoverable
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// Fuel only ever rises here through Interact; nothing burns it down over time as the game's
    /// fireplace does.
    /// </summary>
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() > m_maxFuel - 1f || !user.GetInventory().HaveItem(fuel))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( {GetFuel():0}/{m_maxFuel:0} )");
    public string GetHoverName() => m_name;
}

/// <summary>Kochstelle: Benutzen legt etwas Kochbares aus dem Inventar auf.</summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    public readonly List<string> m_cooking = new List<string>();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
        => m_conversion.Select(c => inventory.GetItem(c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
        if (item == null)
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        // Items go into a local list that no peer shares and that never finishes cooking; the game
        // keeps cooking slots in the ZDO.
        m_cooking.Add(item.m_shared.m_name);
        return true;
    }

}

/// <summary>Gärbottich: nimmt eine Zutat auf und gärt sie; SlowUpdate sieht regelmäßig nach.</summary>
public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Fermenter";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) InvokeRepeating(nameof(SlowUpdate), 2f, 2f);
    }

    public string GetContent() => m_nview.GetZDO().GetString(ZDOVars.s_content);
    public bool IsEmpty() => GetContent().Length == 0;
    public void SetContent(string prefab) => m_nview.GetZDO().Set(ZDOVars.s_content, prefab);

    /// <summary>
    /// The body is empty, so content never ferments; the game's fermenter advances and finishes
    /// fermentation in this update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlowUpdate() { }
}
