namespace CustomBuildings.Shared;

/// <summary>
/// One pier's full layout: the gap, the landing, the deck and its visible parts.
/// </summary>
/// <remarks>
/// All fields are metres; every Y is above the street ground.
/// </remarks>
public sealed class PierModel
{
    /// <summary>The whole gap, from its inner to its outer end.</summary>
    public float GapA0, GapA1;

    /// <summary>The separate landing behind the gap.</summary>
    public float LandingBack;

    /// <summary>The safety fence's position.</summary>
    public float RescueA, RescueU;

    /// <summary>Walk-in height, the deck's height, and the top.</summary>
    public float StartY, DeckY, TopY;

    /// <summary>Riser count of the stairs.</summary>
    public int Steps;

    /// <summary>The head's seaward end.</summary>
    public float MaxA;

    /// <summary>The head's length along the slot (metres).</summary>
    public float MaxU;

    /// <summary>The whole pier's outboard end.</summary>
    public float MinA;

    /// <summary>The pier's visible parts, each an axis-aligned box.</summary>
    public readonly System.Collections.Generic.List<PierBox> Boxes = new();

    /// <summary>Ramps copied from the game's own pieces.</summary>
    public readonly System.Collections.Generic.List<PierRamp> Ramps = new();

    /// <summary>Railing lines.</summary>
    public readonly System.Collections.Generic.List<(float, float, float, float, float, float)> RailLines = new();
}
