/*
 * Exercises the exterior and edge-model rules on small hand-built content: windows found in a
 * window map and filed by storey and side, a building's own exterior model and texture, an edge
 * piece's own model, the window cache on disk, and the export of the game's models. Kit makes the
 * files, pictures, meshes and inactive prefabs, and every test takes fresh ids and a fresh mod
 * folder because the plug-in caches by id and by path. Tests that change a shared static, such as
 * a setting or AssetLoader.Instance, restore it in a finally block.
 */
using System.Text.Json;
using CustomBuildings.Shared;
using UnityEngine;
using Xunit;
using Blocks = Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock>;

// The namespace names the file, so `--filter FullyQualifiedName~ExteriorRuleTests` runs every class here.
namespace CustomBuildings.Tests.ExteriorRuleTests;

/// <summary>Small content for the rule tests below: a lit shader, files, pictures, meshes, prefabs.</summary>
file static class Kit
{
    /// <summary>
    /// _BaseColorMap is the shader's main texture, and the table gives each property's kind.
    /// </summary>
    public static readonly Shader Lit = new("HDRP/Lit", "_BaseColorMap", new() { ["_BaseColor"] = ShaderPropertyKind.Color,
        ["_BaseColorMap"] = ShaderPropertyKind.Texture, ["_EmissiveColor"] = ShaderPropertyKind.Color, ["_Metallic"] = ShaderPropertyKind.Float });

    /// <summary>The plug-in caches by building id and by path, so every test takes ids of its own.</summary>
    public static string Id(string what) => "cb_" + what + "_" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// Creates the parent folder first and returns the path, so a caller can write the file and use
    /// its name in one step.
    /// </summary>
    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>A plain w x h picture.</summary>
    public static void Png(string path, int w, int h)
    {
        using var f = File.Create(path);
        // Every byte is 200, four per pixel for RGBA, so only the picture's size matters to the
        // tests.
        new StbImageWriteSharp.ImageWriter().WritePng(Enumerable.Repeat((byte)200, w * h * 4).ToArray(), w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
    }

    public static Mesh Triangle() => new() { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };

    /// <summary>An inactive object, as prefabs are, with a child holding a mesh and a material, or no child.</summary>
    public static GameObject Prefab(string name, string child)
    {
        var prefab = new GameObject(name);
        // Deactivated before any child is added; with a null child the empty root is returned.
        prefab.SetActive(false);
        if (child == null) return prefab;
        var part = new GameObject(child);
        part.transform.SetParent(prefab.transform, false);
        part.AddComponent<MeshFilter>().sharedMesh = Triangle();
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Lit) { name = name + "_Mat" };
        return prefab;
    }

    public static IEnumerable<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild);
}

/// <summary>Windows worked out straight from the window map (WindowFinder.Find, then Apply).</summary>
public sealed class WindowFinderTests
{
    /// <summary>Flat quads, each over the strip u0..u1 of the texture, all of its height.</summary>
    private sealed class Model
    {
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _t = new();
        public Model Quad(float u0, float u1, Vector3 p0, Vector3 p1, float height, Vector3 normal)
        {
            // Index of this quad's first vertex, so its triangles point at its own four corners.
            int at = _v.Count;
            // The two base points, then each raised by height, make a vertical panel from p0 to
            // p1.
            _v.AddRange(new[] { p0, p1, p1 + Vector3.up * height, p0 + Vector3.up * height });
            // u runs u0 to u1 along the base and v 0 to 1 upward, so the panel covers its strip of
            // the map at full height.
            _uv.AddRange(new Vector2[] { new(u0, 0), new(u1, 0), new(u1, 1), new(u0, 1) });
            _n.AddRange(Enumerable.Repeat(normal, 4));
            _t.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            return this;
        }

        public List<WindowFinder.Window> Find(int w, int h, params (int x, int y)[] lit)
        {
            var map = new bool[w * h];
            // Row-major: pixel (x, y) is at y * w + x.
            foreach (var (x, y) in lit) map[y * w + x] = true;
            return WindowFinder.Find(map, w, h, _v, _uv, _n, _t);
        }
    }

    /// <summary>
    /// One 10 m wide panel on z = 5 facing +z, covering the map from u 0 to u1 and rising height
    /// metres from y.
    /// </summary>
    private static Model Wall(float u1 = 1f, float y = 0f, float height = 10f) =>
        new Model().Quad(0f, u1, new(-5, y, 5), new(5, y, 5), height, Vector3.forward);

