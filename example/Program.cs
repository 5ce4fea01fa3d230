// The start: plays the game's part (the prefabs it knows and a scene of chests) and the loader's
// (the Chainloader adds the plugin), then moves items as a player would and prints every chest's
// sign after each step. Started with -nographics the process is a dedicated server.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Belvodex;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Main runs once from top to bottom; each World.Print lists every active chest, so the printed
/// sections follow the order of the steps.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // The plugin's config file is opened in its constructor from Paths.ConfigPath, so this
        // must be set before Chainloader.Load; a fresh temporary folder means each run starts with
        // the default settings.
        Paths.ConfigPath = Directory.CreateTempSubdirectory("chestlootsigns").FullName;
        // Adding the component wakes it at once, which sets ZNetScene.instance. The prefabs are
        // registered by their bare names, while the copies placed below carry the "(Clone)"
        // suffix.
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        // These prefab chests stay inactive because Chest never wakes them, so their Containers
        // get no inventory and Print, which finds only active objects, never lists them. Their
        // sizes and lids match the clones placed below.
        scene.m_prefabs.Add(World.Chest("piece_chest_wood", new Vector3(1.2f, 0.8f, 0.7f), 1f).gameObject);
        scene.m_prefabs.Add(World.Chest("piece_chest", new Vector3(1.6f, 1f, 0.9f), 1.4f).gameObject);

        // Wake must come before Fill: the Container makes its inventory in Awake, and GetInventory
        // gives null until then. This chest is in the scene before the plugin exists.
        var wood = World.Wake(World.Chest("piece_chest_wood(Clone)", new Vector3(1.2f, 0.8f, 0.7f), 1f));
        // Kept in a variable because RemoveItem finds the item by reference; a second
        // Item("Resin") would be a different object and would stay in the chest.
        var resin = World.Item("Resin");
        World.Fill(wood, World.Item("Wood"), World.Item("Wood"), World.Item("Stone"), resin);
        World.Print("Before the plugin loads");

        // The chainloader adds ChestLootSignsPlugin to the active manager object, so its Awake
        // runs within this call; its base constructor has already opened the config file under the
        // temporary folder.
        Chainloader.Load(typeof(ChestLootSignsPlugin).Assembly);
        var reinforced = World.Wake(World.Chest("piece_chest(Clone)", new Vector3(1.6f, 1f, 0.9f), 1.4f));
        // A lid of 0 builds no top_closed part, leaving only the LOD copy of the lid; the wagon
        // and the crate are both built this way.
        var wagon = World.Wake(World.Chest("bf_wagon(Clone)", new Vector3(1.9f, 1.2f, 3f), 0f));
        var crate = World.Wake(World.Chest("piece_crate(Clone)", new Vector3(0.8f, 0.6f, 0.8f), 0f));
        // Each chest gets its own three new items, and the two Tin entries are separate objects.
        foreach (var chest in new[] { reinforced, wagon, crate })
            World.Fill(chest, World.Item("Copper"), World.Item("Tin"), World.Item("Tin"));
        World.Print("The plugin loaded, a reinforced chest, a wagon and a crate placed and filled");

        World.Fill(wood, World.Item("Flint"), World.Item("Coal"));
        // RemoveItem fires m_onChanged whether or not the item was there.
        wood.GetInventory().RemoveItem(resin);
        World.Print("Flint and coal into the wood chest, the resin out");

        // ToList copies first: GetAllItems returns the inventory's own list, and removing from it
        // while enumerating it would throw.
        foreach (var item in reinforced.GetInventory().GetAllItems().ToList())
            reinforced.GetInventory().RemoveItem(item);
        World.Print("The reinforced chest emptied");

        // As the loader's settings screen does
        var plugin = Chainloader.ManagerObject.GetComponent<ChestLootSignsPlugin>();
        // Bind with the same section and key returns the entry the plugin already bound, so the
        // default and description here are ignored. Setting Value writes the file and raises
        // SettingChanged, but only when the value differs. The type argument must match the
        // plugin's, or the cast inside Bind throws.
        plugin.Config.Bind("Loot signs", "WoodChest", Chests.Sides.Short, "").Value = Chests.Sides.Long;
        World.Print("WoodChest set to Long");
    }
}

// The world the example and the tests build

public static class World
{
    // A chest as the game models it, inactive until it wakes: a body, the closed lid "top_closed"
    // and its LOD copy, the open lid under m_open, snow on top, a collider mesh with no renderer

