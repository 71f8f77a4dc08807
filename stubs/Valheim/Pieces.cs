// Stand-in for the game's assembly: doors, fires, smelters, switches, containers, wards, shields, turrets and traders, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Visual and sound effects: the stand-in plays none.</summary>
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f) => Array.Empty<GameObject>();
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!HaveKey(character))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey " + m_keyItem.m_itemData.m_shared.m_name);
            return false;
        }
        ZDO zdo = m_nview.GetZDO();
        // The state flips between 0 and 1 and is written straight to the ZDO, with no RPC or owner
        // check. The game opens a door to 1 or -1 by the side the user stands on, and checks the
        // ward first when the door asks for it.
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }

    public bool HaveKey(Humanoid player) => m_keyItem == null || player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name);
}

public class Fireplace : MonoBehaviour
{
    public static readonly int s_solidRayMask = LayerMask.GetMask("Default", "piece");

    public ZNetView m_nview;
    public string m_name = "$piece_fire";
    public ItemDrop m_fuelItem;
    public float m_startFuel = 1f;
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public bool m_wet;
    /// <summary>Something solid right above the fire: the smoke can't leave and the fire goes out.</summary>
    public bool m_blocked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
        UpdateState();
    }

    float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool IsFuelEmpty() => GetFuel() <= 0f;

    void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        UpdateState();
    }

    void RPC_SetFuelAmount(long sender, float fuel)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
        UpdateState();
    }

    void RPC_ToggleOn(long sender)
    {
        m_nview.GetZDO().Set(ZDOVars.s_state, !m_nview.GetZDO().GetBool(ZDOVars.s_state));
        UpdateState();
    }

    /// <summary>
    /// Only the wet and blocked flags are refreshed. No fire or smoke object is turned on or off
    /// here, unlike the game's fireplace, which switches them by its fuel.
    /// </summary>
    public void UpdateState()
    {
        CheckWet();
        CheckUnderTerrain();
    }

    public string GetHoverText() => $"{m_name} ( $piece_fire_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} )";

    public void CheckWet() => m_wet = EnvMan.instance && EnvMan.instance.IsWet();

    public void CheckUnderTerrain() =>
        m_blocked = Physics.Raycast(transform.position + Vector3.up * 0.25f, Vector3.up, out RaycastHit hit, 0.5f, s_solidRayMask);

    /// <summary>Interact adds one fuel item from the inventory; a fire that can be turned off is toggled instead while it burns.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_canTurnOff && (alt || !m_canRefill))
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (m_infiniteFuel || !m_canRefill) return false;
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + fuelName);
            return false;
        }
        if (!user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuelName);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_fireadding " + fuelName);
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_infiniteFuel || !m_canRefill || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (Mathf.CeilToInt(GetFuel()) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore " + item.m_shared.m_name);
            return true;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public Callback m_onUse;
    public string m_hoverText = "";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);

    public string GetHoverText() => m_hoverText;
}

/// <summary>A smelter or kiln: ore (or wood) goes in through its switch; the queue and the fuel are kept in its ZDO.</summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new();
    public Switch m_addOreSwitch;
    public Switch m_emptyOreSwitch;
    public int m_maxOre = 10;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addOreSwitch) m_addOreSwitch.m_onUse = OnAddOre;
        if (m_emptyOreSwitch) m_emptyOreSwitch.m_onUse = OnEmpty;
    }

    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    public string GetQueuedOre(int index) => m_nview.GetZDO().GetString(("item" + index).GetStableHashCode());

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        m_conversion.Select(c => inventory.GetItem(c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);

    bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= FindCookableItem(user.GetInventory());
        if (item == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (m_conversion.All(c => c.m_from.m_itemData.m_shared.m_name != item.m_shared.m_name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        int queued = GetQueueSize();
        if (queued >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(("item" + queued).GetStableHashCode(), item.m_dropPrefab.name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, queued + 1);
        return true;
    }

    /// <summary>
    /// The queue count is set to zero and nothing is dropped. In the game this switch hands out the
    /// processed items and leaves the queued ore in place.
    /// </summary>
    bool OnEmpty(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        m_nview.GetZDO().Set(ZDOVars.s_queued, 0);
        return true;
    }
}

public class CookingStation : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public Switch m_addFuelSwitch;
    public int m_maxFuel = 10;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuelName || !user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    [Serializable]
    public class BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public List<BoundData> m_bounds;

    /// <summary>The piece's bounds are its colliders' boxes (half extents).</summary>
    void Awake() => m_bounds = gameObject.GetComponentsInChildren<Collider>()
        .Select(c => new BoundData { m_pos = c.transform.position + c.center, m_rot = c.transform.rotation, m_size = c.size * 0.5f }).ToList();
}

public class Smoke : MonoBehaviour
{
}

/// <summary>A ward: inside its radius only its creator has access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();

    public float m_radius = 32f;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    void OnDestroy() => m_allAreas.Remove(this);

    bool HaveLocalAccess() => Player.m_localPlayer && m_nview.GetZDO().GetLong(ZDOVars.s_creator) == Player.m_localPlayer.GetPlayerID();

    /// <summary>
    /// wardCheck is ignored here, and every listed ward counts as active. The game skips wards that
    /// are turned off and also gives access to the players a ward permits.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && !area.HaveLocalAccess())
            {
                if (flash && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
        return true;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "$piece_chest";
    public ZNetView m_nview;
    Inventory m_inventory;

    /// <summary>
    /// The inventory lives only in memory, at a fixed 4 by 2. The game's container sizes it from
    /// its fields and saves it in its ZDO.
    /// </summary>
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(4, 2);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The chest opens with no ward or in-use check, both of which the game makes before it opens a
    /// container.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }

    public string GetHoverText() => m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
}

public class TombStone : MonoBehaviour
{
    public Container m_container;

    void Awake() => m_container = GetComponent<Container>();

    public string GetHoverText() => "$piece_tombstone\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    /// <summary>An emptied tombstone goes away.</summary>
    public void UpdateDespawn()
    {
        if (m_container.GetInventory().NrOfItems() == 0) m_container.m_nview.Destroy();
    }
}

public class Destructible : MonoBehaviour
{
    public void Destroy() => GetComponent<ZNetView>().Destroy();
}

public class ShieldGenerator : MonoBehaviour
{
    static readonly List<ShieldGenerator> s_instances = new();

    public ZNetView m_nview;
    public EffectList m_fuelAddedEffects = new();
    public ItemDrop m_fuelItem;
    public Switch m_addFuelSwitch;
    public float m_radius = 10f;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        m_addFuelSwitch.m_onUse = OnAddFuel;
        m_addFuelSwitch.m_hoverText = "$piece_shieldgenerator\n[<color=yellow><b>$KEY_Use</b></color>] $piece_shieldgenerator_add";
    }

    void OnDestroy() => s_instances.Remove(this);

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;

    public static bool IsInsideShield(Vector3 point) =>
        s_instances.Any(s => s.GetFuel() > 0f && Vector3.Distance(s.transform.position, point) < s.m_radius);

    bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuelName = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuelName))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuelName);
            return false;
        }
        user.GetInventory().RemoveItem(fuelName, 1);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }
}

