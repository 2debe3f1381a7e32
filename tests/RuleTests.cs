/*
 * Checks the plug-in's content rules on small mod folders built in each test: display names and
 * copied text entries, floor files, what a registered building takes from its base, the content
 * hash, edge pieces on disk, the StairsFrom editor field and the pier's layout. Mod.Fresh gives a
 * new mod folder, new game singletons and a six-character suffix, and Mod.Register reads the
 * folder and registers floors before buildings, returning the log the assertions search. Ids and
 * names carry the suffix because the plug-in caches by them, so one test never sees another's
 * content.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CustomBuildings.Shared;
using UnityEngine;
using Xunit;
using Strings = Il2CppAssets.Scripts.Utility.Strings;
using Entries = Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppAssets.Scripts.Utility.Strings.DisplayString>;
using Table = Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppAssets.Scripts.Utility.Strings.DisplayString>>;

namespace CustomBuildings.Tests;

/// <summary>A fresh mod folder with files in it, and fresh game singletons, for the rule tests.</summary>
file static class Mod
{
    /// <summary>A fresh mod folder, a fresh loader and preset cache, and a suffix that keeps this
    /// test's ids and names apart from every other test's (the plug-in caches by them).</summary>
    public static (string U, string Dir, AssetLoader Loader) Fresh()
    {
        string dir = Plug.NewModDir();
        AssetLoader.Instance = new GameObject("loader").AddComponent<AssetLoader>();
        // New loader and toolbox objects, and CityData cleared, so no registration from an earlier
        // test is seen.
        Toolbox.Instance = new GameObject("toolbox").AddComponent<Toolbox>();
        CityData.Instance = null;
        return (Guid.NewGuid().ToString("N")[..6], dir, AssetLoader.Instance);
    }

    public static string Write(string mod, string relative, string text)
    {
        string path = Path.Combine(mod, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static string Json(string mod, string relative, object value) => Write(mod, relative, JsonSerializer.Serialize(value));

    /// <summary>A game building in the loader's list, one floor layout per ceiling height.</summary>
    public static BuildingPreset Base(AssetLoader loader, string name, params float[] ceilings)
    {
        var p = new BuildingPreset { name = name, presetName = name };
        // One layout per ceiling, in order, so a base given 3.1 and 4.2 has two.
        foreach (float c in ceilings) p.floorLayouts.Add(new BuildingPreset.InteriorFloorSetting { newCeilingHeight = c });
        // Added to the loader's list so that a building file can name it as its BasePreset.
        loader.allBuildingData.Add(p);
        return p;
    }

    /// <summary>Reads the mod folder and registers its floors and buildings; what was logged.</summary>
    public static string Register() =>
        Plug.Log(() => { ContentLoader.ReadFiles(); ContentLoader.RegisterFloors("test"); ContentLoader.RegisterBuildings("test"); });
}

/// <summary>The name a building shows in the game, and the text entries copied for it.</summary>
public class NameRuleTests
{
    /// <summary>
    /// Trace: a display name is trimmed and wins; with none, the cb_ prefix goes whatever its case,
    /// an underscore becomes a space, a lower-case letter followed by a capital splits the word and
    /// the first letter is capitalised, so myHQ_Tower gives My HQ Tower while HQTower stays whole;
    /// with neither, Custom building.
    /// </summary>
    [Theory]
    [InlineData("cb_x", "  Harbour House ", "Harbour House"), InlineData("CB_HQTower", "", "HQTower")]
    [InlineData("cb_myHQ_Tower", "", "My HQ Tower"), InlineData("", " ", "Custom building")]
    public void The_display_name_wins_else_the_id_is_spelt_out(string id, string displayName, string expected) =>
        Assert.Equal(expected, new BuildingDef { Id = id, DisplayName = displayName }.GameName());

    /// <summary>Reads a building copying <paramref name="basePreset"/>, puts the keys in both string
    /// tables, and applies the names.</summary>
    private static Entries[] Apply(string id, string basePreset, params string[] keys)
    {
        Mod.Json(Plug.NewModDir(), "Buildings/b/building.json", new { Id = id, BasePreset = basePreset });
        ContentLoader.ReadFiles();
        // One table for each of stringTable and stringTableENG, each with every key set to game.
        Entries[] tables = { new(), new() };
        foreach (string k in keys)
            foreach (Entries e in tables) e.Add(k, new Strings.DisplayString { displayStr = "game" });
        (Strings.stringTable, Strings.stringTableENG, Strings.textFilesLoaded) = (new Table(), new Table(), true);
        Strings.stringTable.Add("names", tables[0]);
        Strings.stringTableENG.Add("names", tables[1]);
        BuildingNames.Apply("test");
        return tables;
    }

    private static int Count(Entries table)
    {
        int n = 0;
        foreach (var _ in table) n++;
        return n;
    }

    /// <summary>
    /// Whole word means not joined to further letters: fly_desc and the-Fly name match, Flying_Ace
    /// and Mayfly don't; the copy keeps the match's casing, giving cb_Glider, cb_glider or
    /// CB_GLIDER.
    /// </summary>
    [Theory]
    [InlineData("Fly", "cb_Glider"), InlineData("fly_desc", "cb_glider_desc"), InlineData("building.FLY", "building.CB_GLIDER")]
    [InlineData("the-Fly name", "the-cb_Glider name"), InlineData("Flying_Ace", null), InlineData("Mayfly", null)]
    public void A_key_naming_the_base_as_a_whole_word_is_copied_in_its_casing(string key, string copied)
    {
        foreach (Entries table in Apply("cb_Glider", "Fly", key))
        {
            Assert.Equal(copied == null ? 1 : 2, Count(table));
            // The copy holds the building's own name, Glider, not the base's text.
            if (copied != null) Assert.Equal("Glider", table[copied].displayStr);
        }
    }

    [Fact]
    public void Applying_again_adds_nothing_and_keeps_an_entry_already_there()
    {
        // mine is exactly the key that copying fly_desc would make, already present with the
        // game's text.
        string u = Guid.NewGuid().ToString("N")[..6], id = "cb_Twice" + u, mine = $"cb_twice{u}_desc";
        Entries[] tables = Apply(id, "Fly", "Fly", "fly_desc", mine);
        // Three keys plus one copy: Fly adds id, while fly_desc's copy is already there.
        Assert.All(tables, t => Assert.Equal(4, Count(t)));
        string again = Plug.Log(() => BuildingNames.Apply("test"));
        Assert.All(tables, t => Assert.Equal(4, Count(t)));
        // The entry already there keeps its text; the copy of Fly holds the building's name.
        Assert.Equal(("game", "Twice" + u), (tables[0][mine].displayStr, tables[0][id].displayStr));
        Assert.DoesNotContain(id, again);
    }
}

/// <summary>Floor files: the file's name is the floor's name, and a name is used once.</summary>
public class FloorRuleTests
{
    /// <summary>
    /// Null when no floor has the name.
    /// </summary>
    private static TextAsset Floor(AssetLoader loader, string name) => loader.allFloorData.SingleOrDefault(a => a.name == name);

    [Fact]
    public void A_floor_takes_its_file_name_and_a_non_object_is_skipped()
    {
        var (u, mod, loader) = Mod.Fresh();
        string wrong = "cb_Wrong" + u, right = "cb_Right" + u, list = "cb_List" + u;
        Mod.Write(mod, $"Buildings/f/floors/{wrong}.json", "{\"floorName\":\"Lobby\",\"addresses\":[{\"preset\":\"Shop\",\"editorID\":3}]}");
        // Odd spacing, so the text check below shows the file was kept as written rather than
        // rewritten.
        string kept = Mod.Write(mod, $"Buildings/f/floors/{right}.json", $"{{\n  \"floorName\" :  \"{right}\",\n  \"addresses\": [ ]\n}}\n");
        Mod.Write(mod, $"Buildings/f/floors/{list}.json", $"[ {{ \"floorName\": \"{list}\" }} ]");
        string log = Mod.Register();
        // The renamed floor takes the file name as floorName, while its other fields, such as
        // editorID 3, come through.
        JsonNode renamed = JsonNode.Parse(Floor(loader, wrong).text)!;
        Assert.Equal(wrong, (string)renamed["floorName"]);
        Assert.Equal(3, (int)renamed["addresses"]![0]!["editorID"]);
        Assert.Contains($"{wrong}.json: floorName 'Lobby' does not match the file name; using '{wrong}'.", log);
        Assert.Equal(File.ReadAllText(kept), Floor(loader, right).text);
        Assert.DoesNotContain($"{right}.json: floorName", log);
        // A JSON array is not registered at all.
        Assert.Null(Floor(loader, list));
        Assert.Contains($"{list}.json: not a JSON object", log);
    }

    [Fact]
    public void A_floor_name_an_earlier_folder_has_is_skipped()
    {
        var (u, mod, loader) = Mod.Fresh();
        string name = "cb_Dup" + u;
        // Made in the other order; "Zed" sorts first by ordinal, "alpha" by culture.
        string later = Mod.Write(mod, $"Buildings/alpha/floors/{name}.json", $"{{\"floorName\":\"{name}\",\"from\":\"alpha\"}}");
        string first = Mod.Write(mod, $"Buildings/Zed/floors/{name}.json", $"{{\"floorName\":\"{name}\",\"from\":\"Zed\"}}");
        string log = Mod.Register();
        // Zed's copy wins, and the log names the kept file first, then the skipped one.
        Assert.Equal(File.ReadAllText(first), Floor(loader, name).text);
        Assert.Contains($"Floor '{name}' exists twice ({first} and {later})", log);
    }
}

/// <summary>What a registered building takes from its base, and what from its file.</summary>
public class RegistrationRuleTests
{
    [Fact]
    public void Layouts_past_the_bases_reuse_its_last_and_each_covers_a_storey()
    {
        var (u, mod, loader) = Mod.Fresh();
        string id = "cb_Lay" + u, floor = "Floor_Game" + u;
        BuildingPreset basis = Mod.Base(loader, "Base" + u, 3.1f, 4.2f);
        // A game floor under the name the file uses; the assertion below checks it is this very
        // asset that ends up as the blueprint.
        var asset = new TextAsset("{}") { name = floor };
        loader.allFloorData.Add(asset);
        // Trace: the base has ceilings 3.1 and 4.2 and the file four layouts; the third and
        // fourth, past the base's two, take its last ceiling, 4.2. A layout of 0 floors counts as
        // 1, giving 1, 2, 1, 1. The layout naming Nowhere keeps no blueprint, and the log numbers
        // layouts from 1.
        var inFile = new[] { (0, floor), (2, floor), (1, "Nowhere" + u), (1, floor) }.Select(l => new { Floors = l.Item1, Blueprints = new[] { l.Item2 } });
        Mod.Json(mod, "Buildings/lay/building.json", new { Id = id, BasePreset = "Base" + u, FloorLayouts = inFile });
        string log = Mod.Register();
        var layouts = ContentLoader.FindOurPreset(id).floorLayouts.ToArray();
        Assert.Equal(new[] { 3.1f, 4.2f, 4.2f, 4.2f }, layouts.Select(l => l.newCeilingHeight));
        Assert.Equal(new[] { 1, 2, 1, 1 }, layouts.Select(l => l.floorsWithThisSetting));
        Assert.Same(asset, layouts[0].blueprints[0]);
        Assert.Empty(layouts[2].blueprints);
        Assert.Contains($"{id}: floor layout 3 uses floor 'Nowhere{u}', which doesn't exist.", log);
        Assert.Contains($"{id}: floor layout 3 has no usable floors", log);
        // The base's own layouts are left as they were.
        Assert.Equal(new[] { 3.1f, 4.2f }, basis.floorLayouts.Select(l => l.newCeilingHeight));
    }

    [Fact]
    public void Overrides_write_only_what_the_file_sets()
    {
        var (u, mod, loader) = Mod.Fresh();
        string id = "cb_Over" + u;
        BuildingPreset basis = Mod.Base(loader, "Base" + u, 3f);
        var stairs = new StairwellPreset { name = "Stairs" + u };
        (basis.minimum, basis.hardLimit, basis.desiredRatio, basis.stairwellRegular) = (2, 1, 0.25f, stairs);
        (basis.densityMinimum, basis.densityMaximum) = (Density.Medium, Density.High);
        basis.possibleNames.Add("Ann House");
        Mod.Json(mod, "Buildings/o/building.json", new { Id = id, BasePreset = "Base" + u, Overrides = new { HardLimit = 7 } });
        Mod.Register();
        BuildingPreset p = ContentLoader.FindOurPreset(id);
        Assert.Equal(7, p.hardLimit);
        // Everything the file leaves unset comes from the base.
        Assert.Equal((2, 0.25f, Density.Medium, Density.High), (p.minimum, p.desiredRatio, p.densityMinimum, p.densityMaximum));
        Assert.Equal(new[] { "Ann House" }, p.possibleNames);
        Assert.False(p.overrideNaming);
        Assert.Same(stairs, p.stairwellRegular);
        Assert.Equal(new[] { 3f }, p.floorLayouts.Select(l => l.newCeilingHeight));
        // The copy's HardLimit of 7 doesn't write back: the base keeps 1.
        Assert.Equal(1, basis.hardLimit);
    }

    [Theory]
    [InlineData("game", true), InlineData("ours", false), InlineData("none", false)]
    public void StairsFrom_takes_only_a_game_buildings_stairwell(string source, bool taken)
    {
        var (u, mod, loader) = Mod.Fresh();
        string id = "cb_B" + u;
        BuildingPreset basis = Mod.Base(loader, "Base" + u, 3f), lift = Mod.Base(loader, "Lift" + u, 3f);
        basis.stairwellRegular = new StairwellPreset { name = "Plain" + u };
        lift.stairwellRegular = new StairwellPreset { name = "WithLift" + u, featuresElevator = true };
        lift.stairwellLarge = new StairwellPreset { name = "WithLiftLarge" + u };
        // cb_A sorts before cb_B, so it is registered (a copy of Lift) before cb_B looks for stairs.
        Mod.Json(mod, "Buildings/a/building.json", new { Id = "cb_A" + u, BasePreset = "Lift" + u });
        string from = source switch { "game" => "Lift" + u, "ours" => "cb_A" + u, _ => "Nowhere" + u };
        // The leading space is trimmed for the lookup but kept in the log line.
        Mod.Json(mod, "Buildings/b/building.json", new { Id = id, BasePreset = "Base" + u, Overrides = new { StairsFrom = " " + from } });
        string log = Mod.Register();
        BuildingPreset p = ContentLoader.FindOurPreset(id);
        // Only a game building's stairs are taken, regular and large together; cb_A, though a copy
        // of Lift, is refused and the base's stairs stay.
        Assert.Same(taken ? lift.stairwellRegular : basis.stairwellRegular, p.stairwellRegular);
        Assert.Same(taken ? lift.stairwellLarge : basis.stairwellLarge, p.stairwellLarge);
        // The log line appears exactly when the stairs aren't taken.
        Assert.Equal(!taken, log.Contains($"{id}: StairsFrom ' {from}' isn't a game building; keeping the base building's stairs."));
    }

    [Theory]
    [InlineData(false, 1, 3), InlineData(true, 1, 1), InlineData(true, 0, 0)]
    public void Basement_layouts_are_replaced_only_when_the_file_says_so_else_added_after_the_bases(bool replace, int listed, int expected)
    {
        var (u, mod, loader) = Mod.Fresh();
        string id = "cb_Cellar" + u, floor = "Floor_Cellar" + u;
        BuildingPreset basis = Mod.Base(loader, "Base" + u, 3f);
        for (int i = 0; i < 2; i++) basis.basementLayouts.Add(new BuildingPreset.InteriorFloorSetting());
        loader.allFloorData.Add(new TextAsset("{}") { name = floor });
        // The same layout repeated listed times, 0 or 1.
        var basements = Enumerable.Repeat(new { Floors = 1, Blueprints = new[] { floor } }, listed);
        Mod.Json(mod, "Buildings/c/building.json", new { Id = id, BasePreset = "Base" + u, ReplaceBasementLayouts = replace, BasementLayouts = basements });
        Mod.Register();
        var got = ContentLoader.FindOurPreset(id).basementLayouts.ToArray();
        // Trace: without replace, the base's 2 plus 1 gives 3; replace with 1 listed gives 1;
        // replace with none listed leaves none.
        Assert.Equal(expected, got.Length);
        // The file's layouts are all of them when replaced, else the last one.
        if (replace) Assert.All(got, l => Assert.Equal(floor, l.blueprints[0].name));
        else Assert.Equal(floor, got[^1].blueprints[0].name);
    }
}

/// <summary>The content hash: which files it covers, and that paths and bytes both count.</summary>
public class ContentHashRuleTests
{
    /// <summary>
    /// Six files the hash covers: a building file, two floors, an exterior model, an edge file and
    /// an edge model.
    /// </summary>
    private static readonly (string Path, string Text)[] Files =
    {
        ("Buildings/b1/building.json", "{\"Id\":\"cb_a\"}"), ("Buildings/b1/floors/f1.json", "ab"), ("Buildings/b1/floors/f2.json", "cd"),
        ("Buildings/b2/exterior/exterior.obj", "o Base"), ("Edges/e1/edge.json", "{\"Id\":\"cb_e\"}"), ("Edges/e1/model/model.obj", "v 0 0 0"),
    };

    /// <summary>A fresh mod folder holding the files; its buildings root.</summary>
    private static string Make(IEnumerable<(string Path, string Text)> files)
    {
        string mod = Plug.NewModDir();
        foreach (var (path, text) in files) Mod.Write(mod, path, text);
        // Returns the Buildings root; the hash also covers Edges beside it, reached as ../Edges.
        return Path.Combine(mod, "Buildings");
    }

    [Fact]
    public void The_stamp_is_each_relative_path_and_its_bytes_in_ordinal_order_wherever_the_files_were_made()
    {
        // Ordinal order: "../Edges" before "B" before "a"; culture order would put "a" before "B".
        var files = new[] { ("Buildings/a/building.json", "{\"Id\":\"cb_a\"}"), ("Buildings/B/floors/f.json", "{}"), ("Edges/e/edge.json", "{\"Id\":\"cb_e\"}") };
        // Each file adds its relative path, a newline and its text, with nothing between files;
        // ordinal order compares code points, and '.' comes before 'B', which comes before 'a'.
        string stream = "../Edges/e/edge.json\n{\"Id\":\"cb_e\"}" + "B/floors/f.json\n{}" + "a/building.json\n{\"Id\":\"cb_a\"}";
        // The first 12 upper-case hex characters of the SHA-256 of those UTF-8 bytes.
        string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stream)))[..12];
        Assert.Equal(expected, ContentHash.Compute(Make(files)));
        // Made in reverse order, the files give the same stamp.
        Assert.Equal(expected, ContentHash.Compute(Make(files.Reverse())));
    }

    [Theory]
    [InlineData("rename a floor"), InlineData("move a byte to the next file"), InlineData("Buildings/b1/building.json")]
    [InlineData("Buildings/b2/exterior/exterior.obj"), InlineData("Edges/e1/model/model.obj")]
    public void A_change_to_a_covered_file_changes_the_hash(string change)
    {
        string root = Make(Files), floors = Path.Combine(root, "b1", "floors");
        string before = ContentHash.Compute(root);
        switch (change)
        {
            case "rename a floor": File.Move(Path.Combine(floors, "f2.json"), Path.Combine(floors, "f3.json")); break;
            // Joined, the bytes still read abcd, but each file's path sits before its own bytes,
            // so moving one byte changes the stream.
            case "move a byte to the next file":
                File.WriteAllText(Path.Combine(floors, "f1.json"), "a");
                File.WriteAllText(Path.Combine(floors, "f2.json"), "bcd");
                break;
            // The remaining rows add a space to a file; root/.. is the mod folder.
            default: File.AppendAllText(Path.Combine(root, "..", change), " "); break;
        }
        Assert.NotEqual(before, ContentHash.Compute(root));
    }

    /// <summary>
    /// Outside the set: non-JSON files under a building, a JSON file directly under Buildings, a
    /// model in an edge folder with no edge.json and not inside model/, and a file at the mod root.
    /// </summary>
    [Theory]
    [InlineData("Buildings/b1/notes.txt"), InlineData("Buildings/b1/floors/readme.txt"), InlineData("Buildings/stray.json")]
    [InlineData("Edges/loose/model.obj"), InlineData("notes.txt")]
    public void A_file_outside_the_covered_set_leaves_the_hash(string path)
    {
        string root = Make(Files), before = ContentHash.Compute(root);
        Mod.Write(Path.GetDirectoryName(root)!, path, "anything");
        Assert.Equal(before, ContentHash.Compute(root));
    }
}

/// <summary>Edge pieces on disk: loading, the move out of Buildings/, and what each registers as.</summary>
public class EdgeStoreRuleTests
{
    [Fact]
    public void Pieces_load_in_ordinal_folder_order_and_bad_files_are_reported_and_skipped()
    {
        string mod = Plug.NewModDir(), root = EdgeStore.Root(mod);
        var errors = new List<string>();
        // On a folder not yet made, LoadPieces returns nothing and reports nothing.
        Assert.Empty(EdgeStore.LoadPieces(root, errors.Add));
        Assert.Empty(errors);
        Mod.Write(mod, "Edges/alpha/edge.json", "{\"Id\":\"cb_alpha\"}");
        // Begins with a byte-order mark, which the read accepts.
        Mod.Write(mod, "Edges/Zed/edge.json", "\uFEFF{\"Id\":\"cb_zed\", \"Role\": \"Platform\"}");
        Mod.Write(mod, "Edges/broken/edge.json", "{ \"Id\": ");
        Mod.Write(mod, "Edges/noid/edge.json", "{ \"Id\": \"  \" }");
        // loose has no edge.json, so it is neither loaded nor reported.
        Mod.Write(mod, "Edges/loose/model.obj", "v 0 0 0");
        var pieces = EdgeStore.LoadPieces(root, errors.Add);
        // Zed comes before alpha because ordinal order puts capitals before lower case.
        Assert.Equal(new[] { ("cb_zed", Path.Combine(root, "Zed")), ("cb_alpha", Path.Combine(root, "alpha")) }, pieces.Select(p => (p.Piece.Id, p.Dir)));
        Assert.Equal(EdgeRole.Platform, pieces[0].Piece.Role);
        // Errors come in folder order; the broken file's message is checked only for its path
        // prefix.
        Assert.Collection(errors,
            e => Assert.StartsWith(Path.Combine(root, "broken", "edge.json") + ": ", e),
            e => Assert.Equal(Path.Combine(root, "noid", "edge.json") + ": missing Id, skipped.", e));
    }

    [Fact]
    public void Migrate_moves_a_lone_edge_folder_and_leaves_the_rest()
    {
        string mod = Plug.NewModDir();
        // both also holds a building.json, so it stays; old holds only an edge piece and its
        // model, so it moves whole.
        foreach (string f in new[] { "Buildings/both/edge.json", "Buildings/both/building.json", "Buildings/old/edge.json", "Buildings/old/model/model.obj" })
            Mod.Write(mod, f, "{\"Id\":\"cb_x\"}");
        Mod.Write(mod, "Buildings/taken/edge.json", "mine");
        Mod.Write(mod, "Edges/taken/edge.json", "theirs");
        var notes = EdgeStore.Migrate(mod);
        Assert.Collection(notes,
            n => Assert.Equal("moved Buildings/old to Edges/old", n),
            n => Assert.Contains("Buildings/taken holds an edge piece, but Edges/taken already exists; left where it is.", n));
        Assert.True(File.Exists(Path.Combine(mod, "Edges", "old", "model", "model.obj")));
        Assert.False(Directory.Exists(Path.Combine(mod, "Buildings", "old")));
        Assert.True(File.Exists(Path.Combine(mod, "Buildings", "both", "edge.json")));
        // Neither copy of taken is touched.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(mod, "Buildings", "taken", "edge.json")));
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(mod, "Edges", "taken", "edge.json")));
    }

    [Fact]
    public void Migrate_with_nothing_to_move_says_nothing()
    {
        string mod = Plug.NewModDir();
        Mod.Write(mod, "Buildings/b/building.json", "{\"Id\":\"cb_b\"}");
        Mod.Write(mod, "Buildings/f/floors/cb_F.json", "{\"floorName\":\"cb_F\"}");
        Assert.Empty(EdgeStore.Migrate(mod));
        // With nothing to move, no Edges folder is made.
        Assert.False(Directory.Exists(EdgeStore.Root(mod)));
    }

    /// <summary>
    /// Trace: no role gives BoundaryCoastal01; Platform with a blank BasePreset gives
    /// BoundaryCoastal02; Corner gives BoundaryCorner01; a named BasePreset such as Pontoon is used
    /// as it stands.
    /// </summary>
    [Theory]
    [InlineData("", "BoundaryCoastal01"), InlineData(", \"Role\": \"Platform\", \"BasePreset\": \"  \"", "BoundaryCoastal02")]
    [InlineData(", \"Role\": \"Corner\"", "BoundaryCorner01")]
    [InlineData(", \"Role\": \"Platform\", \"BasePreset\": \"Pontoon\"", "Pontoon")]
    public void An_edge_piece_copies_its_roles_game_piece_unless_it_names_one(string fields, string expected)
    {
        string mod = Plug.NewModDir(), id = "cb_Edge" + Guid.NewGuid().ToString("N")[..6];
        Mod.Write(mod, $"Edges/{id}/edge.json", $"{{ \"Id\": \"{id}\", \"Minimum\": 1, \"HardLimit\": 2 {fields} }}");
        ContentLoader.ReadFiles();
        BuildingDef def = Assert.Single(ContentLoader.Definitions);
        // The piece reads as a building definition that doesn't replace floor layouts, with
        // Minimum and HardLimit moved into Overrides.
        Assert.Equal((id, expected, false), (def.Id, def.BasePreset, def.ReplaceFloorLayouts));
        Assert.Equal((1, 2), (def.Overrides.Minimum, def.Overrides.HardLimit));
    }
}

/// <summary>The editor's suggestions for StairsFrom.</summary>
public class StairsFieldRuleTests
{
    /// <summary>
    /// The converter attached to BuildingOverrides.StairsFrom, reached through TypeDescriptor.
    /// </summary>
    private static readonly TypeConverter Converter = TypeDescriptor.GetProperties(typeof(BuildingOverrides))["StairsFrom"]!.Converter;

    [Fact]
    public void The_choices_are_suggested()
    {
        // Choices is shared static state, so it is kept here and restored in finally.
        var saved = StairsSourceConverter.Choices.ToList();
        StairsSourceConverter.Choices.Clear();
        StairsSourceConverter.Choices.AddRange(new[] { "Tower  (lift)", "Bakery" });
        try
        {
            Assert.Equal(new[] { "Tower  (lift)", "Bakery" }, Converter.GetStandardValues()!.Cast<string>());
        }
        finally { StairsSourceConverter.Choices.Clear(); StairsSourceConverter.Choices.AddRange(saved); }
    }

    /// <summary>
    /// Trace: a note after two spaces is dropped, so Tower  (lift) reads Tower; a single space, as
    /// in Odd (one), keeps the parentheses; spaces around a name are trimmed; empty text gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("Tower  (lift)", "Tower"), InlineData(" Bakery ", "Bakery"), InlineData("Odd (one)", "Odd (one)")]
    [InlineData("", null)]
    public void A_value_reads_back_without_its_note(string typed, string expected) =>
        Assert.Equal(expected, Converter.ConvertFromInvariantString(typed));
}

/// <summary>The pier's layout: heights, the flight of stairs, its direction and the gap.</summary>
public class PierRuleTests
{
    /// <summary>
    /// Fixed inputs: a railing top of 1.1 m and a clearance of 0.5 m; each test varies only what it
    /// is about.
    /// </summary>
    private static PierModel Build(PierDef def, float topY = 0f, float seaY = -12f, bool stepsOver = false, float floorY = -20f) =>
        PierLayout.Build(def, topY, seaY, railTop: 1.1f, stepsOver, floorY, clearance: 0.5f);

    /// <summary>
    /// The solid stairs box whose top lies at the stairs' start height.
    /// </summary>
    private static PierBox TopLanding(PierModel m) => m.Boxes.Single(b => b.Part == PierPart.Stairs && b.Solid && b.Y1 == m.StartY);

    /// <summary>
    /// Trace with the water at -12: 3 above gives -9, over the floor at -9.6; 1 above would give
    /// -11, under the floor, so the deck stays at -9.6.
    /// </summary>
    [Theory]
    [InlineData(3f, -9.6f, -9f), InlineData(1f, -9.6f, -9.6f)]
    public void The_deck_stands_above_the_water_but_never_below_the_floor(float above, float floorY, float deckY) =>
        Assert.Equal(deckY, Build(new PierDef { DeckAboveWater = above }, floorY: floorY).DeckY, 4);

    [Theory]
    [InlineData(2f, 11), InlineData(0.05f, 1)]
    public void The_flight_comes_down_the_drop_in_even_risers(float drop, int steps)
    {
        PierModel m = Build(new PierDef(), topY: -9f + drop);
        Assert.Equal(steps, m.Steps);
        // The rise of one step: the whole fall split evenly.
        float riser = (m.StartY - m.DeckY) / m.Steps;
        var treads = m.Boxes.Where(b => b.Part == PierPart.Stairs && !b.Solid).ToList();
        // n steps give n - 1 non-solid tread boxes.
        Assert.Equal(steps - 1, treads.Count);
        for (int i = 0; i < treads.Count; i++) Assert.Equal(m.StartY - (i + 1) * riser, treads[i].Y1, 3);
        PierRamp walk = Assert.Single(m.Ramps, r => r.Part == PierPart.Stairs);
        Assert.Equal((m.StartY, m.DeckY), (walk.Y0, walk.Y1));
        // Each step runs 0.29 along the edge, so the walking ramp spans steps × 0.29.
        Assert.Equal(steps * 0.29f, Math.Abs(walk.A1 - walk.A0), 3);
    }

    [Fact]
    public void Stepping_over_the_railing_starts_the_stairs_above_it()
    {
        PierModel through = Build(new PierDef()), over = Build(new PierDef(), stepsOver: true);
        Assert.Equal(0f, through.StartY);
        Assert.True(TopLanding(over).Y0 > 1.1f, $"the top landing's underside {TopLanding(over).Y0} is not above the railing");
        Assert.True(TopLanding(over).U0 < -0.5f - 1.25f, "the top landing does not reach back past the railing");
        Assert.True(over.Steps > through.Steps);
        // A start already at 5 m, above the railing, is kept.
        Assert.Equal(5f, Build(new PierDef(), topY: 5f, stepsOver: true).StartY);
    }

    [Fact]
    public void The_stairs_go_the_way_they_are_told_and_the_pier_mirrors()
    {
        PierModel right = Build(new PierDef { StairsGoRight = true }), left = Build(new PierDef { StairsGoRight = false });
        Assert.True(right.LandingBack > 0f && left.LandingBack < 0f);
        Assert.True(right.MaxA > -right.MinA, "going right, the pier does not reach further to +a");
        // Left is right mirrored in a: each extent is the other's negated, while the reach out,
        // MaxU, is the same.
        Assert.Equal(right.MaxA, -left.MinA, 3);
        Assert.Equal(right.MinA, -left.MaxA, 3);
        Assert.Equal(right.MaxU, left.MaxU, 3);
    }

    [Theory]
    [InlineData(2f, true), InlineData(3f, false), InlineData(0.2f, true)]
    public void The_gap_is_cut_round_the_stairs_start(float stairsWidth, bool goRight)
    {
        PierModel m = Build(new PierDef { StairsWidth = stairsWidth, StairsGoRight = goRight });
        PierBox landing = TopLanding(m);
        // The gap must start before and end after the landing's a range, whichever way the stairs
        // run.
        Assert.True(m.GapA0 < Math.Min(landing.A0, landing.A1), $"gap starts at {m.GapA0}, inside the landing");
        Assert.True(m.GapA1 > Math.Max(landing.A0, landing.A1), $"gap ends at {m.GapA1}, inside the landing");
    }

    [Fact]
    public void A_railing_mesh_shared_with_a_section_beside_the_opening_is_still_cut_where_it_crosses_it()
    {
        // A 2 m section, 1.1 m high on the edge: one ending just short of the opening, one across it.
        var section = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 1.1f, 0), new Vector3(0, 1.1f, 0) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        var wall = new GameObject("wall");
        GameObject Place(float x)
        {
            var go = new GameObject("section");
            go.transform.SetParent(wall.transform, false);
            // Both sections sit 600 m out, with the opening's origin at the same point, so the cut
            // is tested away from the world origin.
            go.transform.localPosition = new Vector3(600f + x, 0f, 600f);
            go.AddComponent<MeshRenderer>();
            // One mesh serves as both sections' drawn mesh and collider.
            go.AddComponent<MeshCollider>().sharedMesh = go.AddComponent<MeshFilter>().sharedMesh = section;
            return go;
        }
        // Trace with the origin at 600: this section covers a from -1.1 to 0.9, ending short of
        // the opening at 1 to 2; the next covers 0.5 to 2.5 and crosses it.
        Place(-1.1f);
        var across = Place(0.5f);
        var opening = new PierRailing.Opening { Name = "gap", Origin = new Vector3(600f, 0f, 600f), Right = Vector3.right, Out = Vector3.forward, A0 = 1f, A1 = 2f, TopY = 0.5f, YHi = 2f, Within = wall.transform };
        Plug.Log(() => PierRailing.Apply(opening, false));
        // The crossed section ends up with meshes of its own, for drawing and for colliding.
        Assert.NotSame(section, across.GetComponent<MeshFilter>().sharedMesh);
        Assert.NotSame(section, across.GetComponent<MeshCollider>().sharedMesh);
    }

    /// <summary>
    /// Trace: #FF8000 gives 255/255, 128/255 (0.502) and 0; no leading #, too few digits, a non-hex
    /// digit or null each give mid grey, 0.5.
    /// </summary>
    [Theory]
    [InlineData("#FF8000", 1f, 0.502f, 0f), InlineData("0FF8000", 0.5f, 0.5f, 0.5f), InlineData("#FF80", 0.5f, 0.5f, 0.5f)]
    [InlineData("#GG8000", 0.5f, 0.5f, 0.5f), InlineData(null, 0.5f, 0.5f, 0.5f)]
    public void A_colour_is_read_from_hash_rrggbb_else_mid_grey(string text, float r, float g, float b)
    {
        var (cr, cg, cb) = PierLayout.Colour(text);
        Assert.Equal(r, cr, 3);
        Assert.Equal(g, cg, 3);
        Assert.Equal(b, cb, 3);
    }
}
