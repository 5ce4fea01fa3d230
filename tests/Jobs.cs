using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Belvodex;
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// One test a job of the mod

public class Jobs : Scene
{
    /// <summary>
    /// The five chest settings the plugin binds under "Loot signs", each expected to start at
    /// Short.
    /// </summary>
    static readonly string[] Keys = { "WoodChest", "ReinforcedChest", "BlackMetalChest", "PersonalChest", "GraustenChest" };

    [Fact]
    public void ClientStartBindsTheSettingsAndTakesUpTheChestsInTheScene()
    {
        // Placed before the load, so the two faces asserted below show that the plugin takes up
        // chests already in the scene.
        var chest = Placed("piece_chest_wood(Clone)", "Wood");
        LoadPlugin();

        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "ralbevik.chestlootsigns.cfg"));
        Assert.Contains("[Loot signs]", config);
        Assert.All(Keys, key => Assert.Contains(key + " = Short", config));
        Assert.Equal(2, Faces(chest).Length);
    }

    [Fact]
    public void DedicatedServerDrawsNothing()
    {
        // A separate process is needed because the graphics device type is read from the process's
        // own command-line arguments, which a test cannot change in place.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add("-nographics");
        using var example = Process.Start(start);
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(0, example.ExitCode);
        Assert.Contains("piece_chest_wood(Clone): no sign", output);
        Assert.DoesNotContain("face at", output);
        // With no graphics device there may be no faces and no "chests:" log line at all, warnings
        // included.
        Assert.DoesNotContain("chests:", output);
    }

    [Fact]
    public void KnownChestsWokenAfterTheLoadGetOneIconPerItemOnEachFace()
    {
        LoadPlugin();
        var chest = Placed("piece_chest_wood(Clone)", "Wood", "Stone", "Wood");
        var crate = Placed("piece_crate(Clone)", "Wood");

        Assert.Equal("bf_loot", World.Sign(chest).name);
        // Wood, Stone, Wood gives two icons, Wood0 and Stone0: a repeated item shows once, in the
        // order it was first seen.
        Assert.All(Faces(chest), face => Assert.Equal(new[] { "Wood0", "Stone0" }, Icons(face).Select(Sprite)));
        // A crate is not among the known chest types, so it gets no sign.
        Assert.Null(World.Sign(crate));
    }

    [Fact]
    public void TheSignFollowsTheInventory()
    {
        LoadPlugin();
        var chest = Placed("piece_chest_wood(Clone)", "Wood");
        var inventory = chest.GetInventory();
        var first = World.Sign(chest);

        // Firing the change event with the same contents keeps the same sign object.
        inventory.m_onChanged();
        Assert.Same(first, World.Sign(chest));

        World.Fill(chest, World.Item("Stone"));
        // This == null is the engine's comparison, which is true for the destroyed sign;
        // Assert.Null would check the reference, and that still exists.
        Assert.True(first == null);
        Assert.Equal(2, Icons(Faces(chest)[0]).Length);

        var second = World.Sign(chest);
        // A change of variant alone also replaces the sign, so the wood now shows Wood1.
        inventory.GetAllItems()[0].m_variant = 1;
        inventory.m_onChanged();
        Assert.True(second == null);
        Assert.Equal(new[] { "Stone0", "Wood1" }, Icons(Faces(chest)[0]).Select(Sprite));

        foreach (var item in inventory.GetAllItems().ToList())
            inventory.RemoveItem(item);
        // An empty inventory leaves no sign at all.
        Assert.Null(World.Sign(chest));
    }

    [Fact]
    public void EachTypeIsMeasuredOnceAndAChestWithoutAModelGetsNoSign()
    {
        LoadPlugin();
        Placed("piece_chest_wood(Clone)", "Wood");
        var second = Placed("piece_chest_wood(Clone)", "Wood");
        // Only 0.04 m tall, this chest is expected to log that it has no model to measure and to
        // get no sign.
        var flat = World.Wake(World.Chest("piece_chest_private(Clone)", new Vector3(1f, 0.04f, 1f), 1f));
        World.Fill(flat, World.Item("Wood"));

        // Snow, the open lid, the collider without a renderer and the LOD copy's width left out
        Assert.Equal(1, Lines("piece_chest_wood hangs on a box of 1.20 by 0.80 by 0.80 m with a lid 1.00 m wide"));
        // Two wood chests but one measurement: the size is worked out once per chest type.
        Assert.Equal(1, Lines("measured piece_chest_wood at"));
        Assert.NotNull(World.Sign(second));
        Assert.Equal(1, Lines("[Warning:Chest Loot Signs] chests: piece_chest_private has no model to measure"));
        Assert.Null(World.Sign(flat));
    }

    [Fact]
    public void TheWagonHasTwoFixedSideFaces()
    {
        LoadPlugin();
        var wagon = Placed("bf_wagon(Clone)", "Wood");

        // The wagon's two faces sit at fixed places on either side, mirrored in x.
        Assert.Equal(new[] { "(-0.94, 1.66, 1.10)", "(0.94, 1.66, 1.10)" },
            Faces(wagon).Select(face => face.localPosition.ToString()));
    }

    [Fact]
    public void LongPutsTheSignOnTheFrontAndBackOffTheLid()
    {
        var plugin = LoadPlugin();
        var chest = Placed("piece_chest_wood(Clone)", "Wood", "Stone");

        // Bind returns the plugin's own entry, and changing its value redraws the chest that is
        // already placed.
        plugin.Config.Bind("Loot signs", "WoodChest", Chests.Sides.Short, "").Value = Chests.Sides.Long;

        Assert.Equal(new[] { "(0.00, 0.34, 0.41)", "(0.00, 0.34, -0.41)" },
            Faces(chest).Select(face => face.localPosition.ToString()));
        // Two cells of 0.45 on a face 0.9 wide, 0.9 of the lid
        Assert.Equal(0.225f, Icons(Faces(chest)[0])[1].localPosition.x, 3);
        // The change is also written to the plugin's config file.
        Assert.Contains("WoodChest = Long", File.ReadAllText(Path.Combine(Paths.ConfigPath, "ralbevik.chestlootsigns.cfg")));
    }

    [Fact]
    public void LoadWithoutAConfigKeepsTheSettingsInAFileOfTheirOwn()
    {
        // Loaded straight through the hot-load host, with no plugin and so no plugin config, the
        // settings are expected in belvodex.hugin.cfg.
        Chests.Load(new HotHost(new ManualLogSource("test"), new Harmony("test"), "0"));

        string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "belvodex.hugin.cfg"));
        Assert.All(Keys, key => Assert.Contains(key + " = Short", config));
    }

    [Fact]
    public void UnloadTakesEverythingOffAndALaterLoadStartsClean()
    {
        // The entry bound here outlives the unload and is used to change the setting afterwards.
        var setting = LoadPlugin().Config.Bind("Loot signs", "WoodChest", Chests.Sides.Short, "");
        var chest = Placed("piece_chest_wood(Clone)", "Wood");
        var sign = World.Sign(chest);

        Chests.Unload();
        // Unload destroys the signs it made.
        Assert.True(sign == null);
        World.Fill(chest, World.Item("Stone"));
        setting.Value = Chests.Sides.Long;
        // After unloading, neither an inventory change nor a setting change brings a sign back.
        Assert.Null(World.Sign(chest));

        LoadPlugin();
        var later = Placed("piece_chest_wood(Clone)", "Wood");
        sign = World.Sign(chest);
        // The entry from before the unload no longer moves the sign, so the same sign object
        // stays.
        setting.Value = Chests.Sides.Short;
        Assert.Same(sign, World.Sign(chest));
        World.Fill(chest, World.Item("Coal"));
        // Each chest carries exactly one sign, so the reload leaves no second sign beside an
        // earlier one.
        Assert.All(new[] { chest, later }, one => Assert.Single(one.transform.Cast<Transform>(), child => child.name == "bf_loot"));
        // Wood, Stone and Coal: the stone added while the plugin was unloaded shows once it is
        // back.
        Assert.Equal(3, Icons(Faces(chest)[0]).Length);
        // The reload measures the wood chest type again, so the line appears twice.
        Assert.Equal(2, Lines("piece_chest_wood hangs on"));
    }

    [Fact]
    public void ADrawingFailureIsLoggedOnceAsAWarning()
    {
        LoadPlugin();
        // Variant 5 is past the two icons each item has, so drawing fails on both chests, yet the
        // warning is expected only once.
        Placed("piece_chest_wood(Clone)").GetInventory().AddItem(World.Item("Wood", 5));
        Placed("piece_chest(Clone)").GetInventory().AddItem(World.Item("Wood", 5));

        Assert.Equal(1, Lines("[Warning:Chest Loot Signs] chests: a loot sign failed"));
    }

    [Fact]
    public void ReadAssetFindsTheFileBesideTheAssemblyOrByItsName()
    {
        var host = new HotHost(new ManualLogSource("test"), new Harmony("test"), "0");
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "assets"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "assets", "hinted.txt"), "hinted");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "flat.txt"), "flat");

        // A file missing from the hinted place is expected to be found by its file name beside the
        // assembly: flat.txt sits in the base folder, not under assets.
        Assert.Equal("hinted"u8.ToArray(), host.ReadAsset("assets/hinted.txt"));
        Assert.Equal("flat"u8.ToArray(), host.ReadAsset("assets/flat.txt"));
    }

    [Fact]
    public void UnregisterRpcDropsTheNamedHandlers()
    {
        var host = new HotHost(new ManualLogSource("test"), new Harmony("test"), "0");
        // Called while ZRoutedRpc.instance may not be set, this call must not throw.
        host.UnregisterRpc(new[] { "Open" });

        ZRoutedRpc.instance = new ZRoutedRpc();
        foreach (string name in new[] { "Open", "Close", "Keep" })
            ZRoutedRpc.instance.m_functions[name.GetStableHashCode()] = sender => { };
        host.UnregisterRpc(new[] { "Open", "Close" });

        Assert.Equal(new[] { "Keep".GetStableHashCode() }, ZRoutedRpc.instance.m_functions.Keys);
    }
}
