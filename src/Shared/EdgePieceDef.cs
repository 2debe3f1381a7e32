using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>
/// Which of the game's edge pieces an edge piece of ours stands in for. Stored by name in JSON,
/// so renaming a member breaks existing files.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EdgeRole
{
    /// <summary>A straight stretch of sea wall (the default).</summary>
    Wall,
    /// <summary>A straight stretch with a platform out over the water.</summary>
    Platform,
    /// <summary>A corner of the city's edge; left to the generator.</summary>
    Corner,
}

/// <summary>
/// Which kind of edge piece a pier is built on (<see cref="PierDef.AttachTo"/>). Stored by name
/// in JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PierAttach
{
    /// <summary>On a wall piece.</summary>
    Wall,
    /// <summary>On a platform piece.</summary>
    Platform,
}

/// <summary>The game's own edge pieces, which an edge piece of ours can't take the name of.</summary>
public static class GameEdgePieces
{
    /// <summary>The game's wall piece, the base for <see cref="EdgeRole.Wall"/>.</summary>
    public const string Wall = "BoundaryCoastal01";
    /// <summary>The game's platform piece, the base for <see cref="EdgeRole.Platform"/>.</summary>
    public const string Platform = "BoundaryCoastal02";
    /// <summary>The game's corner piece, the base for <see cref="EdgeRole.Corner"/>.</summary>
    public const string Corner = "BoundaryCorner01";

    /// <summary>Every one of the game's edge piece names, compared ordinally.</summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(System.StringComparer.Ordinal) { Wall, Platform, Corner };
}

/// <summary>
/// A model of its own for an edge piece (<see cref="EdgePieceDef.Model"/>), read from the .obj
/// and .mtl files in the piece's <c>model</c> folder.
/// </summary>
public class EdgeModelInfo
{
    /// <summary>The geometry file in the model folder; null means <c>model.obj</c>.</summary>
    public string? Obj { get; set; }
    /// <summary>The material file in the model folder; null means <c>model.mtl</c>.</summary>
    public string? Mtl { get; set; }
    /// <summary>Scale applied to the positions; zero or less counts as 1.</summary>
    public float Scale { get; set; } = 1f;
    /// <summary>Swap Y and Z, for files exported with Z up.</summary>
    public bool SwapYZ { get; set; }
    /// <summary>Leave the game's own wall in place under the model.</summary>
    public bool KeepGameWall { get; set; }
}

/// <summary>
/// One edge piece of ours: the <c>edge.json</c> in its own folder under <c>Edges/</c>. It becomes
/// a copy of one of the game's edge pieces (<see cref="ToBuildingDef"/>), optionally with a pier
/// or a model of its own.
/// </summary>
public class EdgePieceDef
{
    /// <summary>The piece's preset name; must not be one of <see cref="GameEdgePieces.All"/>.</summary>
    public string Id { get; set; } = "";
    /// <summary>Set to false to keep the piece on disk but leave it out of the game.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Which of the game's edge pieces this one stands in for.</summary>
    public EdgeRole Role { get; set; }
    /// <summary>The game piece it copies. Empty = the game's piece for its <see cref="Role"/>.</summary>
    public string BasePreset { get; set; } = "";
    /// <summary>Fewest of this piece in a city.</summary>
    public int Minimum { get; set; }
    /// <summary>Most of this piece in a city; 0 = exactly <see cref="Minimum"/>.</summary>
    public int HardLimit { get; set; }
    /// <summary>A pier built on the piece, or null for none.</summary>
    public PierDef? Pier { get; set; }
    /// <summary>A model of its own in place of the game's wall, or null for none.</summary>
    public EdgeModelInfo? Model { get; set; }

    /// <summary>
    /// The building this piece registers as: a copy of its base with the base's layouts, the
    /// piece's limits as overrides, and <see cref="BuildingDef.Edge"/> pointing back here.
    /// </summary>
    public BuildingDef ToBuildingDef() => new()
    {
        Id = Id,
        BasePreset = string.IsNullOrWhiteSpace(BasePreset)
            ? Role switch
            {
                EdgeRole.Platform => GameEdgePieces.Platform,
                EdgeRole.Corner => GameEdgePieces.Corner,
                _ => GameEdgePieces.Wall,
            }
            : BasePreset,
        ReplaceFloorLayouts = false,
        Overrides = new BuildingOverrides { Minimum = Minimum, HardLimit = HardLimit },
        Edge = this,
    };
}
