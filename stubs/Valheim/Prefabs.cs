// Stand-in for the game's assets: the vanilla prefabs the plug-in names (config defaults included) plus one of each
// piece a rule works on. Made once per process, like assets; each world's ZNetScene and ObjectDB list them again.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SharedData = ItemDrop.ItemData.SharedData;

internal static class Prefabs
{
    const int Character = 9, Piece = 10, Item = 12, SmokeLayer = 29;

    static List<GameObject> s_all;
    static List<Recipe> s_recipes;

    public static List<GameObject> All
    {
        get
        {
            if (s_all == null) Build();
            return s_all;
        }
    }

    public static List<Recipe> Recipes
    {
        get
        {
            if (s_all == null) Build();
            return s_recipes;
        }
    }

    static GameObject Make(string name, int layer, Vector3? colliderSize, params Type[] components)
    {
        var go = new GameObject(name) { layer = layer };
        go.MarkAsset();
        go.AddComponent<ZNetView>();
        foreach (Type type in components) go.AddComponent(type);
        if (colliderSize is { } size)
        {
            // Unity's Collider is an abstract base with no size or center; those belong to
            // BoxCollider, and Unity's AddComponent cannot add the abstract Collider, unlike this
            // stub.
            var collider = go.AddComponent<Collider>();
            collider.size = size;
            collider.center = new Vector3(0f, size.y / 2f, 0f);
        }
        s_all.Add(go);
        return go;
    }

