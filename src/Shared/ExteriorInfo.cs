using System;
using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>
/// Description of a building's exterior: a shell in its own folder
/// (Export/Exteriors/&lt;building&gt;/), built to cover the game's walls.
/// <see cref="Panels"/> and <see cref="Shapes"/> are its elements.
/// </summary>
public class ExteriorInfo
{
    /// <summary>Current file format.</summary>
    public const int CurrentFormat = 1;

    /// <summary>
    /// Missing from a file, this reads as the current format, because the initializer runs before
    /// deserialization.
    /// </summary>
    public int Format { get; set; } = CurrentFormat;

    /// <summary>Style name (NeonArcade / AshenPavilion / ...).</summary>
    public string Style { get; set; } = "NeonArcade";
    /// <summary>Editor cell width (m).</summary>
    public float CellSize { get; set; } = 1.8f;
    /// <summary>Editor storey height (m).</summary>
    public float StoreyHeight { get; set; } = 5.4f;
    /// <summary>
    /// Storey count and wall top height carry no defaults, so they read as zero when absent.
    /// </summary>
    public int Storeys { get; set; }
    public float WallTopY { get; set; }
    /// <summary>Where the ground outside sits, in metres.</summary>
    public float GroundY { get; set; } = 5.4f;
    /// <summary>Signage line on the front. Empty = no sign.</summary>
    public string SignText { get; set; } = "";
    /// <summary>Which side of the exterior's own frame faces the street (one of
    /// north/east/south/west).</summary>
    public string FrontSide { get; set; } = "";
    /// <summary>
    /// Whether the shell is mirrored along X.
    /// </summary>
    public bool MirrorX { get; set; }

    /// <summary>Window count.</summary>
    public int Windows { get; set; }
    /// <summary>Atlas width in pixels.</summary>
    public int TextureWidth { get; set; }
    /// <summary>Atlas height in pixels.</summary>
    public int TextureHeight { get; set; }
    /// <summary>Texture maps in the exterior's folder.</summary>
    public string Diffuse { get; set; } = "diffuse.png";
    /// <summary>
    /// Lit and unlit maps sit beside the diffuse map, in the same exterior folder.
    /// </summary>
    public string Lit { get; set; } = "lit.png";
    public string Unlit { get; set; } = "unlit.png";
    public string WindowMap { get; set; } = "windows.png";
    /// <summary>The exterior geometry file inside the building's subfolder.</summary>
    public string Obj { get; set; } = "exterior.obj";
    public bool Painted { get; set; }

    /// <summary>
    /// Wall panel elements of the shell, listed alongside Shapes.
    /// </summary>
    public List<ExteriorPanel> Panels { get; set; } = new();

    /// <summary>Vertical shape elements: ledges and balconies.</summary>
    public List<ExteriorShape> Shapes { get; set; } = new();
}

/// <summary>
/// A ledge or balcony (see <see cref="ExteriorInfo.Shapes"/>), kept as structured data so
/// the editor can show it as fields.
/// </summary>
public class ExteriorShape
{
    /// <summary>"Ledge" or "Balcony".</summary>
    public string Kind { get; set; } = "Ledge";
    /// <summary>Which outside wall: north/east/south/west.</summary>
    public string Side { get; set; } = "";
    /// <summary>Index of the wall line on that side.</summary>
    public int Line { get; set; }
    /// <summary>Wall-stop indices spanned along the line.</summary>
    public int From { get; set; }
    /// <summary>
    /// End wall-stop index, paired with From.
    /// </summary>
    public int To { get; set; }
    /// <summary>Span along the wall in metres: where the shape starts and ends.</summary>
    public float U0 { get; set; }
    /// <summary>
    /// End of the span along the wall, paired with U0.
    /// </summary>
    public float U1 { get; set; }
    /// <summary>Bottom height in metres.</summary>
    public float Y0 { get; set; }
    /// <summary>Top height in metres.</summary>
    public float Y1 { get; set; }
    /// <summary>How far the balcony floor reaches out, in metres.</summary>
    public float Depth { get; set; } = 0.3f;

    /// <summary>A copy of this shape (the editor uses it to revert an edit that could not be applied).</summary>
    public ExteriorShape Clone() => (ExteriorShape)MemberwiseClone();
}
