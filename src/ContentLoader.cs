using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CustomBuildings;

#region ---- Content loading ----

/// <summary>
/// Reads buildings and floors from the loose files in the mod's folder, and registers them with the game.
///
/// Registration is written so it can be run more than once: before anything is added, the game's lists are
/// checked for what is already there.
/// </summary>
internal static class ContentLoader
{
    /// <summary>Set once the game has parsed its own floor data; our floor data waits for it.</summary>
    public static bool FloorDataParsed;

    internal static IReadOnlyList<BuildingDef> Definitions => Defs;
    internal static string DirOf(string id) => DefDirs.TryGetValue(id, out string d) ? d : null;

    internal static BuildingPreset FindOurPreset(string id)
    {
        if (!Buildings.TryGetValue(id, out BuildingPreset p) || p == null || p.WasCollected) return null;
        return p;
    }

    public static bool IsOurFloor(string name) => name != null && Floors.ContainsKey(name);

    public static bool IsOurBuilding(string name) => name != null && Defs.Any(d => d.Id == name);

    private static readonly List<BuildingDef> Defs = new();
    private static readonly Dictionary<string, string> DefDirs = new(StringComparer.Ordinal);
    private static readonly SortedDictionary<string, FloorFile> Floors = new(StringComparer.Ordinal);

    /// <summary>
    /// A hash of this mod's content; every player in a multiplayer game must have the same one.
    /// </summary>
    public static string ContentHash { get; private set; } = "";

    private class FloorFile
    {
        public string Name, Json, Source;
    }

    /// <summary>
    /// The floor assets we handed to the game, by floor name. Reused while they are alive, so an existing pointer
    /// stays valid, and so we can recognise our own assets in the game's floor list.
    /// </summary>
    internal static readonly Dictionary<string, TextAsset> FloorAssets = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, BuildingPreset> Buildings = new(StringComparer.Ordinal);
    private static readonly HashSet<string> WarnedMissingBase = new();
    private static readonly HashSet<string> CacheLogged = new(StringComparer.Ordinal);

