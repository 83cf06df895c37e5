// Stand-in for the game's items and inventories: an item's shared data (type and name), its drop prefab,
// quality and variant; an inventory that knows which of its items are worn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public partial class ItemData
    {
        public enum ItemType { None, Helmet, Chest, Legs, Shoulder, Utility, Hands, Customization }

        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
    }
}

public partial class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
}

public partial class Player
{
    readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Wears the item, taking off what was worn of the same type.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        foreach (ItemDrop.ItemData worn in m_inventory.GetEquippedItems())
            if (worn.m_shared.m_itemType == item.m_shared.m_itemType) UnequipItem(worn);
        if (!m_inventory.GetAllItems().Contains(item)) m_inventory.AddItem(item);
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item) { if (item != null) item.m_equipped = false; }
}
