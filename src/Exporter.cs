/*
 * Dumps the game's loaded floor and building data to an export folder, once per session.
 * ExportOnce waits until the asset loader has both floors and buildings. It then writes each
 * non-mod floor's text to its own JSON file and builds a Catalog of building summaries and
 * preset-name lists, serialized to one file. The generic helpers All and Names gather
 * ScriptableObjects from the loader's preset list and from Resources.FindObjectsOfTypeAll,
 * removing duplicates by native pointer or by name. The Fill helpers each catch their own
 * exceptions, so a failing section leaves the rest of the catalog in place. Model export is
 * optional and runs last.
 */
using System.Text.Json;
using BepInEx.Logging;
using CustomBuildings.Shared;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// Writes Export/floors/ (vanilla floor JSON) and Export/catalog.json — the name lists the mod's
/// JSON validation checks references against. Runs once, when the game's floor and building data are loaded.
/// </summary>
internal static class Exporter
{
    /// <summary>
    /// This is set only once data is found loaded, so calls made before loading keep retrying.
    /// After it is set, every later call returns at once.
    /// </summary>
    private static bool _done;

    public static void ExportOnce()
    {
        // A missing config entry counts as disabled, the same as a false value.
        if (_done || Plugin.ExportOnStart == null || !Plugin.ExportOnStart.Value) return;

        var loader = AssetLoader.Instance;
        // Both lists must be non-empty, because a partly loaded loader would give a catalog with
        // no floors or no buildings.
        if (loader == null || loader.allFloorData == null || loader.allFloorData.Count == 0
            || loader.allBuildingData == null || loader.allBuildingData.Count == 0)
            return;                                          // not loaded yet
        // This is set before the try block, so an export that throws is logged once and not
        // retried on the next call.
        _done = true;

        try
        {
            var dir = Path.Combine(Plugin.ModDir, ModPaths.ExportDir);
            var floorsDir = Path.Combine(dir, ModPaths.ExportFloorsDir);
            Directory.CreateDirectory(floorsDir);

            var catalog = new Catalog { GameVersion = Application.version };

            var floorsWritten = 0;
            foreach (var f in loader.allFloorData)
            {
                if (f == null || string.IsNullOrEmpty(f.name)) continue;
                // Every named floor goes into the catalog, including the mod's own, so references
                // to them still validate; only the file write below skips them.
                catalog.Floors.Add(f.name);
                if (ContentLoader.IsOurFloor(f.name)) continue;          // only vanilla floors are written
                // Safe turns characters that can't appear in file names into '_'. For example,
                // "a/b" becomes "a_b.json", so two names that differ only in such characters map
                // to the same file.
                File.WriteAllText(Path.Combine(floorsDir, Safe(f.name) + ".json"), f.text);
                floorsWritten++;
            }

            foreach (var b in loader.allBuildingData)
            {
                // PresetName falls back to the asset name when presetName is blank, matching how
                // Names and FillPlaces pick names.
                if (b == null) continue;
                catalog.Buildings.Add(new CatalogBuilding
                {
                    PresetName = string.IsNullOrEmpty(b.presetName) ? b.name : b.presetName,
                    FloorCount = b.floorCount,
                    Zone = b.displayedZone.ToString(),
                    NonEnterable = b.nonEnterable,
                    Boundary = b.boundary,
                    Custom = ContentLoader.IsOurBuilding(b.presetName),
                    Stairwell = b.stairwellRegular?.name ?? "",
                    StairwellHasLift = b.stairwellRegular != null && b.stairwellRegular.featuresElevator,
                    LargeStairwell = b.stairwellLarge?.name ?? "",
                    LargeStairwellHasLift = b.stairwellLarge != null && b.stairwellLarge.featuresElevator,
                    FloorLayouts = Layouts(b.floorLayouts),
                    BasementLayouts = Layouts(b.basementLayouts),
                });
            }

            catalog.AddressPresets = Names<AddressPreset>(loader);
            catalog.DoorPairPresets = Names<DoorPairPreset>(loader);
            catalog.LayoutConfigurations = Names<LayoutConfiguration>(loader);
            catalog.RoomConfigurations = Names<RoomConfiguration>(loader);
            catalog.RoomTypePresets = Names<RoomTypePreset>(loader);
            FillWallNames(catalog, loader);
            FillPlaces(catalog);
            FillLayoutRooms(catalog, loader);

            // keep the output in a stable order
            catalog.Buildings.Sort((a, b) => string.CompareOrdinal(a.PresetName, b.PresetName));
            catalog.Floors.Sort(StringComparer.Ordinal);

            File.WriteAllText(Path.Combine(dir, ModPaths.CatalogFile),
                JsonSerializer.Serialize(catalog, Json.Options));

            Plugin.L.LogInfo($"Exported {floorsWritten} vanilla floor(s) and {catalog.Buildings.Count} building(s) to {dir}");
            // Model export has its own try block. A failure there is reported separately and
            // leaves the catalog file, which is already written, in place.
            if (Plugin.ExportModels != null && Plugin.ExportModels.Value)
            {
                try { ModelExporter.ExportAll(dir); }
                catch (Exception e) { Plugin.L.LogError($"Model export failed: {e}"); }
            }
        }
        catch (Exception e)
        {
            // Catches anything thrown while writing files or building the catalog, so the caller
            // never sees an exception.
            Plugin.L.LogError($"Export failed: {e}");
        }
    }

