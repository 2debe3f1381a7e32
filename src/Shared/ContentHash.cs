using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CustomBuildings.Shared;

/// <summary>
/// A short hash of every building the mod ships: each building.json, floor file and
/// exterior file, by path and content.
/// </summary>
/// <remarks>
/// It is a STAMP, not a checksum: it tells whether two installs carry the same building
/// files, and it is computed the same way everywhere.
/// </remarks>
public static class ContentHash
{
    /// <summary>Every file the hash covers: the building files, and the edge-piece files
    /// (<see cref="EdgeStore"/>) found from the folder above the buildings root.</summary>
    public static List<string> Files(string buildingsRoot)
    {
        // With no buildings root, the result is an empty list and the hash covers no files.
        var files = new List<string>();
        if (!Directory.Exists(buildingsRoot))
            return files;
        // Only direct subfolders count; each is one building with optional json, floor and
        // exterior files.
        foreach (var dir in Directory.GetDirectories(buildingsRoot))
        {
            var doc = Path.Combine(dir, ModPaths.BuildingFile);
            if (File.Exists(doc))
                files.Add(doc);
            var floors = Path.Combine(dir, ModPaths.FloorsDir);
            if (Directory.Exists(floors))
                files.AddRange(Directory.GetFiles(floors, "*.json"));
            var exterior = Path.Combine(dir, ModPaths.ExteriorDir);
            // Every file in the exterior folder is included regardless of extension, including
            // textures.
            if (Directory.Exists(exterior))
                files.AddRange(Directory.GetFiles(exterior));
        }
        // Trailing separators are trimmed first; otherwise GetDirectoryName would return the root
        // itself rather than its parent.
        var modDir = Path.GetDirectoryName(Path.GetFullPath(buildingsRoot)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            );
        if (modDir != null)
            files.AddRange(EdgeStore.HashFiles(EdgeStore.Root(modDir)));
        return files;
    }

    /// <summary>The first 12 hex digits of SHA-256, files taken in path order
    /// (ordinal), each as its relative path, one line feed, then its bytes.</summary>
    public static string Compute(string buildingsRoot)
    {
        // Paths are made relative and forward-slashed, then sorted ordinally, so the same tree
        // hashes the same on any OS and install location. Edge files outside the root get "../"
        // paths.
        var entries = Files(buildingsRoot)
            .Select(p => (Rel: Path.GetRelativePath(buildingsRoot, p).Replace('\\', '/'), Path: p))
            .OrderBy(e => e.Rel, StringComparer.Ordinal)
            .ToList();
        using var sha = SHA256.Create();
        foreach (var e in entries)
        {
            // The name and a line feed go before the content, so moving bytes between files
            // changes the hash.
            var name = Encoding.UTF8.GetBytes(e.Rel + "\n");
            byte[] content = File.ReadAllBytes(e.Path);
            sha.TransformBlock(name, 0, name.Length, null, 0);
            sha.TransformBlock(content, 0, content.Length, null, 0);
        }
        // Finalizing with an empty block is needed before Hash can be read; with no files, the
        // result is the hash of empty input.
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // Twelve hex digits equal 48 bits. That is enough to compare installs, but it is no
        // integrity guarantee.
        return Convert.ToHexString(sha.Hash!)[..12];
    }
}
