// Stand-in für die Welt, die sonst Valheim lädt: die Prefabs (Gegenstände, Bauteile, Bäume, Setzlinge, Stationen),
// ZNet als Server, Game, ObjectDB, ZNetScene, die Oberfläche und der lokale Spieler.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds a test world in one call to Start. Start copies the German names from Words into
/// Localization and creates ZNet with the server flag and the game and HUD objects. It then keeps
/// ObjectDB and ZNetScene inactive while the helpers create and register prefabs. Item adds to
/// ObjectDB only, so items made before the AddRange into ZNetScene are the ones the scene knows.
/// Prefab, Piece, Tree and Sapling add to ZNetScene, while Child only parents an object. Start then
/// activates both, spawns a Player at the origin, marks it local and returns it.
/// </summary>
public static class World
{
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["item_wood"] = "Holz", ["item_stone"] = "Stein", ["item_resin"] = "Harz", ["item_copperore"] = "Kupfererz",
        ["item_copper"] = "Kupfer", ["item_coal"] = "Kohle", ["item_honey"] = "Honig", ["item_sap"] = "Saft",
        ["item_meat_raw"] = "Rohes Fleisch", ["item_meat_cooked"] = "Gebratenes Fleisch", ["item_deerhide"] = "Hirschleder",
        ["item_meadbasetasty"] = "Metgrundlage", ["item_meadtasty"] = "Met", ["item_chest_leather"] = "Lederwams",
        ["item_shield_wood"] = "Holzschild", ["item_axe_stone"] = "Steinaxt", ["item_hammer"] = "Hammer",
        ["item_arrow_wood"] = "Holzpfeil", ["item_belt"] = "Gürtel", ["piece_chestwood"] = "Holzkiste",
        ["piece_tombstone"] = "Grabstein", ["piece_smelter"] = "Schmelzofen", ["piece_beehive"] = "Bienenstock",
        ["piece_sapcollector"] = "Saftzapfer", ["piece_chest"] = "Verstärkte Kiste", ["msg_cantopen"] = "Du kannst das nicht öffnen", ["msg_inuse"] = "In Benutzung",
        ["msg_itsfull"] = "Es ist voll", ["piece_container_open"] = "Öffnen", ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Umschalt",
    };

    /// <summary>Startet die Welt: Server (oder Client), Prefabs, Oberfläche und den lokalen Spieler.</summary>
    public static Player Start(bool server = true)
    {
        foreach (var pair in Words) Localization.instance.m_translations[pair.Key] = pair.Value;

        new GameObject("_ZNet").AddComponent<ZNet>().m_isServer = server;
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<Chat>();
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();

        // ObjectDB und ZNetScene wachen erst auf, wenn ihre Listen gefüllt sind, wie aus der Szene geladen.
        var db = new GameObject("_ObjectDB");
        db.SetActive(false);
        ObjectDB objects = db.AddComponent<ObjectDB>();
        var scene = new GameObject("_ZNetScene");
        scene.SetActive(false);
        ZNetScene zns = scene.AddComponent<ZNetScene>();

        ItemDrop wood = Item(objects, "Wood", "$item_wood", 50);
        Item(objects, "Stone", "$item_stone", 50);
        Item(objects, "Resin", "$item_resin", 50);
        ItemDrop ore = Item(objects, "CopperOre", "$item_copperore", 30);
        ItemDrop copper = Item(objects, "Copper", "$item_copper", 30);
        ItemDrop coal = Item(objects, "Coal", "$item_coal", 50);
        ItemDrop honey = Item(objects, "Honey", "$item_honey", 50);
        ItemDrop sap = Item(objects, "Sap", "$item_sap", 50);
        ItemDrop meat = Item(objects, "RawMeat", "$item_meat_raw", 20);
        ItemDrop cooked = Item(objects, "CookedMeat", "$item_meat_cooked", 20, ItemDrop.ItemData.ItemType.Consumable);
        ItemDrop hide = Item(objects, "DeerHide", "$item_deerhide", 50);
        ItemDrop meadBase = Item(objects, "MeadBaseTasty", "$item_meadbasetasty", 10);
        ItemDrop mead = Item(objects, "MeadTasty", "$item_meadtasty", 10, ItemDrop.ItemData.ItemType.Consumable);
        ItemDrop chestArmor = Item(objects, "ArmorLeatherChest", "$item_chest_leather", 1, ItemDrop.ItemData.ItemType.Chest);
        chestArmor.m_itemData.m_shared.m_maxQuality = 4;
        Item(objects, "ShieldWood", "$item_shield_wood", 1, ItemDrop.ItemData.ItemType.Shield);
        Item(objects, "AxeStone", "$item_axe_stone", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Item(objects, "Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        Item(objects, "ArrowWood", "$item_arrow_wood", 100, ItemDrop.ItemData.ItemType.Ammo).m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        Item(objects, "BeltStrength", "$item_belt", 1, ItemDrop.ItemData.ItemType.Utility);
        objects.m_recipes.Add(new Recipe
        {
            name = "Recipe_ArmorLeatherChest", m_item = chestArmor,
            m_resources = new[] { new Piece.Requirement { m_resItem = hide, m_amount = 6, m_amountPerLevel = 2 } },
        });
        zns.m_prefabs.AddRange(objects.m_items);

        GameObject chest = Piece(zns, "piece_chest_wood", "$piece_chestwood");
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 2;
        Container reinforced = Piece(zns, "piece_chest", "$piece_chest").AddComponent<Container>();
        reinforced.m_name = "$piece_chest";
        reinforced.m_width = 6;
        reinforced.m_height = 4;
        GameObject grave = Prefab(zns, "Player_tombstone");
        Container graveBox = grave.AddComponent<Container>();
        graveBox.m_name = "$piece_tombstone";
        graveBox.m_width = 8;
        graveBox.m_height = 4;
        graveBox.m_checkGuardStone = false;
        grave.AddComponent<TombStone>();
        Piece(zns, "piece_workbench", "$piece_workbench").AddComponent<CraftingStation>().m_name = "$piece_workbench";
        Piece(zns, "guard_stone", "$piece_guardstone").AddComponent<PrivateArea>().m_radius = 32f;
        Piece(zns, "wood_wall", "$piece_woodwall").GetComponent<Piece>().m_resources =
            new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };

        GameObject smelterGo = Piece(zns, "smelter", "$piece_smelter");
        Smelter smelter = smelterGo.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_fuelItem = coal;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
        smelter.m_addOreSwitch = Child(smelterGo, "add_ore").AddComponent<Switch>();
        smelter.m_addWoodSwitch = Child(smelterGo, "add_fuel").AddComponent<Switch>();
        smelter.m_emptyOreSwitch = Child(smelterGo, "empty").AddComponent<Switch>();
        Beehive hive = Piece(zns, "piece_beehive", "$piece_beehive").AddComponent<Beehive>();
        hive.m_name = "$piece_beehive";
        hive.m_honeyItem = honey;
        SapCollector tap = Piece(zns, "piece_sapcollector", "$piece_sapcollector").AddComponent<SapCollector>();
        tap.m_name = "$piece_sapcollector";
        tap.m_spawnItem = sap;
        Piece(zns, "fire_pit", "$piece_firepit").AddComponent<Fireplace>().m_fuelItem = wood;
        Piece(zns, "piece_cookingstation", "$piece_cookingstation").AddComponent<CookingStation>()
            .m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = cooked });
        Piece(zns, "fermenter", "$piece_fermenter").AddComponent<Fermenter>()
            .m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase, m_to = mead });

        // Bäume mit Stumpf; Buche und Kiefer haben einen Setzling, die Eiche nicht, ihr Stumpf hat einen eigenen Hover.
        GameObject beech = Tree(zns, "Beech1", Prefab(zns, "BeechStub"));
        GameObject pine = Tree(zns, "Pine_tree", Prefab(zns, "Pinetree_01_Stub"));
        GameObject oakStub = Prefab(zns, "OakStub");
        oakStub.AddComponent<HoverText>().m_text = "$prop_stump";
        Tree(zns, "Oak1", oakStub);
        Sapling(zns, "Beech_Sapling", 3000f, 5000f, beech);
        Sapling(zns, "PineTree_Sapling", 3000f, 5000f, pine);

        GameObject playerPrefab = Prefab(zns, "Player");
        playerPrefab.AddComponent<Player>();

        db.SetActive(true);
        scene.SetActive(true);

        Player player = UnityEngine.Object.Instantiate(playerPrefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        return player;
    }

    private static ItemDrop Item(ObjectDB db, string name, string title, int stack, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        GameObject prefab = GameObject.CreatePrefab(name, typeof(ZNetView));
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = title, m_maxStackSize = stack, m_itemType = type };
        drop.m_itemData.m_dropPrefab = prefab;
        db.m_items.Add(prefab);
        return drop;
    }

    private static GameObject Prefab(ZNetScene scene, string name)
    {
        GameObject prefab = GameObject.CreatePrefab(name, typeof(ZNetView));
        scene.m_prefabs.Add(prefab);
        return prefab;
    }

    // Ein Bauteil: mit Collider auf der Ebene "piece" und einem Renderer zum Einfärben.
    private static GameObject Piece(ZNetScene scene, string name, string title)
    {
        GameObject prefab = Prefab(scene, name);
        prefab.layer = LayerMask.NameToLayer("piece");
        prefab.AddComponent<Piece>().m_name = title;
        prefab.AddComponent<BoxCollider>();
        prefab.AddComponent<MeshRenderer>();
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = GameObject.CreatePrefab(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static GameObject Tree(ZNetScene scene, string name, GameObject stub)
    {
        GameObject prefab = Prefab(scene, name);
        prefab.layer = LayerMask.NameToLayer("static_solid");
        TreeBase tree = prefab.AddComponent<TreeBase>();
        tree.m_stubPrefab = stub;
        return prefab;
    }

    private static void Sapling(ZNetScene scene, string name, float min, float max, GameObject grown)
    {
        Plant plant = Prefab(scene, name).AddComponent<Plant>();
        plant.m_growTime = min;
        plant.m_growTimeMax = max;
        plant.m_grownPrefabs = new[] { grown };
    }
}
