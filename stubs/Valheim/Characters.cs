// Stand-in for the game's assembly: characters, the player, creature AI, drops and hits, in plain form.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public float m_damage;
}

public class Character : MonoBehaviour, IDestructible
{
    public static readonly int s_characterLayerMask = LayerMask.GetMask("character");

    public string m_name = "";
    public float m_health = 100f;
    public bool m_tamed;
    public ZNetView m_nview;
    public Collider m_collider;
    /// <summary>The messages shown to this character (the host reads them back).</summary>
    public List<string> m_messages = new();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<Collider>();
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true)
    {
        m_messages.Add(amount > 0 ? $"{msg} x{amount}" : msg);
        if (log) System.Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");
    }

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public virtual bool IsPVPEnabled() => false;

    /// <summary>
    /// In this stub the hit's damage is subtracted straight from m_health, unlike the game, where
    /// damage is sent to the owner of the character and reduced by resistances before health drops.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub always puts the item in the right hand and leaves any earlier item equipped,
    /// unlike the game, which chooses the slot from the item's type and unequips what was there.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || IsItemEquiped(item)) return false;
        m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_rightItem == item || m_leftItem == item);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    static long s_nextPlayerID;

    public bool m_pvp;
    public bool m_godMode;
    public long m_playerID;
    public HashSet<string> m_uniqueKeys = new();

    protected override void Awake()
    {
        base.Awake();
        m_playerID = ++s_nextPlayerID;
        s_players.Add(this);
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static int GetPlayersInRangeXZ(Vector3 point, float range) =>
        s_players.Count(p => new Vector3(p.transform.position.x - point.x, 0f, p.transform.position.z - point.z).magnitude < range);

    /// <summary>
    /// This stub's Update does nothing, unlike the game, where the player's Update runs its
    /// per-frame input and state handling.
    /// </summary>
    public void Update()
    {
    }

    public long GetPlayerID() => m_playerID;

    public override bool IsPVPEnabled() => m_pvp;

    public bool CanSwitchPVP() => true;

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
        Message(MessageHud.MessageType.Center, enabled ? "$msg_pvpon" : "$msg_pvpoff");
    }

    /// <summary>The refine roll stored on each item, so a retry gives the same result.</summary>
    public float GetItemUpgradeChance(ItemDrop.ItemData item) => item.m_upgradeRoll;

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;

    public void AddUniqueKey(string key) => m_uniqueKeys.Add(key);
    public bool HaveUniqueKey(string key) => m_uniqueKeys.Contains(key);

    public Heightmap.Biome GetCurrentBiome() => WorldGenerator.instance.GetBiome(transform.position);

    public void QueueUnequipAction(ItemDrop.ItemData item) => UnequipItem(item);

    public void ShowRemovedMessage(ItemDrop.ItemData item, int amount) =>
        Message(MessageHud.MessageType.TopLeft, "$msg_removed " + item.m_shared.m_name, amount, item.m_shared.m_icons.FirstOrDefault());
}

public class BaseAI : MonoBehaviour
{
    public bool m_huntPlayer;

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public bool HuntPlayer() => m_huntPlayer;
}

public class MonsterAI : BaseAI
{
    public bool m_eventCreature;

    public bool IsEventCreature() => m_eventCreature;
    public void SetEventCreature(bool eventCreature) => m_eventCreature = eventCreature;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
            if (UnityEngine.Random.value <= drop.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }
}

public class Attack
{
    static readonly Collider[] s_hits = new Collider[16];

    public Character m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackRange = 1.5f;

    /// <summary>Hits every character in a box in front of the attacker with the weapon's damage.</summary>
    public void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 center = t.position + t.forward * m_attackRange + Vector3.up;
        int count = Physics.OverlapBoxNonAlloc(center, new Vector3(m_attackRange, 1f, m_attackRange), s_hits, t.rotation, Character.s_characterLayerMask);
        for (int i = 0; i < count; i++)
        {
            if (s_hits[i].gameObject == m_character.gameObject) continue;
            GameObject hitObject = Projectile.FindHitObject(s_hits[i]);
            IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
            destructible?.Damage(new HitData { m_damage = m_weapon.m_shared.m_damage });
        }
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public float m_damage = 10f;
    public bool m_didHit;

    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        return destructible != null ? ((Component)destructible).gameObject : collider.gameObject;
    }

    /// <summary>The owner's hits on players and tames count only while the target has PvP on.</summary>
    public bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null || m_owner == null || !m_owner.IsPlayer()) return true;
        if (!character.IsPlayer() && !character.IsTamed()) return true;
        // A player target is asked for its own PvP flag, a tame for the shooter's.
        return (character.IsPlayer() ? character : m_owner).IsPVPEnabled();
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        GameObject hitObject = collider ? FindHitObject(collider) : null;
        bool hitCharacter = false;
        bool didDamage = false;
        Vector3 point = hitPoint;
        float damage = m_damage;
        Character owner = m_owner;
        IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
        Character character = destructible as Character;
        bool validTarget = destructible != null && IsValidTarget(destructible);
        HitData hit = null;
        bool inWater = water;
        bool ownerIsPlayer = owner != null && owner.IsPlayer();
        float damageScale = 1f;
        bool noDamage = damage <= 0f;
        if (!validTarget) return;
        m_didHit = true;
        hit = new HitData();
        hit.m_damage = noDamage ? 0f : damage * damageScale;
        destructible.Damage(hit);
        hitCharacter = character != null;
        didDamage = hit.m_damage > 0f;
    }
}
