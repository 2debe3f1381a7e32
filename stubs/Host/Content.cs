// Part of the host program that stands in for the loader and the game (see README): the game's
// plain content – floors, two buildings, the three edge pieces, places, layouts, rooms, door pairs,
// names, the sea, the city's controls, a camera and a player. Made up for the stand-ins; nothing
// here is the game's.
using Il2CppAssets.Scripts.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public static class Content
{
    public const float TileSize = 37.8f;

    public static Shader Lit { get; private set; } = null!;

    /// <summary>Makes the game's managers and everything they hold.</summary>
    public static void Create()
    {
        // In Unity, Application.version is read-only and comes from the player settings; here the
        // host assigns it directly.
        Application.version = "41.2";
        // Unity has no public Shader constructor, and a shader comes from Shader.Find or from a
        // loaded asset. Here the shader is built in place, with each property name and its kind
        // listed by hand. The materials below can set only the properties in this table.
        Lit = new Shader("HDRP/Lit", "_BaseColorMap", new()
        {
            ["_BaseColor"] = ShaderPropertyKind.Color, ["_BaseColorMap"] = ShaderPropertyKind.Texture,
            ["_MaskMap"] = ShaderPropertyKind.Texture, ["_NormalMap"] = ShaderPropertyKind.Texture,
            ["_NormalScale"] = ShaderPropertyKind.Float, ["_DetailMap"] = ShaderPropertyKind.Texture,
            ["_Metallic"] = ShaderPropertyKind.Float, ["_MetallicRemapMin"] = ShaderPropertyKind.Float,
            ["_MetallicRemapMax"] = ShaderPropertyKind.Float, ["_Smoothness"] = ShaderPropertyKind.Float,
            ["_SmoothnessRemapMin"] = ShaderPropertyKind.Float, ["_SmoothnessRemapMax"] = ShaderPropertyKind.Float,
            ["_AORemapMin"] = ShaderPropertyKind.Float, ["_AORemapMax"] = ShaderPropertyKind.Float,
            ["_EmissiveColor"] = ShaderPropertyKind.Color, ["_EmissiveColorMap"] = ShaderPropertyKind.Texture,
            ["_EmissiveIntensity"] = ShaderPropertyKind.Float, ["_AlbedoAffectEmissive"] = ShaderPropertyKind.Float,
        });

        var managers = new GameObject("Managers");
        var loader = AssetLoader.Instance = managers.AddComponent<AssetLoader>();
        Toolbox.Instance = managers.AddComponent<Toolbox>();
        CityData.Instance = managers.AddComponent<CityData>();
        CityConstructor.Instance = managers.AddComponent<CityConstructor>();
        SessionData.Instance = managers.AddComponent<SessionData>();
        StatusController.Instance = managers.AddComponent<StatusController>();

        // Floors: addresses by layout.
        foreach (var (name, layouts) in new[]
                 {
                     ("Floor_Ground", new[] { "LayoutShop", "LayoutShop", "LayoutApartment" }),
                     ("Floor_Upper", new[] { "LayoutApartment", "LayoutApartment" }),
                     ("Floor_Basement", new[] { "LayoutStorage" }),
                 })
        {
            string addresses = string.Join(",", layouts.Select((l, i) => $"{{\"preset\":\"{l}\",\"editorID\":{i}}}"));
            loader.allFloorData.Add(new TextAsset($"{{\"floorName\":\"{name}\",\"addresses\":[{addresses}]}}") { name = name });
        }

        var rooms = new Dictionary<string, (RoomTypePreset, RoomConfiguration)>();
        foreach (string r in new[] { "Shop", "Living", "Bath", "Storage" })
            rooms[r] = (Preset<RoomTypePreset>("RoomType" + r), Preset<RoomConfiguration>("RoomConfig" + r));
        LayoutConfiguration Layout(string name, params string[] kinds)
        {
            var lc = Preset<LayoutConfiguration>(name);
            foreach (string k in kinds) { lc.roomLayout.Add(rooms[k].Item1); lc.roomConfigs.Add(rooms[k].Item2); }
            return lc;
        }
        var shop = Layout("LayoutShop", "Shop");
        var flat = Layout("LayoutApartment", "Living", "Bath");
        var storage = Layout("LayoutStorage", "Storage");
        Preset<DoorPairPreset>("DoorPair_Wood").id = "door-wood";
        Preset<DoorPairPreset>("DoorPair_Metal").id = "door-metal";
        var lift = Preset<StairwellPreset>("Stairwell_Lift");
        lift.featuresElevator = true;
        var plain = Preset<StairwellPreset>("Stairwell_Plain");

        var tower = Building("Tower", 3, new Color32(150, 140, 130, 255), lift);
        tower.floorLayouts.Add(Layouts(1, "Floor_Ground"));
        tower.floorLayouts.Add(Layouts(2, "Floor_Upper"));
        tower.basementLayouts.Add(Layouts(1, "Floor_Basement"));
        var bakery = Building("Bakery", 2, new Color32(180, 120, 90, 255), plain);
        bakery.floorLayouts.Add(Layouts(1, "Floor_Ground"));
        bakery.floorLayouts.Add(Layouts(1, "Floor_Upper"));
        EdgePiece("BoundaryCoastal01", corner: false, seaEdge: 8f, railing: true);
        EdgePiece("BoundaryCoastal02", corner: false, seaEdge: 14f, railing: false);
        EdgePiece("BoundaryCorner01", corner: true, seaEdge: TileSize / 2f, railing: false);

        Place("Shop", shop, 10, 0, 0).company = Preset<CompanyPreset>("CornerStore");
        Place("Bar", shop, 20, 0, 0).limitToBuildings.Add(tower);
        Place("Apartment", flat, 5, 0, 50);
        Place("Storage", storage, 1, -5, 0);

        Strings.TextFiles["names.buildings"] = new()
        {
            ["Tower"] = "Tower Block", ["Tower_description"] = "A tall block with a lift.",
            ["Bakery"] = "Bakery", ["Bakery_description"] = "Bread on the ground floor.",
            ["Towering_Heights"] = "Towering Heights", ["BoundaryCoastal01"] = "Sea wall",
            ["BoundaryCoastal02"] = "Quay", ["BoundaryCorner01"] = "Sea wall corner",
        };

        // The sea, the city's controls, a camera and a player.
        var sea = new GameObject("Sea");
        sea.AddComponent<MeshFilter>().sharedMesh = Box("Sea", new Vector3(-400, -13, -400), new Vector3(600, -12, 600));
        var seaMat = new Material(Lit) { name = "SeaWater" };
        sea.AddComponent<MeshRenderer>().sharedMaterial = seaMat;
        sea.AddComponent<SeaCollider>();
        var seaBox = sea.AddComponent<BoxCollider>();
        seaBox.center = new Vector3(100, -20, 100);
        seaBox.size = new Vector3(1000, 16, 1000);
        seaBox.isTrigger = true;
        var controls = CityControls.Instance = managers.AddComponent<CityControls>();
        controls.seaRenderer = sea.GetComponent<MeshRenderer>();
        controls.seaMaterial = seaMat;
        controls.basementWaterTransform = new GameObject("BasementWater").transform;
        controls.basementWaterTransform.position = new Vector3(0, -9.6f, 0);
        controls.ships1 = new GameObject("Ships").transform;
        var player = new GameObject("Player");
        Player.Instance = player.AddComponent<Player>();
        var eye = new GameObject("Camera") { tag = "MainCamera" };
        eye.AddComponent<Camera>();
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0, 1.6f, 0);
        StatusController.Instance.activeStatuses.Add(Preset<StatusPreset>("Rested"));
    }

    private static T Preset<T>(string name) where T : ScriptableObject, new()
    {
        // Unity expects a ScriptableObject to be made with ScriptableObject.CreateInstance and
        // logs a warning when one is made with new. Here every preset is constructed with new, and
        // its name is set by hand.
        var p = new T { name = name };
        if (p is SoCustomComparison so) so.presetName = name;
        AssetLoader.Instance.allPresets.Add(p);
        return p;
    }

    private static AddressPreset Place(string name, LayoutConfiguration layout, int score, int minFloor, int maxFloor)
    {
        var a = Preset<AddressPreset>(name);
        a.compatible.Add(layout);
        a.baseScore = score;
        a.baseScoreFrequencyPenalty = 1;
        a.minMaxFloors = new Vector2(minFloor, maxFloor);
        return a;
    }

    private static BuildingPreset.InteriorFloorSetting Layouts(int floors, params string[] blueprints)
    {
        var s = new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = floors };
        foreach (string b in blueprints) s.blueprints.Add(AssetLoader.Instance.allFloorData.First(f => f.name == b));
        return s;
    }

    /// <summary>A building whose prefab is one "Base" block with its textured material.</summary>
    private static BuildingPreset Building(string name, int storeys, Color32 colour, StairwellPreset stairs)
    {
        float h = storeys * 5.4f;
        var prefab = Prefab(name);
        var mat = new Material(Lit) { name = name + "_Mat" };
        mat.SetTexture("_BaseColorMap", Picture(name + "_Diffuse", 64, 64, (x, y) => colour));
        mat.SetTexture("_MaskMap", Picture(name + "_Mask", 16, 16, (x, y) => new Color32(128, 255, 0, 180)));
        mat.SetTexture("_NormalMap", Picture(name + "_Normal", 16, 16, (x, y) => new Color32(128, 128, 255, 255)));
        mat.SetFloat("_Metallic", 0.4f);
        mat.SetFloat("_MetallicRemapMax", 1f);
        mat.SetFloat("_Smoothness", 0.7f);
        mat.SetFloat("_SmoothnessRemapMax", 1f);
        mat.SetColor("_BaseColor", Color.white);
        mat.SetColor("_EmissiveColor", new Color(1f, 0.9f, 0.6f));
        var baseMesh = Part(prefab, "Base", Box(name + "_Base", new Vector3(-12, 0, -12), new Vector3(12, h, 12)), mat);
        baseMesh.AddComponent<MeshCollider>().sharedMesh = baseMesh.GetComponent<MeshFilter>().sharedMesh;

        var p = Preset<BuildingPreset>(name);
        AssetLoader.Instance.allPresets.Remove(p);
        AssetLoader.Instance.allBuildingData.Add(p);
        p.prefab = prefab;
        p.floorCount = storeys;
        p.buildingHeight = h;
        p.stairwellRegular = stairs;
        p.stairwellLarge = stairs;
        p.desiredRatio = 1f;
        p.hardLimit = 4;
        p.possibleNames.Add(name);
        p.tex = (Texture2D)mat.GetTexture("_BaseColorMap");
        p.emissionMapLit = Picture(name + "_Lit", 64, 64, (x, y) => Window(x, y, storeys) ? new Color32(255, 220, 150, 255) : new Color32(0, 0, 0, 255));
        p.emissionMapUnlit = Picture(name + "_Unlit", 64, 64, (x, y) => new Color32(0, 0, 0, 255));
        p.windowMap = Picture(name + "_Windows", 64, 64, (x, y) => Window(x, y, storeys) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255));
        p.captureMesh = baseMesh.GetComponent<MeshFilter>().sharedMesh;
        return p;
    }

    // Two windows a storey in the window map.
    private static bool Window(int x, int y, int storeys)
    {
        int band = 64 / storeys, inBand = y % band;
        return inBand > band / 3 && inBand < band * 2 / 3 && (x % 32) is > 8 and < 24;
    }

    /// <summary>An edge piece: +z is out to sea. A block whose top is the street (y 0), from 10 m
    /// inside the tile's middle out to seaEdge and down into the sea, with a walkway collider; a wall
    /// has a railing of thin posts along its sea edge, made first and plain (no UVs).</summary>
    private static void EdgePiece(string name, bool corner, float seaEdge, bool railing)
    {
        const float half = TileSize / 2f;
        var prefab = Prefab(name);
        var mat = new Material(Lit) { name = name + "_Mat" };
        mat.SetTexture("_BaseColorMap", Picture(name + "_Diffuse", 32, 32, (x, y) => new Color32(110, 110, 105, 255)));
        mat.SetFloat("_Smoothness", 0.2f);
        float back = corner ? -half : -10f;
        if (railing)
        {
            var rail = new MeshBuilder();
            for (float x = -half + 0.9f; x < half; x += 2f)
                rail.Box(new Vector3(x - 0.04f, 0, seaEdge - 0.24f), new Vector3(x + 0.04f, 1.1f, seaEdge - 0.16f));
            rail.Box(new Vector3(-half, 1.02f, seaEdge - 0.24f), new Vector3(half, 1.1f, seaEdge - 0.16f));
            var railMat = new Material(Lit) { name = name + "_Railing" };
            railMat.SetTexture("_BaseColorMap", Picture(name + "_RailingColour", 8, 8, (x, y) => new Color32(40, 42, 44, 255)));
            var r = Part(prefab, "Railing", rail.ToMesh(name + "_Railing"), railMat);
            r.GetComponent<MeshFilter>().sharedMesh.uv = new Vector2[0];
            r.AddComponent<MeshCollider>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
        }
        var wall = Part(prefab, "Wall", Box(name + "_Wall", new Vector3(-half, -14, back), new Vector3(half, 0, seaEdge)), mat);
        var walkway = wall.AddComponent<BoxCollider>();
        walkway.center = new Vector3(0, -7, (seaEdge + back) / 2f);
        walkway.size = new Vector3(TileSize, 14, seaEdge - back);
        var p = Preset<BuildingPreset>(name);
        AssetLoader.Instance.allPresets.Remove(p);
        AssetLoader.Instance.allBuildingData.Add(p);
        p.prefab = prefab;
        p.boundary = !corner;
        p.boundaryCorner = corner;
        p.nonEnterable = true;
        p.hardLimit = 99;
        p.tex = (Texture2D)mat.GetTexture("_BaseColorMap");
    }

    /// <summary>Prefabs are kept inactive, as assets are, so the scene queries never find them.</summary>
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    private static GameObject Part(GameObject prefab, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefab.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    private static Texture2D Picture(string name, int w, int h, Func<int, int, Color32> pixel)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = name };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) px[y * w + x] = pixel(x, y);
        t.SetPixels32(px);
        t.Apply();
        return t;
    }

    internal static Mesh Box(string name, Vector3 min, Vector3 max)
    {
        var b = new MeshBuilder();
        b.Box(min, max);
        return b.ToMesh(name);
    }

    /// <summary>Boxes with a face's own normals and a 0..1 texture square on each face, wound so
    /// each face is seen from outside.</summary>
    private sealed class MeshBuilder
    {
        private readonly List<Vector3> _v = new(), _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _t = new();
        private static readonly int[] Faces = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };

        public void Box(Vector3 min, Vector3 max)
        {
            Vector3 C(int i) => new((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            for (int f = 0; f < Faces.Length; f += 4)
            {
                int at = _v.Count;
                var n = Vector3.Cross(C(Faces[f + 1]) - C(Faces[f]), C(Faces[f + 2]) - C(Faces[f])).normalized;
                for (int k = 0; k < 4; k++)
                {
                    _v.Add(C(Faces[f + k]));
                    _n.Add(n);
                    _uv.Add(new Vector2(k is 1 or 2 ? 1 : 0, k >= 2 ? 1 : 0));
                }
                _t.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }
        }

        public Mesh ToMesh(string name) => new()
        {
            name = name, vertices = _v.ToArray(), normals = _n.ToArray(), uv = _uv.ToArray(), triangles = _t.ToArray(),
        };
    }
}
