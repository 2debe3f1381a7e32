/*
 * Harmony runs the Postfix after every SessionData.Update. It counts frames, and every 10th frame
 * it checks whether the player has sunk below the sea and moves them to the nearest recorded pier
 * point. Every 300th frame it waits for the city to be ready, then compares a key for the current
 * city with the one the piers were built for. If the key matches, it re-applies the recorded
 * railing openings. If it differs, it destroys the old piers, clears the shared railing, rescue
 * and model state, and hands each pier and its edge piece to Build. Build measures the piece with
 * raycasts against its colliders, lays the pier out with PierLayout, cuts or steps over the
 * railing, then builds coloured meshes, colliders and a rescue point under the shared root object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace CustomBuildings;

/// <summary>
/// Builds the piers on the city's edge once a map is ready, rebuilds them when
/// the city changes, and puts a player who fell into the sea back on the
/// nearest pier.
/// </summary>
[HarmonyPatch(typeof(SessionData), "Update")]
internal static class PierBuilder
{
    /// <summary>
    /// Counts Postfix calls and throttles all work: the rescue check runs on every 10th call and
    /// the rebuild check on calls where the count modulo 300 is 150.
    /// </summary>
    private static int _frames;
    /// <summary>
    /// Parent of every built pier; it is destroyed and replaced on each rebuild, and its transform
    /// is passed as Exclude when railings are cut or copied.
    /// </summary>
    private static GameObject? _root;
    /// <summary>
    /// Key of the city the current piers belong to, in the form built in Postfix; null until the
    /// first rebuild.
    /// </summary>
    private static string? _builtFor;

    /// <summary>Where a player who fell into the sea is put back, by pier.</summary>
    private static readonly List<(string Name, Vector3 At)> Rescue = new();
    /// <summary>
    /// Height of the sea's top surface, starting at -12 and updated by AddRescue and Build; a
    /// player at least 0.5 m below it counts as fallen in.
    /// </summary>
    private static float _seaY = -12f;
    /// <summary>
    /// Starts far in the past so the 2 second cooldown in BackOnThePier doesn't block the first
    /// rescue.
    /// </summary>
    private static float _lastRescue = -100f;

    /// <summary>
    /// Any exception in the whole tick is caught and logged as a warning, so a failed measurement
    /// never escapes into the game's own update.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            _frames++;
            // Only runs once at least one rescue point exists, which BackOnThePier needs for its
            // First() call.
            if (Rescue.Count > 0 && _frames % 10 == 0)
                BackOnThePier();
            // Rebuild checks fall on frames 150, 450, 750 and so on, so the first one comes 150
            // frames after start.
            if (_frames % 300 != 150)
                return;
            var cd = CityData.Instance;
            if (cd == null)
                return;
            if (!CityReady())
                return;
            // The native pointer makes a new CityData object count as a new city even when its
            // name and size match, e.g. after reloading the same save.
            var key = $"{cd.Pointer}|{cd.cityName}|{cd.citySize}";
            if (_root != null && _builtFor == key)
            {
                // The city is unchanged, so no rebuild happens; the railing cuts recorded on
                // success in Build are re-applied.
                if (PierRailing.Openings.Count > 0)
                    PierRailing.Refresh();
                return;
            }
            // With no edge pieces yet, the old piers and key stay as they are and the check
            // repeats 300 frames later.
            var pieces = EdgeLog.EdgePieces();
            if (pieces.Count == 0)
                return;
            if (_root != null)
                UnityEngine.Object.Destroy(_root);
            // Shared state from the previous build is cleared before anything new is made, so
            // stale openings, rescue points or model records never mix with the new city.
            PierRailing.Clear();
            Rescue.Clear();
            EdgeModel.Clear();
            _root = null;
            // The key is stored before building, so if building throws, later checks take the
            // refresh branch instead of rebuilding.
            _builtFor = key;
            _root = new GameObject("CustomBuildings_Piers");
            // Build's result is ignored here; a pier that returns null simply isn't built and
            // leaves only a log line.
            EdgePieces.OnPlaced(pieces, (pier, piece) => Build(pier, pieces, piece));
        }
        catch (Exception e) { Plugin.L.LogWarning($"[pier] {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>Whether the city has finished loading; without a constructor there's nothing to wait for.</summary>
    internal static bool CityReady()
    {
        // A missing constructor counts as ready, and so does one whose fields throw when read.
        var constructor = CityConstructor.Instance;
        if (constructor == null)
            return true;
        try
        {
            return constructor.isLoaded && !constructor.loadingOperationActive;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Records a rescue point and, when the sea renderer is present, takes the sea height from the
    /// top of its bounds.
    /// </summary>
    internal static void AddRescue(string name, Vector3 at)
    {
        Rescue.Add((name, at));
        if (CityControls.Instance?.seaRenderer != null)
            _seaY = CityControls.Instance.seaRenderer.bounds.max.y;
    }

    /// <summary>
    /// Example: with _seaY at -12, a player at y = -12.4 is left alone and one at y = -12.6 is
    /// moved, at most once every 2 seconds.
    /// </summary>
    private static void BackOnThePier()
    {
        var player = Player.Instance;
        if (player == null)
            return;
        var p = player.transform.position;
        if (p.y > _seaY - 0.5f || Time.time - _lastRescue < 2f)
            return;
        // Nearest is judged by horizontal distance only, ignoring height. Rescue is non-empty here
        // because Postfix checks its count first.
        var nearest = Rescue.OrderBy(r => new Vector2(r.At.x - p.x, r.At.z - p.z).sqrMagnitude).First();
        var away = new Vector2(nearest.At.x - p.x, nearest.At.z - p.z);
        // A player more than 250 m across from every pier is not moved.
        if (away.magnitude > 250f)
            return;
        // The cooldown starts before the move, so the next check two or more seconds later sees
        // the new position.
        _lastRescue = Time.time;
        player.SetPosition(nearest.At, player.transform.rotation);
        Plugin.L.LogInfo($"[pier] fell into the sea at {V(p)}; put back on {nearest.Name}");
    }

    /// <summary>
    /// Formats a vector with up to two decimals for log lines.
    /// </summary>
    private static string V(Vector3 v) => $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";

    /// <summary>
    /// When forced is given, that piece is used and its side overrides def.Side; otherwise the
    /// piece is picked from the pier's side and Position. Returns null when the side can't be found
    /// or has no pieces.
    /// </summary>
    private static GameObject? Build(PierDef def, List<NewBuilding> pieces, NewBuilding? forced = null)
    {
        // The tile-coordinate rectangle of all placed pieces; a piece on its border lies on the
        // city's edge.
        var placed = pieces.Where(p => p.cityTile != null).ToList();
        var minX = placed.Min(p => p.cityTile.cityCoord.x);
        var maxX = placed.Max(p => p.cityTile.cityCoord.x);
        var minY = placed.Min(p => p.cityTile.cityCoord.y);
        var maxY = placed.Max(p => p.cityTile.cityCoord.y);

        // The order of the checks decides corners: a tile on both the top row and the right column
        // counts as North.
        CitySide? SideOf(NewBuilding b)
        {
            var at = b.cityTile.cityCoord;
            if (at.y == maxY)
                return CitySide.North;
            if (at.y == minY)
                return CitySide.South;
            if (at.x == maxX)
                return CitySide.East;
            if (at.x == minX)
                return CitySide.West;
            return null;
        }

        if (forced != null)
        {
            // The side is changed on def.Clone() rather than on the passed-in definition.
            var side = forced.cityTile != null ? SideOf(forced) : null;
            if (!side.HasValue)
            {
                Plugin.L.LogWarning($"[pier] {def.Name}: couldn't tell which side of the city {forced.preset.presetName} is on");
                return null;
            }
            if (side.Value != def.Side)
            {
                def = def.Clone();
                def.Side = side.Value;
            }
        }

        // Corner pieces are left out, so the pier never starts at a corner of the city.
        var onSide = placed.Where(p => !p.preset.boundaryCorner && SideOf(p) == def.Side).ToList();
        if (onSide.Count == 0)
        {
            Plugin.L.LogWarning($"[pier] {def.Name}: no wall pieces on the {def.Side} side");
            return null;
        }

        // Outward direction for each side; West falls to the default branch.
        var outDir = def.Side switch
        {
            CitySide.North => Vector3.forward,
            CitySide.South => Vector3.back,
            CitySide.East => Vector3.right,
            _ => Vector3.left,
        };
        // Along the wall in the horizontal plane: outDir forward (0,0,1) gives right (1,0,0), and
        // outDir right (1,0,0) gives (0,0,-1). Along and At convert between world points and
        // (along, outward, height) coordinates measured from the world origin.
        var right = new Vector3(outDir.z, 0f, -outDir.x);
        float Along(Vector3 p) => Vector3.Dot(p, right);
        Vector3 At(float along, float outward, float y) => right * along + outDir * outward + Vector3.up * y;

        // The fallback tile width is used when CityControls isn't there.
        var tileSize = CityControls.Instance != null ? CityControls.Instance.cityTileSize.x : 37.8f;
        // The stretch of wall on this side, extended by half a tile at each end to cover the outer
        // pieces. Example: centres at 0 and 340.2 with 37.8 m tiles give first -18.9 and last
        // 359.1; Position 50 then puts target at 170.1.
        var first = onSide.Min(p => Along(p.transform.position)) - tileSize / 2f;
        var last = onSide.Max(p => Along(p.transform.position)) + tileSize / 2f;
        var target = first + (last - first) * Mathf.Clamp(def.Position, 0f, 100f) / 100f;
        var onPlatform = def.AttachTo == PierAttach.Platform;
        // A Platform pier without platforms on this side falls back to wall pieces. If there are
        // no plain wall pieces either, any non-corner piece on the side is a candidate.
        var platforms = onSide.Where(p => p.preset.presetName == GameEdgePieces.Platform).ToList();
        if (onPlatform && platforms.Count == 0)
        {
            Plugin.L.LogInfo($"[pier] {def.Name}: this city has no platform on the {def.Side} side; the pier goes on the wall instead");
            onPlatform = false;
        }
        var candidates = onPlatform ? platforms : onSide.Where(p => p.preset.presetName == GameEdgePieces.Wall).ToList();
        if (candidates.Count == 0)
            candidates = onSide;
        // The candidate whose centre lies closest to the target along the wall.
        var piece = forced ?? candidates.OrderBy(p => Math.Abs(Along(p.transform.position) - target)).First();
        var pieceAlong = Along(piece.transform.position);
        if (forced != null)
        {
            onPlatform = EdgePieces.RoleOf(forced).GetValueOrDefault() == EdgeRole.Platform;
            // For a forced piece, Position places the target within that piece: 0 is half a tile
            // before its centre, 50 the centre, 100 half a tile after.
            target = pieceAlong + (Mathf.Clamp(def.Position, 0f, 100f) / 100f - 0.5f) * tileSize;
        }
        if (!onPlatform && piece.preset.presetName == GameEdgePieces.Platform)
        {
            Plugin.L.LogInfo($"[pier] {def.Name}: this side has only platforms here, so the pier goes on the nearest platform");
            onPlatform = true;
        }

        // Inner and outer are the near and far sides of the piece's rendered bounds measured along
        // outDir; the dot with Abs(outDir) picks the extent on that axis.
        var bounds = PieceBounds(piece);
        var inner = Vector3.Dot(bounds.center, outDir) - Vector3.Dot(bounds.extents, Abs(outDir));
        var outer = Vector3.Dot(bounds.center, outDir) + Vector3.Dot(bounds.extents, Abs(outDir));
        var seaY = CityControls.Instance?.seaRenderer != null ? CityControls.Instance.seaRenderer.bounds.max.y : -12f;
        var wadeY = CityControls.Instance != null ? CityControls.Instance.basementWaterLevel : -9.6f;
        // The floor of the pier sits 0.5 m above the basement water level.
        var floorY = wadeY + 0.5f;
        var stepsOver = def.RailingGap == WallRailingGap.StepsOver;
        // On a wall the target is kept at least 1 m inside the piece's tile span, so measurements
        // stay on this piece.
        var aRef = onPlatform ? pieceAlong : Mathf.Clamp(target, pieceAlong - tileSize / 2f + 1f, pieceAlong + tileSize / 2f - 1f);
        // Measures the street height 1 m in from the inner side, casting down from 40 m, with 0.2
        // m as the fallback.
        var topY = MeasureTop(piece, At(aRef, inner + 1f, 40f), 0.2f);
        var edge = onPlatform
            ? new[] { -4f, -2f, 0f, 2f, 4f }
                .Select(da => ScanEdge(piece, aRef + da, inner + 0.3f, inner + 80f, topY, right, outDir, 6f))
                .Where(e => !float.IsNaN(e))
                .DefaultIfEmpty(float.NaN)
                .Max()
            : ScanEdge(piece, aRef, inner + 0.3f, inner + 80f, topY, right, outDir, 0.6f);
        if (float.IsNaN(edge))
        {
            Plugin.L.LogInfo($"[pier] {def.Name}: couldn't find the edge of the top, using the model's outside");
            edge = outer;
        }

        // By default the pier may use the piece's own tile width. On a platform, the walkable
        // width is measured 1 m in from the edge and the pier is centred in it.
        var span0 = pieceAlong - tileSize / 2f;
        var span1 = pieceAlong + tileSize / 2f;
        var centre = target;
        if (onPlatform)
        {
            (span0, span1) = ScanSpan(piece, aRef, edge - 1f, topY, right, outDir);
            centre = (span0 + span1) / 2f;
            Plugin.L.LogInfo($"[pier] {def.Name}: platform edge {edge:0.##} out, {span1 - span0:0.#} m wide");
        }

        // A trial layout with no clearance, used only for how far the stairs reach either side of
        // their origin (MinA and MaxA).
        var trial = PierLayout.Build(def, topY, seaY, topY + 1.1f, stepsOver, floorY, 0f);
        var margin = onPlatform ? 0.3f : 1f;
        // The range of origins that keeps the stairs inside the span less the margin. Example:
        // span 0..37.8, margin 1, MinA -3 and MaxA 5 give 4..31.8. If the range is empty, only the
        // stairs' own width is kept 0.3 m inside the span.
        var fromA = span0 + margin - trial.MinA;
        var toA = span1 - margin - trial.MaxA;
        var halfStairs = def.StairsWidth / 2f;
        var along = fromA <= toA
            ? Mathf.Clamp(centre, fromA, toA)
            : Mathf.Clamp(centre, span0 + halfStairs + 0.3f, span1 - halfStairs - 0.3f);
        if (!onPlatform && Math.Abs(along - target) > 0.5f)
            Plugin.L.LogInfo($"[pier] {def.Name}: moved {along - target:+0.#;-0.#} m along the wall so the stairs fit on a normal stretch of wall");
        if (fromA > toA)
            Plugin.L.LogInfo($"[pier] {def.Name}: the stairs are longer than the {(onPlatform ? "platform" : "wall piece")}, so they reach past its end");

        if (!onPlatform)
        {
            // The bay search on wall pieces can move the pier to a stretch where the walkway
            // reaches further out.
            if (def.PreferBay)
            {
                var bay = FindBay(piece, span0, span1, target, inner, topY, right, outDir, def.StairsWidth + 0.4f, out var profile);
                Plugin.L.LogInfo($"[pier] {def.Name}: edge of the walkway along the piece (m along: m out from the inner side): {profile}");
                if (bay.HasValue)
                {
                    along = bay.Value.Mid;
                    Plugin.L.LogInfo($"[pier] {def.Name}: starting from the bay at {bay.Value.From:0.#}..{bay.Value.To:0.#} ({bay.Value.To - bay.Value.From:0.#} m wide, {bay.Value.Out:0.##} m further out)");
                }
                else
                {
                    Plugin.L.LogInfo($"[pier] {def.Name}: no bay found on this wall piece; starting at Position");
                }
            }
            // Street height and edge are measured again at the final position, with the earlier
            // values as fallbacks.
            topY = MeasureTop(piece, At(along, inner + 1f, 40f), topY);
            var atStairs = ScanEdge(piece, along, inner + 0.3f, inner + 20f, topY, right, outDir, 0.6f);
            if (!float.IsNaN(atStairs))
                edge = atStairs;
        }

        var face = edge;
        var model = PierLayout.Build(def, topY, seaY, topY + 1.1f, stepsOver, floorY, 0f);
        // Finds the furthest point of the piece across the stairs' stretch, looking in from 12 m
        // beyond the edge. The stairs start 5 cm past it, but never more than 4 m beyond the edge.
        var obstacle = ObstacleOut(piece, along + model.MinA, along + model.MaxA, topY, face + 12f, right, outDir);
        var start = float.IsNaN(obstacle) ? face : Math.Max(face, obstacle + 0.05f);
        if (start - face > 4f)
            start = face + 4f;
        // How far the stairs start beyond the edge; the final layout bridges this gap.
        var clearance = start - face;
        var railTop = MeasureRailTop(piece, along, face, topY, right, outDir);
        Plugin.L.LogInfo($"[pier] {def.Name}: {def.Side} side, {(onPlatform ? "platform" : "wall")} piece {piece.preset.presetName} tile {piece.cityTile.cityCoord}; "
            + $"street {topY:0.##}, edge at {face:0.##}, stairs at {start:0.##} (clear of what sticks out: {(float.IsNaN(obstacle) ? "nothing" : obstacle.ToString("0.##"))}), "
            + $"railing top {railTop:0.##}, sea {seaY:0.##}, wading below {wadeY:0.##}");

        // Layout coordinates (a, u, y) are measured from this origin; since the origin has y = 0,
        // layout heights are world heights.
        var origin = At(along, start, 0f);
        Vector3 Pt(float a, float u, float y) => origin + right * a + outDir * u + Vector3.up * y;
        var faceAt = At(along, face, 0f);
        var ownModel = EdgeModel.HasOwnModel(piece);
        // On a piece with its own model, the railing is neither cut nor stepped over.
        var over = def.RailingGap == WallRailingGap.StepsOver && !ownModel;
        var layout = PierLayout.Build(def, topY, seaY, railTop, over, floorY, clearance);
        if (ownModel)
            Plugin.L.LogInfo($"[pier] {def.Name}: the wall piece has its own model, so its railing isn't cut");
        if (!over && !ownModel)
        {
            var opening = new PierRailing.Opening
            {
                Name = def.Name, Origin = faceAt, Right = right, Out = outDir,
                A0 = layout.GapA0, A1 = layout.GapA1, TopY = topY,
                YHi = Math.Max(railTop, topY + 1.2f) + 0.4f, Exclude = _root!.transform,
                UHi = clearance + 0.5f, Within = piece.transform,
            };
            string? failed = null;
            try
            {
                // Apply returning 0 counts as failure, just like an exception.
                if (PierRailing.Apply(opening, true) == 0)
                    failed = "no railing found there";
            }
            catch (Exception e)
            {
                failed = e.Message;
            }
            // Only successful cuts are recorded, so Refresh in Postfix re-applies real openings
            // only.
            if (failed == null)
                PierRailing.Openings.Add(opening);
            if (failed != null)
            {
                Plugin.L.LogInfo($"[pier] {def.Name}: couldn't cut the railing ({failed}); building steps over it instead");
                over = true;
                // After a failed cut, the layout is rebuilt to step over the railing, so the
                // boxes, gap and rail lines match.
                layout = PierLayout.Build(def, topY, seaY, railTop, true, floorY, clearance);
            }
        }
        if (!ownModel)
            OpenBlockingBoxes(piece, origin, right, outDir, layout, over);

        var pier = new GameObject("Pier_" + def.Name);
        pier.transform.SetParent(_root!.transform, false);
        pier.layer = piece.gameObject.layer;
        // The first renderer with a material supplies the base material and renderer settings;
        // without one, MakeMaterial starts from HDRP/Lit.
        var look = piece.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r != null && r.sharedMaterial != null);
        // One mesh object is built per part. Bollards and lamps share the rail colour.
        var colours = new Dictionary<PierPart, string>
        {
            [PierPart.Deck] = def.DeckColour,
            [PierPart.Stairs] = def.StairsColour,
            [PierPart.Post] = def.PostColour,
            [PierPart.Rail] = def.RailColour,
            [PierPart.Bollard] = def.RailColour,
            [PierPart.Lamp] = def.RailColour,
        };
        var parts = 0;
        var colliders = 0;
        var gameRailing = false;
        foreach (var kv in colours)
        {
            var builder = new MeshBuilder();
            foreach (var box in layout.Boxes.Where(q => q.Part == kv.Key && q.Visible))
            {
                builder.AxisBox(Pt(box.A0, box.U0, box.Y0), Pt(box.A1, box.U1, box.Y1));
                // Only boxes are counted in parts; ramps are drawn but not counted.
                parts++;
            }
            foreach (var ramp in layout.Ramps.Where(q => q.Part == kv.Key && q.Visible))
                builder.Ramp(Pt(ramp.A0, ramp.U0, ramp.Y0), Pt(ramp.A1, ramp.U1, ramp.Y1), ramp.Width, ramp.Thick);
            // A part with no visible geometry gets no object at all.
            if (builder.Empty)
                continue;
            var go = new GameObject(kv.Key.ToString());
            go.transform.SetParent(pier.transform, false);
            go.layer = pier.layer;
            go.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh($"Pier_{def.Name}_{kv.Key}");
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = MakeMaterial(look?.sharedMaterial, kv.Value, $"Pier_{kv.Key}");
            if (look != null)
                ExteriorLoader.CopyRendererSettings(look, renderer);
        }

        if (def.GameRailing && !ownModel)
        {
            try
            {
                // The railing is copied from a stretch 0.3 to 9 m from the gap: before GapA0 when
                // the stairs go right, after GapA1 otherwise.
                float dir = def.StairsGoRight ? 1 : -1;
                var a0 = dir > 0f ? layout.GapA0 - 9f : layout.GapA1 + 0.3f;
                var a1 = dir > 0f ? layout.GapA0 - 0.3f : layout.GapA1 + 9f;
                var segment = PierRailing.Extract(new PierRailing.Opening
                {
                    Name = def.Name, Origin = faceAt, Right = right, Out = outDir,
                    A0 = a0, A1 = a1, TopY = topY,
                    YHi = Math.Max(railTop, topY + 1.2f) + 0.4f, Exclude = _root.transform,
                    UHi = clearance + 0.5f, Within = piece.transform,
                }, a0, a1, out var why);
                if (segment != null)
                {
                    // The layout's rail lines are turned into world-space point pairs for placing
                    // copies of the segment.
                    var lines = layout.RailLines.Select(l => (Pt(l.Item1, l.Item2, l.Item3), Pt(l.Item4, l.Item5, l.Item6))).ToList();
                    var placedCount = PierRailing.Place(segment, pier.transform, lines);
                    gameRailing = true;
                    Plugin.L.LogInfo($"[pier] {def.Name}: railing copied from the wall ({segment.Length:0.##} m per post, {segment.Height:0.##} m high, {segment.Parts.Count} parts), {placedCount} pieces placed");
                }
                else
                {
                    Plugin.L.LogInfo($"[pier] {def.Name}: couldn't copy the game's railing ({why}); using simple bars");
                }
            }
            catch (Exception e)
            {
                Plugin.L.LogInfo($"[pier] {def.Name}: couldn't copy the game's railing ({e.Message}); using simple bars");
            }
        }
        if (gameRailing)
        {
            var bars = pier.transform.Find(PierPart.Rail.ToString());
            if (bars != null)
            {
                // The simple bars are hidden at once, because Destroy only takes effect at the end
                // of the frame.
                bars.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(bars.gameObject);
            }
        }

        var solid = new GameObject("Colliders");
        solid.transform.SetParent(pier.transform, false);
        solid.layer = pier.layer;
        // Colliders are chosen by the Solid flag, separately from Visible, and sit under their own
        // child object.
        foreach (var box in layout.Boxes.Where(q => q.Solid))
        {
            var p0 = Pt(box.A0, box.U0, box.Y0);
            var p1 = Pt(box.A1, box.U1, box.Y1);
            AddBox(solid.transform, (p0 + p1) / 2f, Abs(p1 - p0), Quaternion.identity);
            colliders++;
        }
        foreach (var ramp in layout.Ramps.Where(q => q.Solid))
        {
            var p0 = Pt(ramp.A0, ramp.U0, ramp.Y0);
            var p1 = Pt(ramp.A1, ramp.U1, ramp.Y1);
            var forward = (p1 - p0).normalized;
            var side = Vector3.Cross(Vector3.up, forward).normalized;
            var up = Vector3.Cross(forward, side).normalized;
            // Oriented like MeshBuilder.Ramp and moved down by half its thickness, so the top of
            // the collider runs through p0 and p1, matching the drawn ramp.
            var centreAt = (p0 + p1) / 2f - up * (ramp.Thick / 2f);
            AddBox(solid.transform, centreAt, new Vector3(ramp.Width, ramp.Thick, (p1 - p0).magnitude), Quaternion.LookRotation(forward, up));
            colliders++;
        }

        // The rescue point lies 1.2 m above the deck at the layout's rescue position.
        Rescue.Add((def.Name, Pt(layout.RescueA, layout.RescueU, layout.DeckY + 1.2f)));
        _seaY = seaY;
        Plugin.L.LogInfo($"[pier] {def.Name}: built at {V(origin)}: {layout.Steps} steps from {layout.StartY:0.##} down to the deck at {layout.DeckY:0.##}, "
            + $"reaches {layout.MaxU:0.#} m out, {parts} parts, {colliders} colliders, {(over ? "steps over the railing" : "railing cut open")}");
        return pier;
    }

    private static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

    /// <summary>
    /// Unions the bounds of all renderers, including inactive ones; with no renderers it returns a
    /// 1 m box at the piece's position.
    /// </summary>
    private static Bounds PieceBounds(NewBuilding piece)
    {
        var renderers = piece.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return new Bounds(piece.transform.position, Vector3.one);
        var bounds = renderers[0].bounds;
        foreach (var r in renderers)
            bounds.Encapsulate(r.bounds);
        return bounds;
    }

    /// <summary>
    /// Only non-trigger colliders under the piece count, so other buildings and the piers
    /// themselves are ignored.
    /// </summary>
    private static bool OnPiece(Collider c, NewBuilding piece) =>
        c != null && !c.isTrigger && c.transform.IsChildOf(piece.transform);

    /// <summary>Height of the piece's walkable top below a point, or the fallback if nothing is hit.</summary>
    private static float MeasureTop(NewBuilding piece, Vector3 from, float fallback)
    {
        var top = float.MinValue;
        // An 80 m ray from 40 m up reaches y = -40. Hits above y = 4 are ignored, and the highest
        // remaining hit is the top.
        foreach (var hit in Physics.RaycastAll(from, Vector3.down, 80f, -1, QueryTriggerInteraction.Ignore))
            if (OnPiece(hit.collider, piece) && hit.point.y < 4f && hit.point.y > top)
                top = hit.point.y;
        return top > float.MinValue ? top : fallback;
    }

    private static bool Walkable(NewBuilding piece, Vector3 at, float topY)
    {
        // The ray starts 3 m above topY and is 4.5 m long, so it reaches 1.5 m below; only a hit
        // within 0.4 m of topY counts.
        foreach (var hit in Physics.RaycastAll(new Vector3(at.x, topY + 3f, at.z), Vector3.down, 4.5f, -1, QueryTriggerInteraction.Ignore))
            if (OnPiece(hit.collider, piece) && Math.Abs(hit.point.y - topY) < 0.4f)
                return true;
        return false;
    }

    /// <summary>How far out the top stays walkable, stepping outwards and bridging gaps up to maxGap.</summary>
    private static float ScanEdge(NewBuilding piece, float along, float from, float to, float topY, Vector3 right, Vector3 outDir, float maxGap = 0.6f)
    {
        var edge = float.NaN;
        // Steps outward 0.2 m at a time. Example: walkable up to u = 5.0 with maxGap 0.6 gives
        // misses at 5.2 to 5.6, and the first miss more than 0.6 m past 5.0 ends the scan,
        // returning 5.0; NaN means nothing was walkable.
        for (var u = from; u <= to; u += 0.2f)
        {
            if (Walkable(piece, right * along + outDir * u, topY))
                edge = u;
            else if (!float.IsNaN(edge) && u - edge > maxGap)
                break;
        }
        return edge;
    }

    /// <summary>A stretch of the piece where the walkway reaches further out than usual, nearest the target.</summary>
    private static (float From, float To, float Mid, float Out)? FindBay(NewBuilding piece, float span0, float span1, float target, float inner, float topY, Vector3 right, Vector3 outDir, float minWidth, out string profile)
    {
        var samples = new List<(float Along, float Edge)>();
        // Samples the edge every 0.25 m, starting 0.3 m inside each end of the span.
        for (var a = span0 + 0.3f; a <= span1 - 0.3f; a += 0.25f)
            samples.Add((a, ScanEdge(piece, a, inner + 0.3f, inner + 20f, topY, right, outDir, 0.6f)));
        var found = samples.Where(x => !float.IsNaN(x.Edge)).Select(x => x.Edge).OrderBy(x => x).ToList();

        var runs = new List<string>();
        var runStart = 0;
        // Runs to samples.Count inclusive, so the last run is written out. A run continues while
        // both edges are missing or they differ by less than 0.2 m.
        for (var i = 1; i <= samples.Count; i++)
        {
            if (i != samples.Count)
            {
                var prev = samples[i - 1].Edge;
                var cur = samples[i].Edge;
                if (float.IsNaN(prev) && float.IsNaN(cur) || !float.IsNaN(prev) && !float.IsNaN(cur) && Math.Abs(prev - cur) < 0.2f)
                    continue;
            }
            var e = samples[runStart].Edge;
            runs.Add($"{samples[runStart].Along:0.#}..{samples[i - 1].Along:0.#}: {(float.IsNaN(e) ? "-" : (e - inner).ToString("0.##"))}");
            runStart = i;
        }
        profile = string.Join(" | ", runs.Take(40));
        // Fewer than four measured edges are too few for a median.
        if (found.Count < 4)
            return null;

        // With an even count this takes the upper of the two middle values.
        var median = found[found.Count / 2];
        var bays = new List<(float From, float To, float Mid, float Out)>();
        var bayStart = -1;
        var holes = 0;
        var sum = 0f;
        var count = 0;
        // The extra pass at t == samples.Count closes a bay that is still open at the end.
        for (var t = 0; t <= samples.Count; t++)
        {
            // A sample is "deeper" when its edge is more than 0.4 m beyond the median. Up to two
            // missed samples in a row are bridged inside a bay. They are trimmed off the bay's end
            // when the bay is closed.
            var deeper = t < samples.Count && !float.IsNaN(samples[t].Edge) && samples[t].Edge > median + 0.4f;
            var hole = t < samples.Count && float.IsNaN(samples[t].Edge) && bayStart >= 0 && holes < 2;
            if (deeper)
            {
                if (bayStart < 0)
                {
                    bayStart = t;
                    sum = 0f;
                    count = 0;
                }
                holes = 0;
                sum += samples[t].Edge;
                count++;
            }
            else if (hole)
            {
                holes++;
            }
            else
            {
                if (bayStart >= 0)
                {
                    // The trailing missed samples are left out of the bay. A bay narrower than
                    // minWidth (stairs width plus 0.4 m) is dropped. Out is the mean edge of its
                    // deeper samples minus the median.
                    var end = t - 1 - holes;
                    var from = samples[bayStart].Along;
                    var to = samples[end].Along;
                    if (to - from >= minWidth)
                        bays.Add((from, to, (from + to) / 2f, sum / count - median));
                }
                bayStart = -1;
                holes = 0;
            }
        }
        if (bays.Count == 0)
            return null;
        // Among the bays, the one whose middle lies nearest the target wins.
        return bays.OrderBy(b => Math.Abs(b.Mid - target)).First();
    }

    /// <summary>How far out the furthest part of the piece sticks, over the stairs' stretch and a range of heights.</summary>
    private static float ObstacleOut(NewBuilding piece, float a0, float a1, float topY, float fromOut, Vector3 right, Vector3 outDir)
    {
        var furthest = float.NaN;
        // Casts 25 m rays inward at six heights from 1 m above to 7 m below the street, every 0.5
        // m across the stairs' stretch; the result is the largest outward coordinate hit, or NaN.
        foreach (var dy in new[] { 1f, 0.4f, -0.6f, -2f, -4f, -7f })
            for (var a = Math.Min(a0, a1); a <= Math.Max(a0, a1); a += 0.5f)
                foreach (var hit in Physics.RaycastAll(right * a + outDir * fromOut + Vector3.up * (topY + dy), -outDir, 25f, -1, QueryTriggerInteraction.Ignore))
                    if (OnPiece(hit.collider, piece))
                    {
                        var u = Vector3.Dot(hit.point, outDir);
                        if (float.IsNaN(furthest) || u > furthest)
                            furthest = u;
                    }
        return furthest;
    }

    /// <summary>How far the walkable top runs either way along the edge, up to 40 m each way.</summary>
    private static (float, float) ScanSpan(NewBuilding piece, float along, float u, float topY, Vector3 right, Vector3 outDir)
    {
        var from = along;
        var to = along;
        // Steps 0.25 m each way until the first spot that isn't walkable. If the start itself
        // isn't walkable, both ends stay at along.
        for (var a = along; a > along - 40f; a -= 0.25f)
        {
            if (!Walkable(piece, right * a + outDir * u, topY))
                break;
            from = a;
        }
        for (var a = along; a < along + 40f; a += 0.25f)
        {
            if (!Walkable(piece, right * a + outDir * u, topY))
                break;
            to = a;
        }
        return (from, to);
    }

    private static float MeasureFace(NewBuilding piece, Vector3 from, Vector3 dir, Vector3 outDir, float fallback)
    {
        var face = float.MinValue;
        // Takes the furthest outward hit on the piece within 60 m. The fallback is used when
        // nothing is hit or the hit is 6 m or more from it.
        foreach (var hit in Physics.RaycastAll(from, dir, 60f, -1, QueryTriggerInteraction.Ignore))
            if (OnPiece(hit.collider, piece))
                face = Math.Max(face, Vector3.Dot(hit.point, outDir));
        if (!(face > float.MinValue) || !(Math.Abs(face - fallback) < 6f))
            return fallback;
        return face;
    }

    /// <summary>Top of the railing just inside the edge, or 1.1 m over the street if none is found.</summary>
    private static float MeasureRailTop(NewBuilding piece, float along, float face, float topY, Vector3 right, Vector3 outDir)
    {
        var top = float.MinValue;
        foreach (var da in new[] { -0.6f, 0f, 0.6f })
            for (var inset = 0.05f; inset <= 1.3f; inset += 0.15f)
                foreach (var hit in Physics.RaycastAll(right * (along + da) + outDir * (face - inset) + Vector3.up * (topY + 3f), Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
                    if (OnPiece(hit.collider, piece) && hit.point.y > topY + 0.3f && hit.point.y < topY + 2.5f)
                        top = Math.Max(top, hit.point.y);
        return top > float.MinValue ? top : topY + 1.1f;
    }

    /// <summary>Replaces the piece's box colliders that block the stairs' opening with parts that leave it free.</summary>
    private static void OpenBlockingBoxes(NewBuilding piece, Vector3 origin, Vector3 right, Vector3 outDir, PierModel model, bool stepsOver)
    {
        Vector3 Pt(float a, float u, float y) => origin + right * a + outDir * u + Vector3.up * y;
        var gap0 = model.GapA0;
        var gap1 = model.GapA1;
        // The clear band starts at the layout's start height when stepping over and at its top
        // when the railing is cut.
        var floor = stepsOver ? model.StartY : model.TopY;
        foreach (var box in piece.GetComponentsInChildren<BoxCollider>(true))
        {
            if (box == null || box.isTrigger || !box.enabled)
                continue;
            var bounds = box.bounds;
            var a0 = Vector3.Dot(bounds.min - origin, right);
            var a1 = Vector3.Dot(bounds.max - origin, right);
            if (a0 > a1)
                (a0, a1) = (a1, a0);
            var u0 = Vector3.Dot(bounds.min - origin, outDir);
            var u1 = Vector3.Dot(bounds.max - origin, outDir);
            if (u0 > u1)
                (u0, u1) = (u1, u0);
            // A box is in the way if it overlaps the gap along the wall, lies between 2 m inside
            // and 1 m outside the origin, and reaches into the band from 0.2 to 2.5 m above the
            // floor.
            var inTheWay = a1 > gap0 && a0 < gap1 && u1 > -2f && u0 < 1f && bounds.max.y > floor + 0.2f && bounds.min.y < floor + 2.5f;
            Plugin.L.LogInfo($"[pier]   box collider '{box.gameObject.name}' {V(bounds.min)} – {V(bounds.max)}{(inTheWay ? " is in the way" : "")}");
            if (!inTheWay)
                continue;
            var turn = box.transform.eulerAngles;
            // Only boxes turned by a multiple of 90° about the vertical are split, because the
            // world bounds of any other turn are larger than the box itself.
            var square = Math.Abs(Mathf.DeltaAngle(turn.x, 0f)) < 1f
                && Math.Abs(Mathf.DeltaAngle(turn.z, 0f)) < 1f
                && Math.Abs(Mathf.DeltaAngle(turn.y, Mathf.Round(turn.y / 90f) * 90f)) < 1f;
            if (!square)
            {
                Plugin.L.LogInfo("[pier]   it's turned at an angle, so it's left as it is");
                continue;
            }
            var parent = new GameObject("WallColliderParts");
            // The replacement parts keep their world placement under the box's own parent.
            parent.transform.SetParent(box.transform.parent, true);
            parent.layer = box.gameObject.layer;

            void Part(float pa0, float pa1, float y0, float y1)
            {
                // Parts thinner than 1 cm are skipped, e.g. when the box ends exactly at the gap.
                if (pa1 - pa0 < 0.01f || y1 - y0 < 0.01f)
                    return;
                var v = Pt(pa0, u0, y0);
                var w = Pt(pa1, u1, y1);
                AddBox(parent.transform, (v + w) / 2f, Abs(w - v), Quaternion.identity);
            }

            // Example: a box from -5 to 5 along with a gap of -1..1 becomes parts -5..-1 and 1..5
            // at full height, plus -1..1 cut down to the layout's top. The original box is then
            // disabled, not destroyed.
            Part(a0, Math.Max(a0, gap0), bounds.min.y, bounds.max.y);
            Part(Math.Min(a1, gap1), a1, bounds.min.y, bounds.max.y);
            Part(Math.Max(a0, gap0), Math.Min(a1, gap1), bounds.min.y, Math.Min(bounds.max.y, model.TopY));
            box.enabled = false;
            Plugin.L.LogInfo("[pier]   replaced it with parts that leave the opening free");
        }
    }

    private static void AddBox(Transform parent, Vector3 centre, Vector3 size, Quaternion rot)
    {
        // The centre and rotation are set in world space after parenting; size is the collider's
        // local size.
        var go = new GameObject("c");
        go.transform.SetParent(parent, false);
        go.layer = parent.gameObject.layer;
        go.transform.position = centre;
        go.transform.rotation = rot;
        go.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>A plain matt material in the given colour, based on the piece's own where there is one.</summary>
    private static Material? MakeMaterial(Material? src, string hex, string name)
    {
        // The material is copied from the source when there is one; without HDRP/Lit it returns
        // null. Each property is set only if it exists, and failures are skipped per property.
        var (r, g, b) = PierLayout.Colour(hex);
        Material mat;
        if (src != null)
        {
            mat = new Material(src);
        }
        else
        {
            var shader = Shader.Find("HDRP/Lit");
            if (shader == null)
                return null;
            mat = new Material(shader);
        }
        mat.name = name;
        // Texture maps are removed and their keywords turned off, so only the flat colour shows.
        foreach (var prop in new[] { "_BaseColorMap", "_MaskMap", "_NormalMap", "_EmissiveColorMap", "_DetailMap", "_MainTex" })
        {
            try
            {
                if (mat.HasProperty(prop))
                    mat.SetTexture(prop, null);
            }
            catch
            {
            }
        }
        foreach (var keyword in new[] { "_NORMALMAP", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP" })
            mat.DisableKeyword(keyword);
        var colour = new Color(r, g, b, 1f);
        foreach (var prop in new[] { "_BaseColor", "_Color" })
        {
            try
            {
                if (mat.HasProperty(prop))
                    mat.SetColor(prop, colour);
            }
            catch
            {
            }
        }
        ExteriorLoader.MakeMatt(mat);
        try
        {
            // Emission is set to black, so the copied material doesn't glow.
            if (mat.HasProperty("_EmissiveColor"))
                mat.SetColor("_EmissiveColor", Color.black);
        }
        catch
        {
        }
        return mat;
    }

    /// <summary>
    /// Copies a managed array into an Il2Cpp array element by element, for the Mesh setters in
    /// ToMesh.
    /// </summary>
    private static Il2CppStructArray<Vector3> ToIl2(Vector3[] a)
    {
        var b = new Il2CppStructArray<Vector3>(a.Length);
        for (var i = 0; i < a.Length; i++)
            b[i] = a[i];
        return b;
    }

    private static Il2CppStructArray<Vector2> ToIl2(Vector2[] a)
    {
        var b = new Il2CppStructArray<Vector2>(a.Length);
        for (var i = 0; i < a.Length; i++)
            b[i] = a[i];
        return b;
    }

    private static Il2CppStructArray<int> ToIl2(int[] a)
    {
        var b = new Il2CppStructArray<int>(a.Length);
        for (var i = 0; i < a.Length; i++)
            b[i] = a[i];
        return b;
    }

    /// <summary>Collects boxes into one mesh, each face with its own normals and world-space UVs.</summary>
    private sealed class MeshBuilder
    {
        /// <summary>
        /// Vertices, normals and UVs are parallel lists with one entry per vertex; _t holds
        /// triangle indices into them.
        /// </summary>
        private readonly List<Vector3> _v = new();
        private readonly List<Vector3> _n = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int> _t = new();

        public bool Empty => _t.Count == 0;

        /// <summary>
        /// The two corners may be given in any order; the box is aligned to the world axes.
        /// </summary>
        public void AxisBox(Vector3 p0, Vector3 p1)
        {
            var min = Vector3.Min(p0, p1);
            var max = Vector3.Max(p0, p1);
            var c = (min + max) / 2f;
            var half = (max - min) / 2f;
            Box(c, Vector3.right * half.x, Vector3.up * half.y, Vector3.forward * half.z);
        }

        /// <summary>
        /// Builds a box whose top face runs along the centre line from p0 to p1. Segments under 1
        /// mm are skipped.
        /// </summary>
        public void Ramp(Vector3 p0, Vector3 p1, float width, float thick)
        {
            var dir = p1 - p0;
            var length = dir.magnitude;
            if (length < 0.001f)
                return;
            dir /= length;
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            var up = Vector3.Cross(dir, side).normalized;
            var c = (p0 + p1) / 2f - up * (thick / 2f);
            Box(c, side * (width / 2f), up * (thick / 2f), dir * (length / 2f));
        }

        /// <summary>
        /// c is the centre and x, y, z are half-extent vectors. Each face gets its own four
        /// vertices for flat shading, so one box adds 24 vertices and 12 triangles.
        /// </summary>
        private void Box(Vector3 c, Vector3 x, Vector3 y, Vector3 z)
        {
            void Face(Vector3 n, Vector3 a, Vector3 b)
            {
                var normal = n.normalized;
                var corners = new[] { c + n - a - b, c + n + a - b, c + n + a + b, c + n - a + b };
                // Corners are reordered so that the winding of triangles (0,1,2) and (0,2,3)
                // agrees with the face normal on every face.
                if (Vector3.Dot(Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]), normal) < 0f)
                    Array.Reverse(corners);
                var at = _v.Count;
                foreach (var corner in corners)
                {
                    _v.Add(corner);
                    _n.Add(normal);
                    var abs = new Vector3(Math.Abs(normal.x), Math.Abs(normal.y), Math.Abs(normal.z));
                    // Planar world-space UVs, one unit per metre: faces mostly facing up or down
                    // use x,z; faces mostly facing x use z,y; the rest use x,y.
                    _uv.Add(abs.y > 0.7f ? new Vector2(corner.x, corner.z)
                        : abs.x > abs.z ? new Vector2(corner.z, corner.y)
                        : new Vector2(corner.x, corner.y));
                }
                _t.AddRange(new[] { at, at + 1, at + 2, at, at + 2, at + 3 });
            }

            Face(x, y, z);
            Face(-x, y, z);
            Face(y, x, z);
            Face(-y, x, z);
            Face(z, x, y);
            Face(-z, x, y);
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // Above 65000 vertices the mesh needs 32-bit indices.
            if (_v.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = ToIl2(_v.ToArray());
            mesh.normals = ToIl2(_n.ToArray());
            var uv = ToIl2(_uv.ToArray());
            mesh.uv = uv;
            try
            {
                // The same UVs go into channels 2 to 4; a failure there leaves just the first
                // channel set.
                mesh.uv2 = uv;
                mesh.uv3 = uv;
                mesh.uv4 = uv;
            }
            catch
            {
            }
            mesh.triangles = ToIl2(_t.ToArray());
            mesh.RecalculateBounds();
            try
            {
                // Tangents are computed after triangles and normals are in place; failures are
                // ignored.
                mesh.RecalculateTangents();
            }
            catch
            {
            }
            return mesh;
        }
    }
}
