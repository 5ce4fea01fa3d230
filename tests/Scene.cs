using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Belvodex;
using UnityEngine;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Each test builds its world as the example does, in a config folder of its own, and the loader
// adds the plugin; the log is read off the console. What is static is reset after each test.

public abstract class Scene : IDisposable
{
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter log = new StringWriter();

    protected Scene()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("chestlootsigns").FullName;
        Console.SetOut(log);
    }

    public void Dispose()
    {
        Chests.Unload();
        foreach (var root in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(obj => obj.parent == null))
            Object.Destroy(root.gameObject);
        ZRoutedRpc.instance = null;
        Console.SetOut(console);
    }

    protected static ChestLootSignsPlugin LoadPlugin()
    {
        Chainloader.Load(typeof(ChestLootSignsPlugin).Assembly);
        return Chainloader.ManagerObject.GetComponent<ChestLootSignsPlugin>();
    }

    // 1.2 wide, 0.8 high and 0.8 deep with a lid 1 wide: its ends hold faces of 0.72 by 0.48

    protected static Container Placed(string name, params string[] items)
    {
        var chest = World.Wake(World.Chest(name, new Vector3(1.2f, 0.8f, 0.8f), 1f));
        World.Fill(chest, items.Select(item => World.Item(item)).ToArray());
        return chest;
    }

    protected static Transform[] Faces(Container chest) => World.Sign(chest).Cast<Transform>().ToArray();

    protected static Transform[] Icons(Transform face) => face.Cast<Transform>().ToArray();

    protected static string Sprite(Transform icon) => icon.GetComponent<SpriteRenderer>().sprite.name;

    protected int Lines(string text) => log.ToString().Split('\n').Count(line => line.Contains(text));
}
