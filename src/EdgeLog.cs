/*
 * Hooks SessionData.Update with a Harmony postfix and writes city-edge diagnostics to the log
 * through Plugin.L. On each call the postfix first checks the EdgeReport switch and the hotkey;
 * the hotkey runs Probe right away. A call counter then gates a periodic check that collects edge
 * pieces with EdgePieces and, once any exist, writes one Report for the current city. Static
 * fields keep the count and the key of the last reported city between calls, so a city is reported
 * again only after that key changes. Exceptions are logged as warnings rather than thrown out of
 * the postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CustomBuildings
{
    // Diagnostics for the city's edge, the water and the player's movement speed. "Ctrl+Shift+9" logs a probe
    // ahead of the camera; otherwise every 300 frames the edge pieces get reported once for each city seen.

    [HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
    internal static class EdgeLog
    {
        /// <summary>
        /// Counts only the calls that get past the enable check, so the periodic check runs on
        /// calls 300, 600, 900 and so on.
        /// </summary>
        private static int _frames;
        private static bool _done;            // done reporting for the city currently loaded
        /// <summary>
        /// Holds the "name|size" key of the last reported city. It stays null until the first
        /// report.
        /// </summary>
        private static string _cityDone = null;

        /// <summary>
        /// Harmony runs this after every SessionData.Update call. Both the hotkey probe and the
        /// periodic report run from here.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                // A null config entry does not disable anything. Only an explicit false stops both
                // the probe and the periodic report.
                if (Plugin.EdgeReport != null && !Plugin.EdgeReport.Value) return;
                // GetKeyDown is true only on the frame 9 goes down, so holding the combination
                // fires Probe once. Either Ctrl and either Shift count.
                if (Input.GetKeyDown(KeyCode.Alpha9) && Held(KeyCode.LeftControl, KeyCode.RightControl)
                    && Held(KeyCode.LeftShift, KeyCode.RightShift)) Probe();

                // The increment comes before the modulo, so the first check happens on call 300,
                // not on call 0.
                if (++_frames % 300 != 0) return;           // ~ten seconds at 30fps
                CityData city = CityData.Instance;
                if (city == null || !PierBuilder.CityReady()) return;
                // Name and size together identify a city, so the same name at a different size
                // counts as a new city and is reported again.
                string key = city.cityName + "|" + city.citySize;
                if (_done && key == _cityDone) return;      // done for this city; report again after a city switch
                List<NewBuilding> edges = EdgePieces();
                if (edges.Count == 0) return;               // nothing loaded yet; check again later
                // Both flags are set before Report runs. If Report throws, the catch logs a
                // warning and this city is not tried again.
                _done = true;
                _cityDone = key;
                Report(edges);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"[edge] {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Returns true if either the left or the right variant of the key is held.
        /// </summary>
        private static bool Held(KeyCode a, KeyCode b) => Input.GetKey(a) || Input.GetKey(b);

        // City-edge pieces: buildings whose preset is flagged as a boundary or a boundary corner.
        internal static List<NewBuilding> EdgePieces()
        {
            List<NewBuilding> result = new List<NewBuilding>();
            // FindObjectsOfType returns base Objects. TryCast gives the NewBuilding wrapper, or
            // null when the cast fails, and those are skipped.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<NewBuilding>()))
            {
                NewBuilding b = o?.TryCast<NewBuilding>();
                if (b == null) continue;
                // Buildings with no preset are left out, even if their model looks like an edge
                // piece.
                if (b.preset != null && (b.preset.boundary || b.preset.boundaryCorner)) result.Add(b);
            }
            return result;
        }

        /// <summary>
        /// Writes each axis with at most two decimals and drops trailing zeros, e.g. (1.5, 0,
        /// 2.254) prints as (1.5, 0, 2.25).
        /// </summary>
        private static string V(Vector3 v) => $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";

        private static void Report(List<NewBuilding> pieces)
        {
            // All lines go into one builder and are logged in a single LogInfo call, so the report
            // appears as one block.
            var sb = new StringBuilder();
            void Line(string m) => sb.Append("[edge] ").AppendLine(m);

            // City is not null-checked here because Postfix checked it just before calling Report.
            CityData city = CityData.Instance;
            Line("===== city edge report (plugin 1.0.0) =====");
            Line($"city '{city.cityName}' size {city.citySize} boundary L {city.boundaryLeft:0.##} R {city.boundaryRight:0.##} U {city.boundaryUp:0.##} D {city.boundaryDown:0.##}");

            // The sea: what's rendered, and its colliders.
            CityControls ctrl = CityControls.Instance;
            if (ctrl != null)
            {
                Line($"tile size {V(ctrl.cityTileSize)} multiplier {ctrl.tileMultiplier}  basementWaterLevel {ctrl.basementWaterLevel:0.###}");
                if (ctrl.basementWaterTransform != null) Line("basement water at " + V(ctrl.basementWaterTransform.position));
                if (ctrl.ships1 != null) Line("ships at " + V(ctrl.ships1.position));
                if (ctrl.seaMaterial != null) Line("sea material " + ctrl.seaMaterial.name + " shader " + ctrl.seaMaterial.shader?.name);
                MeshRenderer sr = ctrl.seaRenderer;
                if (sr != null)
                {
                    Bounds b = sr.bounds;
                    Line($"sea renderer '{sr.gameObject.name}' at {V(sr.transform.position)} scale {V(sr.transform.lossyScale)} bounds {V(b.min)} – {V(b.max)} " +
                         $"layer {sr.gameObject.layer} material {sr.sharedMaterial?.name}");
                }
            }
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SeaCollider>()))
            {
                SeaCollider sc = o?.TryCast<SeaCollider>();
                if (sc == null) continue;
                // For every Collider on the SeaCollider's object, writes its runtime type name,
                // world bounds and trigger flag.
                Il2CppArrayBase<Collider> cols = sc.GetComponents<Collider>();
                string list = string.Join(", ", cols.Select(
                    x => $"{x.GetIl2CppType().Name} {V(x.bounds.min)}–{V(x.bounds.max)} trigger {x.isTrigger}"));
                Line($"SeaCollider '{sc.gameObject.name}' at {V(sc.transform.position)} layer {sc.gameObject.layer}: {list}");
            }

            // Every city-edge preset.
            if (AssetLoader.Instance?.allBuildingData != null)
            {
                // Walks the loaded presets, not the placed buildings, so edge presets that are
                // never placed are listed too.
                foreach (BuildingPreset p in AssetLoader.Instance.allBuildingData)
                {
                    if (p == null) continue;
                    if (p.boundary || p.boundaryCorner)
                        Line($"preset {p.presetName}: boundary {p.boundary} corner {p.boundaryCorner} prefab {p.prefab?.name} nonEnterable {p.nonEnterable} floors {p.floorCount}");
                }
            }
            // The city tiles themselves (their coordinate range, and one sample tile).
            List<CityTile> tiles = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CityTile>())
                .Select(o => o?.TryCast<CityTile>()).Where(t => t != null).ToList();
            if (tiles.Count > 0)
            {
                int minX = tiles.Min(t => t.cityCoord.x), maxX = tiles.Max(t => t.cityCoord.x);
                int minY = tiles.Min(t => t.cityCoord.y), maxY = tiles.Max(t => t.cityCoord.y);
                Line($"{tiles.Count} city tiles, x {minX}..{maxX}, y {minY}..{maxY}");
                // Picks the tile two steps in from the minimum corner, e.g. with minimum (0,0) it
                // looks for (2,2). If that tile is absent, it falls back to the first tile found.
                CityTile sample = tiles.FirstOrDefault(t => t.cityCoord.x == minX + 2 && t.cityCoord.y == minY + 2) ?? tiles[0];
                Line($"tile {sample.cityCoord} at {V(sample.transform.position)}");
            }
            // One normal building, for comparison.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<NewBuilding>()))
            {
                // Logs only the first building whose preset is not an edge preset, in whatever
                // order FindObjectsOfType returns them.
                NewBuilding b = o?.TryCast<NewBuilding>();
                if (b == null || b.preset == null) continue;
                if (!b.preset.boundary && !b.preset.boundaryCorner)
                {
                    Line($"normal building {b.preset.presetName} worldPosition {V(b.worldPosition)} transform {V(b.transform.position)} tile {b.cityTile?.cityCoord}");
                    break;
                }
            }

            Line($"{pieces.Count} edge pieces:");
            var counts = new Dictionary<string, int>();
            // Orders pieces by tile row y, then column x. Pieces with no tile sort as coordinate
            // 0.
            foreach (NewBuilding b in pieces
                .OrderBy(p => p.cityTile != null ? p.cityTile.cityCoord.y : 0)
                .ThenBy(p => p.cityTile != null ? p.cityTile.cityCoord.x : 0))
            {
                string name = b.preset?.presetName ?? "?";
                // Tallies pieces per preset name. A piece with no preset is counted under "?".
                counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
                // The true argument includes inactive children. The union starts from the first
                // renderer's bounds rather than a default Bounds, so the world origin is not
                // pulled into the box.
                Il2CppArrayBase<Renderer> rs = b.GetComponentsInChildren<Renderer>(true);
                string ext = "no renderers";
                if (rs.Length > 0)
                {
                    Bounds bounds = rs[0].bounds;
                    foreach (Renderer r in rs) bounds.Encapsulate(r.bounds);
                    ext = "bounds " + V(bounds.min) + " – " + V(bounds.max);
                }
                Il2CppArrayBase<Collider> cols = b.GetComponentsInChildren<Collider>(true);
                // Gives the total count and the distinct type names, e.g. "3 colliders
                // (BoxCollider,MeshCollider)".
                string colList = cols.Length == 0 ? "no colliders" : $"{cols.Length} colliders ({string.Join(",", cols.Select(col => col.GetIl2CppType().Name).Distinct())})";
                Line($"  {name} tile {b.cityTile?.cityCoord} global {b.globalTileCoords} facing {b.facing} rotations {b.rotations} " +
                     $"corner {b.preset?.boundaryCorner} pos {V(b.transform.position)} rotY {b.transform.eulerAngles.y:0} {ext}; {colList}; " +
                     $"model {b.buildingModelBase?.name}");
            }
            // Counts appear in the dictionary's enumeration order, not sorted.
            Line("counts: " + string.Join(", ", counts.Select(kv => $"{kv.Key} ×{kv.Value}")));

            CityBoundaryAndTiles cbt = UnityEngine.Object.FindObjectOfType(Il2CppType.Of<CityBoundaryAndTiles>())?.TryCast<CityBoundaryAndTiles>();
            if (cbt != null)
                Line($"CityBoundaryAndTiles: L {cbt.boundaryLeft:0.##} R {cbt.boundaryRight:0.##} U {cbt.boundaryUp:0.##} D {cbt.boundaryDown:0.##} " +
                     $"tiles {cbt.cityTiles?.Count} tile prefab {cbt.cityTilePrefab?.name}");
            Line("===== end of city edge report (Ctrl+Shift+9 at the edge adds more) =====");
            // The leading newline starts the block on its own line, after the logger's prefix.
            Plugin.L.LogInfo("\n" + sb);
        }

        // Downward raycasts at steps ahead of the camera, the distance to the boundary, the nearest edge piece,
        // the water levels, and the player's movement speed and active statuses.
        private static void Probe()
        {
            Camera cam = Camera.main;
            if (cam == null) { Plugin.L.LogInfo("[edge] probe: no camera"); return; }
            var sb = new StringBuilder();
            Vector3 from = cam.transform.position;
            // Flattens the view direction to horizontal. When looking straight down, the flattened
            // vector is near zero, so world forward is used instead of normalizing it.
            Vector3 fwd = cam.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
            fwd.Normalize();
            sb.AppendLine($"[edge] probe: camera at {V(from)} looking {V(fwd)}");
            CityData city = CityData.Instance;
            if (city != null)
                sb.AppendLine($"[edge]   distance to boundary: L {from.x - city.boundaryLeft:0.#} R {city.boundaryRight - from.x:0.#} D {from.z - city.boundaryDown:0.#} U {city.boundaryUp - from.z:0.#}");
            foreach (float dist in new[] { 0f, 3f, 6f, 10f, 15f, 20f, 30f, 45f, 60f })
            {
                // Each ray starts 30 units above the sample point and reaches 300 units down, so
                // it spans from y+30 to y-270. Triggers are included.
                Il2CppStructArray<RaycastHit> hits =
                    Physics.RaycastAll(from + fwd * dist + Vector3.up * 30f, Vector3.down, 300f,
                        Physics.AllLayers, QueryTriggerInteraction.Collide);
                // Sorting by distance from the ray origin lists the highest four surfaces first,
                // each with its hit height, object name and layer.
                IEnumerable<string> desc = hits.OrderBy(h => h.distance).Take(4).Select(
                    h => $"{h.point.y:0.##} '{h.collider.gameObject.name}'{(h.collider.isTrigger ? " (trigger)" : "")} layer {h.collider.gameObject.layer}");
                // The alignment pads the distance to two characters, so "0" and "60" line up.
                sb.AppendLine($"[edge]   {dist,2:0} m ahead: {(hits.Length == 0 ? "nothing below" : string.Join(" | ", desc))}");
            }
            // Compares squared distances and takes the square root only once, for the nearest
            // piece's output.
            NewBuilding nearest = null; float best = float.MaxValue;
            foreach (NewBuilding b in EdgePieces())
            {
                float d = (b.transform.position - from).sqrMagnitude;
                if (d < best) { best = d; nearest = b; }
            }
            if (nearest != null)
                sb.AppendLine($"[edge]   nearest edge piece {nearest.preset?.presetName} tile {nearest.cityTile?.cityCoord} at {V(nearest.transform.position)} rotY {nearest.transform.eulerAngles.y:0}, {Mathf.Sqrt(best):0.#} m away");
            if (CityControls.Instance?.seaRenderer != null)
                sb.AppendLine($"[edge]   sea surface top {CityControls.Instance.seaRenderer.bounds.max.y:0.##}");
            if (CityControls.Instance != null)
                sb.AppendLine($"[edge]   basement water level {CityControls.Instance.basementWaterLevel:0.##} (you are {from.y - 1.6f - CityControls.Instance.basementWaterLevel:+0.##;-0.##} m above it)");
            // Player and status lookups have their own catch, so a failure there still logs the
            // rest of the probe, with the error message.
            try
            {
                Player p = Player.Instance;
                if (p != null)
                    sb.AppendLine($"[edge]   player feet {p.transform.position.y:0.##}, speed {p.currentMovementSpeed:0.##}, walk {p.desiredWalkSpeed:0.##}, run {p.desiredRunSpeed:0.##}");
                var st = StatusController.Instance;
                if (st != null)
                {
                    var names = new List<string>();
                    if (st.activeStatuses != null)
                        foreach (StatusPreset sp in st.activeStatuses)
                            if (sp != null) names.Add(sp.name);
                    sb.AppendLine($"[edge]   movement speed x{st.movementSpeedMultiplier:0.##}, statuses: {(names.Count == 0 ? "none" : string.Join(", ", names))}");
                }
            }
            catch (Exception e) { sb.AppendLine($"[edge]   (player info: {e.Message})"); }
            // TrimEnd removes the newline left by the last AppendLine.
            Plugin.L.LogInfo(sb.ToString().TrimEnd());
        }
    }
}
