/*
 * Keeps city loads and building windows working for custom buildings. Before each room loads, a
 * Harmony prefix passes the room's save data to SaveLookupGuard. That guard checks that the named
 * preset is in Toolbox's cache; if it isn't, it finds a loaded object with that name and feeds it
 * to the cache, remembering names so the search and the log line aren't repeated. WindowFinder
 * turns a window map and a model's vertices, UVs, normals and triangles into windows, then writes
 * them into a BuildingPreset's sortedWindows. WindowCache saves those lists to a JSON file named
 * by a hash of the inputs, so a later run can call TryLoad instead of searching again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CustomBuildings.Shared;
using HarmonyLib;

namespace CustomBuildings;

internal static class SaveLookupGuard
{
    // Checked on load: the save names a preset. If the name isn't in the game's cache,
    // look through the loaded objects of that type for one with a matching name and hand
    // it to Toolbox.ProcessLoadedScriptableObject before the city loads.
    private static readonly System.Collections.Generic.HashSet<string> Reported = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Keys are "what:name". A key in Missing makes Check return before any search, and Reported
    /// keeps each message to one log line per key.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Missing = new(System.StringComparer.Ordinal);

    /// <summary>
    /// inCache tells whether Toolbox already knows the name, and it is asked again after
    /// ProcessLoadedScriptableObject. Any exception ends the check with a verbose log line, and the
    /// load itself goes on.
    /// </summary>
    internal static void Check<T>(object saveData, string what, System.Func<Toolbox, string, bool> inCache)
        where T : UnityEngine.ScriptableObject
    {
        try
        {
            if (saveData == null) return;
            // The name is read by reflection from a property called "preset", so any save type
            // with that property works. Without the property the name is null and the empty-name
            // branch runs.
            var preset = saveData.GetType().GetProperty("preset")?.GetValue(saveData) as string;
            var tb = Toolbox.Instance;
            if (tb == null) return;
            if (string.IsNullOrEmpty(preset))
            {
                // A blank name is only warned about for room configurations, and only once for
                // each what.
                if (typeof(T) == typeof(RoomConfiguration)
                    && Reported.Add(what + ":<empty>"))
                    Plugin.L.LogWarning($"[load] the save has a {what} with no type name; loading this city will probably fail.");
                return;
            }
            // A key in Missing means an earlier search failed or left the name unregistered, so
            // the walk over loaded objects isn't repeated.
            if (Missing.Contains(what + ":" + preset) || inCache(tb, preset)) return;
            T found = null;
            // FindObjectsOfTypeAll returns loaded objects of the type whether or not they are in a
            // scene. The first one whose name matches the preset exactly, case included, is used.
            foreach (var o in Il2CppInterop.Runtime.Il2CppType.Of<T>() is { } t
                         ? UnityEngine.Resources.FindObjectsOfTypeAll(t) : null)
            {
                // TryCast gives null when the Il2Cpp object isn't a T, so such entries are passed
                // over.
                var so = o == null ? null : o.TryCast<T>();
                if (so != null && so.name == preset) { found = so; break; }
            }
            if (found != null)
            {
                tb.ProcessLoadedScriptableObject(found);
                // The cache is asked again so the log line can say whether processing the object
                // made the name findable.
                var registered = inCache(tb, preset);
                if (!registered) Missing.Add(what + ":" + preset);   // don't walk again next time
                if (Reported.Add(what + ":" + preset))
                    Plugin.L.LogInfo($"[load] {what} '{preset}' (added by a mod) wasn't in the game's preset cache; put it in{(registered ? "" : " – but the game still can't find it")}.");
            }
            else if (Missing.Add(what + ":" + preset))
                Plugin.L.LogWarning($"[load] the save has a {what} '{preset}' that the game can't find (made by another mod that isn't installed, or that doesn't register it with the game). Loading this city will probably fail; that mod has to put it in Toolbox's preset cache (Toolbox.ProcessLoadedScriptableObject).");
        }
        catch (System.Exception ex) { Plugin.Verbose($"[load] {what} check: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Asks the game's resource lookup for the room configuration. An exception counts as found, so
    /// Check stops without searching or warning.
    /// </summary>
    internal static bool HasRoom(Toolbox tb, string name)
    {
        try
        {
            return tb.LoadDataFromResources<RoomConfiguration>(name, out var found) && found != null;
        }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(NewRoom), nameof(NewRoom.Load))]
internal static class RoomLoadGuard
{
    /// <summary>
    /// Harmony fills __args with the original call's arguments. The first one is passed on as the
    /// room's save data, and an empty array skips the check.
    /// </summary>
    private static void Prefix(object[] __args)
    {
        if (__args is { Length: > 0 })
            SaveLookupGuard.Check<RoomConfiguration>(__args[0], "room type", SaveLookupGuard.HasRoom);
    }
}

// Keeps the window UV blocks worked out for a building on disk, so they can be read
// back instead of being worked out again.
internal static class WindowCache
{
    // The cache file is keyed by a hash of the building's model, its window map, the
    // storey count and the exterior texture size, so a change to any of them is a new file.
    public static string FileFor(string id, string exteriorDir, ExteriorInfo info)
    {
        try
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Files that don't exist add nothing to the hash. A null name combines to the
            // directory path itself, which File.Exists reports as false.
            void Add(string file)
            {
                var p = System.IO.Path.Combine(exteriorDir, file ?? "");
                if (!System.IO.File.Exists(p)) return;
                var b = System.IO.File.ReadAllBytes(p);
                sha.TransformBlock(b, 0, b.Length, null, 0);
            }
            Add(info.Obj); Add(info.WindowMap);
            // The storey count and the texture size setting go in as text after the file bytes,
            // closing the hash.
            var meta = System.Text.Encoding.UTF8.GetBytes(
                $"|{info.Storeys}|{Plugin.ExteriorTextureMaxSize.Value}|1");
            sha.TransformFinalBlock(meta, 0, meta.Length);
            // Only the first 8 of the 32 hash bytes are kept. With the dashes that BitConverter
            // puts between bytes removed, this gives 16 hex digits, so the name is the id, an
            // underscore, those digits and .windows.json.
            var hash = System.BitConverter.ToString(sha.Hash, 0, 8).Replace("-", "");
            var dir = System.IO.Path.Combine(Paths.CachePath, "CustomBuildings");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, id + "_" + hash + ".windows.json");
        }
        catch (System.Exception ex)
        {
            // A null path makes Save do nothing and TryLoad return false.
            Plugin.L.LogWarning($"{id}: window cache unavailable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Holds the JSON shape of one WindowUVBlock. System.Text.Json uses these property names as
    /// keys, so after a rename that field reads back null from older files, and V2/V3 turn it into
    /// a zero vector.
    /// </summary>
    private sealed class Block
    {
        public float[] O { get; set; }    // origin pixel
        public float[] S { get; set; }    // rect size
        public float[] C { get; set; }    // centre
        public float[] L { get; set; }    // local mesh position left
        public float[] R { get; set; }    // local mesh position right
        public int F { get; set; }        // floor
        public float[] Side { get; set; } // which way outside is
        public int H { get; set; }        // order along the side
    }
    private static float[] V(UnityEngine.Vector2 v) => new[] { v.x, v.y };
    private static float[] V(UnityEngine.Vector3 v) => new[] { v.x, v.y, v.z };
    /// <summary>
    /// Null or short arrays read back as zero vectors rather than throwing.
    /// </summary>
    private static UnityEngine.Vector2 V2(float[] a) => a == null || a.Length < 2 ? UnityEngine.Vector2.zero : new(a[0], a[1]);
    private static UnityEngine.Vector3 V3(float[] a) => a == null || a.Length < 3 ? UnityEngine.Vector3.zero : new(a[0], a[1], a[2]);
    /// <summary>
    /// The Il2Cpp list is walked with its own enumerator. Null entries are dropped, so a saved side
    /// can hold fewer blocks than the game's list.
    /// </summary>
    private static System.Collections.Generic.List<Block> ToBlocks(
        Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock> list)
    {
        var o = new System.Collections.Generic.List<Block>();
        if (list == null) return o;
        var it = list.GetEnumerator();
        for (; it.MoveNext();)
        {
            var b = it.Current;
            if (b == null) continue;
            o.Add(new Block
            {
                O = V(b.originPixel), S = V(b.rectSize), C = V(b.centrePixel),
                L = V(b.localMeshPositionLeft), R = V(b.localMeshPositionRight), F = b.floor,
                Side = V(b.side), H = b.horizonal,
            });
        }
        return o;
    }
    /// <summary>
    /// A null list gives an empty one, so every side of a loaded floor has a list.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock> FromBlocks(System.Collections.Generic.List<Block> list)
    {
        var o = new Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock>();
        foreach (var b in list ?? new()) o.Add(new() { originPixel = V2(b.O), rectSize = V2(b.S), centrePixel = V2(b.C),
            localMeshPositionLeft = V3(b.L), localMeshPositionRight = V3(b.R), floor = b.F, side = V2(b.Side), horizonal = b.H });
        return o;
    }

    /// <summary>
    /// There is one Floor per WindowUVFloor, in the same order. The lists start empty, so a floor
    /// with no data still serialises all four sides.
    /// </summary>
    private sealed class Floor
    {
        public System.Collections.Generic.List<Block> Front { get; set; } = new();
        public System.Collections.Generic.List<Block> Back { get; set; } = new();
        public System.Collections.Generic.List<Block> Left { get; set; } = new();
        public System.Collections.Generic.List<Block> Right { get; set; } = new();
    }

    public static void Save(string file, BuildingPreset preset)
    {
        // Nothing is written without a path or when the preset has no window lists.
        if (file == null || preset.sortedWindows == null) return;
        try
        {
            var floors = new System.Collections.Generic.List<Floor>();
            var it = preset.sortedWindows.GetEnumerator();
            for (; it.MoveNext();)
            {
                var f = it.Current;
                // A null floor is written as an empty Floor so that later floors keep their
                // positions in the list.
                floors.Add(f == null ? new() : new Floor { Front = ToBlocks(f.front), Back = ToBlocks(f.back), Left = ToBlocks(f.left), Right = ToBlocks(f.right) });
            }
            // A failed write only logs a warning; the preset itself is not touched.
            System.IO.File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(floors));
        }
        catch (System.Exception ex) { Plugin.L.LogWarning($"Couldn't write the window cache: {ex.Message}"); }
    }

    public static bool TryLoad(string file, BuildingPreset preset)
    {
        if (file == null || !System.IO.File.Exists(file)) return false;
        try
        {
            var floors = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Floor>>(System.IO.File.ReadAllText(file));
            // A file holding JSON null counts as no cache.
            if (floors == null) return false;
            var sortedWindows = new Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVFloor>();
            foreach (var f in floors) sortedWindows.Add(new() { front = FromBlocks(f.Front), back = FromBlocks(f.Back), left = FromBlocks(f.Left), right = FromBlocks(f.Right) });
            // On success the preset's sortedWindows is replaced as a whole by the lists read from
            // the file.
            preset.sortedWindows = sortedWindows;
            return true;
        }
        catch (System.Exception ex)
        {
            Plugin.L.LogWarning($"Couldn't read the window cache ({ex.Message}); working the windows out again.");
            // An unreadable file is deleted so the next run doesn't fail on it again. Errors from
            // the delete are ignored.
            try { System.IO.File.Delete(file); } catch { }
            return false;
        }
    }
}

internal static class WindowFinder
{
    /// <summary>
    /// This is the model height per storey. Find sets Floor to floor(y / 5.4), so a window centre
    /// at y = 12 is on floor 2.
    /// </summary>
    public const float StoreyHeight = 5.4f;

    /// <summary>
    /// Origin, Size and Centre are in map pixels. Left and Right are model positions at the centre
    /// pixel and at the pixel to its right.
    /// </summary>
    public sealed class Window
    {
        public (int x, int y) Origin, Size, Centre;
        public UnityEngine.Vector3 Left, Right;
        public int Floor;
        public (int dx, int dz) Side; // which way is outside
    }

    // Finds the connected areas of window colour in a map and, wherever the centre of one
    // falls on the model, makes a window of its bounding rectangle, its position on the
    // model and the way the face there points.
    public static System.Collections.Generic.List<Window> Find(bool[] white, int w, int h,
        System.Collections.Generic.IList<UnityEngine.Vector3> v, System.Collections.Generic.IList<UnityEngine.Vector2> uv,
        System.Collections.Generic.IList<UnityEngine.Vector3> n, System.Collections.Generic.IList<int> tris)
    {
        // white is the map row by row, with w*h entries that are true where the window colour is.
        // v, uv and n hold one entry per vertex, n may be null, and tris holds three vertex
        // indices per triangle.
        var list = new System.Collections.Generic.List<Window>();
        var seen = new bool[w * h];
        var stack = new System.Collections.Generic.Stack<int>();
        // Try marks a pixel as seen when it is pushed, so no pixel enters the stack twice. Pixels
        // off the map or not in window colour are ignored.
        void Try(int xx, int yy) { if (xx < 0 || yy < 0 || xx >= w || yy >= h) return; int q = yy * w + xx; if (seen[q] || !white[q]) return; seen[q] = true; stack.Push(q); }
        // Each unseen window pixel starts a new area. A depth-first flood fill over the four
        // neighbours then grows that area while tracking its bounding box.
        for (int start = 0; start < white.Length; start++)
        {
            if (!white[start] || seen[start]) continue;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            seen[start] = true; stack.Push(start);
            while (stack.Count > 0)
            {
                int q = stack.Pop(); int qx = q % w, qy = q / w;
                minX = System.Math.Min(minX, qx); maxX = System.Math.Max(maxX, qx);
                minY = System.Math.Min(minY, qy); maxY = System.Math.Max(maxY, qy);
                Try(qx + 1, qy); Try(qx - 1, qy); Try(qx, qy + 1); Try(qx, qy - 1);
            }
            var size = (maxX - minX + 1, maxY - minY + 1);
            // Centre uses integer halves: a box from x = 10 to 13 has width 4 and centre x 12.
            var centre = (minX + size.Item1 / 2, minY + size.Item2 / 2);
            // The centre becomes UV by dividing by the map size. Areas whose centre lies on no
            // triangle are dropped.
            if (!At(centre.Item1 / (float)w, centre.Item2 / (float)h, v, uv, n, tris, out var p, out var faceNormal)) continue;
            // Right is the point one pixel to the right. If that pixel misses the model, Right
            // equals Left.
            if (!At((centre.Item1 + 1) / (float)w, centre.Item2 / (float)h, v, uv, n, tris, out var p2, out _)) p2 = p;
            // Side takes whichever of the normal's x and z parts is larger in size, keeping its
            // sign, and a tie goes to x. A normal of (0.2, 0, -0.9) gives (0, -1).
            var side = Math.Abs(faceNormal.z) > Math.Abs(faceNormal.x) ? (0, faceNormal.z > 0 ? 1 : -1) : (faceNormal.x > 0 ? 1 : -1, 0);
            list.Add(new Window { Origin = (minX, minY), Size = size, Centre = centre, Left = p, Right = p2,
                Floor = (int)System.Math.Floor(p.y / StoreyHeight), Side = side });
        }
        return list;
    }

    // barycentric lookup of the texture coordinates in the model
    private static bool At(float u, float vv, System.Collections.Generic.IList<UnityEngine.Vector3> v,
        System.Collections.Generic.IList<UnityEngine.Vector2> uv, System.Collections.Generic.IList<UnityEngine.Vector3> n, System.Collections.Generic.IList<int> tris,
        out UnityEngine.Vector3 pos, out UnityEngine.Vector3 normal)
    {
        // The first triangle that contains (u, vv) in UV space wins. Triangles with zero UV area
        // are skipped.
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            var i = tris[t]; var j = tris[t + 1]; var k = tris[t + 2];
            var q = uv[i]; var s = uv[j]; var r = uv[k];
            float d = (s.y - r.y) * (q.x - r.x) + (r.x - s.x) * (q.y - r.y);
            if (Math.Abs(d) < 1e-12f) continue;
            // a, b and c are the point's barycentric weights for corners i, j and k. At corner i's
            // UV, a = 1 and b = c = 0, so pos becomes v[i].
            float a = ((s.y - r.y) * (u - r.x) + (r.x - s.x) * (vv - r.y)) / d;
            float b = ((r.y - q.y) * (u - r.x) + (q.x - r.x) * (vv - r.y)) / d;
            float c = 1 - a - b;
            // The small negative tolerance keeps points on a shared edge from falling between two
            // triangles.
            if (a < -1e-6f || b < -1e-6f || c < -1e-6f) continue;
            pos = new(v[i].x * a + v[j].x * b + v[k].x * c,
                      v[i].y * a + v[j].y * b + v[k].y * c,
                      v[i].z * a + v[j].z * b + v[k].z * c);
            // With one normal per vertex, the three normals are summed; otherwise the face normal
            // is the cross product of edges i→j and i→k. Neither result is normalised, since Find
            // only compares the sizes and signs of x and z.
            if (n != null && n.Count == v.Count)
                normal = new(n[i].x + n[j].x + n[k].x, n[i].y + n[j].y + n[k].y, n[i].z + n[j].z + n[k].z);
            else
            {
                var e1 = new UnityEngine.Vector3(v[j].x - v[i].x, v[j].y - v[i].y, v[j].z - v[i].z);
                var e2 = new UnityEngine.Vector3(v[k].x - v[i].x, v[k].y - v[i].y, v[k].z - v[i].z);
                normal = new(e1.y * e2.z - e1.z * e2.y, e1.z * e2.x - e1.x * e2.z, e1.x * e2.y - e1.y * e2.x);
            }
            return true;
        }
        // When no triangle matches, both outputs are zero and false is returned.
        pos = normal = default;
        return false;
    }

    // Sorts windows into the game's lists: each floor, split by which side of the
    // block they are on, sorted along that side.
    public static int Apply(BuildingPreset preset, System.Collections.Generic.List<Window> windows)
    {
        // floors is the highest Floor among the windows. Because f counts from 1, windows on floor
        // 0 or below are not listed, and an empty window list gives an empty result and 0.
        int floors = 0;
        foreach (var w in windows) floors = Math.Max(floors, w.Floor);
        var sortedWindows = new Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVFloor>();
        int total = 0;
        // Every f from 1 up to floors gets a WindowUVFloor, even one with no windows.
        for (int f = 1; f <= floors; f++)
        {
            var floor = new BuildingPreset.WindowUVFloor { front = new(), back = new(), left = new(), right = new() };
            // Each side pairs its outward direction with its list and sort key, all read from
            // Left: front by falling x, back by rising x, left by falling z and right by rising z.
            var sides = new (int dx, int dz, Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock> dest, Func<Window, float> order)[] {
                (0, 1, floor.front, w => -w.Left.x), (0, -1, floor.back, w => w.Left.x),
                (-1, 0, floor.left, w => -w.Left.z), (1, 0, floor.right, w => w.Left.z)
            };
            foreach (var (dx, dz, dest, order) in sides)
            {
                // Tuple == compares both parts, so only windows facing exactly this way are taken.
                var items = windows.FindAll(x => x.Floor == f && x.Side == (dx, dz));
                items.Sort((p, q) => order(p).CompareTo(order(q)));
                foreach (var win in items)
                {
                    // horizonal is the window's index in its sorted side list, starting at 0.
                    dest.Add(new BuildingPreset.WindowUVBlock
                    {
                        originPixel = new(win.Origin.Item1, win.Origin.Item2),
                        rectSize = new(win.Size.Item1, win.Size.Item2),
                        centrePixel = new(win.Centre.Item1, win.Centre.Item2),
                        localMeshPositionLeft = win.Left, localMeshPositionRight = win.Right,
                        floor = f, side = new(dx, dz), horizonal = items.IndexOf(win),
                    });
                    total++;
                }
            }
            sortedWindows.Add(floor);
        }
        preset.sortedWindows = sortedWindows;
        // Returns the number of blocks written across all floors and sides.
        return total;
    }
}
