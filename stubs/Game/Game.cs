// Stand-in for the game's own classes: containers and their inventories, items, the scene's
// prefabs and the routed RPCs, the members this project calls and the least that a world needs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Container : MonoBehaviour
{
    public GameObject m_open;
    Inventory m_inventory;

    void Awake()
    {
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
}

// Adding or removing an item tells m_onChanged

public class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public void AddItem(ItemDrop.ItemData item)
    {
        items.Add(item);
        m_onChanged?.Invoke();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = items.Remove(item);
        m_onChanged?.Invoke();
        return removed;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_variant;

        // The icon of its variant

        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(prefab => prefab.name == name);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public Dictionary<int, Action<long>> m_functions = new Dictionary<int, Action<long>>();
}

public static class StringExtensionMethods
{
    // The same in every run, unlike string.GetHashCode: FNV-1a over the UTF-16 code units

    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
            hash = unchecked((hash ^ c) * 16777619);
        return unchecked((int)hash);
    }
}
