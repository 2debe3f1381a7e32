using System.Globalization;
using Host;
using Il2CppAssets.Scripts.Utility;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CustomBuildings.Tests;

/// <summary>Game sessions run in a child process (see Program). They touch only the game's side:
/// what the plug-in did is read back from the game's objects and printed as facts.</summary>
public static class Scenarios
{
    static void Fact(string key, object value) => Console.WriteLine($"[fact] {key}={Convert.ToString(value, CultureInfo.InvariantCulture)}");

    static Material Exterior(string id) =>
        Object.FindObjectsOfType(new Il2CppSystem.Type(typeof(MeshRenderer))).OfType<MeshRenderer>()
            .Select(r => r.sharedMaterial).First(m => m != null && m.name.StartsWith(id + "_Exterior"));

    /// <summary>A plain session: start, city, load, frames.</summary>
    public static void Plain(string gameDir) => Session.Run(gameDir, new SessionOptions());

    /// <summary>The town the TownTests read: a player in the sea by the pier, the probe and the look
    /// switcher pressed (and set back to normal at the end), a room type another mod added, a preset cache entry taken over before the
    /// load, and an exterior material drifting before and while the look switcher pauses the keeper.</summary>
    public static void Town(string gameDir)
    {
        var options = new SessionOptions { PlayerAt = new Vector3(-30, -14, 75) };
        options.Keys.AddRange(new[] { "ctrl+shift+9", "ctrl+shift+2" });
        options.OnContent = () =>
        {
            // Another mod's room type: a live object the game's cache doesn't hold.
            var modRoom = new RoomConfiguration { name = "ModRoom", presetName = "ModRoom" };
            AssetLoader.Instance.allPresets.ToArray().OfType<LayoutConfiguration>().First(l => l.name == "LayoutApartment").roomConfigs.Add(modRoom);
        };
        options.OnFrame = frame =>
        {
            if (frame == 0)
                Toolbox.Instance.TryReplaceInResourcesCache(new BuildingPreset { name = "cb_Tower2", presetName = "cb_Tower2" });
            if (frame == 200 || frame == 415) Exterior("cb_Glass").SetFloat("_Metallic", 0.8f);
            if (frame == 230) Fact("metal after drift", Exterior("cb_Glass").GetFloat("_Metallic"));
            if (frame == 600) Fact("metal after paused drift", Exterior("cb_Glass").GetFloat("_Metallic"));
            if (frame == 405) Fact("keywords before look", string.Join(" ", Exterior("cb_Glass").shaderKeywords));
            if (frame == 620) Input.SetFrame(new[] { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.Alpha1 });
            if (frame == 621) Fact("keywords after look 1", string.Join(" ", Exterior("cb_Glass").shaderKeywords));
        };
        Session.Run(gameDir, options);

        var tb = Toolbox.Instance;
        tb.LoadDataFromResources("cb_Tower2", out BuildingPreset tower);
        Fact("cached name", tower.name);
        Fact("names", string.Join("|", tower.possibleNames.ToArray()) + " " + tower.overrideNaming);
        Fact("limits", $"{tower.hardLimit} {tower.minimum} {tower.displayedZone} {tower.desiredRatio}");
        Fact("stairs", tower.stairwellRegular.name);
        Fact("layouts", string.Join(";", tower.floorLayouts.ToArray().Select(l => l.floorsWithThisSetting + ":" + string.Join(",", l.blueprints.ToArray().Select(b => b.name)))));
        Fact("basements", tower.basementLayouts.Count);
        Fact("in list", AssetLoader.Instance.allBuildingData.ToArray().Count(b => b.presetName == "cb_Tower2"));
        Fact("floor data", CityData.Instance.floorData.TryGetValue("cb_Floor_Lobby", out var lobby) ? lobby.floorName : "none");
        Fact("floor asset", AssetLoader.Instance.allFloorData.ToArray().Count(f => f.name == "cb_Floor_Lobby"));
        Fact("display name", Strings.stringTable["names.buildings"]["cb_Tower2"].displayStr);
        Fact("mod room cached", tb.LoadDataFromResources("ModRoom", out RoomConfiguration _));
        var flat = tb.allAddressPresets.ToArray().First(a => a.name == "Apartment");
        Fact("apartment after", $"{flat.baseScore} {flat.baseScoreFrequencyPenalty} {flat.minMaxFloors} {flat.compatible.Count} {flat.limitToBuildings.Count}");
        var towers = Object.FindObjectsOfType(new Il2CppSystem.Type(typeof(NewBuilding))).OfType<NewBuilding>().Where(b => b.preset.presetName == "cb_Tower2");
        Fact("tower buildings", towers.Count());
        Fact("player", Player.Instance.transform.position.y > -9.5f ? "on the pier" : "in the sea");
        // A saved room type that nothing has.
        new GameObject("Room").AddComponent<NewRoom>().Load(new CityData.RoomsData { preset = "GhostRoom" });
    }
}
