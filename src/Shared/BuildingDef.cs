/*
 * Describes a custom building as stored in JSON: its id and name, the base preset it builds on,
 * floor and basement layouts with their blueprints, reserved places and optional overrides.
 * GameName gives the name shown in game, using DisplayName when it is set and otherwise building
 * one from Id. Edge is kept out of the file by JsonIgnore. The ComponentModel attributes on
 * BuildingOverrides group, describe, convert and hide its properties for a property-grid style
 * editor.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CustomBuildings.Shared;

public class BuildingDef
{
    /// <summary>
    /// Every new definition starts with this format number, so a file records which format it was
    /// written in.
    /// </summary>
    public const int CurrentFormat = 1;
    public int Format { get; set; } = CurrentFormat;
    public string Id { get; set; } = "cb_NewBuilding";
    public string BasePreset { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// When DisplayName is blank, the name is built from Id: cb_ is dropped in any case, _ and -
    /// become spaces, a space goes before a capital that follows a small letter, and the first
    /// letter is raised. cb_corner_shopFront gives Corner shop Front, the default Id gives New
    /// Building, and an Id of only cb_ gives Custom building.
    /// </summary>
    public string GameName()
    {
        if (!string.IsNullOrWhiteSpace(DisplayName)) return DisplayName.Trim();
        var raw = Id ?? "";
        if (raw.StartsWith("cb_", System.StringComparison.OrdinalIgnoreCase)) raw = raw[3..];
        var words = new System.Text.StringBuilder();
        for (int i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c is '_' or '-') { words.Append(' '); continue; }
            if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1])) words.Append(' ');
            words.Append(c);
        }
        var text = words.ToString().Trim();
        return text.Length == 0 ? "Custom building" : char.ToUpper(text[0]) + text[1..];
    }
    // Which blueprints the building can use, and for how many storeys each.
    public bool ReplaceFloorLayouts { get; set; } = true;
    public List<FloorLayoutDef> FloorLayouts { get; set; } = new();
    public List<ReservedPlace> ReservedPlaces { get; set; } = new();
    public List<FloorLayoutDef> BasementLayouts { get; set; } = new();
    /// <summary>
    /// The two Replace flags start opposite: true for floor layouts and false for basement layouts.
    /// </summary>
    public bool ReplaceBasementLayouts { get; set; } = false;
    public BuildingOverrides Overrides { get; set; } = new();

    // Not stored in the file.
    [JsonIgnore] public EdgePieceDef Edge { get; set; }
}

public class ReservedPlace { public string Floor { get; set; } = ""; public string Place { get; set; } = ""; public int Address { get; set; } }

public class FloorLayoutDef
{
    /// <summary>
    /// Floors is the storey count that this entry's blueprints are listed for, one if not given.
    /// </summary>
    public int Floors { get; set; } = 1;
    public List<string> Blueprints { get; set; } = new();
}

/// <summary>
/// Every property is nullable, so one left out of the file stays null and can be told apart from a
/// value that was set.
/// </summary>
public class BuildingOverrides
{
    [Category("General")]
    [Description("Turn the building off without deleting it.")]
    public bool? Disable { get; set; }
    [Category("General")]
    [Description("Zone shown on the map (BuildingPreset.displayedZone).")]
    public ZoneType? Zone { get; set; }
    [Category("Placement")]
    [Description("Lowest city density this building can appear in.")]
    public Density? DensityMinimum { get; set; }
    [Category("Placement")]
    [Description("Highest city density this building can appear in.")]
    public Density? DensityMaximum { get; set; }
    [Category("Placement")]
    [Description("Lowest land value this building can appear on.")]
    public LandValue? LandValueMinimum { get; set; }
    [Category("Placement")]
    [Description("Highest land value this building can appear on.")]
    public LandValue? LandValueMaximum { get; set; }
    [Category("Placement")]
    [Description("Minimum number of this building in a city.")]
    public int? Minimum { get; set; }
    [Category("Placement")]
    [Description("Hard maximum number of this building in a city.")]
    public int? HardLimit { get; set; }
    [Category("Placement")]
    [Description("How common the building is compared with others.")]
    public float? DesiredRatio { get; set; }
    [Category("Placement")]
    [Description("Priority when the generator places buildings.")]
    public int? FeatureImportance { get; set; }
    [Category("Placement")]
    [Description("Allow the building in every district type.")]
    public bool? AllowedInAllDistricts { get; set; }
    [Category("Stairs and lift")]
    [TypeConverter(typeof(StairsSourceConverter))]
    [Description("Use the stairwell of another game building. Stairs and lift come together from the building's stairwell (placing Stairwell in the floor plan is enough; the lift comes with it). Empty = the base building's. Only needed to get a different look; the editor marks which have a lift.")]
    public string StairsFrom { get; set; }
    /// <summary>
    /// Hidden from the editor's property list, but still read and written as JSON.
    /// </summary>
    [Browsable(false)]
    public List<string> PossibleNames { get; set; }
}