    private static IEnumerable<string> Describe(List<WindowFinder.Window> found) => found.Select(w => $"{w.Origin} {w.Size} {w.Centre}");

    // An L of four pixels, and a pixel touching its foot only at a corner.
    [Fact]
    public void Areas_join_by_their_four_neighbours_only() => Assert.Equal(new[] { "(1, 1) (2, 3) (2, 2)", "(3, 4) (1, 1) (3, 4)" },
        Describe(Wall().Find(8, 8, (1, 1), (2, 1), (2, 2), (2, 3), (3, 4))));

    // The model covers the left half of the map; the second area starts on it, but its centre (5, 2) is off it.
    [Fact]
    public void An_area_whose_centre_is_off_the_model_is_dropped() => Assert.Equal(new[] { "(1, 1) (1, 1) (1, 1)" },
        Describe(Wall(u1: 0.5f).Find(8, 4, (1, 1), (3, 2), (4, 2), (5, 2), (6, 2), (7, 2))));

    // A wall of no height: every point on it is at y.
    [Fact]
    public void The_floor_is_the_model_height_over_5_4_rounded_down() =>
        Assert.Equal(-2, Assert.Single(Wall(y: -5.5f, height: 0f).Find(4, 4, (1, 1))).Floor);

    [Fact]
    public void Apply_files_windows_by_storey_and_outward_side_in_order_along_the_side()
    {
        // A 10 x 21.6 x 10 box whose sides lie side by side in a 16 x 8 map (front, back, left, right),
        // each running so that the order along it is the reverse of the map's. A row is 2.7 m: row 1
        // is floor 0, row 3 floor 1, row 7 floor 3.
        var box = new Model()
            .Quad(0f, .25f, new(-5, 0, 5), new(5, 0, 5), 21.6f, Vector3.forward)
            .Quad(.25f, .5f, new(5, 0, -5), new(-5, 0, -5), 21.6f, Vector3.back)
            .Quad(.5f, .75f, new(-5, 0, -5), new(-5, 0, 5), 21.6f, Vector3.left)
            .Quad(.75f, 1f, new(5, 0, 5), new(5, 0, -5), 21.6f, Vector3.right);
        // Floors follow the rule tested above: a pixel in row 3 sits 3/8 of 21.6 m, 8.1 m, up, and
        // 8.1 / 5.4 rounds down to 1; row 7 gives 18.9 / 5.4, floor 3; row 1 gives 2.7 / 5.4,
        // floor 0.
        var found = box.Find(16, 8, (2, 1), (1, 3), (3, 3), (9, 3), (11, 3), (5, 7), (7, 7), (13, 7), (15, 7));
        var preset = new BuildingPreset();
        // Nine single pixels make nine windows; Apply reports 8 because (2, 1), the only one on
        // floor 0, goes into no list.
        Assert.Equal(8, WindowFinder.Apply(preset, found));
        // x in the map : floor : side : order along the side
        static string D(Blocks l) => string.Join(" ", l.Select(b => $"{b.originPixel.x}:{b.floor}:{b.side.x},{b.side.y}:{b.horizonal}"));
        // The lists run floors 1 to 3, floor 2 with none; on each side the pixel further right in
        // the map comes first, as horizonal 0, because every side runs against the map. The side
        // vectors follow the normals: front (0, 1), back (0, -1), left (-1, 0), right (1, 0).
        Assert.Equal(new[]
        {
            new[] { "3:1:0,1:0 1:1:0,1:1", "", "11:1:-1,0:0 9:1:-1,0:1", "" },
            new[] { "", "", "", "" },
            new[] { "", "7:3:0,-1:0 5:3:0,-1:1", "", "15:3:1,0:0 13:3:1,0:1" },
        }, preset.sortedWindows.Select(f => new[] { D(f.front), D(f.back), D(f.left), D(f.right) }));
        // Pixel (3, 3) is 3/16 across the map (3/4 along the front) and 3/8 up it.
        var at = preset.sortedWindows[0].front[0].localMeshPositionLeft;
        // The front runs x -5 to 5 over u 0 to 0.25, so three quarters along is x 2.5; rounding to
        // three places absorbs float error.
        Assert.Equal((2.5f, 8.1f, 5f), (MathF.Round(at.x, 3), MathF.Round(at.y, 3), MathF.Round(at.z, 3)));
    }
}

