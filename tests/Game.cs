using System.Diagnostics;
using System.Text.Json;

namespace CustomBuildings.Tests;

/// <summary>What one session left: its log, the facts the scenario printed, and its folders.</summary>
public sealed class GameRun
{
    public string GameDir, ModDir, Log, Output;
    public Dictionary<string, string> Facts = new();
    public string File(string relative) => System.IO.File.ReadAllText(Path.Combine(ModDir, relative));
}

/// <summary>A game folder with the plug-in installed where the loader looks for it, and the files
/// a player would put beside it.</summary>
public sealed class GameFolder
{
    public readonly string GameDir, ModDir;

    public GameFolder()
    {
        GameDir = Path.Combine(Path.GetTempPath(), "cb-game-" + Guid.NewGuid().ToString("N")[..8]);
        ModDir = Path.Combine(GameDir, "BepInEx", "plugins", "CustomBuildings");
        Directory.CreateDirectory(ModDir);
        foreach (var dll in new[] { "CustomBuildings.dll", "0Harmony.dll" })
            System.IO.File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(ModDir, dll));
    }

    public string Write(string relative, string text)
    {
        var path = Path.Combine(ModDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string Json(string relative, object value) => Write(relative, JsonSerializer.Serialize(value));

    public void Config(string file, string text)
    {
        Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
        System.IO.File.WriteAllText(Path.Combine(GameDir, "BepInEx", "config", file), text);
    }

    /// <summary>A PNG whose pixel (x, y) counts rows from the top, as the file does.</summary>
    public void Png(string relative, int w, int h, Func<int, int, byte[]> pixel)
    {
        var raw = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) pixel(x, y).CopyTo(raw, (y * w + x) * 4);
        var path = Path.Combine(ModDir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var f = System.IO.File.Create(path);
        new StbImageWriteSharp.ImageWriter().WritePng(raw, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, f);
    }

    /// <summary>Starts the named scenario on this folder in a child process and waits for it.</summary>
    public GameRun Run(string scenario)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The host's dependency list leaves the plug-in out, so the loader's copy in the game
        // folder is the one that runs, as in the game.
        foreach (var arg in new[] { "exec", "--depsfile", Path.Combine(AppContext.BaseDirectory, "Host.deps.json"),
                     Path.Combine(AppContext.BaseDirectory, "CustomBuildings.Tests.dll") })
            psi.ArgumentList.Add(arg);
        psi.ArgumentList.Add(scenario);
        psi.ArgumentList.Add(GameDir);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception($"scenario {scenario} failed ({p.ExitCode}):\n{output}\n{err.Result}");
        var log = Path.Combine(GameDir, "BepInEx", "LogOutput.log");
        var run = new GameRun { GameDir = GameDir, ModDir = ModDir, Output = output, Log = System.IO.File.Exists(log) ? System.IO.File.ReadAllText(log) : "" };
        foreach (var line in output.Split('\n').Where(l => l.StartsWith("[fact] ")))
        {
            int eq = line.IndexOf('=');
            run.Facts[line[7..eq]] = line[(eq + 1)..].TrimEnd('\r');
        }
        return run;
    }
}
