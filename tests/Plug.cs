using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

// The plug-in's state is static, so the tests in this process run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomBuildings.Tests;

/// <summary>For the tests that call the plug-in's rules in this process: the loader's part of a
/// start (log, settings, mod folder) without a game session, and the log of one call.</summary>
internal static class Plug
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cb-unit-" + Guid.NewGuid().ToString("N")[..8]);

    static Plug()
    {
        Paths.SetGameRoot(Root);
        Plugin.L = new ManualLogSource("CustomBuildings");
        var cfg = new ConfigFile(Path.Combine(Root, "unit.cfg"), false);
        Plugin.ExportOnStart = cfg.Bind("Export", "ExportOnStart", true, "");
        Plugin.VerboseLogging = cfg.Bind("Debug", "VerboseLogging", false, "");
        Plugin.ExportModels = cfg.Bind("Export", "ExportModels", true, "");
        Plugin.ModelTextureMaxSize = cfg.Bind("Export", "ModelTextureMaxSize", 1024, "");
        Plugin.ExteriorTextureMaxSize = cfg.Bind("Exterior", "ExteriorTextureMaxSize", 1024, "");
        Plugin.ExteriorWindowLights = cfg.Bind("Exterior", "ExteriorWindowLights", true, "");
        Plugin.ExteriorWindowMethod = cfg.Bind("Exterior", "ExteriorWindowMethod", "Fast", "");
        Plugin.ExteriorGlow = cfg.Bind("Exterior", "ExteriorGlowAmount", 0f, "");
        Plugin.ExteriorShine = cfg.Bind("Exterior", "ExteriorShine", 0f, "");
        Plugin.EdgeReport = cfg.Bind("Debug", "EdgeReport", false, "");
    }

    /// <summary>A fresh, empty mod folder, made the plug-in's.</summary>
    public static string NewModDir()
    {
        Plugin.ModDir = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(Plugin.ModDir, "Buildings"));
        return Plugin.ModDir;
    }

    /// <summary>What the plug-in logged while the action ran.</summary>
    public static string Log(Action action)
    {
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); }
        finally { Console.SetOut(before); }
        return text.ToString();
    }
}
