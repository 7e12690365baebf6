/*
 * Stand-in for the host game's items, inventory, recipes and item database (the game is not
 * rebuilt here): item data with shared stats and custom data, stacks in an inventory, crafting
 * recipes with their requirements, and ObjectDB, whose Awake indexes item prefabs by the game's
 * stable name hash. Awake and CopyOtherDB are kept from inlining, since the plug-in patches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, TwoHandedWeapon, Ammo }
        public enum AnimationState { Unarmed, OneHanded, Bow, Crossbow, DualKnives }
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Material;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f, m_blockPower, m_deflectionForce, m_timedBlockBonus;
            public bool m_useDurability;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

[Serializable]
public class Attack
{
    public bool m_requiresReload, m_bowDraw;
    public GameObject m_attackProjectile;
}

public class Skills
{
    public enum SkillType { None, Crossbows = 14 }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public float m_totalWeight;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// This stub appends the item as a new entry without merging it into an existing stack or
    /// checking for room, unlike the game's grid inventory, which fills partial stacks and can
    /// refuse an item.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); Changed(); }
    /// <summary>Takes up to amount from the stack; an emptied stack leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void Changed() => m_totalWeight = m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; UpdateItemHashes(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateItemHashes();
    }

    private void UpdateItemHashes()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
    private void OnDestroy() { if (instance == this) instance = null; }
}
