using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CustomBuildings
{
    // Can the game open a city at all with our buildings in it?  This traces how far it gets.
    //
    // The game uses different load functions depending on what is being loaded (LoadBasic,
    // LoadAdditionalTo, LoadFurnitureData and so on).  So every public load function NewBuilding has
    // gets the same trace, and reports which building it was and what its preset is called.
    // NewBuilding.Setup is traced separately by LoadTrace.
    [HarmonyPatch]
    internal static class BuildingLoadTrace
    {
        internal static int Count;
        internal static string Last = "none yet";

        // How long the last load took.
        private static readonly Stopwatch Watch = new Stopwatch();

        // Every public instance method of NewBuilding whose name starts with "Load".
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Harmony patches every method returned here with the same Prefix and Postfix. Generic
            // and special-name methods are left out, and so are methods with ref or out
            // parameters, because the Prefix reads arguments only as a plain object array.
            return typeof(NewBuilding)
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .Where(m => m.Name.StartsWith("Load", StringComparison.Ordinal)
                            && !m.IsGenericMethod
                            && !m.IsSpecialName
                            && m.GetParameters().All(p => !p.ParameterType.IsByRef));
        }

        /// <summary>
        /// This only builds a label for the log, so any failure while reading the preset or tile
        /// falls back to "?" rather than stopping the load.
        /// </summary>
        private static string Who(NewBuilding b)
        {
            try
            {
                var tile = b.cityTile;
                return (b.preset?.presetName ?? "?") + " on tile " + (tile != null ? $"({tile.cityCoord.x}, {tile.cityCoord.y})" : "?");
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Every exception is swallowed here, so the trace can never make the game's own load fail.
        /// </summary>
        private static void Prefix(NewBuilding __instance, MethodBase __originalMethod, object[] __args)
        {
            try
            {
                // This counts calls to every traced Load method, not buildings, so one building
                // can add several to the count.
                Count++;
                string saved = "";
                // The data argument is a CityData.BuildingsData (or a derived save class) with a 'preset'
                // name string in it.
                if (__originalMethod.Name == "Load" && __args != null && __args.Length > 0 && __args[0] != null)
                {
                    try
                    {
                        // The preset name is read by reflection because the argument can be a
                        // derived save class. If there is no "preset" property, or it is not a
                        // string, nothing is added.
                        var name = __args[0].GetType().GetProperty("preset")?.GetValue(__args[0]) as string;
                        if (name != null)
                        {
                            var toolbox = Toolbox.Instance;
                            bool known = toolbox != null && ContentLoader.Find(toolbox, name) != null;
                            // Lookup example: a saved name the cache does not return gives "(saved
                            // as X, NOT FOUND in the game's preset cache)". A missing
                            // Toolbox.Instance is also reported as not found.
                            saved = $"(saved as {name}{(ContentLoader.IsOurBuilding(name) ? ", ours" : "")}"
                                    + $"{(known ? "" : ", NOT FOUND in the game's preset cache")}) ";
                            if (!known)
                                Plugin.L.LogWarning($"[load] the save has a building '{name}' that this game doesn't have"
                                    + $"{(ContentLoader.IsOurBuilding(name) ? " (one of ours, but the game can't find it by name)" : " (from a mod that isn't installed now?)")}"
                                    + ". Loading this city will probably fail.");
                        }
                    }
                    catch { }
                }
                // LoadHeartbeat reports this text when a load seems stuck, so it is set before the
                // logging check.
                Last = $"#{Count} NewBuilding.{__originalMethod.Name} {saved}{Who(__instance)}";
                // After 600 calls per-call logging stops, so large cities don't flood the log. The
                // count is never reset, so this limit covers the whole session.
                if (Count <= 600 && Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value)
                    Plugin.L.LogInfo($"[load] start {Last}");
                Watch.Restart(); // a load for one building always ends before the next one starts
            }
            catch { /* diagnostics only */ }
        }

        private static void Postfix(NewBuilding __instance, MethodBase __originalMethod)
        {
            try
            {
                if (Count <= 600 && Plugin.VerboseLogging != null && Plugin.VerboseLogging.Value)
                    Plugin.L.LogInfo($"[load] done  NewBuilding.{__originalMethod.Name} {Who(__instance)} in {Watch.ElapsedMilliseconds} ms");
            }
            catch { }
        }
    }
}
