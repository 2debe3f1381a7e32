namespace CustomBuildings.Shared;

/// <summary>The mod's folder layout, shared by every tool and the runtime.</summary>
public static class ModPaths
{
    /// <summary>
    /// Folder and file names below are joined with Path.Combine by callers; changing one moves
    /// existing content.
    /// </summary>
    public const string BuildingsDir = "Buildings";
    public const string BuildingFile = "building.json";
    public const string FloorsDir = "floors";

    /// <summary>
    /// Export output root, with its own floors subfolder.
    /// </summary>
    public const string ExportDir = "Export";
    public const string ExportFloorsDir = "floors";

    /// <summary>Livery catalogue file.</summary>
    public const string CatalogFile = "catalog.json";

    /// <summary>Furnishing models, one <c>models/&lt;Preset&gt;/</c> folder per piece.</summary>
    public const string ModelsDir = "models";

    /// <summary>The piece's info file (<see cref="ModelInfo"/>).</summary>
    public const string ModelInfoFile = "model.json";

    // Furnishing model geometry, one set per piece.
    public const string ModelObjFile = "model.obj";
    public const string ModelMtlFile = "model.mtl";

    // Exteriors: each in its own subfolder.
    public const string ExteriorDir = "exterior";
    public const string ExteriorInfoFile = "exterior.json";
    public const string ExteriorObjFile = "exterior.obj";
    public const string ExteriorMtlFile = "exterior.mtl";

    /// <summary>The folder a preset's model lives in: its name with anything other than
    /// letters, digits, '-' and '_' replaced by underscores.</summary>
    public static string ModelFolder(string preset)
    {
        // Output length always equals the input length, since each character maps to exactly one
        // character; "Neon Arcade!" becomes "Neon_Arcade_".
        var sb = new System.Text.StringBuilder(preset.Length);
        foreach (var c in preset)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
