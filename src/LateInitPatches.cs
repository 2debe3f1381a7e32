/*
 * Harmony hooks run registration after Toolbox.Start and floor parsing, and apply building names
 * after strings load; each call passes a label naming its hook point.
 */
using HarmonyLib;

namespace CustomBuildings;

[HarmonyPatch(typeof(Toolbox), nameof(Toolbox.Start))]
internal static class ToolboxStartPatch
{
    private static void Postfix() => ContentLoader.RegisterAll("Toolbox.Start");
}

[HarmonyPatch(typeof(Strings), nameof(Strings.LoadTextFiles))]
internal static class StringsLoadPatch
{
    private static void Postfix() => BuildingNames.Apply("Strings.LoadTextFiles");
}

[HarmonyPatch(typeof(CityData), nameof(CityData.ParseFloorData))]
internal static class ParseFloorDataPatch
{
    /// <summary>
    /// Runs before ParseFloorData, so floors are registered ahead of parsing.
    /// </summary>
    private static void Prefix()
    {
        ContentLoader.RegisterFloors("ParseFloorData (before)");
    }

    private static void Postfix()
    {
        // Set before this postfix calls RegisterAll and the export.
        ContentLoader.FloorDataParsed = true;
        ContentLoader.RegisterAll("ParseFloorData (after)");
        Exporter.ExportOnce();
    }
}