    public static void ReadFiles()
    {
        Defs.Clear();
        DefDirs.Clear();
        Floors.Clear();
        string root = Path.Combine(Plugin.ModDir, ModPaths.BuildingsDir);
        foreach (string note in EdgeStore.Migrate(Plugin.ModDir)) Plugin.L.LogInfo($"[edge] {note}");

        // Folders are visited in ordinal order, so when two folders give the same building Id or
        // floor name, the one whose path sorts first always wins, on every machine.
        foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            // Building definitions are optional – a folder of floors alone only adds floors.
            // Anything else in a folder is ignored.
            string def = Path.Combine(dir, ModPaths.BuildingFile);
            if (File.Exists(def))
            {
                try
                {
                    // The file is decoded as UTF-8 and a leading byte-order mark is stripped,
                    // because the JSON parser would reject the BOM as an unexpected character.
                    string text = Encoding.UTF8.GetString(File.ReadAllBytes(def)).TrimStart('\uFEFF');
                    BuildingDef d = JsonSerializer.Deserialize<BuildingDef>(text, Json.Options);
                    if (d == null || string.IsNullOrWhiteSpace(d.Id))
                        Plugin.L.LogError($"{def}: missing Id, skipped.");
                    else if (Defs.Any(x => x.Id == d.Id))
                        Plugin.L.LogError($"{def}: Id '{d.Id}' is used twice, skipped.");
                    else
                    {
                        Defs.Add(d);
                        DefDirs[d.Id] = dir;    // remembered so files beside the definition can be read
                    }
                }
                catch (Exception e) { Plugin.L.LogError($"{def}: {e.Message}"); }
            }

            string floorDir = Path.Combine(dir, ModPaths.FloorsDir);
            if (Directory.Exists(floorDir))
                foreach (string file in Directory.GetFiles(floorDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Floor names share one namespace across all folders; the first file found in
                    // ordinal order keeps the name and later duplicates are skipped without being
                    // read.
                    if (Floors.TryGetValue(name, out FloorFile earlier))
                    {
                        Plugin.L.LogError($"Floor '{name}' exists twice ({earlier.Source} and {file}). Floor names " +
                                          "must be unique; the second one is skipped.");
                        continue;
                    }
                    try
                    {
                        string content = Encoding.UTF8.GetString(File.ReadAllBytes(file)).TrimStart('\uFEFF');
                        string json = FixFloorName(content, name, file);
                        Floors[name] = new FloorFile { Name = name, Json = json, Source = file };
                    }
                    catch (Exception e) { Plugin.L.LogError($"{file}: {e.Message}"); }
                }
        }

        // Handmade edges are stored on disk too, and are added as building definitions.
        foreach ((EdgePieceDef piece, string path) in EdgeStore.LoadPieces(EdgeStore.Root(Plugin.ModDir),
                     err => Plugin.L.LogError($"[edge] {err}")))
        {
            if (!piece.Enabled)
            {
                Plugin.L.LogInfo($"[edge] {piece.Id} is switched off");
                continue;
            }
            // Edge pieces are checked against the game's edge Ids and against every building
            // definition read so far, so an edge can never take an Id that a folder building
            // already uses.
            if (GameEdgePieces.All.Contains(piece.Id) || Defs.Any(d => d.Id == piece.Id))
            {
                Plugin.L.LogError($"[edge] {piece.Id}: that Id is already used (by the game or a building); skipped.");
                continue;
            }

            BuildingDef def = piece.ToBuildingDef();
            Defs.Add(def);
            DefDirs[def.Id] = path;
        }

        // Same Id, same building, whatever order the folders come back in.
        Defs.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));

        // One number for this mod's content, so players with different building files can be told apart.
        ContentHash = CustomBuildings.Shared.ContentHash.Compute(root);
        Plugin.L.LogInfo($"Read {Defs.Count} building(s) and {Floors.Count} floor(s). Content hash {ContentHash} " +
                         "(every player in a multiplayer game must show the same hash).");
    }

    /// <summary>
    /// Floor data is matched to its asset by name, and the name is written inside it too. Rather than insist
    /// the two agree, the file is trusted as the truth: whatever the file is called, that is the floor's name.
    /// </summary>
    private static string FixFloorName(string json, string name, string file)
    {
        // A file that parses but whose top level is an array or a value throws here, and the
        // caller logs it and skips that floor.
        JsonObject node = JsonNode.Parse(json) as JsonObject ?? throw new Exception("not a JSON object");
        string inner = node["floorName"]?.GetValue<string>();
        // When the names already agree the text is returned untouched, so the stored JSON stays
        // byte for byte as it was on disk.
        if (inner == name) return json;
        Plugin.L.LogWarning($"{file}: floorName '{inner}' does not match the file name; using '{name}'.");
        node["floorName"] = name;
        // The rewritten text is reserialised by JsonNode, so formatting and whitespace can differ
        // from the file while the values stay the same.
        return node.ToJsonString();
    }

    #region ---- Registration ----

    /// <summary>
    /// Registers floors, then buildings, then their names. Can be called more than once; everything is
    /// registered under the file's own name. A failure is logged, not thrown.
    /// </summary>
    public static void RegisterAll(string from)
    {
        try
        {
            // Floors come first because building layouts resolve their blueprints through
            // FloorAssets, which is filled here.
            RegisterFloors(from);
            RegisterBuildings(from);
            BuildingNames.Apply(from);
        }
        catch (Exception e) { Plugin.L.LogError($"Registering custom buildings ({from}) failed: {e}"); }
    }

    /// <summary>
    /// Floor ASSETS are added at once. The parsed floor DATA waits until the game has parsed its own
    /// (<see cref="FloorDataParsed"/>).
    /// </summary>
    public static void RegisterFloors(string from)
    {
        AssetLoader loader = AssetLoader.Instance;
        CityData data = CityData.Instance;

        foreach (FloorFile f in Floors.Values)
        {
            // A cached asset is reused unless Unity has destroyed it, so the game's list and our
            // dictionary keep pointing at the same object across repeated calls.
            if (!FloorAssets.TryGetValue(f.Name, out TextAsset asset) || asset == null || asset.WasCollected)
            {
                asset = new TextAsset(f.Json);
                asset.name = f.Name;
                // DontUnloadUnusedAsset keeps the asset alive when no scene object refers to it,
                // so the pointers above stay valid.
                asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
                FloorAssets[f.Name] = asset;
            }

            // Added to the game's floor list under the file's own name, unless another floor already uses it.
            if (loader != null && loader.allFloorData != null)
            {
                // Two flags are kept because the list can hold both our own asset and a game asset
                // of the same name; a foreign one blocks adding ours even if ours is already
                // there.
                bool ours = false, someoneElse = false;
                foreach (TextAsset existing in loader.allFloorData)
                {
                    if (existing == null || existing.name != f.Name) continue;
                    // Names are compared by pointer, not by value, because another asset with the
                    // same name is a conflict and must not count as already added.
                    if (existing.Pointer == asset.Pointer) ours = true;
                    else someoneElse = true;
                }
                if (someoneElse)
                    Plugin.L.LogWarning($"Floor '{f.Name}' already exists in the game; rename yours (use a prefix like cb_).");
                else if (!ours)
                {
                    loader.allFloorData.Add(asset);
                    Plugin.Verbose($"[{from}] floor asset {f.Name} added");
                }
            }

            // Parsed floor data, only once the game has made its own.
            if (FloorDataParsed && data != null && data.floorData != null && !data.floorData.ContainsKey(f.Name))
            {
                FloorSaveData floor = UnityEngine.JsonUtility.FromJson(f.Json, Il2CppType.Of<FloorSaveData>())?.TryCast<FloorSaveData>();
                if (floor == null)
                    Plugin.L.LogError($"Floor '{f.Name}' could not be parsed by the game. Check the file in the editor.");
                else
                {
                    // The name is set again after parsing so the key and the stored floorName
                    // always agree.
                    floor.floorName = f.Name;
                    data.floorData.Add(f.Name, floor);
                    Plugin.Verbose($"[{from}] floor data {f.Name} added");
                }
            }
        }
    }

    public static void RegisterBuildings(string from)
    {
        AssetLoader loader = AssetLoader.Instance;
        // When the loader or its list is missing nothing is registered, and a later call registers
        // everything still outstanding.
        if (loader == null || loader.allBuildingData == null) return;

        foreach (BuildingDef def in Defs)
        {
            // A building we are already holding is kept exactly as it is; only its place in the list and in
            // the cache is checked.
            if (Buildings.TryGetValue(def.Id, out BuildingPreset ours) && ours != null && !ours.WasCollected)
            {
                EnsureInList(loader, ours);
                EnsureCached(ours, from);
                continue;
            }

            BuildingPreset vanilla = FindVanillaPreset(def.BasePreset);
            if (vanilla == null)
            {
                // The warning is shown once per Id, although this path runs on every call until
                // the base building appears.
                if (WarnedMissingBase.Add(def.Id))
                    Plugin.L.LogWarning($"[{from}] {def.Id}: base building '{def.BasePreset}' not found yet; will retry.");
                continue;
            }

            // The copy is made before any field is changed, so the base building itself is never
            // modified.
            BuildingPreset preset = UnityEngine.Object.Instantiate(vanilla).Cast<BuildingPreset>();

            // Instantiate() gives the copy the original's names; the copy goes by our Id instead.
            preset.name = def.Id;
            preset.presetName = def.Id;
            preset.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Floor layouts are replaced only when the file lists some, but basement layouts are
            // replaced even by an empty list, which leaves the building with no basement layouts.
            // Without ReplaceBasementLayouts, the file's basement layouts go after the base's.
            if (def.ReplaceFloorLayouts && def.FloorLayouts.Count > 0)
                preset.floorLayouts = BuildLayouts(def, def.FloorLayouts, preset.floorLayouts, "floor");
            if (def.ReplaceBasementLayouts)
                preset.basementLayouts = BuildLayouts(def, def.BasementLayouts, preset.basementLayouts, "basement");
            else
                foreach (BuildingPreset.InteriorFloorSetting s in BuildLayouts(def, def.BasementLayouts, preset.basementLayouts, "basement"))
                    preset.basementLayouts.Add(s);
            ApplyOverrides(preset, def.Overrides);

            // The exterior from the building's folder, if it has one.
            bool exterior = DefDirs.TryGetValue(def.Id, out string dir) && ExteriorLoader.Apply(preset, vanilla, def, dir);

            // The preset is stored before it is added to the list and the cache, so a later call
            // takes the early path above and does not make a second copy.
            Buildings[def.Id] = preset;
            EnsureInList(loader, preset);
            EnsureCached(preset, from);
            Places.ShareLimits(vanilla, preset);

            // Without an exterior of its own, the storeys should match those of the base building.
            int own = 0, stock = 0;
            foreach (BuildingPreset.InteriorFloorSetting s in preset.floorLayouts) own += s.floorsWithThisSetting;
            foreach (BuildingPreset.InteriorFloorSetting s in vanilla.floorLayouts) stock += s.floorsWithThisSetting;
            if (!exterior && own != stock)
                Plugin.L.LogWarning($"{def.Id}: layouts cover {own} storey(s) but '{def.BasePreset}' uses {stock}. " +
                                    "Windows and floors may not line up.");

            Plugin.L.LogInfo($"[{from}] Registered building {def.Id} (based on {def.BasePreset}).");
            if (def.Edge != null) EdgePieces.OnRegistered(def, preset, vanilla);
        }
    }

    /// <summary>
    /// Puts a building in the game's preset cache, where it is looked up by name: an entry of the same name
    /// is replaced, otherwise the building is added.
    /// </summary>
    internal static void EnsureCached(BuildingPreset preset, string from)
    {
        Toolbox tb = Toolbox.Instance;
        if (tb == null || preset == null) return;

        string state = "?";
        try
        {
            BuildingPreset inCache = Find(tb, preset.presetName);
            // Comparing pointers lets a repeated call return at once when the name already
            // resolves to this very preset.
            if (inCache != null && inCache.Pointer == preset.Pointer) return;   // already ours

            bool replaced = false;
            try { replaced = tb.TryReplaceInResourcesCache(preset); }
            // Logged, because "could not be replaced" and "was not there to replace" are different failures.
            catch (Exception e) { state = "replace failed: " + e.Message; }
            // The cache is looked up again instead of trusting the return value, because the name
            // must end up resolving to this preset whatever the replace call reports.
            BuildingPreset now = Find(tb, preset.presetName);
            if (now == null || now.Pointer != preset.Pointer)
            {
                tb.ProcessLoadedScriptableObject(preset);
                state = replaced ? "replaced, then added" : "added";
            }
            else state = "replaced";

            BuildingPreset after = Find(tb, preset.presetName);
            bool resolves = after != null && after.Pointer == preset.Pointer;
            // Name and state together form the key, so each outcome is logged once per building
            // and repeated calls stay quiet.
            if (CacheLogged.Add(preset.presetName + state))
                Plugin.L.LogInfo($"[{from}] {preset.presetName}: put in the game's preset cache ({state})" +
                                 $"{(resolves ? "" : " – but the game still can't find it by name")}.");
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"[{from}] {preset.presetName}: couldn't put it in the game's preset cache ({state}): " +
                                $"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>Looks a preset up by name in the game's cache; null if it isn't there or the lookup throws.</summary>
    internal static BuildingPreset Find(Toolbox tb, string name)
    {
        try
        {
            return tb.LoadDataFromResources(name, out BuildingPreset p) ? p : null;
        }
        catch { return null; }
    }

    /// <summary>Re-checks that every building we hold is in the game's preset cache.</summary>
    internal static void EnsureAllCached(string from)
    {
        foreach (BuildingPreset p in Buildings.Values)
            if (p != null && !p.WasCollected) EnsureCached(p, from);
    }

    /// <summary>
    /// Ensures the list holds this preset – and that it is OUR copy, not another preset that shares the name.
    /// </summary>
    private static void EnsureInList(AssetLoader loader, BuildingPreset preset)
    {
        BuildingPreset other = null;
        foreach (BuildingPreset p in loader.allBuildingData)
        {
            if (p == null || p.presetName != preset.presetName) continue;
            // Our copy is left at its position in the list; only a foreign preset of the same name
            // is swapped out.
            if (p.Pointer == preset.Pointer) return;            // already present – leave it where it is
            other = p;
        }
        // Only the last other preset with the name is removed; any earlier one stays in the list.
        if (other != null) loader.allBuildingData.Remove(other);
        loader.allBuildingData.Add(preset);
    }

    private static BuildingPreset FindVanillaPreset(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        AssetLoader loader = AssetLoader.Instance;
        if (loader != null && loader.allBuildingData != null)
            foreach (BuildingPreset p in loader.allBuildingData)
                if (p != null)
                {
                    // Exact names only, and never one of our own buildings.
                    if ((p.presetName == name || p.name == name) && !IsOurBuilding(p.presetName)) return p;
                }

        // Buildings can be loaded without being in the list. The same rules apply here.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
        {
            BuildingPreset p = o?.TryCast<BuildingPreset>();
            if (p != null && (p.presetName == name || p.name == name) && !IsOurBuilding(p.presetName)) return p;
        }
        return null;
    }

    private static Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting> BuildLayouts(
        BuildingDef def, List<FloorLayoutDef> defs, Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting> templates, string what)
    {
        // The base building's layouts, copied into a managed list.
        var tpls = new List<BuildingPreset.InteriorFloorSetting>();
        if (templates != null)
            foreach (BuildingPreset.InteriorFloorSetting t in templates)
                tpls.Add(t);

        // One layout per entry in the file. Settings the file has no say over are taken from the base
        // building's layout at the same position, or its last one.
        var result = new Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting>();
        for (int i = 0; i < defs.Count; i++)
        {
            FloorLayoutDef d = defs[i];
            // Entries past the end of the base's layouts reuse its last one: with 2 base layouts,
            // entries 0, 1, 2 and 3 take bases 0, 1, 1 and 1.
            BuildingPreset.InteriorFloorSetting basis = tpls.Count == 0 ? null : tpls[Math.Min(i, tpls.Count - 1)];
            var layout = new BuildingPreset.InteriorFloorSetting();
            if (basis != null)
            {
                layout.airVentMaximumExtrusion = basis.airVentMaximumExtrusion;
                layout.controlRoomVariants = basis.controlRoomVariants;
                layout.forceShowModel = basis.forceShowModel;
                layout.forceHideModels = basis.forceHideModels;
                layout.forceHideModelsInRooms = basis.forceHideModelsInRooms;
                layout.forceHideModelsOutside = basis.forceHideModelsOutside;
                layout.overrideCeilingHeight = basis.overrideCeilingHeight;
                layout.newCeilingHeight = basis.newCeilingHeight;
            }
            else
            {
                // Without a base these lists are created empty, so the game finds empty lists
                // rather than null ones.
                layout.controlRoomVariants = new Il2CppSystem.Collections.Generic.List<TextAsset>();
                layout.forceHideModels = new Il2CppSystem.Collections.Generic.List<string>();
                layout.forceHideModelsOutside = new Il2CppSystem.Collections.Generic.List<string>();
            }
            // A floor count of zero or less is raised to 1, so every layout covers at least one
            // storey.
            layout.floorsWithThisSetting = Math.Max(1, d.Floors);
            layout.blueprints = new Il2CppSystem.Collections.Generic.List<TextAsset>();

            foreach (string name in d.Blueprints)
            {
                TextAsset floor = ResolveFloor(name);
                if (floor != null) layout.blueprints.Add(floor);
                else Plugin.L.LogError($"{def.Id}: {what} layout {i + 1} uses floor '{name}', which doesn't exist.");
            }
            if (layout.blueprints.Count == 0)
                Plugin.L.LogError($"{def.Id}: {what} layout {i + 1} has no usable floors; the game may fail to build it.");

            result.Add(layout);
        }
        return result;
    }

    private static TextAsset ResolveFloor(string name)
    {
        // Our own floors come first, so a game floor with the same name cannot take the place of
        // ours.
        if (FloorAssets.TryGetValue(name, out TextAsset own) && own != null) return own;
        AssetLoader loader = AssetLoader.Instance;
        if (loader?.allFloorData != null)
            foreach (TextAsset f in loader.allFloorData)
                if (f != null && f.name == name) return f;
        return null;
    }

    /// <summary>Applies the optional overrides. Only fields that are set in the file are written.</summary>
    private static void ApplyOverrides(BuildingPreset p, BuildingOverrides o)
    {
        // A file without an overrides section leaves every field as it was on the base copy.
        if (o == null) return;
        if (o.Disable.HasValue)  p.disable = o.Disable.Value;
        if (o.Zone.HasValue)  p.displayedZone = o.Zone.Value;
        if (o.DensityMinimum.HasValue)  p.densityMinimum = o.DensityMinimum.Value;
        if (o.DensityMaximum.HasValue)  p.densityMaximum = o.DensityMaximum.Value;
        if (o.LandValueMinimum.HasValue)  p.landValueMinimum = o.LandValueMinimum.Value;
        if (o.LandValueMaximum.HasValue)  p.landValueMaximum = o.LandValueMaximum.Value;
        if (o.Minimum.HasValue)  p.minimum = o.Minimum.Value;
        if (o.HardLimit.HasValue)  p.hardLimit = o.HardLimit.Value;
        if (o.DesiredRatio.HasValue)  p.desiredRatio = o.DesiredRatio.Value;
        if (o.FeatureImportance.HasValue)  p.featureImportance = o.FeatureImportance.Value;
        if (o.AllowedInAllDistricts.HasValue)  p.allowedInAllDistricts = o.AllowedInAllDistricts.Value;

        // Which stairwell the building gets, and therefore whether it has a working lift. Copied from an
        // existing game building by its preset name. Left blank, the building keeps the stairwell of its
        // vanilla base.
        if (!string.IsNullOrWhiteSpace(o.StairsFrom))
        {
            string source = o.StairsFrom.Trim();
            // The stair source is looked up with the same rules as the base, so one of our own
            // buildings can never act as the source.
            BuildingPreset from = FindVanillaPreset(source);
            if (from == null)
                Plugin.L.LogWarning($"{p.presetName}: StairsFrom '{o.StairsFrom}' isn't a game building; keeping the base building's stairs.");
            else
            {
                p.stairwellRegular = from.stairwellRegular;
                p.stairwellLarge = from.stairwellLarge;
                Plugin.L.LogInfo($"{p.presetName}: stairs from {o.StairsFrom} ({p.stairwellRegular?.name}, lift: " +
                                 $"{(p.stairwellRegular != null && p.stairwellRegular.featuresElevator ? "yes" : "no")}).");
            }
        }

        if (o.PossibleNames != null && o.PossibleNames.Count > 0)
        {
            var names = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (string n in o.PossibleNames) names.Add(n);
            // The names are replaced only by a non-empty list; an empty or missing list keeps the
            // base building's names and naming setting.
            p.possibleNames = names;
            p.overrideNaming = true;
        }
    }

    #endregion
}
#endregion
