using System;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules the jobs rest on: the order and the grid of the icons, and the measuring

public class Rules : Scene
{
    [Fact]
    public void IconsGoMostStacksFirstThenByNameOnTheGridWithTheBiggestCells()
    {
        LoadPlugin();
        var chest = Placed("piece_chest_wood(Clone)");
        var items = new[] { "Resin", "Wood", "Stone", "Coal", "Stone", "Wood", "Amber", "Stone" }
            .Select(name => World.Item(name)).ToArray();
        // Art off the pivot: the bounds center, not the pivot, sits on the cell
        foreach (var item in items)
            item.m_shared.m_icons[0].bounds = new Bounds(new Vector3(0.1f, -0.1f, 0f), new Vector3(0.64f, 0.64f, 0f));
        World.Fill(chest, items);

        // 5 items on a face of 0.72 by 0.48: 3 columns, 2 rows, cells of 0.24, icons 0.92 of a cell
        var icons = Icons(Faces(chest)[0]);
        // and each is moved by its bounds center, 0.1 times its scale of 0.345
        Assert.Equal(new[] { "Stone0", "Wood0", "Amber0", "Coal0", "Resin0" }, icons.Select(Sprite));
        Assert.Equal(new[] { -0.2745, -0.0345, 0.2055, -0.2745, -0.0345 }, icons.Select(icon => Math.Round(icon.localPosition.x, 4)));
        Assert.Equal(new[] { 0.1545, 0.1545, 0.1545, -0.0855, -0.0855 }, icons.Select(icon => Math.Round(icon.localPosition.y, 4)));
        Assert.All(icons, icon => Assert.Equal(0.345f, icon.localScale.x, 4));
    }

    [Fact]
    public void MeasuringTakesThePrefabOverTheInstanceAndTheChestsOwnFrame()
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs
            .Add(World.Chest("piece_chest", new Vector3(1.6f, 1f, 0.9f), 1.4f).gameObject);
        LoadPlugin();
        Placed("piece_chest(Clone)", "Wood");
        var turned = World.Chest("piece_chest_blackmetal(Clone)", new Vector3(1.5f, 0.9f, 0.7f), 0f);
        turned.transform.localPosition = new Vector3(10f, 2f, -4f);
        turned.transform.localRotation = Quaternion.LookRotation(new Vector3(1f, 0f, 1f), Vector3.up);
        World.Fill(World.Wake(turned), World.Item("Wood"));

        Assert.Equal(1, Lines("piece_chest hangs on a box of 1.60 by 0.90 by 1.00 m with a lid 1.40 m wide"));
        // Without a closed lid the lid is the box's width
        Assert.Equal(1, Lines("piece_chest_blackmetal hangs on a box of 1.50 by 0.70 by 0.90 m with a lid 1.50 m wide"));
    }
}
