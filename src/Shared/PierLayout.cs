using System;
using System.Collections.Generic;
using System.Globalization;

namespace CustomBuildings.Shared;

/// <summary>
/// What a pier part is. Each part becomes one mesh with its own colour.
/// </summary>
public enum PierPart
{
    Deck,
    Stairs,
    Post,
    Rail,
    Bollard,
    Lamp,
}

/// <summary>
/// One axis-aligned box of a pier, given by two opposite corners.
/// </summary>
/// <remarks>
/// Coordinates are metres in the pier's frame: a along the wall, u out to sea from the stairs'
/// start line, y absolute height. Y1 is the top.
/// </remarks>
public sealed class PierBox
{
    /// <summary>Which mesh, and so which colour, the box goes into.</summary>
    public PierPart Part;

    /// <summary>One corner.</summary>
    public float A0, U0, Y0;

    /// <summary>The opposite corner; Y1 is the top.</summary>
    public float A1, U1, Y1;

    /// <summary>Visible: drawn. Solid: gets a collider.</summary>
    public bool Visible, Solid;
}

/// <summary>
/// One sloping (or level) slab of a pier, for walking surfaces and bars that don't run level.
/// </summary>
/// <remarks>
/// The line from (A0, U0, Y0) to (A1, U1, Y1) runs along the middle of the slab's top surface,
/// in the same frame as <see cref="PierBox"/>. The slab hangs Thick below that line, at right
/// angles to it.
/// </remarks>
public sealed class PierRamp
{
    /// <summary>Which mesh, and so which colour, the ramp goes into.</summary>
    public PierPart Part;

    /// <summary>Start of the line along the top surface.</summary>
    public float A0, U0, Y0;

    /// <summary>End of the line along the top surface.</summary>
    public float A1, U1, Y1;

    /// <summary>Width across the line and thickness below it, in metres.</summary>
    public float Width, Thick;

    /// <summary>Visible: drawn. Solid: gets a collider.</summary>
    public bool Visible, Solid;
}

