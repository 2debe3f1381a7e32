/*
 * Checks one shared run of the game against a town whose mod folder holds deliberately mixed
 * content, one test per job the mod does. Town builds the folder once: a settings file under the
 * old name, buildings and floors (some valid, some clashing or broken), one building with its own
 * exterior and pictures, and edge pieces in several states. It then starts a single run and keeps
 * its GameRun. The xUnit collection fixture hands that same run to every TownTests instance. Each
 * test only reads back the run's log, its recorded facts or the files it wrote, so no test changes
 * what another sees.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace CustomBuildings.Tests;

/// <summary>One session on a town whose mod folder holds what players put there: buildings,
/// floors, an exterior, edge pieces (one with a pier, one with its own model, one switched off, one
/// with a game piece's Id, one broken, one in the older place) and the settings file of the old
/// name. Each test reads one job's outcome from it.</summary>
public sealed class Town
{
    /// <summary>
    /// The one finished run that every test reads; it is produced once in the constructor.
    /// </summary>
    public readonly GameRun Run;

    public Town()
    {
        var g = new GameFolder();
        // Written under the old settings name, so the start has to carry VerboseLogging over and
        // leave a ".old" copy. The size cap of 32 is why the 64x32 exterior pictures are expected
        // to load as 32x16.
        g.Config("synolin.sod.custombuildings.cfg", "[Debug]\nVerboseLogging = true\nEdgeReport = true\n\n[Exterior]\nExteriorTextureMaxSize = 32\n");
        g.Json("Buildings/cb_Tower2/building.json", new
        {
            Id = "cb_Tower2", BasePreset = "Tower", DisplayName = "Harbour House",
            FloorLayouts = new object[] { new { Floors = 1, Blueprints = new[] { "cb_Floor_Lobby" } }, new { Floors = 2, Blueprints = new[] { "Floor_Upper", "Missing_Floor" } } },
            ReservedPlaces = new[] { new { Floor = "cb_Floor_Lobby", Address = 1, Place = "Apartment" } },
            Overrides = new { StairsFrom = "Bakery", PossibleNames = new[] { "Harbour House", "Quay House" }, HardLimit = 2, Zone = "Commercial" },
        });
        g.Json("Buildings/cb_Tower2/floors/cb_Floor_Lobby.json", new
        {
            floorName = "Lobby", addresses = new[] { new { preset = "LayoutShop", editorID = 0 }, new { preset = "LayoutApartment", editorID = 1 } },
        });
        // Reuses the Id cb_Tower2 from another folder, so one of the two is expected to be skipped
        // with a "used twice" message.
        g.Json("Buildings/zz_Copy/building.json", new { Id = "cb_Tower2", BasePreset = "Bakery" });
        // Its base never turns up, which should give one "will retry" message, not one per retry.
        g.Json("Buildings/cb_Ghost/building.json", new { Id = "cb_Ghost", BasePreset = "NoSuchBuilding" });
        // A floor in a folder without building.json, named like a floor the game already has, so
        // it must be refused and left out of the floor export.
        g.Json("Buildings/cb_Floors/floors/Floor_Ground.json", new { floorName = "Floor_Ground" });
        g.Json("Buildings/cb_Glass/building.json", new { Id = "cb_Glass", BasePreset = "Bakery", FloorLayouts = new[] { new { Floors = 2, Blueprints = new[] { "Floor_Ground" } } } });
        Exterior(g, "Buildings/cb_Glass/exterior");
        g.Json("Edges/cb_Pier/edge.json", new { Id = "cb_Pier", Role = "Wall", Minimum = 1, HardLimit = 2, Pier = new { Name = "North Pier", Length = 20, HeadWidth = 10 } });
        g.Json("Edges/cb_Wall/edge.json", new { Id = "cb_Wall", Minimum = 1, Model = new { Scale = 1 } });
        // Two objects, wall and collision_top. Wall has two quads and collision_top one, so the
        // placed model should report 2 parts and 6 triangles (3 quads times 2).
        g.Write("Edges/cb_Wall/model/model.obj", "o wall\nusemtl stone\nv -18 -14 0\nv 18 -14 0\nv 18 0 0\nv -18 0 0\nv -18 0 8\nv 18 0 8\nf 1 2 3 4\nf 4 3 6 5\no collision_top\nf 4 3 6 5\n");
        g.Write("Edges/cb_Wall/model/model.mtl", "newmtl stone\nKd 0.5 0.5 0.5\n");
        // Switched off, so it must be reported and not placed.
        g.Json("Edges/cb_Off/edge.json", new { Id = "cb_Off", Enabled = false });
        // Takes an Id the game already uses, so it must be skipped.
        g.Json("Edges/BoundaryCoastal01/edge.json", new { Id = "BoundaryCoastal01" });
        // Deliberately cut-off JSON; the run should log this path and carry on.
        g.Write("Edges/cb_Broken/edge.json", "{ \"Id\": ");
        // An edge piece in the older Buildings folder, which the start is expected to move to
        // Edges.
        g.Json("Buildings/cb_OldEdge/edge.json", new { Id = "cb_OldEdge", Role = "Platform", Minimum = 1 });
        // Builds everything before this line, because the run reads the folder as it stands when
        // it starts.
        Run = g.Run(nameof(Scenarios.Town));
    }

    /// <summary>A 10 x 10.8 x 10 block whose front and back map to the left half of the pictures,
    /// with two windows on its upper storey.</summary>
    public static void Exterior(GameFolder g, string dir)
    {
        // Asks for 4 windows. The window map below holds only 2, which is why the game is expected
        // to report "2 of 4".
        g.Json(dir + "/exterior.json", new { Storeys = 2, WallTopY = 10.8, Windows = 4 });
        // Eight corners of a 10 by 10.8 box, with only two faces. The front (z = 5, normal +z)
        // uses U 0 to 0.25, and the back uses U 0.25 to 0.5.
        g.Write(dir + "/exterior.obj", string.Join("\n",
            "o Base", "v -5 0 -5", "v -5 0 5", "v -5 10.8 -5", "v -5 10.8 5", "v 5 0 -5", "v 5 0 5", "v 5 10.8 -5", "v 5 10.8 5",
            "vt 0 0", "vt 0.25 0", "vt 0.25 1", "vt 0 1", "vt 0.25 0", "vt 0.5 0", "vt 0.5 1", "vt 0.25 1",
            "vn 0 0 1", "f 2/1/1 6/2/1 8/3/1 4/4/1", "vn 0 0 -1", "f 5/5/2 1/6/2 3/7/2 7/8/2", ""));
        g.Png(dir + "/diffuse.png", 64, 32, (x, y) => new byte[] { 200, 60, 60, 255 });
        // Lights rows 4 to 9 of every 16, giving a band on each half of the picture's height.
        g.Png(dir + "/lit.png", 64, 32, (x, y) => y % 16 is >= 4 and < 10 ? new byte[] { 255, 230, 120, 255 } : new byte[] { 0, 0, 0, 255 });
        g.Png(dir + "/unlit.png", 64, 32, (x, y) => new byte[] { 0, 0, 0, 255 });
        // Two white rectangles, columns 2 to 5 and 9 to 12, rows 3 to 8. Both fall within U 0 to
        // 0.25, the front face's strip of a 64-pixel-wide picture.
        g.Png(dir + "/windows.png", 64, 32, (x, y) => x is >= 2 and <= 5 or >= 9 and <= 12 && y is >= 3 and <= 8 ? new byte[] { 255, 255, 255, 255 } : new byte[] { 0, 0, 0, 255 });
    }
}

/// <summary>
/// Makes xUnit build one Town per test run and pass it to every class in the "town" collection, so
/// the game starts only once.
/// </summary>
[CollectionDefinition("town")]
public sealed class TownCollection : ICollectionFixture<Town> { }

[Collection("town")]
public sealed class TownTests
{
    private readonly GameRun _run;
    public TownTests(Town town) => _run = town.Run;

    /// <summary>
    /// A substring check against the whole log, so messages can be matched by their start alone.
    /// </summary>
    private void Logged(string text) => Assert.Contains(text, _run.Log);

    /// <summary>Every index in the OBJ file's faces points at a position, UV or normal it holds.</summary>
    private void FacesPointAtWhatIsWritten(string obj)
    {
        // Splits each line on single spaces, so the first token is the OBJ keyword.
        var lines = _run.File(obj).Split('\n').Select(l => l.Split(' ')).ToList();
        // The counts are ordered v, vt, vn, matching the slash-separated positions in a face
        // corner. For example, "6/2/1" is checked against 8 positions, 8 UVs and 2 normals.
        int[] counts = new[] { "v", "vt", "vn" }.Select(k => lines.Count(t => t[0] == k)).ToArray();
        // Empty parts, as in "4//2", are skipped, so a face without UVs still passes as long as
        // its other indices are in range.
        foreach (var corner in lines.Where(t => t[0] == "f").SelectMany(t => t.Skip(1)).Select(c => c.Split('/')))
            for (int i = 0; i < corner.Length; i++)
                if (corner[i].Length > 0) Assert.InRange(int.Parse(corner[i]), 1, counts[i]);
    }

    [Fact]
    public void Start_carries_the_settings_over_reads_the_content_and_patches()
    {
        // Settings live under the game folder, not the mod folder.
        string config = Path.Combine(_run.GameDir, "BepInEx", "config");
        Assert.True(File.Exists(Path.Combine(config, "synolin.sod.custombuildings.cfg.old")));
        Assert.False(File.Exists(Path.Combine(config, "synolin.sod.custombuildings.cfg")));
        string cfg = File.ReadAllText(Path.Combine(config, "Alteno.sod.custombuildings.cfg"));
        Assert.Contains("VerboseLogging = true", cfg);
        Assert.Contains("ExteriorWindowMethod = Fast", cfg);
        Logged("Settings carried over from synolin.sod.custombuildings.cfg");
        Assert.True(Directory.Exists(Path.Combine(_run.ModDir, "Buildings")));
        Logged("Id 'cb_Tower2' is used twice, skipped.");
        Logged("floorName 'Lobby' does not match the file name; using 'cb_Floor_Lobby'.");
        // Only the start of this message is fixed. The hash after it is checked by its own test.
        Logged("Read 6 building(s) and 2 floor(s). Content hash ");
        Logged($"CustomBuildings 1.0.0 loaded from {_run.ModDir}");
        // The patches run: the game's start registered the content.
        Logged("[Toolbox.Start] Registered building cb_Tower2 (based on Tower).");
    }

    [Fact]
    public void Custom_floors_join_the_game_floor_list_and_its_parsed_floors()
    {
        // The floor facts come from the game's own floor list and its parsed floor data after the
        // mod has added to them.
        Assert.Equal("1", _run.Facts["floor asset"]);
        Assert.Equal("cb_Floor_Lobby", _run.Facts["floor data"]);
        Logged("Floor 'Floor_Ground' already exists in the game; rename yours");
    }

    [Fact]
    public void Custom_building_is_a_copy_of_its_base_with_the_file_applied()
    {
        Assert.Equal("cb_Tower2", _run.Facts["cached name"]);
        Assert.Equal("1", _run.Facts["in list"]);
        // Missing_Floor is gone from layout 2. Only floors that exist stay, and the missing one is
        // logged instead.
        Assert.Equal("1:cb_Floor_Lobby;2:Floor_Upper", _run.Facts["layouts"]);
        Assert.Equal("1", _run.Facts["basements"]);
        Assert.Equal("Harbour House|Quay House True", _run.Facts["names"]);
        // The 2 and Commercial come from the HardLimit and Zone overrides in the building file.
        Assert.Equal("2 0 Commercial 1", _run.Facts["limits"]);
        // The building file's StairsFrom names Bakery, and the catalog at the export test expects
        // the same stairwell.
        Assert.Equal("Stairwell_Plain", _run.Facts["stairs"]);
        Logged("cb_Tower2: floor layout 2 uses floor 'Missing_Floor', which doesn't exist.");
        Logged("cb_Tower2: 1 kind(s) of place limited to Tower allowed here too.");
        // Matched exactly once, so a retried base building must not repeat its warning.
        Assert.Single(Regex.Matches(_run.Log, "cb_Ghost: base building 'NoSuchBuilding' not found yet; will retry."));
    }

    [Fact]
    public void Building_names_are_copied_from_the_base_under_the_new_id()
    {
        Assert.Equal("Harbour House", _run.Facts["display name"]);
        Logged("[Strings.LoadTextFiles] Named cb_Tower2 \"Harbour House\" (4 text entries).");
    }

    [Fact]
    public void Export_on_start_writes_the_game_floors_and_the_catalog()
    {
        // Floor_Ground is skipped too: one of ours has that name.
        var floors = Directory.GetFiles(Path.Combine(_run.ModDir, "Export", "floors")).Select(Path.GetFileName).OrderBy(f => f);
        Assert.Equal(new[] { "Floor_Basement.json", "Floor_Upper.json" }, floors);
        using var catalog = JsonDocument.Parse(_run.File("Export/catalog.json"));
        var root = catalog.RootElement;
        Assert.Contains("cb_Floor_Lobby", root.GetProperty("Floors").EnumerateArray().Select(e => e.GetString()));
        // Keyed by PresetName, so a preset appearing twice in the catalog would make ToDictionary
        // throw and fail the test.
        var buildings = root.GetProperty("Buildings").EnumerateArray().ToDictionary(b => b.GetProperty("PresetName").GetString());
        Assert.True(buildings["Tower"].GetProperty("StairwellHasLift").GetBoolean());
        Assert.False(buildings["Tower"].GetProperty("Custom").GetBoolean());
        Assert.True(buildings["cb_Tower2"].GetProperty("Custom").GetBoolean());
        Assert.Equal("Stairwell_Plain", buildings["cb_Tower2"].GetProperty("Stairwell").GetString());
        var bar = root.GetProperty("Places").EnumerateArray().First(p => p.GetProperty("Name").GetString() == "Bar");
        // The copy inherits Tower's place limits. This is the export side of the "allowed here
        // too" message.
        Assert.Equal(new[] { "Tower", "cb_Tower2" }, bar.GetProperty("OnlyIn").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("DoorPair_Wood", root.GetProperty("WallPresetNames").GetProperty("door-wood").GetString());
        Assert.Equal(new[] { "RoomTypeLiving", "RoomTypeBath" }, root.GetProperty("LayoutRooms").GetProperty("LayoutApartment").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void Model_export_writes_each_game_building_and_none_of_ours()
    {
        var models = Path.Combine(_run.ModDir, "Export", "models");
        // Every exported game building should have these five files; the file name is the failure
        // message.
        foreach (var file in new[] { "model.obj", "model.mtl", "model.json", "tex0.png", "windowmap.png" })
            Assert.True(File.Exists(Path.Combine(models, "Tower", file)), file);
        Assert.False(Directory.Exists(Path.Combine(models, "cb_Tower2")));
        // The edge piece's railing, before its wall, has no UVs.
        FacesPointAtWhatIsWritten("Export/models/BoundaryCoastal01/model.obj");
        // Counts only game buildings, which is why no cb_Tower2 folder is expected.
        Logged("Building models: exported 5, already up to date 0, failed 0");
    }

    [Fact]
    public void Custom_exterior_becomes_the_copy_model_with_shrunk_textures_and_windows()
    {
        Logged("cb_Glass: textures loaded (32x16");
        Logged("cb_Glass: windows worked out from the window map (2)");
        // Storeys and height come from exterior.json, while the window count is what the game
        // itself found.
        Logged("cb_Glass: using its own exterior (2 storeys, height 10.8). The game found 2 of 4 windows on 1 storey(s).");
        Logged("cb_Glass: exterior material 'HDRP/Lit': removed [_NormalMap]");
    }

    [Fact]
    public void Exterior_materials_are_kept_matt_unless_the_look_switcher_paused_it()
    {
        // The drift and pause facts are recorded by the scenario. Metal must be pushed back to 0,
        // except while the look switcher has paused that.
        Assert.Equal("0", _run.Facts["metal after drift"]);
        Logged("[matt] cb_Glass_Exterior had metal 0.8");
        Assert.Equal("0.8", _run.Facts["metal after paused drift"]);
    }

    [Fact]
    public void Look_switcher_changes_our_exterior_materials()
    {
        Logged("[look] no glow (emission off) on 1 custom exterior part(s)");
        Logged("[look] normal on 1 custom exterior part(s)");
        // The keywords after the first look switch must match those before it.
        Assert.Equal(_run.Facts["keywords before look"], _run.Facts["keywords after look 1"]);
    }

    [Fact]
    public void Building_diagnostics_describe_each_building_once()
    {
        // Counted, so a building described twice fails.
        Assert.Single(Regex.Matches(_run.Log, @"\[diag\] custom building cb_Glass:"));
        Logged("extMat cb_Glass_Exterior shader HDRP/Lit");
    }

    [Fact]
    public void Load_tracing_and_save_checks()
    {
        Logged("[load] start #");
        Logged("[load start] cb_Tower2: put in the game's preset cache (replaced).");
        Logged("[load] room type 'ModRoom' (added by a mod) wasn't in the game's preset cache; put it in.");
        Assert.Equal("True", _run.Facts["mod room cached"]);
        Logged("[load] the save has a room type 'GhostRoom' that the game can't find");
    }

    [Fact]
    public void Reserved_place_becomes_the_named_place_and_the_place_is_put_back()
    {
        Logged("[places] cb_Floor_Lobby address 1 is now Apartment.");
        // The numbers are compared as one recorded string.
        Assert.Equal("5 1 (0.00, 50.00) 1 0", _run.Facts["apartment after"]);
    }

    [Fact]
    public void Edge_pieces_are_registered_planned_placed_and_given_models()
    {
        Logged("[edge] moved Buildings/cb_OldEdge to Edges/cb_OldEdge");
        Logged("[edge] cb_Off is switched off");
        Logged("[edge] BoundaryCoastal01: that Id is already used (by the game or a building); skipped.");
        Logged("cb_Broken/edge.json");
        Logged("[edge] cb_Pier: edge piece (Wall) based on BoundaryCoastal01: boundary True, corner False, minimum 1, hard limit 2, with pier 'North Pier'");
        Logged("[edge] plan for 'Harbourton' (5×4 tiles, 10 straight edge tiles): ");
        Logged("[edge] cb_Pier placed on tile");
        // Tile coordinates vary, so only single digits are required. The part and triangle counts
        // follow from the cb_Wall OBJ.
        Assert.Matches(@"\[edge\] cb_Wall on tile \(\d, \d\): own model in \(2 parts, 6 triangles\); game's wall hidden", _run.Log);
        foreach (var file in new[] { "model.obj", "model.mtl", "starter.json" })
            Assert.True(File.Exists(Path.Combine(_run.ModDir, "Export", "edge", "cb_Pier", file)), file);
        FacesPointAtWhatIsWritten("Export/edge/cb_Pier/model.obj");
        // cb_Wall brings its own model, so no starter files are exported for it, unlike cb_Pier.
        Assert.False(Directory.Exists(Path.Combine(_run.ModDir, "Export", "edge", "cb_Wall")));
    }

    [Fact]
    public void Pier_is_built_with_the_railing_cut_and_copied_and_rescues_the_player()
    {
        // The position and the middle of the message vary and are left open. Step count and deck
        // depth are fixed.
        Assert.Matches(@"\[pier\] North Pier: built at .*: 47 steps from 0 down to the deck at -9, .* railing cut open", _run.Log);
        Logged("[pier] North Pier: railing copied from the wall");
        Logged("[pier] fell into the sea at (-30, -14, 75); put back on North Pier");
        Assert.Equal("on the pier", _run.Facts["player"]);
    }

    [Fact]
    public void Edge_report_once_a_city_and_the_probe_on_its_key()
    {
        // Matched once, although EdgeReport is on, so the report must not repeat within one city.
        Assert.Single(Regex.Matches(_run.Log, "===== city edge report"));
        Logged("[edge] probe: camera at");
        Logged("[edge]   sea surface top -12");
    }

    [Fact]
    public void Content_hash_is_logged_at_start()
    {
        // Twelve uppercase hex digits, then the start of the explanation that follows.
        Assert.Matches(@"Content hash [0-9A-F]{12} \(every player", _run.Log);
    }
}
