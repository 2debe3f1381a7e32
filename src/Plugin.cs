/*
 * This is the BepInEx IL2CPP entry point. Load fills the static logger and mod folder, moves
 * settings from a file named after OldGuid into the Guid file, and binds the settings that other
 * code reads through the static ConfigEntry fields. It then makes the buildings folder, has
 * ContentLoader read its files, and only after that applies every Harmony patch in the assembly.
 * The static fields stay null until Load has run, which Verbose guards against.
 */
using System;
using System.IO;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using CustomBuildings.Shared;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CustomBuildings;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Guid also names the settings file and the Harmony instance created in Load.
    /// </summary>
    public const string Guid = "Alteno.sod.custombuildings";
    /// <summary>
    /// Used only to find and rename a settings file stored under this name.
    /// </summary>
    private const string OldGuid = "synolin.sod.custombuildings";
    public const string Name = "CustomBuildings";
    public const string Version = "1.0.0";

    internal static ManualLogSource L = null!;
    internal static string ModDir = null!;

    internal static ConfigEntry<bool> ExportOnStart = null!;
    internal static ConfigEntry<bool> VerboseLogging = null!;
    internal static ConfigEntry<bool> ExportModels = null!;
    internal static ConfigEntry<int> ModelTextureMaxSize = null!;
    internal static ConfigEntry<int> ExteriorTextureMaxSize = null!;
    internal static ConfigEntry<bool> ExteriorWindowLights = null!;
    internal static ConfigEntry<string> ExteriorWindowMethod = null!;
    internal static ConfigEntry<float> ExteriorShine = null!;
    internal static ConfigEntry<float> ExteriorGlow = null!;
    internal static ConfigEntry<bool> EdgeReport = null!;

    public override void Load()
    {
        L = Log;
        // This is the folder of the plugin's own DLL; when that comes back empty, BepInEx's
        // plugins folder plus Name is used instead.
        ModDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        if (string.IsNullOrEmpty(ModDir))
        {
            ModDir = Path.Combine(Paths.PluginPath, Name);
        }

        // Settings live under the plugin's Guid; carry over anything found under the old one.
        try
        {
            string oldConfig = Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
            string newConfig = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
            // The case-insensitive comparison stops a file whose name differs only in case from
            // being copied onto itself and then moved away.
            if (File.Exists(oldConfig) && !string.Equals(oldConfig, newConfig, StringComparison.OrdinalIgnoreCase))
            {
                // A new file that exists and is non-empty is kept; only a missing or empty one is
                // overwritten with the other file's contents.
                if (!File.Exists(newConfig) || new FileInfo(newConfig).Length == 0)
                {
                    File.Copy(oldConfig, newConfig, overwrite: true);
                    // Reload makes Config hold the copied values before the Bind calls below read
                    // them.
                    Config.Reload();
                    L.LogInfo($"Settings carried over from {OldGuid}.cfg");
                }
                // The file is renamed whether or not it was copied, so later starts find nothing
                // to carry over.
                File.Move(oldConfig, oldConfig + ".old", overwrite: true);
            }
        }
        catch (Exception e)
        {
            L.LogWarning("Couldn't carry over the old settings: " + e.Message);
        }

        // Bind returns the value saved in the settings file when there is one, and otherwise the
        // default given here.
        ExportOnStart = Config.Bind("Export", "ExportOnStart", true,
            "Write every vanilla floor plan and a catalog of buildings/presets to the Export folder when the game loads. "
            + "The editor reads these. Turn off once exported to save a little load time.");
        VerboseLogging = Config.Bind("Debug", "VerboseLogging", false,
            "Log every floor and building as it is registered.");
        ExportModels = Config.Bind("Export", "ExportModels", true,
            "Also export each game building's 3D model and textures (Export/models) for the editor's 3D preview. Done once per game version; delete Export/models to export again.");
        ModelTextureMaxSize = Config.Bind("Export", "ModelTextureMaxSize", 1024,
            "Largest texture size (pixels) written for exported models. Smaller = less disk space.");
        ExteriorTextureMaxSize = Config.Bind("Exterior", "ExteriorTextureMaxSize", 1024,
            "Custom exteriors' textures are shrunk (halved) until they are at most this wide, like the game's own buildings. "
            + "Bigger looks sharper but loads slower. 0 = never shrink.");
        ExteriorWindowLights = Config.Bind("Exterior", "ExteriorWindowLights", true,
            "Let the game work out the windows of custom exteriors from their window map (for lights at night). "
            + "Turn off if loading hangs on a custom building; its windows then won't light up.");
        // AcceptableValueList limits this setting to the values Fast and Game.
        ExteriorWindowMethod = Config.Bind("Exterior", "ExteriorWindowMethod", "Fast",
            new ConfigDescription("How custom exteriors' windows are found in their window map. "
                + "Fast = the plugin's own copy of the game's method (milliseconds, gives the same result). "
                + "Game = the game's own routine (can take minutes; its result is cached in BepInEx\\cache\\CustomBuildings).",
                new AcceptableValueList<string>("Fast", "Game")));
        ExteriorGlow = Config.Bind("Exterior", "ExteriorGlowAmount", 0f,
            "Glow of custom exteriors (lit windows, neon) compared to the game's buildings. 0 = off (default: with glow on, "
            + "the whole building glows). 1 = the same strength as the game's buildings.");
        ExteriorShine = Config.Bind("Exterior", "ExteriorShine", 0f,
            "How shiny custom exteriors are, 0 (matt) to 1 (mirror). The base building's own setting made them look white-hot.");
        EdgeReport = Config.Bind("Debug", "EdgeReport", false,
            "Write an [edge] report about the city's edge and the sea to the log when a city loads, and let Ctrl+Shift+9 log the heights where you stand (for building a pier). Turn off when not needed.");

        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.Combine(ModDir, ModPaths.BuildingsDir));

        ContentLoader.ReadFiles();

        // Patches are applied after ReadFiles, so the content definitions are read before any
        // patch is active.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        L.LogInfo($"{Name} {Version} loaded from {ModDir}");
    }

    internal static void Verbose(string msg)
    {
        // The null check lets Verbose be called before Load has bound the setting, and such calls
        // log nothing.
        if (VerboseLogging != null && VerboseLogging.Value)
        {
            L.LogInfo(msg);
        }
    }
}