    /// <summary>Every distinct T, first from the loader's allPresets list, then from
    /// Resources.FindObjectsOfTypeAll.</summary>
    private static IEnumerable<T> All<T>(AssetLoader loader) where T : ScriptableObject
    {
        // Objects are keyed by native pointer, so one found both in allPresets and by
        // FindObjectsOfTypeAll is yielded once. Because this is an iterator, its exceptions
        // surface while the caller enumerates, inside the caller's try.
        var seen = new HashSet<IntPtr>();
        if (loader.allPresets != null)
            foreach (var p in loader.allPresets)
            {
                // TryCast gives null for presets of other types, which filters allPresets down to
                // T.
                var t = p is null ? null : p.TryCast<T>();
                if (t != null && seen.Add(t.Pointer)) yield return t;
            }
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>()))
        {
            var t = o is null ? null : o.TryCast<T>();
            if (t != null && seen.Add(t.Pointer)) yield return t;
        }
    }

    /// <summary>The sorted, distinct names of every T found in the loader's allPresets list and
    /// through Resources.FindObjectsOfTypeAll. Each name is the preset's presetName where it
    /// isn't blank, otherwise the asset name.</summary>
    private static List<string> Names<T>(AssetLoader loader) where T : ScriptableObject
    {
        // With an ordinal SortedSet, duplicate names collapse and the order is by code point, so
        // "B" comes before "a".
        var set = new SortedSet<string>(StringComparer.Ordinal);
        if (loader.allPresets != null)
            foreach (var p in loader.allPresets) Add<T>(p, set);
        foreach (var p in Resources.FindObjectsOfTypeAll(Il2CppType.Of<T>())) Add<T>(p, set);
        return set.ToList();
    }

    private static void Add<T>(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase o, SortedSet<string> set)
        where T : ScriptableObject
    {
        var p = o == null ? null : o.TryCast<T>();
        if (p == null) return;
        // presetName is read only through the SoCustomComparison cast. Types that don't derive
        // from it always use the asset name.
        var sc = p.TryCast<SoCustomComparison>();
        var name = sc != null && !string.IsNullOrEmpty(sc.presetName) ? sc.presetName : p.name;
        if (!string.IsNullOrEmpty(name)) set.Add(name);
    }

    /// <summary>Wall (door-pair) presets have a ScriptableObjectIDSystem id; record id/preset names
    /// for the mod's WallType validation.</summary>
    private static void FillWallNames(Catalog catalog, AssetLoader loader)
    {
        try
        {
            foreach (var d in All<DoorPairPreset>(loader))
            {
                // The first preset seen with an id wins, so allPresets takes priority over
                // FindObjectsOfTypeAll. The value stored is the asset name, not presetName.
                if (!string.IsNullOrEmpty(d.id) && !catalog.WallPresetNames.ContainsKey(d.id))
                    catalog.WallPresetNames[d.id] = d.name;
            }
        }
        catch (Exception e) { Plugin.L.LogWarning($"Couldn't list wall presets: {e.Message}"); }
    }

    /// <summary>Each layout configuration's room types.</summary>
    private static void FillLayoutRooms(Catalog catalog, AssetLoader loader)
    {
        try
        {
            foreach (var p in All<LayoutConfiguration>(loader))
            {
                var name = string.IsNullOrEmpty(p.presetName) ? p.name : p.presetName;
                // The first configuration found under a name wins. Its room list keeps
                // roomLayout's order and any repeated room types.
                if (string.IsNullOrEmpty(name) || catalog.LayoutRooms.ContainsKey(name)) continue;
                var rooms = new List<string>();
                if (p.roomLayout != null)
                    foreach (var rt in p.roomLayout)
                        if (rt != null) rooms.Add(string.IsNullOrEmpty(rt.presetName) ? rt.name : rt.presetName);
                catalog.LayoutRooms[name] = rooms;
            }
        }
        catch (Exception e) { Plugin.L.LogWarning($"Couldn't list layout rooms: {e.Message}"); }
    }

    /// <summary>A vanilla building's floorLayouts / basementLayouts → [{floors:"1,3,6:9", blueprints:[…]}],
    /// with the blueprint TextAssets by name.</summary>
    private static List<FloorLayoutDef> Layouts(Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting> list)
    {
        var res = new List<FloorLayoutDef>();
        if (list == null) return res;
        foreach (var s in list)
        {
            if (s == null) continue;
            // The floors string is copied unparsed, for example "1,3,6:9".
            var d = new FloorLayoutDef { Floors = s.floorsWithThisSetting };
            if (s.blueprints != null)
                foreach (var b in s.blueprints)
                    if (b != null) d.Blueprints.Add(b.name);
            res.Add(d);
        }
        return res;
    }

    /// <summary>AddressPreset logical places — what a custom building's "place" can be. Each name is
    /// AddressPreset.presetName, or the asset name where that is empty.</summary>
    private static void FillPlaces(Catalog catalog)
    {
        try
        {
            // Places come from Toolbox, not from the loader. If it isn't ready, Places stays empty
            // and no warning is logged.
            var presets = Toolbox.Instance?.allAddressPresets;
            if (presets == null) return;
            foreach (var p in presets)
            {
                if (p == null) continue;
                var cp = new CatalogPlace
                {
                    Name = string.IsNullOrEmpty(p.presetName) ? p.name : p.presetName,
                    MinFloor = (int)p.minMaxFloors.x,
                    MaxFloor = (int)p.minMaxFloors.y,
                    Company = p.company != null ? p.company.name : "",
                };
                if (p.compatible != null) foreach (var lc in p.compatible) { if (lc != null) cp.Fits.Add(lc.name); }
                // Fits lists layout configuration asset names, while OnlyIn lists building
                // presetNames with no fallback to the asset name.
                if (p.limitToBuildings != null) foreach (var b in p.limitToBuildings) { if (b != null) cp.OnlyIn.Add(b.presetName); }
                catalog.Places.Add(cp);
            }
            // Places are sorted here, separately from the Buildings and Floors sort in ExportOnce,
            // so the output order stays stable.
            catalog.Places.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        }
        catch (Exception e) { Plugin.L.LogWarning($"Couldn't list places: {e.Message}"); }
    }

    private static string Safe(string name)
    {
        // Path.GetInvalidFileNameChars depends on the platform, so the same floor name can give
        // different file names on different systems.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }
}
