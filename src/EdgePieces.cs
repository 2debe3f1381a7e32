using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Edge ("boundary") pieces: the scenery the generator uses to fill out the edges of a city.  A game edge piece is
/// an ordinary <see cref="NewBuilding"/> whose preset has <c>boundary = true</c>; ours are copies of such a preset,
/// so the generator places them at the edge because of the flags copied from their base.  Once placed, an edge
/// piece of ours can get a model of its own (<see cref="EdgeModel"/>) or a pier, and the starter model files are
/// exported for it (<see cref="EdgeStarterExport"/>).
/// </summary>
internal static class EdgePieces
{
    /// <summary>Our edge pieces, by name, filled in by <see cref="OnRegistered"/>.</summary>
    internal static readonly Dictionary<string, BuildingDef> Ours = new(StringComparer.Ordinal);

    private static bool _loggedGame;

    /// <summary>The edge role of the building's preset if it's one of ours, otherwise null.</summary>
    internal static EdgeRole? RoleOf(NewBuilding b) =>
        b?.preset != null && Ours.TryGetValue(b.preset.presetName, out var d) ? d.Edge?.Role : null;

    /// <summary>Records an edge piece of ours and logs what it is based on; the first time, also logs the game's own
    /// edge pieces and their flags.</summary>
    internal static void OnRegistered(BuildingDef def, BuildingPreset clone, BuildingPreset basePreset)
    {
        // Registering the same Id again replaces the earlier definition.
        Ours[def.Id] = def;
        if (!basePreset.boundary)
            Plugin.L.LogWarning($"[edge] {def.Id}: its base '{basePreset.presetName}' isn't one of the game's edge pieces, so the city generator "
                              + "won't put it at the edge. Use BoundaryCoastal01, BoundaryCoastal02 or BoundaryCorner01.");
        Plugin.L.LogInfo($"[edge] {def.Id}: edge piece ({def.Edge!.Role}) based on {basePreset.presetName}: "
                       + $"boundary {clone.boundary}, corner {clone.boundaryCorner}, minimum {clone.minimum}, hard limit {clone.hardLimit}"
                       + (def.Edge.Pier != null ? $", with pier '{def.Edge.Pier.Name}'" : ""));
        // The game's edge pieces are listed once per session, not once per registration.
        if (_loggedGame) return;
        _loggedGame = true;
        var loader = AssetLoader.Instance;
        if (loader?.allBuildingData == null) return;
        foreach (var p in loader.allBuildingData)
            // The game's and the other mods' edge pieces (not ours).
            if (p != null && p.boundary && !Ours.ContainsKey(p.presetName))
                Plugin.L.LogInfo($"[edge]   game edge piece {p.presetName}: corner {p.boundaryCorner}, minimum {p.minimum}, hard limit {p.hardLimit}");
    }