    public static Container Chest(string name, Vector3 size, float lid)
    {
        var chest = new GameObject(name);
        // Made inactive first so that no component wakes while the parts are built; the
        // Container's Awake waits for Wake.
        chest.SetActive(false);
        // The body takes the lower three quarters of the height and the lid the rest: for a height
        // of 0.8 the body is 0.6 tall and centred at 0.3, and the lid is 0.2 tall and centred at
        // 0.7.
        float body = size.y * 0.75f;
        Part(chest, "body", new Vector3(0f, body / 2, 0f), new Vector3(size.x, body, size.z));
        var top = new Vector3(0f, (body + size.y) / 2, 0f);
        // The closed lid's width on x is the lid argument, not the chest's width, so a lid of 1.4
        // on a chest 1.6 wide is narrower than the body; the LOD copy always takes the full width.
        if (lid > 0f)
            Part(chest, "top_closed", top, new Vector3(lid, size.y - body, size.z));
        Part(chest, "top_closed_LOD", top, new Vector3(size.x, size.y - body, size.z));
        var open = new GameObject("open");
        open.transform.SetParent(chest.transform, false);
        // The open lid stands upright at the back edge, 0.3 m above the top, as a plate 0.05 m
        // thin.
        Part(open, "top_open", new Vector3(0f, size.y + 0.3f, -size.z / 2), new Vector3(size.x, 0.6f, 0.05f));
        Part(chest, "snow", new Vector3(0f, size.y, 0f), new Vector3(size.x + 0.2f, 0.1f, size.z + 0.2f));
        // The collider is half as large again as the chest in every direction and has a mesh but
        // no renderer.
        Part(chest, "collider", top, size * 1.5f, false);
        var container = chest.AddComponent<Container>();
        container.m_open = open;
        return container;
    }

    public static GameObject Part(GameObject parent, string name, Vector3 center, Vector3 size, bool renderer = true)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = center;
        // The mesh bounds are centred on the part's own origin, so the part's place comes only
        // from localPosition and its extent from size.
        part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        if (renderer)
            part.AddComponent<MeshRenderer>();
        return part;
    }

    public static Container Wake(Container chest)
    {
        // SetActive wakes each component on the chest and its active children whose Awake has not
        // run yet, which creates the Container's inventory.
        chest.gameObject.SetActive(true);
        return chest;
    }

    // An item with two variants, each icon a 0.64 m square

    public static ItemDrop.ItemData Item(string name, int variant = 0)
    {
        // Icon names are the item name followed by 0 or 1, such as Wood0 and Wood1. GetIcon
        // indexes this two-entry array by m_variant, so any other variant throws when its icon is
        // asked for.
        var icons = new[] { name + "0", name + "1" }.Select(icon =>
            new Sprite { name = icon, bounds = new Bounds(Vector3.zero, new Vector3(0.64f, 0.64f, 0f)) });
        // The nested initializer fills the SharedData already created by ItemData's field
        // initializer rather than replacing it.
        return new ItemDrop.ItemData { m_shared = { m_name = name, m_icons = icons.ToArray() }, m_variant = variant };
    }

    public static void Fill(Container chest, params ItemDrop.ItemData[] items)
    {
        foreach (var item in items)
            chest.GetInventory().AddItem(item);
    }

    /// <summary>
    /// Only direct children are searched, and a chest without a child named bf_loot gives null.
    /// </summary>
    public static Transform Sign(Container chest) =>
        chest.transform.Cast<Transform>().FirstOrDefault(child => child.name == "bf_loot");

    public static void Print(string step)
    {
        Console.WriteLine("== " + step);
        // Only objects active in the hierarchy are found, so the inactive prefab chests are
        // skipped.
        foreach (var chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            var sign = Sign(chest);
            Console.WriteLine(chest.name + (sign == null ? ": no sign" : ":"));
            if (sign == null)
                continue;
            // Each child of the sign is a face and each child of a face is an icon. The printed
            // facing is the opposite of the face's local +z, and the icon's x scale is printed to
            // three decimals.
            foreach (Transform face in sign)
                Console.WriteLine("  face at {0} facing {1}: {2}", face.localPosition, -(face.localRotation * Vector3.forward),
                    string.Join(", ", face.Cast<Transform>().Select(icon => string.Format("{0} at {1} x{2:F3}",
                        icon.GetComponent<SpriteRenderer>().sprite.name, icon.localPosition, icon.localScale.x))));
        }
    }
}