/// <summary>A building's own exterior read from its folder (ExteriorLoader.Apply).</summary>
public sealed class ExteriorObjTests
{
    /// <summary>
    /// Corners of a 1 m by 3 m rectangle spanning x 1 to 2.
    /// </summary>
    private const string Square = "v 1 0 0\nv 2 0 0\nv 2 3 0\nv 1 3 0\n";

    /// <summary>Writes the exterior folder (no exterior.json when info is null) and applies it to a
    /// clone of a base building whose prefab has a "Base" part.</summary>
    private static (bool ok, BuildingPreset clone, string log) Load(string obj, object info, int diffuseWidth = 8, string id = null)
    {
        id ??= Kit.Id("ext");
        string dir = Path.Combine(Plug.NewModDir(), "Buildings", id), ext = Path.Combine(dir, "exterior");
        Kit.Write(Path.Combine(ext, "exterior.obj"), obj);
        if (info != null) Kit.Write(Path.Combine(ext, "exterior.json"), JsonSerializer.Serialize(info));
        // The diffuse is half as high as wide, so the texture fact can check both sides.
        Kit.Png(Path.Combine(ext, "diffuse.png"), diffuseWidth, diffuseWidth / 2);
        var basePreset = new BuildingPreset { name = "Tower", presetName = "Tower", prefab = Kit.Prefab("Tower", "Base") };
        // The clone starts on the base's prefab with floorCount 3 and no tex, the state the
        // no-json fact expects to find left as it was.
        var clone = new BuildingPreset { name = id, presetName = id, prefab = basePreset.prefab, floorCount = 3 };
        bool ok = false;
        // Plug.Log returns what was logged while Apply ran; ok carries Apply's result out of the
        // lambda.
        string log = Plug.Log(() => ok = ExteriorLoader.Apply(clone, basePreset, new BuildingDef { Id = id, BasePreset = "Tower" }, dir));
        return (ok, clone, log);
    }

    private static Mesh BaseMesh(BuildingPreset clone) => clone.prefab.transform.Find("Base").GetComponent<MeshFilter>().sharedMesh;

    /// <summary>
    /// Trace: the first vertex (1, 0, 0) becomes (-1, 0, 0) when mirrored, so the quad's fan
    /// (0,1,2)(0,2,3) is wound (0,2,1)(0,3,2) to keep its faces pointing out; with MirrorX set, x
    /// stays 1 and the winding is unchanged.
    /// </summary>
    [Theory]
    [InlineData(false, -1f, new[] { 0, 2, 1, 0, 3, 2 })]
    [InlineData(true, 1f, new[] { 0, 1, 2, 0, 2, 3 })]
    public void Faces_before_any_o_line_make_Base_mirrored_on_x_unless_MirrorX_with_quads_fanned_to_face_out(bool mirrorX, float x, int[] triangles)
    {
        var (ok, clone, _) = Load(Square + "f 1 2 3 4\n", new { Storeys = 1, MirrorX = mirrorX });
        Assert.True(ok);
        Assert.Equal(new Vector3(x, 0, 0), BaseMesh(clone).vertices[0]);
        Assert.Equal(triangles, (int[])BaseMesh(clone).triangles);
    }

    [Fact]
    public void Negative_indices_count_back_from_the_vertices_read_so_far()
    {
        // Each -3 -2 -1 names the last three vertices read at that point, so the first face uses
        // vertices 1 to 3 and the second 4 to 6; mirrored, their x values 1, 2, 2, 5, 6, 6 become
        // the negatives asserted.
        var (_, clone, _) = Load("v 1 0 0\nv 2 0 0\nv 2 3 0\nf -3 -2 -1\nv 5 0 0\nv 6 0 0\nv 6 3 0\nf -3 -2 -1\n", new { Storeys = 1 });
        Assert.Equal(new[] { -1f, -2f, -2f, -5f, -6f, -6f }, ((Vector3[])BaseMesh(clone).vertices).Select(v => v.x));
    }

