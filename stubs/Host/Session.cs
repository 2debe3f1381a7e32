// Part of the host program that stands in for the loader and the game (see README): loads the
// plug-ins under <game>/BepInEx/plugins as the loader does, then plays one session on the plain
// content: start-up, a small generated city, the city loaded back from its save, and game frames
// with keys pressed and the player placed where asked. The plug-ins keep static state, so one
// session runs per process.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

public sealed class SessionOptions
{
    public int Frames { get; set; } = 700;
    /// <summary>Key chords (e.g. ctrl+shift+9), pressed one at a time on later frames.</summary>
    public List<string> Keys { get; } = new();
    public Vector3? PlayerAt { get; set; }
    /// <summary>Called once the game's content is made, before it starts.</summary>
    public Action? OnContent { get; set; }
    /// <summary>Called at the start of every frame, with its number (0 is the frame the load starts on).</summary>
    public Action<int>? OnFrame { get; set; }
}

public static class Session
{
    public const int FirstKeyFrame = 400;
    // The city's size in tiles.
    private const int Width = 5, Height = 4;

    public static void Run(string gameDir, SessionOptions options)
    {
        Paths.SetGameRoot(gameDir);
        LoadPlugins();
        Content.Create();
        options.OnContent?.Invoke();

        // Start-up, as the game runs it.
        Toolbox.Instance.Start();
        Strings.LoadTextFiles();
        CityData.Instance.ParseFloorData();

        var tiles = MakeCity(Width, Height);
        var saved = new List<(CityData.BuildingsData Building, List<string> Rooms)>();
        foreach (var b in Generate(tiles, Width, Height))
        {
            var rooms = b.Floors.SelectMany(f => f.addresses).Where(a => a.preset != null)
                .SelectMany(a => a.preset.roomConfigs.ToArray()).Select(r => r.name).ToList();
            saved.Add((new CityData.BuildingsData { preset = b.preset.presetName, tile = b.cityTile.cityCoord }, rooms));
            Object.Destroy(b.gameObject);
        }

        // The city loaded back from its save.
        var constructor = CityConstructor.Instance;
        constructor.loadingOperationActive = true;
        constructor.loadingStage = "buildings";
        Frame(0, options);
        foreach (var (data, rooms) in saved)
        {
            var b = new GameObject("Building").AddComponent<NewBuilding>();
            b.Load(data, tiles[(data.tile.x, data.tile.y)]);
            SetUp(b);
            foreach (string room in rooms)
                new GameObject("Room").AddComponent<NewRoom>().Load(new CityData.RoomsData { preset = room });
        }
        constructor.loadingStage = "done";
        constructor.isLoaded = true;
        constructor.loadingOperationActive = false;

        var player = Player.Instance;
        player.SetPosition(options.PlayerAt ?? tiles[(Width / 2, Height / 2)].transform.position, Quaternion.identity);
        for (int frame = 1; frame <= options.Frames; frame++) Frame(frame, options);
        Console.WriteLine($"[Host] session over after {options.Frames} frames");
    }

    private static void Frame(int frame, SessionOptions options)
    {
        Time.time = Time.realtimeSinceStartup = frame / 30f;
        int k = (frame - FirstKeyFrame) / 10;
        bool press = frame >= FirstKeyFrame && (frame - FirstKeyFrame) % 10 == 0 && k < options.Keys.Count;
        Input.SetFrame(press ? Chord(options.Keys[k]) : Array.Empty<KeyCode>());
        options.OnFrame?.Invoke(frame);
        SessionData.Instance.Update();
    }

    private static KeyCode[] Chord(string chord) => chord.Split('+').Select(part => part.Trim().ToLowerInvariant() switch
    {
        "ctrl" => KeyCode.LeftControl,
        "shift" => KeyCode.LeftShift,
        var d when d.Length == 1 && char.IsDigit(d[0]) => KeyCode.Alpha0 + (d[0] - '0'),
        var other => throw new ArgumentException($"unknown key '{other}'"),
    }).ToArray();