public class Turret : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_turretBody;
    public GameObject m_eye;
    public EffectList m_addAmmoEffect = new();
    public string m_name = "$piece_turret";
    public int m_maxAmmo = 40;
    public int m_maxConfigTargets = 1;
    public bool m_targetPlayers = true;
    public bool m_targetTamed = true;
    public bool m_targetEnemies = true;
    public bool m_returnAmmoOnDestroy = true;
    public List<ItemDrop> m_targetItems = new();
    public List<Character> m_targetCharacters = new();
    public string m_targetsText = "";
    public StringBuilder sb = new();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo);
    public string GetAmmoType() => m_nview.GetZDO().GetString(ZDOVars.s_ammoType);
    public bool HasAmmo() => GetAmmo() > 0;

    void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() + 1);
        m_nview.GetZDO().Set(ZDOVars.s_ammoType, name);
    }

    /// <summary>The trophies name the creatures to shoot: a trophy "TrophyX" targets the creature prefab "X".</summary>
    public void SetTargets()
    {
        m_targetCharacters = m_targetItems
            .Select(t => ZNetScene.instance.GetPrefab(t.name.Replace("Trophy", "")))
            .Where(p => p && p.GetComponent<Character>()).Select(p => p.GetComponent<Character>()).ToList();
        m_targetsText = string.Join(", ", m_targetCharacters.Select(c => c.m_name));
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        ItemDrop.ItemData ammo = character.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
        if (ammo == null)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_noturretammo");
            return false;
        }
        return UseItem(character, ammo);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
        {
            if (m_targetItems.Count >= m_maxConfigTargets) m_targetItems.RemoveAt(0);
            m_targetItems.Add(item.m_dropPrefab.GetComponent<ItemDrop>());
            SetTargets();
            return true;
        }
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return false;
        if (GetAmmo() >= m_maxAmmo || HasAmmo() && GetAmmoType() != item.m_dropPrefab.name)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    /// <summary>A destroyed turret gives back its ammo one bolt at a time.</summary>
    public void OnDestroyed()
    {
        if (!m_nview.IsOwner() || !m_returnAmmoOnDestroy || !HasAmmo()) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAmmoType());
        for (int i = 0; i < GetAmmo(); i++)
            Object.Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);
    }

    public string GetHoverText() => $"{m_name} ({GetAmmo()}/{m_maxAmmo})";
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
    }

    /// <summary>An item the trader takes, which sets a key (a quest hand-in).</summary>
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
        public string m_setsGlobalKey = "";
    }

    public List<TradeItem> m_items = new();
    public List<TraderUseItem> m_useItems = new();

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        TraderUseItem use = m_useItems.FirstOrDefault(u => u.m_prefab.m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (use == null) return false;
        user.GetInventory().RemoveOneItem(item);
        ZoneSystem.instance.SetGlobalKey(use.m_setsGlobalKey);
        return true;
    }

    public List<TradeItem> GetAvailableItems()
    {
        var available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
                available.Add(item);
        return available;
    }
}

public class BossStone : MonoBehaviour
{
    public string m_globalKey = "";
    public bool m_active;

    /// <summary>Lights the stone, which marks its boss as found.</summary>
    public void SetActivated(bool active, bool triggerEffect)
    {
        // triggerEffect is ignored, so no effect plays. The game plays the stone's activation
        // effect when this flag is set.
        m_active = active;
        if (active) ZoneSystem.instance.SetGlobalKey(m_globalKey);
    }
}

public class ConditionalObject : MonoBehaviour
{
    public string m_globalKeyCondition = "";

    public bool ShouldBeVisible() => string.IsNullOrEmpty(m_globalKeyCondition) || ZoneSystem.instance.GetGlobalKey(m_globalKeyCondition);
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;
        public bool m_huntPlayer;
    }

    public static readonly List<SpawnSystem> m_instances = new();

    public List<SpawnSystemList> m_spawnLists = new();

    void Awake() => m_instances.Add(this);

    void OnDestroy() => m_instances.Remove(this);

    public bool Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject creature = Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        BaseAI baseAI = creature.GetComponent<BaseAI>();
        if (baseAI is MonsterAI monsterAI) monsterAI.SetEventCreature(eventSpawner);
        if (baseAI != null && critter.m_huntPlayer) baseAI.SetHuntPlayer(true);
        return true;
    }
}
