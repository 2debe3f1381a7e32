// Stand-in for the game's own classes: the members the plug-in reads, with fields exposed as
// properties the way the interop layer does it. The methods the plug-in patches do the plain game
// work it observes (the preset cache, parsing floors, the string tables, setting a building up on
// its tile, giving an address its place, measuring a preset, finding its windows). Not the game:
// the host program in stubs/Host fills it with plain content of its own.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<UnityEngine.GameObject>;

/// <summary>
/// Models a loading chain in four steps. First, Toolbox.Start files each preset from AssetLoader
/// under its type and name, and the first object filed under a name wins. Next,
/// CityData.ParseFloorData keeps the first parsed plan for each floorName. NewBuilding.Setup needs
/// both steps done first, because AddFloor looks up each blueprint's plan in floorData and each
/// address's layout in the cache, leaving the layout null when its name is not filed. Storeys count
/// from zero across all layouts, cycling through each layout's blueprints. Last,
/// NewAddress.AssignPurpose takes the top-scoring place that fits from Toolbox's list; each time a
/// place is already used in the building, its frequency penalty comes off its score, and ties keep
/// the earlier place.
/// </summary>
public enum ZoneType { City, Ship, Residential, Commercial, Industrial }
public enum Density { Low, Medium, High, VeryHigh }
public enum LandValue { VeryLow, Low, Medium, High, VeryHigh }

/// <summary>A preset that compares by its preset name.</summary>
public class SoCustomComparison : ScriptableObject
{
    public string presetName { get; set; } = "";
}

public class StairwellPreset : SoCustomComparison
{
    public bool featuresElevator { get; set; }
}

public class CompanyPreset : SoCustomComparison { }
public class RoomTypePreset : SoCustomComparison { }
public class RoomConfiguration : SoCustomComparison { }
public class StatusPreset : SoCustomComparison { }

public class DoorPairPreset : ScriptableObject
{
    public string id { get; set; } = "";
}