/// <summary>
/// Lays out a pier from its definition: the stairs down along the wall, a landing at their foot,
/// the deck out to sea with its head, posts, railings, bollards and lamp post.
/// </summary>
public static class PierLayout
{
    /// <summary>
    /// The colour of a "#RRGGBB" text as red, green and blue from 0 to 1. The '#' is required;
    /// anything else, null included, gives mid grey.
    /// </summary>
    public static (float R, float G, float B) Colour(string? hex)
    {
        // AllowHexSpecifier on its own also turns down spaces and signs, so " 12345" fails too.
        if (hex is not { Length: 7 } || hex[0] != '#'
            || !int.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return (0.5f, 0.5f, 0.5f);
        return (((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
    }

    /// <summary>
    /// The whole pier in the frame of the stairs' start line: a along the wall (plus is right,
    /// seen from the city looking out to sea), u out to sea (the wall's edge is at
    /// -<paramref name="clearance"/>), y absolute height like <paramref name="topY"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The player walks out of the street through the gap onto a top landing (a -w/2..w/2, u
    /// -clearance..w, w the stairs' width), turns and goes down one flight along the wall
    /// (u 0..w) to a landing at its foot, as wide along the wall as the deck. The deck leaves that
    /// landing out to sea (u w..w + Length); the head, if any, is beyond that. With
    /// <paramref name="stepsOver"/> the top landing reaches back over the wall's railing and a few
    /// steps climb to it from the street.
    /// </para>
    /// <para>
    /// Steps are drawn but have no colliders; one invisible solid ramp per flight runs along the
    /// step nosings so the stairs walk smoothly. Landings, deck and head are drawn and solid, and so
    /// are bollards and the lamp post. Posts in the water are only drawn. Railings are drawn as thin
    /// bars and backed by an invisible solid wall as high as the top rail, which stays when the
    /// game's own railing replaces the bars.
    /// </para>
    /// </remarks>
    /// <param name="def">The pier's settings.</param>
    /// <param name="topY">The street's top at the stairs.</param>
    /// <param name="seaY">The sea's surface.</param>
    /// <param name="railTop">Top of the wall's railing; only used with stepsOver.</param>
    /// <param name="stepsOver">Climb over the wall's railing instead of walking through a gap cut into it.</param>
    /// <param name="floorY">The lowest the deck may go.</param>
    /// <param name="clearance">How far beyond the wall's edge the stairs start.</param>
    public static PierModel Build(PierDef def, float topY, float seaY, float railTop, bool stepsOver, float floorY, float clearance)
    {
        // An everyday stair: about 0.19 m risers on 0.29 m treads.
        const float Riser = 0.19f;
        const float Tread = 0.29f;
        const float Slab = 0.3f;
        const float RailHeight = 1.05f;
        var model = new PierModel();
        float dir = def.StairsGoRight ? 1f : -1f;
        // Small floors on the sizes keep odd settings walkable: the ramp's foot needs a tread of
        // landing, and the bollards need room between the deck's sides.
        var w = Math.Max(def.StairsWidth, 0.8f);
        var width = Math.Max(def.Width, 1f);
        var length = Math.Max(def.Length, 2f);
        var spacing = Math.Max(def.PostSpacing, 1f);
        clearance = Math.Max(clearance, 0f);

        void Box(PierPart part, float a0, float u0, float y0, float a1, float u1, float y1, bool visible, bool solid) =>
            model.Boxes.Add(new PierBox { Part = part, A0 = a0, U0 = u0, Y0 = y0, A1 = a1, U1 = u1, Y1 = y1, Visible = visible, Solid = solid });

        void Ramp(PierPart part, (float A, float U, float Y) p, (float A, float U, float Y) q, float across, float thick, bool visible, bool solid) =>
            model.Ramps.Add(new PierRamp
            {
                Part = part, A0 = p.A, U0 = p.U, Y0 = p.Y, A1 = q.A, U1 = q.U, Y1 = q.Y,
                Width = across, Thick = thick, Visible = visible, Solid = solid,
            });

        model.TopY = topY;
        // The deck never goes below floorY, where the game would have the player wade.
        model.DeckY = Math.Max(seaY + def.DeckAboveWater, floorY);
        // Stepping over, the top landing's underside clears the railing by 0.1 m.
        model.StartY = stepsOver ? Math.Max(topY, railTop + Slab + 0.1f) : topY;
        var drop = Math.Max(model.StartY - model.DeckY, 0f);
        var steps = Math.Max(1, (int)Math.Round(drop / Riser));
        var riser = drop / steps;
        model.Steps = steps;

        // The top landing sits in front of the gap; the flight starts at its side and the last
        // riser comes down onto the foot landing at aFoot.
        var aTop = dir * w / 2f;
        var aFoot = aTop + dir * (steps - 1) * Tread;
        // Positions on the foot landing, deck and head are taken as x, 0..width from aFoot on in
        // the stairs' direction.
        float A(float x) => aFoot + dir * x;
        var deckEnd = w + length;
        var hasHead = def.HeadWidth > 0f && def.HeadLength > 0f;
        var hx0 = width / 2f - def.HeadWidth / 2f;
        var hx1 = width / 2f + def.HeadWidth / 2f;
        var reach = hasHead ? deckEnd + def.HeadLength : deckEnd;

        model.GapA0 = -w / 2f - 0.1f;
        model.GapA1 = w / 2f + 0.1f;
        model.LandingBack = aFoot;
        model.RescueA = A(width / 2f);
        model.RescueU = w + length / 2f;

        // Stepping over, the top landing reaches 1.5 m back from the edge, past the railing
        // (which stands up to about 1.25 m inside the edge).
        var back = stepsOver ? -clearance - 1.5f : -clearance;
        Box(PierPart.Stairs, -w / 2f, back, model.StartY - Slab, w / 2f, w, model.StartY, true, true);
        var climb = model.StartY - topY;
        if (stepsOver && climb > 0.01f)
        {
            var up = Math.Max(1, (int)Math.Round(climb / Riser));
            for (var j = 1; j < up; j++)
                Box(PierPart.Stairs, -w / 2f, back - (up - j) * Tread, topY, w / 2f, back - (up - j - 1) * Tread, topY + j * climb / up, true, false);
            // Like the flight down, the ramp starts one tread before the first step, on the street.
            Ramp(PierPart.Stairs, (0f, back - up * Tread, topY), (0f, back, model.StartY), w, Slab, false, true);
        }

        for (var i = 1; i < steps; i++)
        {
            var y = model.StartY - i * riser;
            // Each step reaches a riser below the next one's top, so together they read as one
            // sawtooth slab.
            Box(PierPart.Stairs, aTop + dir * (i - 1) * Tread, 0f, y - riser - Slab, aTop + dir * i * Tread, w, y, true, false);
        }
        // The nosings lie on one line; it meets the landing one tread past the last step.
        Ramp(PierPart.Stairs, (aTop, w / 2f, model.StartY), (aTop + dir * steps * Tread, w / 2f, model.DeckY), w, Slab, false, true);

        Box(PierPart.Stairs, A(0f), 0f, model.DeckY - Slab, A(width), w, model.DeckY, true, true);
        Box(PierPart.Deck, A(0f), w, model.DeckY - Slab, A(width), deckEnd, model.DeckY, true, true);
        if (hasHead)
            Box(PierPart.Deck, A(hx0), deckEnd, model.DeckY - Slab, A(hx1), reach, model.DeckY, true, true);

        // Rows of posts run the whole way out; each row spans the deck or, past the deck's end,
        // the head.
        foreach (var u in Spread(0.3f, reach - 0.3f, spacing))
        {
            var (x0, x1) = u <= deckEnd || !hasHead ? (0f, width) : (hx0, hx1);
            foreach (var x in Spread(x0 + 0.3f, x1 - 0.3f, spacing))
                Box(PierPart.Post, A(x) - 0.15f, u - 0.15f, seaY - 3f, A(x) + 0.15f, u + 0.15f, model.DeckY - Slab, true, false);
        }

        if (def.Bollards)
            foreach (var u in Spread(w + 1f, deckEnd - 1f, 6f))
                foreach (var x in new[] { 0.35f, width - 0.35f })
                    Box(PierPart.Bollard, A(x) - 0.15f, u - 0.15f, model.DeckY, A(x) + 0.15f, u + 0.15f, model.DeckY + 0.45f, true, true);

        if (def.LampPost)
        {
            var x = width / 2f;
            var u = reach - 0.6f;
            Box(PierPart.Lamp, A(x) - 0.08f, u - 0.08f, model.DeckY, A(x) + 0.08f, u + 0.08f, model.DeckY + 3.7f, true, true);
            Box(PierPart.Lamp, A(x) - 0.2f, u - 0.2f, model.DeckY + 3.7f, A(x) + 0.2f, u + 0.2f, model.DeckY + 4f, true, false);
        }

        // A railing line runs at walking height; the bars stand on it and the solid wall behind
        // them reaches from it up to the top rail.
        void Rail(params (float A, float U, float Y)[] line)
        {
            for (var k = 1; k < line.Length; k++)
            {
                var (p, q) = (line[k - 1], line[k]);
                var run = MathF.Sqrt((q.A - p.A) * (q.A - p.A) + (q.U - p.U) * (q.U - p.U));
                if (run < 0.05f)
                    continue;
                model.RailLines.Add((p.A, p.U, p.Y, q.A, q.U, q.Y));
                foreach (var t in Spread(0f, 1f, 1.5f / run))
                {
                    // A corner's post is made by the segment ending there.
                    if (t == 0f && k > 1)
                        continue;
                    var (a, u, y) = (p.A + (q.A - p.A) * t, p.U + (q.U - p.U) * t, p.Y + (q.Y - p.Y) * t);
                    // Posts reach into the slab so they meet the treads below the nosing line.
                    Box(PierPart.Rail, a - 0.03f, u - 0.03f, y - Slab, a + 0.03f, u + 0.03f, y + RailHeight, true, false);
                }
                var (pTop, qTop) = ((p.A, p.U, p.Y + RailHeight), (q.A, q.U, q.Y + RailHeight));
                Ramp(PierPart.Rail, pTop, qTop, 0.06f, 0.06f, true, false);
                Ramp(PierPart.Rail, pTop, qTop, 0.1f, RailHeight, false, true);
            }
        }

        // The stairs' railing goes round the top landing's side away from the flight and its sea
        // side, then down the flight's sea side along the nosings.
        var nosingFoot = model.DeckY + riser;
        Rail((-aTop, -clearance, model.StartY), (-aTop, w, model.StartY), (aTop, w, model.StartY), (aFoot, w, nosingFoot));
        // Standing off the wall leaves a gap on the flight's wall side too.
        if (clearance > 0f)
            Rail((aTop, -clearance, model.StartY), (aTop, 0f, model.StartY), (aFoot, 0f, nosingFoot));
        if (def.DeckRailing)
        {
            // Round the deck, head and foot landing, leaving open only the edge where the stairs
            // come down (x = 0, u 0..w).
            var outline = new List<(float X, float U)> { (0f, w), (0f, deckEnd) };
            if (hasHead)
                outline.AddRange(new[] { (hx0, deckEnd), (hx0, reach), (hx1, reach), (hx1, deckEnd) });
            outline.AddRange(new[] { (width, deckEnd), (width, 0f), (0f, 0f) });
            Rail(outline.ConvertAll(p => (A(p.X), p.U, model.DeckY)).ToArray());
        }

        model.MinA = float.MaxValue;
        model.MaxA = float.MinValue;
        model.MaxU = float.MinValue;
        void Reach(float a, float u)
        {
            model.MinA = Math.Min(model.MinA, a);
            model.MaxA = Math.Max(model.MaxA, a);
            model.MaxU = Math.Max(model.MaxU, u);
        }
        foreach (var box in model.Boxes)
        {
            Reach(box.A0, box.U0);
            Reach(box.A1, box.U1);
        }
        foreach (var ramp in model.Ramps)
        {
            // A ramp's corners lie half its width to either side of its line, across it.
            var (da, du) = (ramp.A1 - ramp.A0, ramp.U1 - ramp.U0);
            var run = MathF.Sqrt(da * da + du * du);
            var (sa, su) = run > 0f ? (-du / run * ramp.Width / 2f, da / run * ramp.Width / 2f) : (0f, 0f);
            foreach (var s in new[] { -1f, 1f })
            {
                Reach(ramp.A0 + s * sa, ramp.U0 + s * su);
                Reach(ramp.A1 + s * sa, ramp.U1 + s * su);
            }
        }
        return model;
    }

    /// <summary>
    /// Evenly spaced values from one end to the other, both included, no more than step apart;
    /// just the middle when the ends (nearly) meet.
    /// </summary>
    private static IEnumerable<float> Spread(float from, float to, float step)
    {
        if (to - from < 0.01f)
        {
            yield return (from + to) / 2f;
            yield break;
        }
        var n = Math.Max(1, (int)Math.Ceiling((to - from) / step));
        for (var i = 0; i <= n; i++)
            yield return from + (to - from) * i / n;
    }
}
