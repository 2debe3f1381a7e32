/*
 * Two Harmony patches trace city loading. LoadTrace wraps NewBuilding.Setup: its prefix counts the
 * call, builds a description in Last and restarts a stopwatch, and its postfix logs the elapsed
 * time. LoadHeartbeat runs after every SessionData.Update. It calls ContentLoader.EnsureAllCached
 * once when CityConstructor reports a load starting and re-arms when that load finishes. With
 * verbose logging on, it reports every 5 s the Count and Last fields of both trace classes, plus
 * any CityConstructor properties whose values changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace CustomBuildings
{
    // Traces NewBuilding.Setup: which preset is set up on which tile, and how long it took.
    [HarmonyPatch(typeof(NewBuilding), "Setup")]
    internal static class LoadTrace
    {
        /// <summary>
        /// Counts every Setup call and is never reset here, so LoadHeartbeat compares it between
        /// reports to tell progress from a stall.
        /// </summary>
        internal static int Count;
        internal static string Last = "none yet";
        private static readonly Stopwatch Watch = new Stopwatch();

        /// <summary>
        /// Harmony orders patches by priority, so this prefix runs before other prefixes and the
        /// Priority.Last postfix runs after other postfixes; the measured time includes their work
        /// as well.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CityTile newGroundmap, ref BuildingPreset newpreset, bool setupExistingBuilding)
        {
            try
            {
                Count++;
                // A tile at city coordinates x 12, y 7 gives "(12, 7)"; with no tile it gives "?".
                string tile = newGroundmap != null ? $"({newGroundmap.cityCoord.x}, {newGroundmap.cityCoord.y})" : "?";
                bool ours = newpreset != null && ContentLoader.IsOurBuilding(newpreset.presetName);
                // For the fifth call on a building from the save that is one of ours, this gives
                // something like "#5 <preset> on tile (12, 7) (from the save) [ours]".
                Last = $"#{Count} {newpreset?.presetName ?? "?"} on tile {tile}{(setupExistingBuilding ? " (from the save)" : "")}{(ours ? " [ours]" : "")}";
                if (Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value)
                    Plugin.L.LogInfo($"[load] start {Last}");
                Watch.Restart();
            }
            catch (Exception e) { Plugin.Verbose("[load] " + e.Message); }
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            try
            {
                // Reports Last, which is the description built by the latest prefix.
                if (Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value)
                    Plugin.L.LogInfo($"[load] done  {Last} in {Watch.ElapsedMilliseconds} ms");
            }
            catch { }
        }
    }

    // Once per tick: makes sure our content is cached when a city load starts, and with detailed logging
    // on, reports every 5 s how far a running load has got.
    [HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
    internal static class LoadHeartbeat
    {
        /// <summary>
        /// Filled on the first State call and reused afterwards.
        /// </summary>
        private static PropertyInfo[] _props;
        /// <summary>
        /// True from the tick a load is seen starting until it is seen finished, so EnsureAllCached
        /// runs once per load rather than every tick.
        /// </summary>
        private static bool _cachedForLoad;
        private static readonly Stopwatch Since = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -1 makes the first comparison against any real count look like progress.
        /// </summary>
        private static int _lastCount = -1;
        private static int _lastLoads = -1;
        /// <summary>
        /// Maps each property name to the value last reported. It is kept across loads, so a value
        /// that never changes is logged only once.
        /// </summary>
        private static readonly Dictionary<string, string> Seen = new Dictionary<string, string>();

        // The loader's simple properties whose value changed since the last report.
        private static string State(CityConstructor cc)
        {
            // Keeps only readable, non-indexed properties of primitive, enum or string type, whose
            // ToString gives a short readable value.
            if (_props == null)
                _props = typeof(CityConstructor).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                                && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
                    .ToArray();
            var sb = new StringBuilder();
            foreach (var p in _props)
            {
                string value;
                // A getter that throws skips that property for this report, and a null value is
                // shown as "null".
                try { value = p.GetValue(cc)?.ToString() ?? "null"; }
                catch { continue; }
                if (!Seen.TryGetValue(p.Name, out var before) || before != value)
                {
                    Seen[p.Name] = value;
                    sb.Append(p.Name).Append('=').Append(value).Append("  ");
                }
            }
            return sb.ToString();
        }

        private static void Postfix()
        {
            try
            {
                if (!_cachedForLoad)
                {
                    var current = CityConstructor.Instance;
                    bool started = false;
                    // If the getter throws, the load is treated as not started.
                    try { started = current != null && current.loadingOperationActive; } catch { }
                    if (started)
                    {
                        _cachedForLoad = true;
                        ContentLoader.EnsureAllCached("load start");
                    }
                }
                else
                {
                    var current = CityConstructor.Instance;
                    // The cast to object makes this a plain reference check, bypassing any ==
                    // operator the type defines.
                    if ((object)current != null)
                    {
                        bool finished = false;
                        try { finished = current.isLoaded && !current.loadingOperationActive; } catch { }
                        // Clearing the flag lets the next load start trigger caching again.
                        if (finished) _cachedForLoad = false;
                    }
                }

                if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value) return;
                // Throttles reports to one per 5 s; Since has been running since the class was
                // first used.
                if (Since.ElapsedMilliseconds < 5000) return;
                Since.Restart();
                var constructor = CityConstructor.Instance;
                if (constructor == null) return;
                bool loading = false, loaded = false;
                try
                {
                    loading = constructor.loadingOperationActive;
                    loaded = constructor.isLoaded;
                }
                catch { }
                // When no load is running (finished, or none started yet), nothing is reported and
                // _lastCount is reset. The next load's first report then counts as progress and
                // not as a stall.
                if (!loading)
                {
                    _lastCount = -1;
                    return;
                }
                bool moved = LoadTrace.Count != _lastCount;
                _lastCount = LoadTrace.Count;
                // The "nothing new" note appears only when neither the Setup count nor the
                // load-call count changed since the previous report.
                Plugin.L.LogInfo($"[load] still loading (loading {loading}, loaded {loaded}): {LoadTrace.Count} building(s) set up, "
                    + $"{BuildingLoadTrace.Count} building load call(s), last {BuildingLoadTrace.Last}"
                    + $"{(moved || BuildingLoadTrace.Count != _lastLoads ? "" : " – nothing new in the last 5 s")}");
                _lastLoads = BuildingLoadTrace.Count;
                string state = State(constructor);
                if (state.Length > 0)
                    Plugin.L.LogInfo($"[load] loader state: {state}");
            }
            catch { }
        }
    }
}
