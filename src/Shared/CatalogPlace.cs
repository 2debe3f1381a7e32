using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>A rentable place in a building, dressed from the mod's own catalog. This is the
/// on-disk form of the entry in <c>catalog.json</c>.</summary>
/// <remarks>
/// <para>
/// There is deliberately **no size** in here. A slot takes its size from the sort of furniture
/// it <c>Fits</c> and from where it stands.
/// </para>
/// </remarks>
public class CatalogPlace
{
    /// <summary>Unique within the building: a rent point name, or a clutter group name.</summary>
    public string Name { get; set; } = "";

    /// <summary>The furniture this place rents, by name or by kind.</summary>
    public List<string> Fits { get; set; } = new();

    /// <summary>Floors this place is for.</summary>
    public List<string> OnlyIn { get; set; } = new();

    /// <summary>Which company may rent it.</summary>
    public string Company { get; set; } = "";

    /// <summary>The lowest floor this place is for.</summary>
    public int MinFloor { get; set; }
    /// <summary>
    /// The highest floor this place is for, paired with MinFloor; the class itself enforces no
    /// ordering between the two.
    /// </summary>
    public int MaxFloor { get; set; }
}
