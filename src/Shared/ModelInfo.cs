using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>
/// Everything the mod needs to know about one authored furnishing piece (a <c>models/&lt;Preset&gt;</c> folder).
/// Written next to <c>model.obj</c> / <c>model.mtl</c> by the export and read back by the mod.
/// </summary>
public class ModelInfo
{
    /// <summary>Bumped when the export's textures change *meaning* while keeping their file
    /// names.</summary>
    public const int CurrentExportFormat = 3;

    /// <summary>Format version this was exported with (see <see cref="CurrentExportFormat"/>).</summary>
    public int ExportFormat { get; set; }

    /// <summary>Export contained only one detail level.</summary>
    public bool OneLod { get; set; }

    /// <summary>Floors the preset covers (1 = a single floor).</summary>
    public int FloorCount { get; set; }

    /// <summary>Highest point of the model's mesh above its origin (metres).</summary>
    public float MeshHeight { get; set; }

    /// <summary>Height the building preset is designed for (metres).</summary>
    public float BuildingHeight { get; set; }

    /// <summary>
    /// Map file names written by the export; they have no default, so they stay null when absent
    /// from the file.
    /// </summary>
    public string WindowMap { get; set; }
    public string AddonMap { get; set; }
    public string EmissionUnlit { get; set; }

    /// <summary>Detail levels the file was exported with.</summary>
    public List<int> LodLevels { get; set; } = new();

    /// <summary>Name of the game preset this model was built for (e.g. "NeonArcade"), for reference.</summary>
    public string Preset { get; set; } = "";

    /// <summary>Game version this model's geometry and placement metadata were verified against.</summary>
    public string GameVersion { get; set; } = "";

    /// <summary>Bounding box of the model, in metres: [X, Y (height), Z].</summary>
    public float[] Min { get; set; } = new float[3];
    /// <summary>
    /// Upper corner of the box, laid out [X, Y, Z] like Min.
    /// </summary>
    public float[] Max { get; set; } = new float[3];

    /// <summary>Sub-meshes the model was exported with, in the file's order. Empty for files
    /// from before this was written.</summary>
    public List<ModelPart> Parts { get; set; } = new();

    /// <summary>Checks from the export, so the mod can repeat them. Validation only.</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>What the preset's arrangement will make on the facade, listed once per floor.</summary>
    public List<string> WindowSummary { get; set; } = new();
}

/// <summary>One sub-mesh in a model export: what it is, how big it is, and whether it is the
/// export's placeholder.</summary>
public class ModelPart
{
    /// <summary>Mesh name in the file (e.g. "sof_chair.004_untitled.001").</summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Vertex and triangle counts of this sub-mesh as exported.
    /// </summary>
    public int Vertices { get; set; }
    public int Triangles { get; set; }
    /// <summary>
    /// True for the export's placeholder sub-mesh.
    /// </summary>
    public bool IsBase { get; set; }
}
