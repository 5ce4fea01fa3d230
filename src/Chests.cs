using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Belvodex.Hot;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex
{
    // The loot signs. Every known chest, and the wagon, gets the icons of the items in it on two
    // of its outsides: the two short sides by default, the long ones when the config says so. The
    // chest is measured the first time one of its kind wakes up. The sign is a small transform
    // under the chest, rebuilt when the chest's inventory changes

    public static class Chests
    {
        // The game's own chests by prefab name, and the config key of each. Other names get no sign

        static readonly string[] Built = { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal",
                                           "piece_chest_private", "piece_chest_grausten" };
        /// <summary>
        /// Names pairs with Built by index: the config key of Built[i] is Names[i], so the two
        /// arrays must keep one order and one length.
        /// </summary>
        static readonly string[] Names = { "WoodChest", "ReinforcedChest", "BlackMetalChest",
                                           "PersonalChest", "GraustenChest" };
        /// <summary>
        /// All five start as Short, the first enum value, so every chest shows on its ends until
        /// the config says otherwise.
        /// </summary>
        static readonly Sides[] Defaults = new Sides[Built.Length];

        public enum Sides
        {
            Short,
            Long
        }

        /// <summary>
        /// The name of the sign's root object under the chest.
        /// </summary>
        const string Sign = "bf_loot";
        const string Wagon = "bf_wagon";
        const string Measured = "bf_chests_measured";
        const string FileName = "belvodex.hugin.cfg";

        // Per sign: its width as a share of the face, its height and the height of its center as
        // shares of the box height

        static readonly float[] ShortSign = { 0.9f, 0.6f, 0.42f };
        static readonly float[] LongSign = { 0.9f, 0.6f, 0.42f };
        const float Off = 0.01f;

        static HotHost host;
        static bool failed;

        /// <summary>
        /// One live chest with a sign: the handler kept so it can be taken off the inventory again,
        /// and the text of what the sign last showed.
        /// </summary>
        class Entry
        {
            public Container chest;
            public GameObject sign;
            public Action changed;
            public string prefab;
            /// <summary>
            /// Empty at first, so the first Draw never matches an inventory with items and always
            /// builds.
            /// </summary>
            public string shown = "";
        }

        static readonly List<Entry> entries = new List<Entry>();

        // null marks a model that was measured and has nothing to hang a sign on, a missing key
        // is not measured yet

        static readonly Dictionary<string, Shape?> boxes = new Dictionary<string, Shape?>();
        static readonly Dictionary<string, ConfigEntry<Sides>> sides = new Dictionary<string, ConfigEntry<Sides>>();

        // The wagon's two side faces, at fixed places

        static readonly Face[] WagonFaces = WagonWalls();

        struct Face
        {
            public Vector3 center;
            public Vector3 normal;
            public float width;
            public float height;
        }

        struct Shape
        {
            public Bounds box;
            public float lid;
        }

        /// <summary>
        /// Binds one setting per chest type, patches Container.Awake and takes up the chests
        /// already in the scene. Unload undoes all of it.
        /// </summary>
        public static void Load(HotHost from, ConfigFile config = null)
        {
            host = from;

            // Without a config of the caller's, the settings get a file of their own

            config = config ?? new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true);
            // A second Load would otherwise leave the old entries bound to Redraw alongside the
            // new ones.
            sides.Clear();
            for (int i = 0; i < Built.Length; i++)
            {
                var side = config.Bind("Loot signs", Names[i], Defaults[i],
                    "The sides of " + Names[i] + ", " + Built[i] + ", that show the loot: Short for the 2 ends, " +
                    "Long for the front and the back.");
                side.SettingChanged += Redraw;
                sides[Built[i]] = side;
            }

            // The postfix runs after every chest wakes, so chests that load later get their sign
            // too.
            host.Harmony.Patch(AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(typeof(Chests), nameof(Seen)));

            // Chests that loaded before the mod did

            foreach (var chest in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                Seen(chest);
        }

        public static void Unload()
        {
            // Takes the handler off each inventory before the entry is dropped, or the inventory
            // would keep calling Draw.
            foreach (var entry in entries)
            {
                if (entry.chest != null && entry.chest.GetInventory() != null)
                    entry.chest.GetInventory().m_onChanged -= entry.changed;
                if (entry.sign != null)
                    Object.Destroy(entry.sign);
            }

            foreach (var side in sides.Values)
                side.SettingChanged -= Redraw;
            sides.Clear();
            entries.Clear();
            boxes.Clear();
            // Clears the once-only warning, so a new Load logs its first failure again.
            failed = false;
            host = null;
        }

        static void Seen(Container __instance)
        {
            if (host == null || __instance == null || __instance.GetInventory() == null)
                return;

            // Instances are named like "piece_chest(Clone)". Everything from the first '(' is cut
            // off to get the prefab name.
            string prefab = __instance.gameObject.name.Split('(')[0].Trim();
            if (prefab != Wagon && !Built.Contains(prefab))
                return;

            // Chests Unity has destroyed compare equal to null, so their entries go here before
            // the check for a duplicate.
            entries.RemoveAll(old => old.chest == null);
            // Awake and the sweep in Load can both see one chest, and a second entry would hook
            // its inventory twice.
            if (entries.Any(old => old.chest == __instance))
                return;

            try
            {
                // Each type is measured once, by the first of its kind. A null result is kept too,
                // so a model with nothing to measure is not tried again.
                if (prefab != Wagon && !boxes.ContainsKey(prefab))
                    boxes[prefab] = Fit(__instance, prefab);
                if (prefab != Wagon && boxes[prefab] == null)
                    return;

                // Local, so every chest keeps its own value, the way a delegate closure captures it

                var entry = new Entry { chest = __instance, prefab = prefab };
                // The lambda captures entry, so each chest's handler redraws only that chest.
                entry.changed = () => Draw(entry);
                __instance.GetInventory().m_onChanged += entry.changed;
                entries.Add(entry);
                Draw(entry);
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // A changed setting redraws every chest

        static void Redraw(object sender, EventArgs args)
        {
            foreach (var entry in entries)
            {
                // Clearing shown makes Draw rebuild even when the items have not changed, because
                // the faces may have moved.
                entry.shown = "";
                Draw(entry);
            }
        }

        static Face[] Faces(string prefab)
        {
            if (prefab == Wagon)
                return WagonFaces;

            // Only reached for a type whose measurement was not null, because Seen returns before
            // adding an entry with a null box.
            Shape shape = boxes[prefab].Value;
            Bounds box = shape.box;
            bool long_sides = sides[prefab].Value == Sides.Long;
            float[] scale = long_sides ? LongSign : ShortSign;
            // Example: a box 0.8 high gives a sign 0.48 high, its center 0.336 above the bottom.
            float sign_height = box.size.y * scale[1];
            Vector3 sign_center = new Vector3(box.center.x, box.min.y + box.size.y * scale[2], box.center.z);
            return long_sides ? new[]
            {
                // The front and the back

                new Face { center = sign_center + Vector3.forward * (box.extents.z + Off), normal = Vector3.forward,
                           width = shape.lid * scale[0], height = sign_height },
                new Face { center = sign_center + Vector3.back * (box.extents.z + Off), normal = Vector3.back,
                           width = shape.lid * scale[0], height = sign_height }
            } : new[]
            {
                // The two ends

                new Face { center = sign_center + Vector3.right * (box.extents.x + Off), normal = Vector3.right,
                           width = box.size.z * scale[0], height = sign_height },
                new Face { center = sign_center + Vector3.left * (box.extents.x + Off), normal = Vector3.left,
                           width = box.size.z * scale[0], height = sign_height }
            };
        }

        // Rebuilds the sign when the items it shows have changed

        static void Draw(Entry entry)
        {
            // The chest may have been destroyed after its handler was hooked.
            if (host == null || entry.chest == null)
                return;

            try
            {
                // One icon per item, most stacked first

                var items = entry.chest.GetInventory().GetAllItems()
                    .Where(item => item.m_shared.m_icons != null && item.m_shared.m_icons.Length > 0)
                    .GroupBy(item => item.m_shared.m_name)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key)
                    .Select(group => group.First()).ToList();
                // Name and variant, so that swapping one variant for another still redraws.
                string shown = string.Join("|", items.Select(item =>
                    string.Format("{0}:{1}", item.m_shared.m_name, item.m_variant)));
                // Skips rebuilding when nothing changed. An empty chest without a sign needs
                // nothing.
                if (shown == entry.shown && (entry.sign != null || items.Count == 0))
                    return;

                entry.shown = shown;
                if (entry.sign != null)
                {
                    // The old sign goes whole. An empty chest then keeps no sign.
                    Object.Destroy(entry.sign);
                    entry.sign = null;
                }
                if (items.Count == 0)
                    return;

                // The sign takes the chest's layer, so it shows and hides with the chest.
                int layer = entry.chest.gameObject.layer;
                entry.sign = new GameObject(Sign) { layer = layer };
                entry.sign.transform.SetParent(entry.chest.transform, false);
                foreach (var face in Faces(entry.prefab))
                {
                    // One plane per face, facing out from it, with the icons laid out flat on it

                    var plane = new GameObject("face") { layer = layer };
                    plane.transform.SetParent(entry.sign.transform, false);
                    plane.transform.localPosition = face.center;
                    // LookRotation points the plane's forward into the chest, so the sprites'
                    // front faces outward along the normal.
                    plane.transform.localRotation = Quaternion.LookRotation(-face.normal, Vector3.up);

                    // The icons fit the whole face, each one shown whole, a gap between the
                    // neighbours, the columns and rows as even as they come

                    (int columns, int rows, float cell) = Grid(items.Count, face.width, face.height);
                    for (int i = 0; i < items.Count; i++)
                    {
                        var icon = items[i].GetIcon();
                        if (icon == null)
                            continue;

                        // The larger side of the icon fills most of its cell

                        Vector3 size = icon.bounds.size;
                        // The 0.001 floor keeps an empty sprite from causing a division by zero.
                        float scale = cell * 0.92f / Mathf.Max(size.x, size.y, 0.001f);
                        // Row-major from the top left, centered on the plane. Example: 3 columns
                        // put column 0 at -cell and column 2 at +cell.
                        var position = new Vector3((i % columns - (columns - 1) / 2f) * cell,
                                                   ((rows - 1) / 2f - i / columns) * cell, 0f);
                        var part = new GameObject("icon") { layer = layer };
                        part.transform.SetParent(plane.transform, false);

                        // The bounds center, not the pivot, sits on the cell, so icons whose art is
                        // moved inside a square all come out in one place

                        part.transform.localPosition = position - icon.bounds.center * scale;
                        part.transform.localScale = new Vector3(scale, scale, 1f);
                        part.AddComponent<SpriteRenderer>().sprite = icon;
                    }
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // The grid with the biggest icons that hold the items, even rows and columns, a row may
        // come up short at the end

        static (int, int, float) Grid(int count, float width, float height)
        {
            (int, int, float) best = (1, count, 0f);
            // Tries every column count and keeps the largest cell. Example: 5 items on a 0.72 by
            // 0.48 face give 3 columns, 2 rows, 0.24 cells. On a tie the fewer columns win.
            for (int columns = 1; columns <= count; columns++)
            {
                // Ceiling division: the last row may be short.
                int rows = (count + columns - 1) / columns;
                float size = Mathf.Min(width / columns, height / rows);
                if (size > best.Item3)
                    best = (columns, rows, size);
            }
            return best;
        }

        // Measured off the live instance, and off the prefab as the game has it when there is one

        static Shape? Fit(Container chest, string prefab)
        {
            // Measures the instance first so its size goes to the log even when the prefab wins.
            bool measured = Measure(chest, out Bounds box, out float lid, out string parts);
            Tell(string.Format("{0} at {1}, scale {2}, box {3}, parts: {4}",
                prefab, chest.transform.position, chest.transform.lossyScale, box.size, parts));

            // The prefab as the game has it wins over the instance when it has a model

            var asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var original = asset != null ? asset.GetComponentInChildren<Container>(true) : null;
            if (original != null && Measure(original, out Bounds original_box, out float original_lid, out string original_parts))
            {
                Tell(string.Format("{0} as the game has it, box {1}, parts: {2}",
                    prefab, original_box.size, original_parts));
                box = original_box;
                lid = original_lid;
                measured = true;
            }

            // A box under 5 cm high counts as no model.
            if (!measured || box.size.y < 0.05f)
            {
                host.Log.LogWarning("chests: " + prefab + " has no model to measure, it gets no loot sign");
                return null;
            }

            // No lid found, or one wider than the box: fall back on the whole width

            if (lid <= 0f || lid > box.size.x)
                lid = box.size.x;

            host.Log.LogInfo(string.Format("chests: the loot sign of {0} hangs on a box of {1:0.00} by " +
                "{2:0.00} by {3:0.00} m with a lid {4:0.00} m wide, on the {5} sides",
                prefab, box.size.x, box.size.z, box.size.y, lid, sides[prefab].Value));
            return new Shape { box = box, lid = lid };
        }

        // The bounds of every counted mesh in the chest's own frame. Meshes without a mesh or a
        // renderer, snow and the open lid are left out

        static bool Measure(Container chest, out Bounds box, out float lid, out string parts)
        {
            Transform root = chest.transform;
            box = new Bounds();
            lid = 0f;
            bool found = false;
            var report = new List<string>();

            // Inactive children are included, so parts hidden at the time are measured too.
            foreach (var mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                string skip = mesh.sharedMesh == null ? "no mesh" :
                              mesh.GetComponent<MeshRenderer>() == null ? "no renderer" :
                              mesh.name.Contains("snow") ? "snow" :
                              chest.m_open != null && mesh.transform.IsChildOf(chest.m_open.transform) ? "open lid" :
                              null;

                // The eight corners of the mesh bounds

                var part = new Bounds();
                if (mesh.sharedMesh != null)
                {
                    // Maps mesh space into the chest's own frame, so the chest's rotation and
                    // position in the world do not change the box.
                    var to_chest = root.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                    Bounds bounds = mesh.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        var delta = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f,
                                                (corner & 4) == 0 ? -1f : 1f);
                        // The corners are transformed one by one, because a rotated mesh's
                        // axis-aligned bounds do not map to a box.
                        Vector3 point = to_chest.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, delta));

                        if (corner == 0)
                        {
                            // Skipped meshes are still measured, so the report shows their size.
                            part = new Bounds(point, Vector3.zero);
                        }
                        part.Encapsulate(point);

                        if (skip == null)
                        {
                            if (!found)
                            {
                                // The first counted point seeds the box, so it does not also hold
                                // the origin that new Bounds() starts at.
                                box = new Bounds(point, Vector3.zero);
                                found = true;
                            }
                            box.Encapsulate(point);
                        }
                    }
                }

                // The closed top, not its LOD copies, gives the lid width

                if (skip == null && mesh.name.Contains("top_closed") && !mesh.name.EndsWith("LOD"))
                    lid = Mathf.Max(lid, part.size.x);

                report.Add(string.Format("{0}/{1} {2} {3}",
                    mesh.transform.parent != null ? mesh.transform.parent.name : "", mesh.name, part.size,
                    skip ?? "counted"));
            }

            parts = string.Join("; ", report);
            return found;
        }

        // Measurement reports go to the plugin log

        static void Tell(string text)
        {
            host.Log.LogInfo("chests: measured " + text);
        }

        // The wagon's two side faces, one on each side

        static Face[] WagonWalls()
        {
            var faces = new List<Face>();
            // Mirrored across x: one face on each side, each facing outward.
            foreach (int side in new[] { -1, 1 })
                faces.Add(new Face
                {
                    center = new Vector3(side * 0.935f, 1.66f, 1.1f), normal = Vector3.right * side,
                    width = 0.62f, height = 0.68f
                });
            return faces.ToArray();
        }

        // Only the first failure is logged

        static void Warn(Exception error)
        {
            if (!failed && host != null)
            {
                failed = true;
                host.Log.LogWarning(string.Format("chests: a loot sign failed, said only once: {0}", error));
            }
        }
    }
}
