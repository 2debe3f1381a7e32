using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

/// <summary>One building in the catalogue: its preset, its floors, its stairwells and its flags.</summary>
public class CatalogBuilding
{
    /// <summary>The game preset the model was built for (its mesh size and its look).</summary>
    public string PresetName { get; set; } = "";

    /// <summary>Number of whole storeys the building has. Kept as a number for the editor and
    /// the log.</summary>
    public int FloorCount { get; set; }

    /// <summary>The building's floors, one layout per storey count.</summary>
    public List<FloorLayoutDef> FloorLayouts { get; set; } = new();

    /// <summary>Basement storeys.</summary>
    public List<FloorLayoutDef> BasementLayouts { get; set; } = new();

    /// <summary>Game FloorType for staircase wall pieces (e.g. "Fittings_Stairwell_Prologue").
    /// Empty = not a staircase building.</summary>
    public string Stairwell { get; set; } = "";
    /// <summary>Large stairwell variant.</summary>
    public string LargeStairwell { get; set; } = "";

    /// <summary>Settled-damage zone: "City" or "Ship". Empty = none.</summary>
    public string Zone { get; set; } = "";

    /// <summary>True while the stairwell's lift is in service.</summary>
    public bool StairwellHasLift { get; set; }
    /// <summary>Same, but for the large stairwell.</summary>
    public bool LargeStairwellHasLift { get; set; }

    /// <summary>Custom building (the slots were added and rooms built).</summary>
    public bool Custom { get; set; }

    /// <summary>This preset piece can't be entered.</summary>
    public bool NonEnterable { get; set; }

    /// <summary>Boundary / shell building.</summary>
    public bool Boundary { get; set; }

    /// <summary>Total storeys over all <see cref="FloorLayouts"/>, each layout counting at
    /// least one.</summary>
    [JsonIgnore]
    public int LayoutStoreys => FloorLayouts.Sum(l => l.Floors < 1 ? 1 : l.Floors);
}