    [Fact]
    public void Only_Base_collides_and_becomes_the_capture_mesh_and_the_storeys_become_the_floor_count()
    {
        // Both objects use the square's vertices: Base gets a collider on its own mesh and becomes
        // the capture mesh, while Trim gets none.
        var (ok, clone, _) = Load(Square + "o Base\nf 1 2 3\no Trim\nf 1 3 4\n", new { Storeys = 4 });
        Assert.True(ok);
        Assert.Same(BaseMesh(clone), clone.prefab.transform.Find("Base").GetComponent<MeshCollider>().sharedMesh);
        Assert.Null(clone.prefab.transform.Find("Trim").GetComponent<MeshCollider>());
        Assert.Same(BaseMesh(clone), clone.captureMesh);
        Assert.Equal(4, clone.floorCount);
    }

    [Fact]
    public void Without_exterior_json_nothing_happens()
    {
        var (ok, clone, _) = Load(Square + "f 1 2 3\n", null);
        Assert.False(ok);
        Assert.Equal(("Tower", 3, true), (clone.prefab.name, clone.floorCount, clone.tex == null));
    }

    [Fact]
    public void A_broken_obj_fails_with_the_error_logged()
    {
        string id = Kit.Id("broken");
        // The face names vertices 2 and 3, but only one vertex is read, so the model can't be
        // built.
        var (ok, _, log) = Load("v 1 0 0\nf 1 2 3\n", new { Storeys = 1 }, id: id);
        Assert.False(ok);
        Assert.Contains($"[Error  :CustomBuildings] {id}: couldn't load its exterior, using Tower's look instead", log);
    }

    /// <summary>
    /// Trace: 64 against a limit of 20 halves to 32, then 16, which fits, giving 16 by 8; a limit
    /// of 0 leaves 64 by 32.
    /// </summary>
    [Theory, InlineData(64, 20, 16), InlineData(64, 0, 64)]
    public void A_diffuse_wider_than_the_limit_is_halved_until_it_fits_and_0_never_shrinks(int width, int max, int expected)
    {
        // The limit is a shared setting, so it is kept here and put back in finally even when an
        // assertion fails.
        int limit = Plugin.ExteriorTextureMaxSize.Value;
        Plugin.ExteriorTextureMaxSize.Value = max;
        try
        {
            var (_, clone, _) = Load(Square + "f 1 2 3\n", new { Storeys = 1 }, width);
            Assert.Equal((expected, expected / 2), (clone.tex.width, clone.tex.height));
        }
        finally { Plugin.ExteriorTextureMaxSize.Value = limit; }
    }
}

/// <summary>An edge piece's own model (EdgeModel.Apply).</summary>
public sealed class EdgeObjTests
{
    /// <summary>
    /// A 2 m square centred on x = 0.
    /// </summary>
    private const string Square = "v -1 0 0\nv 1 0 0\nv 1 2 0\nv -1 2 0\n";

    /// <summary>A piece as the game sets it up: the wall's node named after the prefab, with a renderer,
    /// a solid collider, a trigger and a LOD group; under an inactive root, so no ray meets it.</summary>
    private sealed class Piece
    {
        public readonly string Id = Kit.Id("edge"), Dir;
        public readonly NewBuilding Building;
        public readonly Transform Spot;
        public readonly MeshRenderer Wall;
        public readonly BoxCollider Solid, Trigger;
        public readonly LODGroup Lod;
        public Piece(string obj)
        {
            Dir = Path.Combine(Plug.NewModDir(), "Edges", Id);
            // With obj null no model file is written, which the missing-model fact relies on.
            if (obj != null) Kit.Write(Path.Combine(Dir, "model", "model.obj"), obj);
            Building = new GameObject("Piece").AddComponent<NewBuilding>();
            Building.transform.SetParent(Kit.Prefab("EdgeTests", null).transform, false);
            Building.preset = new BuildingPreset { name = Id, presetName = Id, prefab = Kit.Prefab("SeaWall", null) };
            // The wall node is named as an instance of the preset's prefab, with a child Mesh
            // holding the renderer and material.
            var spot = Kit.Prefab("SeaWall(Clone)", "Mesh");
            Spot = spot.transform;
            Spot.SetParent(Building.transform, false);
            spot.SetActive(true);
            Wall = spot.GetComponentsInChildren<MeshRenderer>(true)[0];
            (Solid, Trigger, Lod) = (spot.AddComponent<BoxCollider>(), spot.AddComponent<BoxCollider>(), spot.AddComponent<LODGroup>());
            // Of the two box colliders on the spot, the second is the trigger, the one the
            // KeepGameWall fact expects to stay on.
            Trigger.isTrigger = true;
        }

