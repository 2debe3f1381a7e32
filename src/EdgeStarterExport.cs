using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using BepInEx.Logging;
using CustomBuildings.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CustomBuildings;

/// <summary>
/// the "Export for Blender" feature for EDGE pieces: writes the starter wall exactly as it stands in-game (the game's
/// own mesh with X flipped + its decorations; the starter pier model when the piece has one + its collision, each in its
/// own object groups) to CustomBuildings/Export/edge/&lt;id&gt;/, next to a small model-free starter.json pinning the game +
/// plugin version + the starter's config (so the editor can check the folder still is what it wants it to be).
/// Skipped when that folder's model+config already match this game/plugin version (so the slow re-export
/// doesn't run every level load).
/// </summary>
internal static class EdgeStarterExport
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Editor-facing config this folder's model was made against (a different one means ignore it).</summary>
    private sealed class Stamp
    {
        public string GameVersion { get; set; } = "";
        public string Plugin { get; set; } = "";
        public string Pier { get; set; } = "";   // the def's pier config, for context
    }

    /// <summary>Keys already visited this run (the per-piece exports are per-preset, applied once per level load).</summary>
    private static readonly HashSet<string> DoneThisRun = new(StringComparer.OrdinalIgnoreCase);

    internal static void Export(NewBuilding piece, EdgePieceDef def, GameObject pier)
    {
        if (piece == null || def == null || DoneThisRun.Contains(def.Id))
            return;
        string outDir = Path.Combine(Plugin.ModDir, "Export", "edge", Safe(def.Id));

        var meta = new Stamp
        {
            GameVersion = Application.version,
            Plugin = Plugin.Version,
            Pier = def.Pier == null ? "" : JsonSerializer.Serialize(def.Pier, Json.Options)
        };
        string stampPath = Path.Combine(outDir, "starter.json");
        try
        {
            // The export counts as current only when both the stamp and the model exist and game
            // version, plugin version and pier config all match; any difference triggers a full
            // rewrite.
            if (File.Exists(stampPath) && File.Exists(Path.Combine(outDir, "model.obj")))
            {
                var existing = JsonSerializer.Deserialize<Stamp>(File.ReadAllText(stampPath), Json.Options);
                if (existing != null && existing.GameVersion == meta.GameVersion && existing.Plugin == meta.Plugin && existing.Pier == meta.Pier)
                {
                    // Marked done so later pieces with the same id in this load skip even the file
                    // check.
                    DoneThisRun.Add(def.Id);
                    return;
                }
            }
        }
        catch { /* unreadable stamp → just redo */ }

        // the starter geometry as the game built it: the preset prefab's own instance (walls + their decorations)
        Transform geom = null;
        string prefabName = piece.preset.prefab != null ? piece.preset.prefab.name : null;
        for (int i = 0; i < piece.transform.childCount && geom == null; i++)
        {
            var c = piece.transform.GetChild(i);
            // Picks the first child whose name begins with the prefab name, since Unity instances
            // carry suffixes such as "(Clone)"; with no match the piece's own root is used.
            if (prefabName != null && c.name.StartsWith(prefabName, StringComparison.Ordinal))
                geom = c;
        }
        geom ??= piece.transform;

        // everything (walls and pier) is written in the geometry's own frame, X mirrored.
        Matrix4x4 toGeom = geom.worldToLocalMatrix;

        // which of the geometry's meshes are marked as distant LODs: those are left out.
        HashSet<nint> lodOut = ModelExporter.PickLods(geom.gameObject, new ModelInfo());

        var renderers = new List<MeshRenderer>();
        foreach (var r in geom.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Renderers are identified by their native pointer, because that is how the LOD set is
            // keyed. Hidden parts are left out, as the pier's are.
            if (r != null && r.gameObject.activeInHierarchy && !lodOut.Contains(r.Pointer)) renderers.Add(r);
        }
        if (pier != null)
            renderers.AddRange(pier.GetComponentsInChildren<MeshRenderer>(true).Where(r => r != null && r.gameObject.activeInHierarchy));

        Directory.CreateDirectory(outDir);
        // Clears old files so textures from a previous export with different names don't linger.
        foreach (var old in Directory.GetFiles(outDir))
            File.Delete(old);

        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.AppendLine($"# {def.Id} as it stands in Shadows of Doubt {Application.version} (the game's wall + the starter pier), "
            + $"CustomBuildings {Plugin.Version}");
        obj.AppendLine("# Frame: the wall piece's own model space, X mirrored (see README-wall-piece.txt). Don't move the whole thing.");
        obj.AppendLine("mtllib model.mtl");

        var names = new Dictionary<nint, string>();
        var tex = new Dictionary<nint, string>();
        var info = new ModelInfo();
        int vOff = 1, tOff = 1, nOff = 1, objs = 0, tris = 0;
        foreach (var r in renderers)
        {
            var filter = r.GetComponent<MeshFilter>();
            var mesh = filter?.sharedMesh;
            if (mesh == null) continue;
            ModelExporter.MeshData md;
            try { md = ModelExporter.ReadMesh(mesh); }
            catch { continue; }
            if (md == null || md.Pos.Length == 0) continue;
            bool isPier = pier != null && r.transform.IsChildOf(pier.transform);
            // Maps mesh space to the geometry's frame, so pier parts outside the prefab land where
            // they stand relative to the wall.
            Matrix4x4 m = toGeom * r.transform.localToWorldMatrix;

            obj.AppendLine($"o {(isPier ? "Pier_" : "Wall_")}{Clean(r.gameObject.name)}_{objs}");
            objs++;
            foreach (var lv in md.Pos)
            {
                var w = m.MultiplyPoint3x4(lv);
                // X is negated to mirror into the editor's frame; the normals below and the
                // collision vertices get the same flip, so the model stays consistent.
                obj.Append("v ").Append(F(-w.x)).Append(' ').Append(F(w.y)).Append(' ').Append(F(w.z)).Append('\n');
            }
            // UVs and normals are written only when they match the vertex count one to one, since
            // faces reuse the position's local index for them.
            bool hasU = md.Uv != null && md.Uv.Length == md.Pos.Length;
            bool hasN = md.Nrm != null && md.Nrm.Length == md.Pos.Length;
            if (hasU) foreach (var t in md.Uv) { obj.Append("vt ").Append(F(t.x)).Append(' ').Append(F(t.y)).Append('\n'); }
            if (hasN) foreach (var n in md.Nrm)
            {
                var w = m.MultiplyVector(n).normalized;
                // Normals use MultiplyVector, so translation is ignored; they are renormalized
                // because a scaled transform changes their length. X is negated like the
                // positions.
                obj.Append("vn ").Append(F(-w.x)).Append(' ').Append(F(w.y)).Append(' ').Append(F(w.z)).Append('\n');
            }
            var mats = r.sharedMaterials;
            for (int s = 0; s < md.Tris.Count; s++)
            {
                // Submesh s takes material s; extra submeshes beyond the material list fall back
                // to the first material.
                var mat = s < mats.Length ? mats[s] : r.sharedMaterial;
                obj.AppendLine($"usemtl {MaterialName(mat, outDir, mtl, names, tex, info)}");
                var t = md.Tris[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    obj.Append('f');
                    // Winding is reversed (0,2,1) because negating X flips handedness; without the
                    // swap, faces would point inward once mirrored.
                    foreach (int k in new[] { t[i], t[i + 2], t[i + 1] })
                    {
                        // OBJ indices are 1-based and global to the file, so each object's local
                        // index k is shifted by vOff, the count of vertices written so far plus
                        // one; UVs and normals by tOff and nOff, their own counts, since an
                        // earlier object may have written none.
                        obj.Append(' ').Append(vOff + k);
                        // With normals but no UVs this writes "i//n", the OBJ form for an empty
                        // texture slot.
                        if (hasU | hasN) { obj.Append('/').Append(hasU ? (tOff + k).ToString(Inv) : ""); }
                        if (hasN) obj.Append('/').Append(nOff + k);
                    }
                    obj.Append('\n');
                    tris++;
                }
            }
            vOff += md.Pos.Length;
            if (hasU) tOff += md.Pos.Length;
            if (hasN) nOff += md.Pos.Length;
        }
        // Returns before writing anything, so the stamp stays absent and the next load tries
        // again; the folder has already been emptied by then.
        if (objs == 0)
        {
            Plugin.L.LogInfo($"[edge] {def.Id}: nothing readable to write as the starter model");
            return;
        }

        // the collision shapes of the wall and the pier; pink in the editor.
        int cols = 0;
        var colliders = geom.GetComponentsInChildren<Collider>(true).ToList();
        if (pier != null) colliders.AddRange(pier.GetComponentsInChildren<Collider>(true));
        foreach (var col in colliders)
        {
            // Disabled, trigger and inactive colliders are left out, since they don't block
            // movement.
            if (col == null || !col.enabled || col.isTrigger || !col.gameObject.activeInHierarchy) continue;
            var world = new List<Vector3>();
            var box = col.TryCast<BoxCollider>();
            var mesh = col.TryCast<MeshCollider>();
            if (box != null)
            {
                world.AddRange(BoxTriangles(box));
            }
            else if (mesh?.sharedMesh != null)
            {
                ModelExporter.MeshData md;
                try { md = ModelExporter.ReadMesh(mesh.sharedMesh); } catch { continue; }
                var m = mesh.transform.localToWorldMatrix;
                foreach (var tri in md.Tris)
                    for (int i = 0; i + 2 < tri.Length; i += 3)
                    {
                        world.Add(m.MultiplyPoint3x4(md.Pos[tri[i]]));
                        world.Add(m.MultiplyPoint3x4(md.Pos[tri[i + 1]]));
                        world.Add(m.MultiplyPoint3x4(md.Pos[tri[i + 2]]));
                    }
            }
            if (world.Count == 0) continue;
            obj.AppendLine($"o collision_{cols++}");
            obj.AppendLine("usemtl collision");
            foreach (var w in world)
            {
                // Collider vertices are gathered in world space, then brought into the same
                // geometry frame and mirror as the visible meshes.
                var l = toGeom.MultiplyPoint3x4(w);
                obj.Append("v ").Append(F(-l.x)).Append(' ').Append(F(l.y)).Append(' ').Append(F(l.z)).Append('\n');
            }
            for (int i = 0; i + 2 < world.Count; i += 3)
                obj.Append("f ").Append(vOff + i).Append(' ').Append(vOff + i + 2).Append(' ').Append(vOff + i + 1).Append('\n');
            vOff += world.Count;
        }
        mtl.AppendLine("newmtl collision");
        mtl.AppendLine("Kd 1 0 1");
        mtl.AppendLine();

        File.WriteAllText(Path.Combine(outDir, "model.obj"), obj.ToString());
        File.WriteAllText(Path.Combine(outDir, "model.mtl"), mtl.ToString());
        // The stamp is written last, so a failure partway through leaves no stamp and the next
        // load redoes the export.
        File.WriteAllText(stampPath, JsonSerializer.Serialize(meta, Json.Options));
        DoneThisRun.Add(def.Id);
        Plugin.L.LogInfo($"[edge] {def.Id}: wrote it as it stands (wall + {(pier != null ? "pier" : "no pier")}, {objs} parts, {tris} triangles) "
            + $"to {outDir} for the editor's Export for Blender" + (info.Warnings.Count > 0 ? " (" + string.Join("; ", info.Warnings) + ")" : ""));
    }

    /// <summary>one MTL entry (Kd + map_Kd for the main texture) for the material; cached by Unity object + by texture.</summary>
    private static string MaterialName(Material mat, string outDir, StringBuilder mtl,
        Dictionary<nint, string> names, Dictionary<nint, string> tex, ModelInfo info)
    {
        if (mat == null) return "none";
        // Each material is written once per export; later uses return the cached name, and the
        // count suffix keeps names unique when materials share a name.
        if (names.TryGetValue(mat.Pointer, out var name)) return name;
        name = $"{Clean(mat.name)}_{names.Count}";
        names[mat.Pointer] = name;
        mtl.AppendLine($"newmtl {name}");
        var texture = ModelExporter.MainTexture(mat);
        // Textures are capped at 2048; the tex map lets materials that share a texture reuse one
        // file.
        string path = texture != null ? ModelExporter.SaveTexture(texture, outDir, Clean(texture.name) + "_" + tex.Count, 2048, tex, info) : null;
        Color c = Color.white;
        try
        {
            // Tries the URP base colour first, then the legacy colour; white is kept if neither is
            // present or reading fails.
            if (mat.HasProperty("_BaseColor")) c = mat.GetColor("_BaseColor");
            else if (mat.HasProperty("_Color")) c = mat.GetColor("_Color");
        }
        catch { }
        mtl.AppendLine($"Kd {F(c.r)} {F(c.g)} {F(c.b)}");
        if (path != null) mtl.AppendLine($"map_Kd {path}");
        mtl.AppendLine();
        return name;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point regardless of locale; at most five decimals, so
    /// 0.123456 becomes "0.12346".
    /// </summary>
    private static string F(float f) => f.ToString("0.#####", Inv);

    /// <summary>the 12 triangles of a box collider, outward wound, in world space.</summary>
    private static IEnumerable<Vector3> BoxTriangles(BoxCollider b)
    {
        var m = b.transform.localToWorldMatrix;
        var c = b.center;
        var h = b.size * 0.5f;
        var centerW = m.MultiplyPoint3x4(c);
        var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
        var tris = new List<Vector3>();
        for (int a = 0; a < 3; a++)
            foreach (var sign in new[] { 1f, -1f })
            {
                var n = axes[a] * sign;
                var U = axes[(a + 1) % 3];
                var V = axes[(a + 2) % 3];
                Vector3 P(float su, float sv) => m.MultiplyPoint3x4(c + Vector3.Scale(n + U * su + V * sv, h));
                var quad = new[] { P(-1, -1), P(1, -1), P(1, 1), P(-1, 1) };
                var faceCenter = (quad[0] + quad[2]) * 0.5f;
                // Flips the quad when its normal points toward the box centre, so every face winds
                // outward whatever the transform's scale signs are.
                if (Vector3.Dot(Vector3.Cross(quad[1] - quad[0], quad[2] - quad[0]), faceCenter - centerW) < 0)
                    Array.Reverse(quad);
                tris.AddRange(new[] { quad[0], quad[1], quad[2], quad[0], quad[2], quad[3] });
            }
        return tris;
    }

    private static string Clean(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s ?? "")
            sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
        // An empty or null name becomes "part", so OBJ and MTL names are never blank.
        return sb.Length == 0 ? "part" : sb.ToString();
    }

    private static string Safe(string id)
    {
        // Replaces only characters invalid in file names; an id of ".." would pass through
        // unchanged.
        foreach (char c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
        return id;
    }
}