public class LayoutConfiguration : SoCustomComparison
{
    public Il2CppSystem.Collections.Generic.List<RoomTypePreset> roomLayout { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<RoomConfiguration> roomConfigs { get; set; } = new();
}

public class AddressPreset : SoCustomComparison
{
    public Il2CppSystem.Collections.Generic.List<BuildingPreset> limitToBuildings { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<LayoutConfiguration> compatible { get; set; } = new();
    public int baseScore { get; set; }
    public int baseScoreFrequencyPenalty { get; set; }
    public Vector2 minMaxFloors { get; set; } = new(0, 100);
    public CompanyPreset company { get; set; }
}

public class BuildingPreset : SoCustomComparison
{
    public GameObject prefab { get; set; }
    public Il2CppSystem.Collections.Generic.List<InteriorFloorSetting> floorLayouts { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<InteriorFloorSetting> basementLayouts { get; set; } = new();
    public bool disable { get; set; }
    public ZoneType displayedZone { get; set; }
    public Density densityMinimum { get; set; }
    public Density densityMaximum { get; set; } = Density.VeryHigh;
    public LandValue landValueMinimum { get; set; }
    public LandValue landValueMaximum { get; set; } = LandValue.VeryHigh;
    public int minimum { get; set; }
    public int hardLimit { get; set; }
    public float desiredRatio { get; set; } = 1f;
    public int featureImportance { get; set; }
    public bool allowedInAllDistricts { get; set; }
    public StairwellPreset stairwellRegular { get; set; }
    public StairwellPreset stairwellLarge { get; set; }
    public Il2CppSystem.Collections.Generic.List<string> possibleNames { get; set; } = new();
    public bool overrideNaming { get; set; }
    public bool boundary { get; set; }
    public bool boundaryCorner { get; set; }
    public bool nonEnterable { get; set; }
    public int floorCount { get; set; } = 1;
    public float meshHeight { get; set; }
    public float buildingHeight { get; set; }
    public Texture2D tex { get; set; }
    public Texture2D emissionMapLit { get; set; }
    public Texture2D emissionMapUnlit { get; set; }
    public Texture2D windowMap { get; set; }
    public Texture2D addonMap { get; set; }
    public Mesh captureMesh { get; set; }
    public Il2CppSystem.Collections.Generic.List<CableLinkPoint> cableLinkPoints { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<CableLinkPoint> sideSignPoints { get; set; } = new();
    public bool featuresSmokestack { get; set; }
    public Vector3 lightningRodLocalPos { get; set; }
    public Il2CppSystem.Collections.Generic.List<WindowUVFloor> sortedWindows { get; set; } = new();

    /// <summary>The highest point of the prefab's meshes above its origin.</summary>
    public void CalculateMeshHeight()
    {
        float top = 0f;
        var root = prefab.transform.worldToLocalMatrix;
        foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (mf.sharedMesh == null) continue;
            var m = root * mf.transform.localToWorldMatrix;
            foreach (var v in (Vector3[])mf.sharedMesh.vertices) top = Math.Max(top, m.MultiplyPoint3x4(v).y);
        }
        meshHeight = top;
    }

    /// <summary>Every lit patch of the window map is one window at the front, on the storey its
    /// height in the map gives.</summary>
    public void GenerateWindowData()
    {
        var floors = new Il2CppSystem.Collections.Generic.List<WindowUVFloor>();
        for (int f = 0; f < Math.Max(1, floorCount); f++)
            floors.Add(new WindowUVFloor());
        if (windowMap != null)
        {
            int w = windowMap.width, h = windowMap.height;
            Color32[] px = windowMap.GetPixels32();
            var seen = new bool[px.Length];
            for (int start = 0; start < px.Length; start++)
            {
                if (seen[start] || !Lit(px[start])) continue;
                int x0 = w, y0 = h, x1 = -1, y1 = -1;
                var todo = new System.Collections.Generic.Stack<int>();
                todo.Push(start); seen[start] = true;
                while (todo.Count > 0)
                {
                    int q = todo.Pop(), x = q % w, y = q / w;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                    foreach (int n in new[] { x > 0 ? q - 1 : -1, x < w - 1 ? q + 1 : -1, y > 0 ? q - w : -1, y < h - 1 ? q + w : -1 })
                        if (n >= 0 && !seen[n] && Lit(px[n])) { seen[n] = true; todo.Push(n); }
                }
                var centre = new Vector2((x0 + x1 + 1) / 2, (y0 + y1 + 1) / 2);
                int storey = Math.Min(floors.Count - 1, (int)(centre.y / h * floors.Count));
                var front = floors[storey].front;
                front.Add(new WindowUVBlock
                {
                    originPixel = new Vector2(x0, y0), rectSize = new Vector2(x1 - x0 + 1, y1 - y0 + 1), centrePixel = centre,
                    floor = storey + 1, side = new Vector2(0, 1), horizonal = front.Count,
                });
            }
        }
        sortedWindows = floors;

        static bool Lit(Color32 c) => c.r > 127 || c.g > 127 || c.b > 127;
    }

    public class InteriorFloorSetting : Il2CppSystem.Object
    {
        public int floorsWithThisSetting { get; set; } = 1;
        public Il2CppSystem.Collections.Generic.List<TextAsset> blueprints { get; set; } = new();
        public float airVentMaximumExtrusion { get; set; }
        public Il2CppSystem.Collections.Generic.List<TextAsset> controlRoomVariants { get; set; } = new();
        public bool forceShowModel { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> forceHideModels { get; set; } = new();
        public bool forceHideModelsInRooms { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> forceHideModelsOutside { get; set; } = new();
        public bool overrideCeilingHeight { get; set; }
        public float newCeilingHeight { get; set; }
    }

    public class WindowUVFloor : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<WindowUVBlock> front { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<WindowUVBlock> back { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<WindowUVBlock> left { get; set; } = new();
        public Il2CppSystem.Collections.Generic.List<WindowUVBlock> right { get; set; } = new();
    }

    public class WindowUVBlock : Il2CppSystem.Object
    {
        public Vector2 originPixel { get; set; }
        public Vector2 rectSize { get; set; }
        public Vector2 centrePixel { get; set; }
        public Vector3 localMeshPositionLeft { get; set; }
        public Vector3 localMeshPositionRight { get; set; }
        public int floor { get; set; }
        public Vector2 side { get; set; }
        public int horizonal { get; set; }
    }

    public class CableLinkPoint : Il2CppSystem.Object { }
}

/// <summary>A floor plan as the game stores it.</summary>
public class FloorSaveData : Il2CppSystem.Object
{
    public string floorName { get; set; } = "";
    public System.Collections.Generic.List<AddressSaveData> addresses { get; set; } = new();
}

public class AddressSaveData
{
    /// <summary>The address's layout configuration, by name.</summary>
    public string preset { get; set; } = "";
    public int editorID { get; set; }
}

public class AssetLoader : MonoBehaviour
{
    public static AssetLoader Instance { get; set; }
    public Il2CppSystem.Collections.Generic.List<TextAsset> allFloorData { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<BuildingPreset> allBuildingData { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<ScriptableObject> allPresets { get; set; } = new();
}

/// <summary>The game's preset cache, by type and name.</summary>
public class Toolbox : MonoBehaviour
{
    public static Toolbox Instance { get; set; }
    private readonly System.Collections.Generic.Dictionary<(Type, string), ScriptableObject> _cache = new();
    public Il2CppSystem.Collections.Generic.List<AddressPreset> allAddressPresets { get; set; } = new();

    /// <summary>Files every loaded preset and lists the address presets.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        var loader = AssetLoader.Instance;
        foreach (var so in loader.allPresets) ProcessLoadedScriptableObject(so);
        foreach (var b in loader.allBuildingData) ProcessLoadedScriptableObject(b);
        foreach (var a in loader.allPresets.OfType<AddressPreset>())
            if (!allAddressPresets.Contains(a)) allAddressPresets.Add(a);
    }

    /// <summary>Files the object under its name unless that name is taken.</summary>
    public void ProcessLoadedScriptableObject(ScriptableObject so) => _cache.TryAdd((so.GetType(), so.name), so);

    /// <summary>Puts the object in place of the one filed under its name, if there is one.</summary>
    public bool TryReplaceInResourcesCache(ScriptableObject so)
    {
        if (!_cache.ContainsKey((so.GetType(), so.name))) return false;
        _cache[(so.GetType(), so.name)] = so;
        return true;
    }

    public bool LoadDataFromResources<T>(string name, out T output) where T : ScriptableObject
    {
        output = _cache.TryGetValue((typeof(T), name ?? ""), out var so) && so != null ? (T)so : null;
        return output != null;
    }
}

public class CityData : MonoBehaviour
{
    public static CityData Instance { get; set; }
    public Il2CppSystem.Collections.Generic.Dictionary<string, FloorSaveData> floorData { get; set; } = new();
    public string cityName { get; set; } = "";
    public Vector2 citySize { get; set; }
    public float boundaryLeft { get; set; }
    public float boundaryRight { get; set; }
    public float boundaryUp { get; set; }
    public float boundaryDown { get; set; }

    /// <summary>Parses every floor in the loader's list into floorData, by its floorName.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParseFloorData()
    {
        foreach (var asset in AssetLoader.Instance.allFloorData)
        {
            var floor = JsonUtility.FromJson(asset.text, new Il2CppSystem.Type(typeof(FloorSaveData)))?.TryCast<FloorSaveData>();
            if (floor != null && !floorData.ContainsKey(floor.floorName)) floorData.Add(floor.floorName, floor);
        }
    }

    /// <summary>A building as the save keeps it.</summary>
    public class BuildingsData
    {
        public string preset { get; set; } = "";
        public Vector2Int tile { get; set; }
    }

    /// <summary>A room as the save keeps it.</summary>
    public class RoomsData
    {
        public string preset { get; set; } = "";
    }
}

public class CityConstructor : MonoBehaviour
{
    public static CityConstructor Instance { get; set; }
    public bool loadingOperationActive { get; set; }
    public bool isLoaded { get; set; }
    public string loadingStage { get; set; } = "";
}

public class CityTile : MonoBehaviour
{
    public Vector2Int cityCoord { get; set; }
}

public class CityBoundaryAndTiles : MonoBehaviour
{
    public float boundaryLeft { get; set; }
    public float boundaryRight { get; set; }
    public float boundaryUp { get; set; }
    public float boundaryDown { get; set; }
    public Il2CppSystem.Collections.Generic.List<CityTile> cityTiles { get; set; } = new();
    public GameObject cityTilePrefab { get; set; }
}

public class CityControls : MonoBehaviour
{
    public static CityControls Instance { get; set; }
    public MeshRenderer seaRenderer { get; set; }
    public Material seaMaterial { get; set; }
    public Vector3 cityTileSize { get; set; } = new(37.8f, 0f, 37.8f);
    public float tileMultiplier { get; set; } = 1f;
    public float basementWaterLevel { get; set; } = -9.6f;
    public Transform basementWaterTransform { get; set; }
    public Transform ships1 { get; set; }
}

public class SeaCollider : MonoBehaviour { }

public class SessionData : MonoBehaviour
{
    public static SessionData Instance { get; set; }

    /// <summary>One game frame; the plug-in's per-frame work hangs off it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class Player : MonoBehaviour
{
    public static Player Instance { get; set; }
    public float currentMovementSpeed { get; set; }
    public float desiredWalkSpeed { get; set; } = 4f;
    public float desiredRunSpeed { get; set; } = 7f;

    public void SetPosition(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
    }
}

public class StatusController : MonoBehaviour
{
    public static StatusController Instance { get; set; }
    public Il2CppSystem.Collections.Generic.List<StatusPreset> activeStatuses { get; set; } = new();
    public float movementSpeedMultiplier { get; set; } = 1f;
}

public class NewFloor : MonoBehaviour
{
    public int floor { get; set; }
    public string floorName { get; set; } = "";
    public NewBuilding building { get; set; }
    public System.Collections.Generic.List<NewAddress> addresses { get; } = new();
}

public class NewAddress : MonoBehaviour
{
    public NewFloor floor { get; set; }
    public LayoutConfiguration preset { get; set; }
    public int editorID { get; set; }
    public AddressPreset addressPreset { get; set; }

    /// <summary>Gives the address the best-scoring place that fits it: its layout compatible,
    /// the building allowed, the storey within the place's floors.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignPurpose()
    {
        var building = floor.building.preset;
        AddressPreset best = null;
        float bestScore = float.MinValue;
        foreach (var a in Toolbox.Instance.allAddressPresets)
        {
            if (a == null || !a.compatible.Contains(preset)) continue;
            if (a.limitToBuildings.Count > 0 && !a.limitToBuildings.Contains(building)) continue;
            if (floor.floor < a.minMaxFloors.x || floor.floor > a.minMaxFloors.y) continue;
            // Places already given out in the building count against a place.
            int taken = floor.building.Floors.SelectMany(f => f.addresses).Count(x => x.addressPreset == a);
            float score = a.baseScore - a.baseScoreFrequencyPenalty * taken;
            if (score > bestScore) { best = a; bestScore = score; }
        }
        addressPreset = best;
    }
}

public class NewRoom : MonoBehaviour
{
    public RoomConfiguration preset { get; set; }

    /// <summary>Makes the room again from the save, its configuration looked up by name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(CityData.RoomsData data)
    {
        Toolbox.Instance.LoadDataFromResources(data.preset, out RoomConfiguration config);
        preset = config;
    }
}

/// <summary>A building in the city: the preset's model on its tile, with its floors and addresses.</summary>
public class NewBuilding : MonoBehaviour
{
    public BuildingPreset preset { get; set; }
    public CityTile cityTile { get; set; }
    public int facing { get; set; }
    public int rotations { get; set; }
    public Vector3 globalTileCoords { get; set; }
    public Vector3 worldPosition { get; set; }
    public GameObject buildingModelBase { get; set; }
    public Il2List buildingModelsActual { get; set; }
    public Il2List buildingModelsLights { get; set; }
    public Texture2D emissionTextureInstanced { get; set; }
    public Texture2D emissionTextureUnlit { get; set; }
    public Material extMat { get; set; }
    public System.Collections.Generic.List<NewFloor> Floors { get; } = new();

    /// <summary>Puts the preset's prefab under the building on its tile, facing the way the tile
    /// does, and makes its floors and addresses from the preset's layouts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(CityTile newGroundmap, BuildingPreset newpreset, bool setupExistingBuilding)
    {
        preset = newpreset;
        cityTile = newGroundmap;
        transform.SetParent(newGroundmap.transform, false);
        rotations = (int)Math.Round(newGroundmap.transform.eulerAngles.y / 90f) % 4;
        facing = rotations;
        worldPosition = transform.position;
        globalTileCoords = new Vector3(newGroundmap.cityCoord.x, newGroundmap.cityCoord.y, 0);
        if (newpreset.prefab != null)
        {
            buildingModelBase = UnityEngine.Object.Instantiate(newpreset.prefab);
            buildingModelBase.transform.SetParent(transform, false);
            buildingModelBase.SetActive(true);
        }
        int storey = 0;
        foreach (var layout in newpreset.floorLayouts)
            for (int i = 0; i < layout.floorsWithThisSetting && layout.blueprints.Count > 0; i++, storey++)
                AddFloor(storey, layout.blueprints[i % layout.blueprints.Count].name);
    }

    private void AddFloor(int storey, string blueprint)
    {
        var go = new GameObject($"Floor {storey}");
        go.transform.SetParent(transform, false);
        var f = go.AddComponent<NewFloor>();
        f.floor = storey; f.floorName = blueprint; f.building = this;
        Floors.Add(f);
        if (!CityData.Instance.floorData.TryGetValue(blueprint, out var plan)) return;
        foreach (var a in plan.addresses)
        {
            var ad = new GameObject($"Address {a.editorID}").AddComponent<NewAddress>();
            ad.transform.SetParent(go.transform, false);
            ad.floor = f; ad.editorID = a.editorID;
            ad.preset = Toolbox.Instance.LoadDataFromResources(a.preset, out LayoutConfiguration lc) ? lc : null;
            f.addresses.Add(ad);
        }
    }

    /// <summary>The model's parts, and the exterior material instanced from its base part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupModel()
    {
        buildingModelsActual = new Il2List();
        buildingModelsLights = new Il2List();
        if (buildingModelBase == null) return;
        foreach (var child in Enumerable.Range(0, buildingModelBase.transform.childCount).Select(buildingModelBase.transform.GetChild))
            (child.name.Contains("Light") ? buildingModelsLights : buildingModelsActual).Add(child.gameObject);
        extMat = buildingModelBase.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.sharedMaterial != null)?.sharedMaterial;
    }

    /// <summary>The preset's glow maps, copied for this building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEmissionTexture()
    {
        emissionTextureInstanced = Copy(preset.emissionMapLit, "_Instanced");
        emissionTextureUnlit = Copy(preset.emissionMapUnlit, "_Unlit");
        if (extMat != null && extMat.HasProperty("_EmissiveColorMap")) extMat.SetTexture("_EmissiveColorMap", emissionTextureInstanced);

        static Texture2D Copy(Texture2D src, string suffix)
        {
            if (src == null) return null;
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + suffix };
            t.SetPixels32(src.GetPixels32());
            return t;
        }
    }

    /// <summary>The building's colour scheme on its exterior material.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateColourSchemeAndMaterials()
    {
        if (extMat != null && extMat.HasProperty("_BaseColor")) extMat.SetColor("_BaseColor", Color.white);
    }

    /// <summary>Makes the building again from the save on its tile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(CityData.BuildingsData data, CityTile tile)
    {
        if (!Toolbox.Instance.LoadDataFromResources(data.preset, out BuildingPreset p))
            throw new InvalidOperationException($"no building preset '{data.preset}'");
        Setup(tile, p, true);
    }
}

namespace Il2CppAssets.Scripts.Utility
{
    /// <summary>The game's string tables: category, then key, then the text shown.</summary>
    public class Strings
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, DisplayString>> stringTable { get; set; }
        public static Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, DisplayString>> stringTableENG { get; set; }
        public static bool textFilesLoaded { get; set; }

        /// <summary>The game's text files (category, key, text), as the host ships them.</summary>
        public static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> TextFiles { get; } = new();

        /// <summary>Fills both tables from the text files.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadTextFiles()
        {
            stringTable = new();
            stringTableENG = new();
            foreach (var (category, entries) in TextFiles)
                foreach (var table in new[] { stringTable, stringTableENG })
                {
                    var inner = new Il2CppSystem.Collections.Generic.Dictionary<string, DisplayString>();
                    foreach (var (key, text) in entries) inner.Add(key, new DisplayString { displayStr = text, alternateStr = text });
                    table.Add(category, inner);
                }
            textFilesLoaded = true;
        }

        public class DisplayString : Il2CppSystem.Object
        {
            public string displayStr { get; set; } = "";
            public string alternateStr { get; set; } = "";
        }
    }
}
