using System.Collections.Generic;

namespace CustomBuildings.Shared;

/// <summary>The on-disk form of <c>Export/catalog.json</c>: the names of what the game has, for
/// the editor to check building files against.</summary>
public class Catalog
{
    /// <summary>Game version the catalogue was exported from.</summary>
    public string GameVersion { get; set; } = "";

    /// <summary>Every floor name, the mod's own included.</summary>
    public List<string> Floors { get; set; } = new();

    /// <summary>Every building preset.</summary>
    public List<CatalogBuilding> Buildings { get; set; } = new();

    /// <summary>Address preset names.</summary>
    public List<string> AddressPresets { get; set; } = new();
    /// <summary>Door-pair (wall) preset names.</summary>
    public List<string> DoorPairPresets { get; set; } = new();
    /// <summary>Layout configuration names.</summary>
    public List<string> LayoutConfigurations { get; set; } = new();
    /// <summary>Room configuration names.</summary>
    public List<string> RoomConfigurations { get; set; } = new();
    /// <summary>Room type preset names.</summary>
    public List<string> RoomTypePresets { get; set; } = new();

    /// <summary>Door-pair preset id to its preset name.</summary>
    public Dictionary<string, string> WallPresetNames { get; set; } = new();

    /// <summary>The places a custom building's rooms can be.</summary>
    public List<CatalogPlace> Places { get; set; } = new();

    /// <summary>Layout configuration name to its room types.</summary>
    public Dictionary<string, List<string>> LayoutRooms { get; set; } = new();
}