        /// <summary>
        /// A null model becomes an empty EdgeModelInfo, so Apply always gets a model section.
        /// </summary>
        public bool Apply(EdgeModelInfo model = null) => EdgeModel.Apply(Building, new EdgePieceDef { Id = Id, Model = model ?? new() }, Dir);
        /// <summary>
        /// The node Apply adds under the spot; null until a model has been applied.
        /// </summary>
        public Transform Own => Spot.Find(Id + "_OwnModel");
    }

    private static int Triangles(Transform part) => part.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;

    [Fact]
    public void Collision_objects_become_colliders_only_and_the_rest_parts_by_material_without_colliders()
    {
        // Trace: wall is a stone quad (2 triangles), trim a triangle still under usemtl stone,
        // ledge a metal triangle, and collision_top a stone quad; parts are made by material, so
        // stone has 3 triangles and metal 1, and the collision object becomes a third child,
        // Collision, holding the quad's 6 indices.
        var p = new Piece(Square + "o wall\nusemtl stone\nf 1 2 3 4\no trim\nf 1 3 4\no ledge\nusemtl metal\nf 1 2 3\n"
                          + "o collision_top\nusemtl stone\nf 1 2 3 4\n");
        Assert.True(p.Apply());
        Transform stone = p.Own.Find("stone"), metal = p.Own.Find("metal"), collision = p.Own.Find("Collision");
        Assert.Equal(3, p.Own.childCount);
        Assert.Equal((3, 1), (Triangles(stone), Triangles(metal)));
        Assert.Equal(p.Id + "_stone", stone.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal((false, false), (stone.GetComponent<MeshCollider>() != null, metal.GetComponent<MeshCollider>() != null));
        Assert.Equal(6, collision.GetComponent<MeshCollider>().sharedMesh.triangles.Length);
        Assert.Null(collision.GetComponent<MeshRenderer>());
    }

    [Fact]
    public void Without_a_collision_object_every_visible_part_collides()
    {
        var p = new Piece(Square + "usemtl stone\nf 1 2 3 4\nusemtl metal\nf 1 2 3\n");
        Assert.True(p.Apply());
        Assert.Equal(2, p.Own.childCount);
        Assert.All(Kit.Children(p.Own), part =>
            Assert.Same(part.GetComponent<MeshFilter>().sharedMesh, part.GetComponent<MeshCollider>().sharedMesh));
    }

    /// <summary>
    /// Trace on the first vertex (1, 2, 3): x is always negated, giving (-1, 2, 3); SwapYZ turns it
    /// into (-1, 3, -2); scale 2 doubles that to (-2, 6, -4); scale 0 acts as 1.
    /// </summary>
    [Theory]
    [InlineData(false, 1f, -1f, 2f, 3f)]
    [InlineData(true, 1f, -1f, 3f, -2f)]
    [InlineData(true, 2f, -2f, 6f, -4f)]
    [InlineData(false, 0f, -1f, 2f, 3f)]
    public void Positions_are_mirrored_on_x_swapped_for_z_up_and_scaled(bool swapYZ, float scale, float x, float y, float z)
    {
        var p = new Piece("v 1 2 3\nv 4 5 6\nv 7 8 10\nf 1 2 3\n");
        Assert.True(p.Apply(new EdgeModelInfo { SwapYZ = swapYZ, Scale = scale }));
        Assert.Equal(new Vector3(x, y, z), p.Own.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh.vertices[0]);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void The_games_wall_and_solid_colliders_go_off_unless_KeepGameWall(bool keep)
    {
        var p = new Piece(Square + "f 1 2 3\n");
        Assert.True(p.Apply(new EdgeModelInfo { KeepGameWall = keep }));
        // Only the trigger stays on in every case; the wall, the solid collider and the LOD group
        // follow keep.
        Assert.Equal((keep, keep, keep, true), (p.Wall.enabled, p.Solid.enabled, p.Lod.enabled, p.Trigger.enabled));
        Assert.True(p.Own.GetComponentsInChildren<MeshRenderer>(true)[0].enabled);
    }

    [Fact]
    public void A_missing_model_keeps_the_games_wall_until_the_file_is_there()
    {
        var p = new Piece(null);
        string log = Plug.Log(() => Assert.False(p.Apply()));
        Assert.Contains($"[edge] {p.Id}: its model", log);
        Assert.Contains("is missing; keeping the game's wall", log);
        // The failed Apply left the game's wall drawn and added no node.
        Assert.Equal((true, true), (p.Wall.enabled, p.Own == null));
        Kit.Write(Path.Combine(p.Dir, "model", "model.obj"), Square + "f 1 2 3\n");
        // Nothing about the failure is remembered: once the file exists, the same piece applies.
        Assert.True(p.Apply());
    }

    [Fact]
    public void A_piece_gets_its_model_once()
    {
        var p = new Piece(Square + "f 1 2 3\n");
        // The tuple runs the two calls left to right: the first builds the model, and the second
        // returns false.
        Assert.Equal((true, false), (p.Apply(), p.Apply()));
        Assert.Single(Kit.Children(p.Spot), c => c.name == p.Id + "_OwnModel");
    }
}

/// <summary>The window data kept on disk (WindowCache).</summary>
public sealed class WindowCacheTests
{
    /// <summary>
    /// A fresh id, an exterior folder with a model and a windows.png file, and info with 2 storeys:
    /// the inputs FileFor names the cache file from.
    /// </summary>
    private static (string id, string dir, ExteriorInfo info) Folder()
    {
        string id = Kit.Id("cache"), dir = Path.Combine(Plug.NewModDir(), "Buildings", id, "exterior");
        Kit.Write(Path.Combine(dir, "exterior.obj"), "v 0 0 0\n");
        Kit.Write(Path.Combine(dir, "windows.png"), "map");
        return (id, dir, new ExteriorInfo { Storeys = 2 });
    }

    /// <summary>
    /// Every field is a different function of k, so a value saved into the wrong field or a block
    /// filed under the wrong side changes the comparison.
    /// </summary>
    private static BuildingPreset.WindowUVBlock Block(int k) => new()
    {
        originPixel = new(k, k + 1), rectSize = new(k + 2, k + 3), centrePixel = new(k + 4.5f, k + 5),
        localMeshPositionLeft = new(k + .25f, k + 6, -k), localMeshPositionRight = new(k + .75f, k + 7, -k - 1.1f),
        floor = k % 5, side = new(k % 2, -1), horizonal = k,
    };

    /// <summary>
    /// Flattens each block to a tuple with its floor index and side index (0 front, 1 back, 2 left,
    /// 3 right), so order and placement both count.
    /// </summary>
    private static object[] Fields(BuildingPreset p) => p.sortedWindows.SelectMany((f, floor) =>
        new[] { f.front, f.back, f.left, f.right }.SelectMany((blocks, side) => blocks.Select(b => (object)(floor, side,
            b.originPixel, b.rectSize, b.centrePixel, b.localMeshPositionLeft, b.localMeshPositionRight, b.floor, b.side, b.horizonal)))).ToArray();

    [Fact]
    public void Save_then_TryLoad_gives_back_every_block_on_its_floor_and_side()
    {
        var (id, dir, info) = Folder();
        string file = WindowCache.FileFor(id, dir, info);
        int k = 0;
        // k runs on across calls, so no two blocks in the preset are alike.
        Blocks Side(int n) { var l = new Blocks(); for (int i = 0; i < n; i++) l.Add(Block(++k)); return l; }
        var saved = new BuildingPreset();
        // Two floors with 2, 1, 0, 3 and 0, 2, 1, 0 blocks per side, so empty sides must survive
        // the round trip too.
        saved.sortedWindows.Add(new() { front = Side(2), back = Side(1), left = Side(0), right = Side(3) });
        saved.sortedWindows.Add(new() { front = Side(0), back = Side(2), left = Side(1), right = Side(0) });
        WindowCache.Save(file, saved);
        var loaded = new BuildingPreset();
        Assert.True(WindowCache.TryLoad(file, loaded));
        Assert.Equal(2, loaded.sortedWindows.Count);
        Assert.Equal(Fields(saved), Fields(loaded));
    }

    [Theory]
    [InlineData("nothing", false)]
    [InlineData("model", true)]
    [InlineData("storeys", true)]
    public void The_cache_file_changes_with_the_model_and_the_storeys(string change, bool newFile)
    {
        var (id, dir, info) = Folder();
        string before = WindowCache.FileFor(id, dir, info);
        if (change == "model") File.AppendAllText(Path.Combine(dir, "exterior.obj"), "v 1 0 0\n");
        if (change == "storeys") info.Storeys++;
        // With nothing changed the same name comes back, so the same model and storeys always give
        // the same file.
        Assert.Equal(newFile, WindowCache.FileFor(id, dir, info) != before);
    }

    [Fact]
    public void An_unreadable_cache_file_is_not_used_but_logged_and_deleted()
    {
        var (id, dir, info) = Folder();
        string file = Kit.Write(WindowCache.FileFor(id, dir, info), "{ not json");
        var preset = new BuildingPreset();
        // The original list is kept to check that a failed load leaves the preset's windows as
        // they were.
        var (windows, ok) = (preset.sortedWindows, true);
        string log = Plug.Log(() => ok = WindowCache.TryLoad(file, preset));
        Assert.False(ok);
        Assert.Contains("[Warning:CustomBuildings] Couldn't read the window cache", log);
        Assert.False(File.Exists(file));
        Assert.Same(windows, preset.sortedWindows);
    }
}

/// <summary>The game's building models written out for the editor (ModelExporter.ExportAll).</summary>
public sealed class ModelExportTests
{
    /// <summary>
    /// AssetLoader.Instance is a shared singleton: it is swapped for a loader holding only these
    /// presets and put back in finally.
    /// </summary>
    private static string Export(string exportDir, params BuildingPreset[] presets)
    {
        var before = AssetLoader.Instance;
        AssetLoader.Instance = Kit.Prefab("Loader", null).AddComponent<AssetLoader>();
        foreach (var p in presets) AssetLoader.Instance.allBuildingData.Add(p);
        try { return Plug.Log(() => ModelExporter.ExportAll(exportDir)); }
        finally { AssetLoader.Instance = before; }
    }

    /// <summary>
    /// With meshes false the prefab has no child, so there is nothing readable to export.
    /// </summary>
    private static BuildingPreset Preset(string name, bool meshes = true) =>
        new() { name = name, presetName = name, prefab = Kit.Prefab(name, meshes ? "Base" : null) };

    [Fact]
    public void A_model_that_cant_be_read_is_marked_failed_and_not_tried_again_until_the_game_changes()
    {
        string export = Path.Combine(Plug.NewModDir(), "Export"), name = Kit.Id("empty");
        var preset = Preset(name, meshes: false);
        string marker = Path.Combine(export, "models", name, "export-failed.txt");
        Assert.Contains($"Model export of {name} failed: no readable meshes", Export(export, preset));
        // The marker holds the game's version and 3, joined by a bar.
        Assert.Equal($"{Application.version}|3", File.ReadAllText(marker));
        // While the marker matches, the model counts as up to date and is not tried again.
        Assert.Contains("exported 0, already up to date 1, failed 0", Export(export, preset));
        // A marker of another version makes the next export try again, and fail, since the prefab
        // still has no meshes.
        File.WriteAllText(marker, "0.0.0-older|3");
        Assert.Contains("exported 0, already up to date 0, failed 1", Export(export, preset));
    }

    [Theory]
    [InlineData("0.0.0-older", 3, 1)]
    [InlineData(null, 2, 1)] // null: this game's version
    [InlineData(null, 3, 0)]
    public void A_model_json_of_another_game_version_or_format_or_without_parts_is_written_again(string version, int format, int parts)
    {
        string export = Path.Combine(Plug.NewModDir(), "Export"), name = Kit.Id("model");
        var info = new ModelInfo { GameVersion = version ?? Application.version, ExportFormat = format };
        for (int i = 0; i < parts; i++) info.Parts.Add(new ModelPart { Name = "Base_" + i });
        Kit.Write(Path.Combine(export, "models", name, "model.json"), JsonSerializer.Serialize(info, Shared.Json.Options));
        Assert.Contains("exported 1, already up to date 0", Export(export, Preset(name)));
        Assert.True(File.Exists(Path.Combine(export, "models", name, "model.obj")));
    }
}