    static T Child<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.transform.localPosition = Vector3.up;
        return go.AddComponent<T>();
    }

    static ItemDrop MakeItem(string name, SharedData shared = null)
    {
        GameObject go = Make(name, Item, new Vector3(0.3f, 0.3f, 0.3f), typeof(ItemDrop));
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = shared ?? new SharedData();
        if (drop.m_itemData.m_shared.m_name == "") drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_dropPrefab = go;
        return drop;
    }

    static T Make<T>(string name, int layer = Piece, Vector3? colliderSize = null, params Type[] more) where T : Component
    {
        var types = new List<Type> { typeof(T) };
        types.AddRange(more);
        return Make(name, layer, colliderSize, types.ToArray()).GetComponent<T>();
    }

    static Piece.Requirement Requirement(ItemDrop item, int amount) => new() { m_resItem = item, m_amount = amount };

    static void Build()
    {
        s_all = new List<GameObject>();
        var items = new Dictionary<string, ItemDrop>();
        foreach (string name in new[] { "Wood", "RoundLog", "FineWood", "ElderBark", "Blackwood", "Frostwood", "Coal", "Stone", "Flint", "Resin", "Guck", "Iron", "BoneFragments", "chest_hildir1" })
            items[name] = MakeItem(name);
        items["Ruby"] = MakeItem("Ruby", new SharedData { m_value = 20 });
        items["Ironpit"] = MakeItem("Ironpit", new SharedData { m_teleportable = false });
        items["CryptKey"] = MakeItem("CryptKey", new SharedData { m_teleportable = false, m_maxStackSize = 1 });
        items["SpearChitin"] = MakeItem("SpearChitin", new SharedData { m_itemType = ItemType.OneHandedWeapon, m_damage = 5f, m_maxStackSize = 1, m_useDurability = true });
        items["Club"] = MakeItem("Club", new SharedData { m_itemType = ItemType.OneHandedWeapon, m_damage = 10f, m_maxStackSize = 1, m_useDurability = true, m_maxQuality = 4, m_breakChance = 0.5f });
        items["Torch"] = MakeItem("Torch", new SharedData { m_itemType = ItemType.Torch, m_maxStackSize = 1, m_useDurability = true });
        items["BoltBone"] = MakeItem("BoltBone", new SharedData { m_itemType = ItemType.Ammo, m_maxStackSize = 100 });
        items["TrophyGreyling"] = MakeItem("TrophyGreyling", new SharedData { m_itemType = ItemType.Trophy });

        s_recipes = new List<Recipe>();
        foreach (var (item, resources) in new[] { ("Torch", new[] { ("Wood", 1), ("Resin", 1) }), ("Club", new[] { ("Wood", 6) }) })
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item;
            recipe.m_item = items[item];
            recipe.m_resources = Array.ConvertAll(resources, r => Requirement(items[r.Item1], r.Item2));
            s_recipes.Add(recipe);
        }

        // Creatures and the player.
        var player = Make<Player>("Player", Character, new Vector3(0.5f, 1.8f, 0.5f));
        player.m_name = "Player";
        foreach (string name in new[] { "Greyling", "Troll", "Skeleton" })
        {
            var creature = Make<Character>(name, Character, new Vector3(0.8f, 1.6f, 0.8f), typeof(MonsterAI), typeof(CharacterDrop));
            creature.m_name = "$enemy_" + name.ToLowerInvariant();
            creature.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = items["Resin"].gameObject });
        }
        Make<Character>("odin", Character, new Vector3(1f, 2.5f, 1f)).m_name = "$npc_odin";

        // Fires, smelters, stations.
        var firePit = Make<Fireplace>("fire_pit", Piece, new Vector3(2f, 0.5f, 2f), typeof(Piece), typeof(WearNTear));
        firePit.m_fuelItem = items["Wood"];
        firePit.m_startFuel = 2f;
        firePit.GetComponent<Piece>().m_resources = new[] { Requirement(items["Stone"], 5), Requirement(items["Wood"], 2) };
        var candle = Make<Fireplace>("Candle_resin", Piece, null, typeof(Piece));
        candle.m_fuelItem = items["Resin"];
        candle.m_maxFuel = 2f;
        candle.m_startFuel = 2f;
        candle.m_canRefill = false;
        candle.m_canTurnOff = true;
        var kiln = Make<Smelter>("charcoal_kiln", Piece, null, typeof(Piece));
        kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = items["Wood"], m_to = items["Coal"] });
        kiln.m_addOreSwitch = Child<Switch>(kiln.gameObject, "add_wood");
        kiln.m_emptyOreSwitch = Child<Switch>(kiln.gameObject, "empty");
        var oven = Make<CookingStation>("piece_oven", Piece, null, typeof(Piece));
        oven.m_fuelItem = items["Wood"];
        oven.m_addFuelSwitch = Child<Switch>(oven.gameObject, "add_fuel");
        Make<CraftingStation>("forge", Piece, null, typeof(Piece)).m_name = "$piece_forge";

        // Doors, containers, wards, defences.
        Make<Door>("sunken_crypt_gate").m_keyItem = items["CryptKey"];
        Make<Container>("Player_tombstone", Piece, null, typeof(TombStone)).m_name = "$piece_tombstone";
        Make<Container>("CargoCrate", Piece, null, typeof(Destructible)).m_name = "$ship_cargo";
        Make<Container>("piece_chest_wood", Piece, null, typeof(Piece));
        Make<PrivateArea>("guard_stone", Piece, null, typeof(Piece));
        var shield = Make<ShieldGenerator>("piece_shieldgenerator", Piece, null, typeof(Piece));
        shield.m_fuelItem = items["BoneFragments"];
        shield.m_addFuelSwitch = Child<Switch>(shield.gameObject, "add_fuel");
        var turret = Make<Turret>("piece_turret", Piece, null, typeof(Piece));
        turret.m_turretBody = new GameObject("body");
        turret.m_turretBody.transform.SetParent(turret.transform);
        turret.m_eye = new GameObject("eye");
        turret.m_eye.transform.SetParent(turret.m_turretBody.transform);
        Make<Piece>("iron_grate", Piece, new Vector3(2f, 0.2f, 2f));
        Make<Piece>("wood_wall_roof", Piece, new Vector3(2f, 0.2f, 2f));
        Make<Smoke>("smoke", SmokeLayer, new Vector3(0.5f, 0.5f, 0.5f));

        // Progression: traders, a boss stone, an object shown by a key.
        var hildir = Make<Trader>("Hildir", Character);
        hildir.m_useItems.Add(new Trader.TraderUseItem { m_prefab = items["chest_hildir1"], m_setsGlobalKey = "hildir1" });
        hildir.m_items.Add(new Trader.TradeItem { m_prefab = items["Torch"], m_price = 50, m_requiredGlobalKey = "hildir1" });
        Make<Trader>("Haldor", Character).m_items.Add(new Trader.TradeItem { m_prefab = items["Ruby"], m_price = 50 });
        Make<Trader>("BogWitch", Character);
        Make<BossStone>("BossStone_Eikthyr").m_globalKey = "defeated_eikthyr";
        Make<ConditionalObject>("hildir_quest_chest").m_globalKeyCondition = "hildir1";

        // The world's spawners.
        var spawnList = new SpawnSystemList();
        spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = s_all.Find(p => p.name == "Greyling"), m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest });
        spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = s_all.Find(p => p.name == "Troll"), m_biome = Heightmap.Biome.Meadows, m_requiredGlobalKey = "defeated_gdking", m_spawnAtDay = false, m_huntPlayer = true });
        spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = s_all.Find(p => p.name == "Skeleton"), m_biome = Heightmap.Biome.BlackForest, m_requiredGlobalKey = "defeated_eikthyr", m_spawnAtDay = false });
        spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = s_all.Find(p => p.name == "odin"), m_biome = Heightmap.Biome.Meadows, m_requiredGlobalKey = "defeated_bonemass" });
        Make<SpawnSystem>("SpawnSystem", 0).m_spawnLists.Add(spawnList);
    }
}
