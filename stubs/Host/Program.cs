// The host program: stands in for the loader and the game (see README). Usage:
//   Host <game folder> [--frames N] [--player x,y,z] [--keys chord ...]
// e.g. Host game --player 75,-14,160 --keys ctrl+shift+9 ctrl+shift+2
using System.Globalization;
using UnityEngine;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Host <game folder> [--frames N] [--player x,y,z] [--keys chord ...]");
            return 2;
        }
        var options = new SessionOptions();
        for (int i = 1; i < args.Length; i++)
            switch (args[i])
            {
                case "--frames": options.Frames = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--player":
                    var xyz = args[++i].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    options.PlayerAt = new Vector3(xyz[0], xyz[1], xyz[2]);
                    break;
                case "--keys":
                    while (i + 1 < args.Length && !args[i + 1].StartsWith("--")) options.Keys.Add(args[++i]);
                    break;
                default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
            }
        Session.Run(args[0], options);
        return 0;
    }
}
