using System.ComponentModel;

namespace CustomBuildings.Shared;

/// <summary>
/// One walk-in pier: a deck out over the water with stairs down from the wall and posts into
/// the sea.
/// <para>
/// Placement is a position along a wall piece on one side of the map (<see cref="Side"/> +
/// <see cref="Position"/>).
/// </para>
/// <para>
/// Property categories drive the editor's property grid in Studio directly from these properties.
/// </para>
/// </summary>
public class PierDef
{
    /// <summary>Shown in the editor and the log.</summary>
    [Category("1. Where")]
    [Description("Shown in the editor and the log.")]
    public string Name { get; set; } = "Pier";

    /// <summary>Untick to keep the pier in the file but not build it.</summary>
    [Category("1. Where")]
    [Description("Untick to keep the pier in the file but not build it.")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Hidden from the property grid, though still written to and read from the file.
    /// </summary>
    [Browsable(false)] public CitySide Side { get; set; }

    /// <summary>
    /// Where along its wall piece, 0–100 % (50 = the middle), from the left end as seen from
    /// the city looking out to sea. With PreferBay, the nearest bay between two pillars.
    /// </summary>
    [Category("1. Where")]
    [Description(
        "Where along its wall piece, 0–100 % (50 = the middle), from the left end as seen from the city looking out to sea. With PreferBay, the nearest bay between two pillars."
    )]
    public float Position { get; set; } = 50f;

    /// <summary>
    /// On a wall: start the stairs from the nearest of the little bays between two pillars,
    /// where the walkway sticks out a bit (Position picks which one). Off = exactly at Position.
    /// </summary>
    [Category("1. Where")]
    [Description(
        "On a wall: start the stairs from the nearest of the little bays between two pillars, where the walkway sticks out a bit (Position picks which one). Off = exactly at Position."
    )]
    public bool PreferBay { get; set; } = true;

    /// <summary>
    /// Hidden from the grid like Side; its PierAttach type is not shown here.
    /// </summary>
    [Browsable(false)] public PierAttach AttachTo { get; set; }

    /// <summary>
    /// Which way the stairs go down along the wall, seen from the city looking out to sea.
    /// </summary>
    [Category("1. Where")]
    [Description("Which way the stairs go down along the wall, seen from the city looking out to sea.")]
    public bool StairsGoRight { get; set; } = true;

    /// <summary>How far the deck reaches out to sea beyond the stairs, in metres.</summary>
    [Category("2. Size")]
    [Description("How far the deck reaches out to sea beyond the stairs, in metres.")]
    public float Length { get; set; } = 25f;

    /// <summary>Width of the deck, in metres.</summary>
    [Category("2. Size")]
    [Description("Width of the deck, in metres.")]
    public float Width { get; set; } = 6f;

    /// <summary>Width of the stairs, in metres.</summary>
    [Category("2. Size")]
    [Description("Width of the stairs, in metres.")]
    public float StairsWidth { get; set; } = 2f;

    /// <summary>
    /// A wide platform at the end of the deck (a T shape), this wide in metres.
    /// 0 = none, just the deck.
    /// </summary>
    [Category("2. Size")]
    [Description("A wide platform at the end of the deck (a T shape), this wide in metres. 0 = none, just the deck.")]
    public float HeadWidth { get; set; } = 14f;

    /// <summary>How deep the platform at the end is, in metres.</summary>
    [Category("2. Size")]
    [Description("How deep the platform at the end is, in metres.")]
    public float HeadLength { get; set; } = 9f;

    /// <summary>
    /// Height of the deck above the water, in metres. The sea is about 12 m below the street. The
    /// game slows you down (wading) below about 2.4 m above the sea, so the deck never goes
    /// lower than that.
    /// </summary>
    [Category("2. Size")]
    [Description(
        "Height of the deck above the water, in metres. The sea is about 12 m below the street. The game slows you down (wading) below about 2.4 m above the sea, so the deck never goes lower than that."
    )]
    public float DeckAboveWater { get; set; } = 3f;

    /// <summary>Distance between the posts under the deck, in metres.</summary>
    [Category("2. Size")]
    [Description("Distance between the posts under the deck, in metres.")]
    public float PostSpacing { get; set; } = 3f;

    /// <summary>
    /// Use a copy of the game's own railing from the wall (same look). Off, or if it can't be copied:
    /// simple bars.
    /// </summary>
    [Category("3. Details")]
    [Description(
        "Use a copy of the game's own railing from the wall (same look). Off, or if it can't be copied: simple bars."
    )]
    public bool GameRailing { get; set; } = true;

    /// <summary>How the stairs get past the game's railing on the wall.</summary>
    [Category("3. Details")]
    [Description(
        "Cut = take a piece out of the game's railing on the wall where the stairs start. StepsOver = a few steps up and over it (also used by itself if the game's railing can't be cut)."
    )]
    public WallRailingGap RailingGap { get; set; }

    /// <summary>Railing around the deck. The stairs always have one.</summary>
    [Category("3. Details")]
    [Description("Railing around the deck. The stairs always have one.")]
    public bool DeckRailing { get; set; } = true;

    /// <summary>Mooring posts along the deck.</summary>
    [Category("3. Details")]
    [Description("Mooring posts along the deck.")]
    public bool Bollards { get; set; } = true;

    /// <summary>A lamp post at the end of the deck (no light, just the post).</summary>
    [Category("3. Details")]
    [Description("A lamp post at the end of the deck (no light, just the post).")]
    public bool LampPost { get; set; } = true;

    /// <summary>Deck planks, as #RRGGBB.</summary>
    [Category("4. Colours")]
    [Description("Deck planks, as #RRGGBB.")]
    public string DeckColour { get; set; } = "#4E3D2C";

    /// <summary>Stairs and landings.</summary>
    [Category("4. Colours")]
    [Description("Stairs and landings.")]
    public string StairsColour { get; set; } = "#5F5C57";

    /// <summary>Posts in the water.</summary>
    [Category("4. Colours")]
    [Description("Posts in the water.")]
    public string PostColour { get; set; } = "#2F2A25";

    /// <summary>Railings, bollards and the lamp post.</summary>
    [Category("4. Colours")]
    [Description("Railings, bollards and the lamp post.")]
    public string RailColour { get; set; } = "#26292B";

    /// <summary>
    /// Shallow copy. All fields are values or immutable strings, so the copy is independent of the
    /// original.
    /// </summary>
    public PierDef Clone() => (PierDef)MemberwiseClone();

    /// <summary>
    /// The list label in the editor; Position is rounded to whole percent, so 37.6 shows as "38%".
    /// </summary>
    public override string ToString() => $"{Name} ({Position:0}% along its wall piece)";
}
