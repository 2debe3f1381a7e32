/*
 * Starts the game twice on one folder and checks, from the two logs and the files left behind,
 * what the second start reuses and what it redoes. TwoStarts is an xUnit class fixture, so it is
 * built once and every fact in AgainTests reads the same two runs; no fact may change the folder.
 * The file added between the runs is what the hash and export facts compare across the starts.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CustomBuildings.Tests;

/// <summary>Two sessions on one game folder, as a player starts the game twice: the settings file
/// of the current name already set (to the game's own window method) beside one of the old name,
/// an exterior, and an edge piece with a pier; before the second start a file is added to the edge
/// piece's folder.</summary>
public sealed class TwoStarts
{
    public readonly GameRun First, Second;
    public readonly string FirstLog, SecondLog;

    public TwoStarts()
    {
        var g = new GameFolder();
        g.Config("Alteno.sod.custombuildings.cfg", "[Exterior]\nExteriorWindowMethod = Game\n");
        // The old-named file sets different values for both keys, so the settings fact can tell
        // whose values survive: Game and a shine of 0 are expected, not Fast and 0.5.
        g.Config("synolin.sod.custombuildings.cfg", "[Exterior]\nExteriorWindowMethod = Fast\nExteriorShine = 0.5\n");
        g.Json("Buildings/cb_Glass/building.json", new { Id = "cb_Glass", BasePreset = "Bakery", FloorLayouts = new[] { new { Floors = 2, Blueprints = new[] { "Floor_Ground" } } } });
        Town.Exterior(g, "Buildings/cb_Glass/exterior");
        // The plan fact expects cb_Pier's count to lie between this Minimum and HardLimit, and
        // cb_Quay's to be exactly its Minimum of 1.
        g.Json("Edges/cb_Pier/edge.json", new { Id = "cb_Pier", Minimum = 2, HardLimit = 4, Pier = new { Name = "Jetty" } });
        g.Json("Edges/cb_Quay/edge.json", new { Id = "cb_Quay", Role = "Platform", Minimum = 1 });
        First = g.Run(nameof(Scenarios.Plain));
        FirstLog = First.Log;
        g.Write("Edges/cb_Pier/notes.txt", "painted blue");
        Second = g.Run(nameof(Scenarios.Plain));
        // Second.Log is taken to begin with the first run's text, so cutting at FirstLog.Length
        // leaves only the second start's lines, and no assertion on SecondLog can match something
        // the first run wrote.
        SecondLog = Second.Log[FirstLog.Length..];
    }
}

public sealed class AgainTests : IClassFixture<TwoStarts>
{
    private readonly TwoStarts _t;
    public AgainTests(TwoStarts t) => _t = t;

    [Fact]
    public void Settings_already_under_the_new_name_are_kept_and_the_old_file_is_put_aside()
    {
        string config = Path.Combine(_t.First.GameDir, "BepInEx", "config");
        Assert.True(File.Exists(Path.Combine(config, "synolin.sod.custombuildings.cfg.old")));
        Assert.DoesNotContain("Settings carried over", _t.FirstLog);
        string cfg = File.ReadAllText(Path.Combine(config, "Alteno.sod.custombuildings.cfg"));
        Assert.Contains("ExteriorWindowMethod = Game", cfg);
        // The anchors make the whole line read exactly 0, so a carried-over 0.5 fails; the
        // optional \r accepts either line ending.
        Assert.Matches(new Regex(@"^ExteriorShine = 0\r?$", RegexOptions.Multiline), cfg);
    }

    [Fact]
    public void Game_window_method_is_worked_out_once_then_read_from_the_cache()
    {
        Assert.Contains("cb_Glass: working out the windows from the window map", _t.FirstLog);
        // Checked after both starts, exactly one cache file matches, so the second start wrote no
        // second entry.
        Assert.Single(Directory.GetFiles(Path.Combine(_t.First.GameDir, "BepInEx", "cache", "CustomBuildings"), "cb_Glass_*.windows.json"));
        Assert.Contains("cb_Glass: window data read from the cache", _t.SecondLog);
        Assert.DoesNotContain("working out the windows", _t.SecondLog);
    }

    [Fact]
    public void Exports_that_are_current_are_skipped()
    {
        Assert.Contains("Building models: exported 5, already up to date 0, failed 0", _t.FirstLog);
        Assert.Contains("Building models: exported 0, already up to date 5, failed 0", _t.SecondLog);
        Assert.Contains("[edge] cb_Pier: wrote it as it stands (wall + pier", _t.FirstLog);
        Assert.DoesNotContain("[edge] cb_Pier: wrote it", _t.SecondLog);
    }

    [Fact]
    public void Edge_plan_is_the_same_for_the_same_city_and_keeps_each_piece_within_its_limits()
    {
        string Plan(string log) => Regex.Match(log, @"\[edge\] plan for .*").Value;
        Assert.Equal(Plan(_t.FirstLog), Plan(_t.SecondLog));
        // Maps each piece id to the count after ×, so a plan listing cb_Pier ×3 gives 3 for
        // cb_Pier.
        var counts = Regex.Matches(Plan(_t.FirstLog), @"(cb_\w+) ×(\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
        Assert.InRange(counts["cb_Pier"], 2, 4);
        Assert.Equal(1, counts["cb_Quay"]);
    }

    [Fact]
    public void Content_hash_changes_with_an_edge_piece_file()
    {
        string Hash(string log) => Regex.Match(log, @"Content hash ([0-9A-F]{12})").Groups[1].Value;
        Assert.NotEqual(Hash(_t.FirstLog), Hash(_t.SecondLog));
    }
}
