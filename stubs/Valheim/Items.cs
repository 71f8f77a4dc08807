// Stand-in for the game's assembly: items, inventories, recipes, pieces and the inventory screen, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    float m_spawnTime;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
    }

    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);

    public static void OnCreateNew(ItemDrop item) => item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();

    /// <summary>Items left in the world despawn an hour after they were dropped.</summary>
    public void TimedDestruction()
    {
        if (!m_nview.IsOwner()) return;
        if (Time.time - m_spawnTime < 3600f) return;
        m_nview.Destroy();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public float m_upgradeRoll;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => m_shared.m_maxDurability + (m_quality - 1) * m_shared.m_durabilityPerLevel;

        public string GetTooltip(int stackOverride = -1)
        {
            var sb = new StringBuilder(m_shared.m_name);
            if (m_shared.m_useDurability) sb.Append($"\n$item_durability: {m_durability}/{GetMaxDurability()}");
            if (m_shared.m_canBeReparied && ObjectDB.instance.GetRecipe(this) is { } recipe)
                sb.Append($"\n$item_repairlevel: <color=orange>{recipe.m_minStationLevel}</color>");
            sb.Append($"\n$item_weight: {m_stack}");
            return sb.ToString();
        }

        public enum ItemType { None = 0, Material = 1, OneHandedWeapon = 3, Ammo = 9, Trophy = 13, Torch = 15 }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = { new() };
            public int m_maxStackSize = 50;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied;
            public bool m_teleportable = true;
            public float m_breakChance;
            public bool m_tamedOnly;
            public int m_value;
            public float m_damage;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public int m_width, m_height;
    public Action m_onChanged;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Adds a new item of the named item prefab.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_durability = item.GetMaxDurability();
        return AddItem(item, stack, -1, -1, true) ? item : null;
    }

    /// <summary>
    /// This stub ignores x, y and allowMerge, never merges into an existing stack and takes any
    /// amount as one item, unlike the game, which merges stacks up to the maximum stack size and
    /// places items in grid slots.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowMerge)
    {
        if (GetEmptySlots() <= 0) return false;
        item.m_stack = amount;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        Changed();
    }

    public void RemoveOneItem(ItemDrop.ItemData item)
    {
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
    }

    public void RemoveItem(string name, int amount)
    {
        for (ItemDrop.ItemData item; amount > 0 && (item = m_inventory.FirstOrDefault(i => i.m_shared.m_name == name)) != null; amount--)
            RemoveOneItem(item);
    }

    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));

    public int NrOfItems() => m_inventory.Count;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public bool m_noCraftOnlyUpgrade;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class ObjectDB
{
    public static ObjectDB instance { get; internal set; }

    public List<GameObject> m_items = Prefabs.All.Where(p => p.GetComponent<ItemDrop>()).ToList();
    public List<Recipe> m_recipes = new(Prefabs.Recipes);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>The inventory screen: the crafting panel (Forge of Potential refining), the PvP toggle and an open container.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public Toggle m_pvp = new();
    public InventoryGrid m_playerGrid = new();
    public ItemDrop.ItemData m_dragItem;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_upgradeSuccessChance = 0.5f;
    public string m_upgradeWarning = "";
    bool m_visible;

    void Awake() => instance = this;

    void OnDestroy() => instance = null;

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        m_dragItem = null;
    }

    public void Update()
    {
        if (!m_visible) m_dragItem = null;
    }

    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player.GetInventory().GetEmptySlots() <= 0)
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        DoCrafting(player);
    }

    /// <summary>Refines the item: the stored roll decides success; a failure may break it, or else costs two levels.</summary>
    public void DoCrafting(Player player)
    {
        int level = m_craftUpgradeItem.m_quality;
        ItemDrop.ItemData item = m_craftUpgradeItem;
        float roll = player.GetItemUpgradeChance(item);
        if (roll < m_upgradeSuccessChance)
        {
            item.m_quality = level + 1;
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_success");
            return;
        }
        if (UnityEngine.Random.value < item.m_shared.m_breakChance)
        {
            player.GetInventory().RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_broke");
            return;
        }
        item.m_quality = Mathf.Max(level - 2, 1);
        player.Message(MessageHud.MessageType.Center, "$msg_upgrader_failed");
    }

    public void UpdateRecipe(Player player, float dt)
    {
        m_upgradeWarning = m_craftUpgradeItem != null ? Localization.instance.Localize("$inventory_upgraderwarning") : "";
    }
}

public class InventoryGrid
{
    public Inventory m_inventory;
    /// <summary>Per slot: whether the no-teleport marker is drawn.</summary>
    public List<bool> m_noTeleport = new();

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        m_noTeleport.Clear();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            m_noTeleport.Add(!item.m_shared.m_teleportable);
    }
}