    /// <summary>Once placing is done: logs what the city's edge is made of, then for each edge piece of ours either
    /// applies its own model, or builds its pier (if any) and exports the starter files for it.</summary>
    internal static void OnPlaced(List<NewBuilding> pieces, Func<PierDef, NewBuilding, GameObject> buildPier)
    {
        // Without any definitions the placed pieces are not even logged.
        if (Ours.Count == 0) return; // no definitions, nothing is ours: the game and the other mods' edge pieces are none of our business.
        // Every edge piece of ours, found by its preset.
        var edges = pieces.Where(p => p?.preset != null && Ours.ContainsKey(p.preset.presetName)).ToList();
        // The whole of the city's edge (ours and everyone else's).
        Plugin.L.LogInfo($"[edge] this city's edge: "
                       + string.Join(", ", pieces.Where(p => p?.preset != null).GroupBy(p => p.preset.presetName)
                                                 .Select(g => $"{g.Key} ×{g.Count()}")));
        if (edges.Count == 0)
        {
            Plugin.L.LogInfo($"[edge] none of our edge pieces ({string.Join(", ", Ours.Keys)}) is in this city. They only appear "
                           + "in cities generated after they were added; if this one is new, the generator didn't pick them (check "
                           + "minimum / hard limit).");
            return;
        }
        foreach (var p in edges)
        {
            var def = Ours[p.preset.presetName];
            Plugin.L.LogInfo($"[edge] {def.Id} placed on tile {p.cityTile?.cityCoord}, facing {p.facing}, "
                           + $"at ({p.transform.position.x:0.#}, {p.transform.position.z:0.#})");
            if (def.Edge?.Model != null) // its own shape instead of a pad's model
            {
                try { EdgeModel.Apply(p, def.Edge, ContentLoader.DirOf(def.Id)); }
                catch (Exception e) { Plugin.L.LogWarning($"[edge] {def.Id}: own model: {e.GetType().Name}: {e.Message}"); }
                // A piece with its own model gets no pier and no starter export.
                continue;
            }
            GameObject? pier = null;
            if (def.Edge?.Pier is { Enabled: true })
                try { pier = buildPier(def.Edge.Pier, p); }
                catch (Exception e) { Plugin.L.LogWarning($"[edge] {def.Id}: pier: {e.GetType().Name}: {e.Message}"); }
            // Runs even when there is no pier or the pier failed, with pier left null.
            try { EdgeStarterExport.Export(p, def.Edge!, pier); }
            catch (Exception e) { Plugin.L.LogWarning($"[edge] {def.Id}: starter model export: {e.GetType().Name}: {e.Message}"); }
        }
    }
}

/// <summary>
/// Tells the generator's edge placement about edge pieces of our own.  While a new (non-corner) boundary building
/// is set up, the tiles planned for one of ours get our preset; an edge piece of ours that the generator picked for a
/// tile that isn't planned for it is swapped for one of the game's own edge pieces.
/// </summary>
[HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.Setup))]
internal static class EdgePlacement
{
    // The last plan made: one city gets one plan.
    private static string? _planFor;

    /// <summary>City tile → the mod's edge piece's preset name.</summary>
    private static readonly Dictionary<(int x, int y), string> Plan = new();
    private static System.Random? _swapRng;