    /// <summary>Each plug-in assembly's BasePlugin classes are made and loaded, as the loader does.</summary>
    private static void LoadPlugins()
    {
        var log = new BepInEx.Logging.ManualLogSource("BepInEx");
        if (!Directory.Exists(Paths.PluginPath)) return;
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToHashSet();
        var assemblies = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
            .Where(f => loaded.Add(AssemblyName.GetAssemblyName(f).Name!)).Select(Assembly.LoadFrom).ToList();
        foreach (var asm in assemblies)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
            foreach (var t in types.Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var plugin = (BasePlugin)Activator.CreateInstance(t)!;
                plugin.Load();
                log.LogInfo($"[{meta.Name}] settings written to {plugin.Config.ConfigFilePath}");
            }
        }
    }

    /// <summary>A grid of tiles; the edge tiles turned so +z points out to sea.</summary>
    private static Dictionary<(int, int), CityTile> MakeCity(int w, int h)
    {
        var city = CityData.Instance;
        city.cityName = "Harbourton";
        city.citySize = new Vector2(w, h);
        float half = Content.TileSize / 2f;
        city.boundaryLeft = -half;
        city.boundaryDown = -half;
        city.boundaryRight = (w - 1) * Content.TileSize + half;
        city.boundaryUp = (h - 1) * Content.TileSize + half;
        var bounds = new GameObject("City").AddComponent<CityBoundaryAndTiles>();
        (bounds.boundaryLeft, bounds.boundaryRight, bounds.boundaryUp, bounds.boundaryDown) = (city.boundaryLeft, city.boundaryRight, city.boundaryUp, city.boundaryDown);
        var tiles = new Dictionary<(int, int), CityTile>();
        for (int x = 0; x < w; x++)
            for (int y = 0; y < h; y++)
            {
                var tile = new GameObject($"Tile {x},{y}").AddComponent<CityTile>();
                tile.cityCoord = new Vector2Int(x, y);
                tile.transform.position = new Vector3(x * Content.TileSize, 0, y * Content.TileSize);
                float turn = y == h - 1 ? 0 : y == 0 ? 180 : x == w - 1 ? 90 : x == 0 ? 270 : 0;
                tile.transform.rotation = Quaternion.Euler(0, turn, 0);
                tiles[(x, y)] = tile;
                bounds.cityTiles.Add(tile);
            }
        return tiles;
    }

    /// <summary>Every building in the game's list placed: the corners from the corner pieces, the
    /// straight edge from the other edge pieces, the inside from the rest; then each address gets
    /// its place.</summary>
    private static List<NewBuilding> Generate(Dictionary<(int, int), CityTile> tiles, int w, int h)
    {
        var all = AssetLoader.Instance.allBuildingData.ToArray().Where(p => !p.disable).ToList();
        var corners = all.Where(p => p.boundaryCorner).ToList();
        var edges = all.Where(p => p.boundary && !p.boundaryCorner).ToList();
        var inner = all.Where(p => !p.boundary && !p.boundaryCorner).ToList();
        int ci = 0, ei = 0, ii = 0;
        var built = new List<NewBuilding>();
        foreach (var ((x, y), tile) in tiles.OrderBy(t => t.Key.Item2).ThenBy(t => t.Key.Item1))
        {
            bool xEdge = x == 0 || x == w - 1, yEdge = y == 0 || y == h - 1;
            var pool = xEdge && yEdge ? corners : xEdge || yEdge ? edges : inner;
            if (pool.Count == 0) continue;
            var preset = pool[(xEdge && yEdge ? ci++ : xEdge || yEdge ? ei++ : ii++) % pool.Count];
            var b = new GameObject("Building").AddComponent<NewBuilding>();
            b.Setup(tile, preset, false);
            SetUp(b);
            foreach (var address in b.Floors.SelectMany(f => f.addresses)) address.AssignPurpose();
            built.Add(b);
        }
        return built;
    }

    private static void SetUp(NewBuilding b)
    {
        b.SetupModel();
        b.SetupEmissionTexture();
        b.UpdateColourSchemeAndMaterials();
    }
}
