using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CustomBuildings.Shared;

/// <summary>
/// Edge pieces on disk: one folder per piece under <c>Edges/</c> in the mod's folder, each with
/// its <c>edge.json</c> and any model files.
/// </summary>
public static class EdgeStore
{
    /// <summary>The folder of edge pieces, beside <see cref="ModPaths.BuildingsDir"/>.</summary>
    public const string EdgesDir = "Edges";
    /// <summary>A piece's definition file (<see cref="EdgePieceDef"/>).</summary>
    public const string EdgeFile = "edge.json";

    /// <summary>The edge pieces' folder under the mod's folder.</summary>
    public static string Root(string modDir) => Path.Combine(modDir, EdgesDir);

    /// <summary>
    /// Every piece under <paramref name="root"/> with its folder, folders in ordinal order. A file
    /// that can't be read or has no Id is reported to <paramref name="onError"/> and skipped; a
    /// folder without <c>edge.json</c> is skipped silently.
    /// </summary>
    public static List<(EdgePieceDef Piece, string Dir)> LoadPieces(string root, Action<string> onError)
    {
        var pieces = new List<(EdgePieceDef, string)>();
        if (!Directory.Exists(root))
            return pieces;
        foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var file = Path.Combine(dir, EdgeFile);
            if (!File.Exists(file))
                continue;
            try
            {
                // A leading byte-order mark is stripped, as the JSON parser would reject it.
                var text = Encoding.UTF8.GetString(File.ReadAllBytes(file)).TrimStart('\uFEFF');
                var piece = JsonSerializer.Deserialize<EdgePieceDef>(text, Json.Options);
                if (piece == null || string.IsNullOrWhiteSpace(piece.Id))
                    onError($"{file}: missing Id, skipped.");
                else
                    pieces.Add((piece, dir));
            }
            catch (Exception e) { onError($"{file}: {e.Message}"); }
        }
        return pieces;
    }

    /// <summary>
    /// Every file of every piece folder (one holding <c>edge.json</c>) under
    /// <paramref name="root"/>, subfolders included, for <see cref="ContentHash"/>.
    /// </summary>
    public static List<string> HashFiles(string root)
    {
        var files = new List<string>();
        if (!Directory.Exists(root))
            return files;
        foreach (var dir in Directory.GetDirectories(root))
            if (File.Exists(Path.Combine(dir, EdgeFile)))
                files.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        return files;
    }

    /// <summary>
    /// Moves edge pieces kept in the older place – a <c>Buildings/&lt;folder&gt;</c> with an
    /// <c>edge.json</c> and no <c>building.json</c> – to <c>Edges/&lt;folder&gt;</c>. A folder
    /// whose name <c>Edges/</c> already has stays where it is. Returns one note per folder.
    /// </summary>
    public static List<string> Migrate(string modDir)
    {
        var notes = new List<string>();
        var buildings = Path.Combine(modDir, ModPaths.BuildingsDir);
        if (!Directory.Exists(buildings))
            return notes;
        foreach (var dir in Directory.GetDirectories(buildings).OrderBy(d => d, StringComparer.Ordinal))
        {
            if (!File.Exists(Path.Combine(dir, EdgeFile)) || File.Exists(Path.Combine(dir, ModPaths.BuildingFile)))
                continue;
            var name = Path.GetFileName(dir);
            var target = Path.Combine(Root(modDir), name);
            if (Directory.Exists(target))
            {
                notes.Add($"{ModPaths.BuildingsDir}/{name} holds an edge piece, but {EdgesDir}/{name} already exists; left where it is.");
                continue;
            }
            Directory.CreateDirectory(Root(modDir));
            Directory.Move(dir, target);
            notes.Add($"moved {ModPaths.BuildingsDir}/{name} to {EdgesDir}/{name}");
        }
        return notes;
    }
}