    private static void Prefix(CityTile newGroundmap, ref BuildingPreset newpreset, bool setupExistingBuilding)
    {
        // Any failure is logged and Setup goes on with whatever preset it has at that point.
        try
        {
            // Buildings being set up again from a save keep their preset. Corner pieces and
            // non-edge buildings are left to the generator.
            if (setupExistingBuilding || newpreset == null || newGroundmap == null || !newpreset.boundary || newpreset.boundaryCorner) return;
            if (EdgePieces.Ours.Count == 0) return; // no definitions, nothing is ours
            var city = CityData.Instance;
            if (city == null) return; // nowhere to put the piece yet
            MakePlan(city);
            var c = newGroundmap.cityCoord;
            var picked = newpreset.presetName;
            var mine = EdgePieces.Ours.ContainsKey(picked);
            if (Plan.TryGetValue((c.x, c.y), out var chosen))
            {
                // The generator already picked the planned piece.
                if (picked == chosen) return;
                var planned = ContentLoader.FindOurPreset(chosen);
                // The planned preset can't be found, so the generator's pick stays.
                if (planned == null) return;
                Plugin.L.LogInfo($"[edge] tile {c}: {chosen} instead of {picked}");
                newpreset = planned;
            }
            else
            {
                // The tile is not in the plan and the piece isn't ours: it is left as it is.
                if (!mine) return;
                var pool = GamePieces();
                // With no other edge piece to swap in, ours stays on an unplanned tile.
                if (pool.Count == 0) return;
                var pick = pool[_swapRng!.Next(pool.Count)];
                Plugin.Verbose($"[edge] tile {c}: {pick.presetName} instead of {picked} (not chosen for ours)");
                newpreset = pick;
            }
        }
        catch (Exception e) { Plugin.L.LogWarning($"[edge] placement: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>The edge pieces that aren't ours (the game's and the other mods'); <c>boundaryCorner</c> ones are
    /// left out.</summary>
    private static List<BuildingPreset> GamePieces()
    {
        var list = new List<BuildingPreset>();
        var loader = AssetLoader.Instance;
        if (loader?.allBuildingData != null)
            foreach (var p in loader.allBuildingData)
                if (p != null && p.boundary && !p.boundaryCorner && !EdgePieces.Ours.ContainsKey(p.presetName)) list.Add(p);
        return list;
    }

    /// <summary>Lay out our edge pieces on this map's straight edge: per piece, a random count in its range, each
    /// on its own tile from a shuffled list of the eligible ones, in order — decided once per city, deterministically
    /// from the city's name and size.</summary>
    private static void MakePlan(CityData city)
    {
        var key = $"{city.cityName}|{city.citySize}";
        // The key is name plus size, so two cities that share both also share one plan.
        if (_planFor == key) return; // same city, same plan
        _planFor = key;
        // Drops the previous city's tiles so they can't leak into this one.
        Plan.Clear();
        int hash = StableHash(key);
        // Seeded apart from the plan's generator, so the swaps drawn during placement never shift
        // the plan's own sequence. Prefix always runs MakePlan first, so this is set before the
        // swap in Prefix uses it.
        _swapRng = new System.Random(hash ^ 0x5EA);
        int w = Math.Max(0, (int)Math.Round(city.citySize.x)), h = Math.Max(0, (int)Math.Round(city.citySize.y));
        // A straight edge tile: on a border row or column, away from the corners.
        var slots = new List<(int x, int y)>();
        // Corners (x or y at 0 or the far end) are skipped. For example, 10×8 gives 8·2 + 6·2 = 28
        // slots, and a side of 2 tiles or less gives none along that direction.
        for (int x = 1; x < w - 1; x++) { slots.Add((x, 0)); slots.Add((x, h - 1)); }
        for (int y = 1; y < h - 1; y++) { slots.Add((0, y)); slots.Add((w - 1, y)); }
        var rng = new System.Random(hash);
        // A shuffle by random keys that is the same every time for the same city. The same
        // generator then draws each piece's count, so the order of pieces below changes the
        // result.
        var order = slots.OrderBy(_ => rng.Next()).ToList();
        int slot = 0;
        var log = new List<string>();
        // Ordinal order by Id keeps the plan the same whatever order the pieces were registered
        // in.
        foreach (var def in EdgePieces.Ours.Values.OrderBy(d => d.Id, StringComparer.Ordinal))
        {
            var e = def.Edge;
            if (e == null || e.Role == EdgeRole.Corner) continue; // corners stay the generator's
            // For example, Minimum 2 and HardLimit 5 give 2 to 5 tiles. HardLimit 0 gives exactly
            // Minimum, and a HardLimit below Minimum is raised to it.
            int min = Math.Max(0, e.Minimum), max = e.HardLimit > 0 ? Math.Max(min, e.HardLimit) : min;
            int want = min + (max > min ? rng.Next(max - min + 1) : 0);
            var tiles = new List<string>();
            // Slots are shared in order, so once they run out the later pieces get fewer tiles or
            // none.
            for (int i = 0; i < want && slot < order.Count; i++, slot++)
            {
                Plan[order[slot]] = def.Id;
                tiles.Add($"({order[slot].x}, {order[slot].y})");
            }
            log.Add($"{def.Id} ×{tiles.Count} on {(tiles.Count == 0 ? "no tile" : string.Join(" ", tiles))}");
        }
        Plugin.L.LogInfo($"[edge] plan for '{city.cityName}' ({w}×{h} tiles, {slots.Count} straight edge tiles): {string.Join("; ", log)}");
    }

    /// <summary>Deterministic across runs (unlike string.GetHashCode in .NET Core) — FNV-1a.</summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            // FNV-1a offset basis; the multiply wraps inside unchecked, which the hash relies on.
            int hash = (int)2166136261;
            foreach (char c in s) hash = (hash ^ c) * 16777619;
            // Clearing the sign bit gives a seed that is never negative.
            return hash & 0x7FFFFFFF;
        }
    }
}
