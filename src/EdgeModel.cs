using System.Globalization;
using System.Text.Json;
using CustomBuildings.Shared;
using UnityEngine;

namespace CustomBuildings;

/// <summary>
/// City-edge tiles can carry a model of their own. The game's wall model is switched off
/// (unless the pack asks to keep it) and a model read from the pack's .obj/.mtl files is hung
/// on the piece's transform, with its own materials and colliders.
///
/// The .obj is parsed by hand so that faces can be split per material and collision-only
/// parts can be told apart from the visible ones.
///
/// `Apply` is given the piece when the city is built and on every later visual refresh; its first
/// call swaps the model, later ones find it done and leave it alone. `Clear` forgets that, so a
/// refresh can start over.
/// </summary>
internal static class EdgeModel
{
    private static readonly Dictionary<string, List<Part>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Pieces already given their own model (by native pointer) - a visual refresh mustn't
    /// stack a second copy on top of what's already built.</summary>
    private static readonly HashSet<IntPtr> Done = new();

    /// <summary>Whether a piece's edge definition comes with a model of its own.</summary>
    internal static bool HasOwnModel(NewBuilding piece)
    {
        if (piece?.preset == null) return false;
        return EdgePieces.Ours.TryGetValue(piece.preset.presetName, out var def) && def.Edge?.Model != null;
    }

    /// <summary>
    /// Swap in the piece's own model. Unless the pack keeps the game's wall, the game's
    /// renderers and solid colliders on the piece are switched off, and the model read
    /// from the pack's `model` folder is parented under the wall's node so it follows the
    /// tile. Parts whose object name starts with `collision` become colliders only; if
    /// there are none, the visible parts get colliders instead.
    ///
    /// Done once per piece; a visual refresh finds it done and leaves it.
    /// </summary>
    internal static bool Apply(NewBuilding piece, EdgePieceDef def, string dir)
    {
        var m = def.Model;
        // The Done check makes this run once per piece pointer. It only goes on the list after a
        // model has been built, so an early return that keeps the game's wall lets a later refresh
        // try again.
        if (m == null || piece == null || Done.Contains(piece.Pointer)) return false;
        var modelDir = Path.Combine(dir, "model");
        var obj = Path.Combine(modelDir, m.Obj ?? "model.obj");
        if (!File.Exists(obj)) { Plugin.L.LogWarning($"[edge] {def.Id}: its model {obj} is missing; keeping the game's wall"); return false; }

        // Parsed parts are cached by file path, case-insensitively, for the whole session. A
        // changed .obj is only read again after a restart. Every call still builds fresh meshes
        // from the cached lists.
        if (!Cache.TryGetValue(obj, out var parts))
        {
            parts = ReadObj(obj, m);
            Cache[obj] = parts;
        }
        if (parts.Count == 0) { Plugin.L.LogWarning($"[edge] {def.Id}: its model has no faces"); return false; }

        var mats = ReadMtl(Path.Combine(modelDir, m.Mtl ?? "model.mtl"));

        // Where the model goes: under the scene node the game's wall lives on, so it follows
        // the tile. The node's name starts with the prefab's name (instances get a suffix),
        // so match by prefix.
        Transform spot = null;
        var baseName = piece.preset.prefab != null ? piece.preset.prefab.name : null;
        // Only the first child whose name starts with the prefab's name is used. After that come
        // buildingModelBase and then the piece itself.
        for (var c = 0; c < piece.transform.childCount && spot == null; c++)
        {
            var child = piece.transform.GetChild(c);
            if (baseName != null && child.name.StartsWith(baseName, StringComparison.Ordinal)) spot = child;
        }
        if (spot == null && piece.buildingModelBase != null) spot = piece.buildingModelBase.transform;
        if (spot == null) spot = piece.transform;

        // The first renderer that has a material provides the template material, the layer and the
        // renderer settings. It is read before the game's wall is hidden, and this search includes
        // inactive children.
        var gameRenderer = spot.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(r => r != null && r.sharedMaterial != null);
        var templateMaterial = gameRenderer?.sharedMaterial;
        var layer = gameRenderer != null ? gameRenderer.gameObject.layer : spot.gameObject.layer;

        // Take the game's own wall off the piece. LOD groups go first or the LOD system
        // re-enables the renderers as the camera moves.
        var hiddenRenderers = 0;
        var hiddenColliders = 0;
        if (!m.KeepGameWall)
        {
            foreach (var lg in piece.GetComponentsInChildren<LODGroup>(true)) lg.enabled = false;
            foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) { r.enabled = false; hiddenRenderers++; }
            // Only solid colliders are switched off. Triggers stay on, so the game's trigger
            // volumes on the piece keep working.
            foreach (var col in piece.GetComponentsInChildren<Collider>(true))
                if (col.enabled && !col.isTrigger) { col.enabled = false; hiddenColliders++; }
        }

        // The model goes under the spot, at its origin.
        var go = new GameObject(def.Id + "_OwnModel");
        go.transform.SetParent(spot, false);
        go.layer = layer;

        var renderMats = new Dictionary<string, Material>();
        var triangles = 0;
        foreach (var part in parts)
        {
            var node = new GameObject(part.CollisionOnly ? "Collision" : part.Material);
            node.transform.SetParent(go.transform, false);
            node.layer = layer;
            var mesh = BuildMesh(part, def.Id + "_" + part.Material);
            triangles += part.Tris.Count / 3;

            if (!part.CollisionOnly)
            {
                node.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = node.AddComponent<MeshRenderer>();
                // A material is made once per material name for each piece and shared by all parts
                // that use that name.
                if (!renderMats.TryGetValue(part.Material, out var partMaterial))
                    renderMats[part.Material] = partMaterial = MakeMaterial(templateMaterial, mats, part.Material, modelDir, def.Id);
                if (partMaterial != null) mr.sharedMaterial = partMaterial;
                if (gameRenderer != null) ExteriorLoader.CopyRendererSettings(gameRenderer, mr);
            }
            // When the model has collision-only parts, the visible parts get no colliders.
            // Otherwise every visible part gets a collider of its own mesh, so the piece is still
            // walkable.
            var hasCollisionParts = parts.Any(q => q.CollisionOnly);
            if (part.CollisionOnly || !hasCollisionParts)
            {
                // Building a MeshCollider can throw on a mesh it can't use. That failure is only
                // logged in verbose mode, and the visible mesh is kept.
                try { node.AddComponent<MeshCollider>().sharedMesh = mesh; }
                catch (Exception e) { Plugin.Verbose($"[edge] {def.Id}: collider: {e.Message}"); }
            }
        }
        // Colliders are synced right away so physics sees them on the same frame, not after the
        // next simulation step.
        Physics.SyncTransforms();
        PierBuilder.AddRescue(def.Id, spot.TransformPoint(new Vector3(0f, 1.2f, 12.5f)));
        Done.Add(piece.Pointer);
        Plugin.L.LogInfo($"[edge] {def.Id} on tile {piece.cityTile?.cityCoord}: own model in ({parts.Count} parts, {triangles} triangles); " +
            (m.KeepGameWall ? "the game's wall stays" : $"game's wall hidden ({hiddenRenderers} renderers, {hiddenColliders} colliders)"));
        return true;
    }

    /// <summary>Drop the per-piece record (a full city rebuild starts every piece over).</summary>
    internal static void Clear() => Done.Clear();

    // ---- OBJ -------------------------------------------------------------------------------

    private sealed class Part
    {
        public string Material = "";
        public bool CollisionOnly;
        public readonly List<Vector3> V = new();
        public readonly List<Vector3> N = new();
        public readonly List<Vector2> Uv = new();
        public readonly List<int> Tris = new();
        public readonly Dictionary<(int, int, int), int> Map = new();
    }

    private static List<Part> ReadObj(string path, EdgeModelInfo info)
    {
        var inv = CultureInfo.InvariantCulture;
        var pos = new List<Vector3>();
        var uvs = new List<Vector2>();
        var nrm = new List<Vector3>();
        var parts = new Dictionary<(string, bool), Part>();
        string mat = "", obj = "";

        // Mirror on X, optionally swap Y and Z (Z-up exports), and scale positions.
        float k = info.Scale > 0 ? info.Scale : 1f;
        Vector3 Fix(float x, float y, float z, bool scale)
        {
            // Negating X turns the file's right-handed coordinates into Unity's left-handed ones.
            // With SwapYZ, a Z-up point (1, 2, 3) becomes (-1, 3, -2). Normals pass through the
            // same mapping but are not scaled.
            var v = info.SwapYZ ? new Vector3(-x, z, -y) : new Vector3(-x, y, z);
            return scale ? v * k : v;
        }

        Part Cur()
        {
            // Every face whose current g/o name starts with "collision" goes into one collision
            // part, whatever its usemtl says. All other faces are grouped by material name, so
            // faces from different objects that share a material end up in one part.
            var col = obj.StartsWith("collision", StringComparison.OrdinalIgnoreCase);
            var key = (col ? "collision" : mat, col);
            if (!parts.TryGetValue(key, out var p)) parts[key] = p = new Part { Material = key.Item1, CollisionOnly = col };
            return p;
        }

        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length < 2 || line[0] == '#') continue;
            // Tokens are split on spaces only, so a line separated by tabs stays one token and is
            // skipped. A "v" or "vn" line with fewer than three numbers throws and stops the whole
            // read.
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (t[0])
            {
                case "g":
                case "o": obj = t.Length > 1 ? t[1] : ""; break;
                case "usemtl": mat = t.Length > 1 ? line.Substring(6).Trim() : ""; break;
                case "v": pos.Add(Fix(float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv), true)); break;
                case "vt": uvs.Add(new Vector2(float.Parse(t[1], inv), t.Length > 2 ? float.Parse(t[2], inv) : 0f)); break;
                case "vn": nrm.Add(Fix(float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv), false).normalized); break;
                case "f":
                    // Polygons fan out into triangles.
                    var cur = Cur();
                    var ids = new int[t.Length - 1];
                    for (var i = 1; i < t.Length; i++) ids[i - 1] = Vertex(cur, t[i], pos, uvs, nrm);
                    for (var i = 1; i + 1 < ids.Length; i++)
                    {
                        // Flipped, because the mirror on the way in reverses the winding.
                        cur.Tris.Add(ids[0]);
                        cur.Tris.Add(ids[i + 1]);
                        cur.Tris.Add(ids[i]);
                    }
                    break;
            }
        }
        // Parts that collected no triangles are dropped. Faces with fewer than three corners give
        // no triangles, so such a part yields nothing. If nothing is left, Apply logs it and
        // leaves the game's wall in place.
        return parts.Values.Where(p => p.Tris.Count > 0).ToList();
    }

    private static int Vertex(Part p, string token, List<Vector3> v, List<Vector2> vt, List<Vector3> vn)
    {
        // Entries are 1-based and negative entries count from the end.
        var f = token.Split('/');
        int Ix(int i, int count)
        {
            if (f.Length <= i || f[i].Length == 0) return -1;
            var n = int.Parse(f[i], CultureInfo.InvariantCulture);
            // OBJ indices start at 1 and negative ones count back from the end. With 10 positions,
            // "3" maps to 2 and "-1" maps to 9. A zero or out-of-range entry is not caught here
            // and fails at the list lookup in the caller.
            return n >= 0 ? n - 1 : count + n;
        }
        var key = (Ix(0, v.Count), Ix(1, vt.Count), Ix(2, vn.Count));
        // Re-using a triple that was already seen keeps faces that share corners joined, so
        // normals and UVs line up across them. Every part keeps its own map, so a shared corner is
        // copied once per part.
        if (p.Map.TryGetValue(key, out var idx)) return idx;
        idx = p.V.Count;
        p.V.Add(v[key.Item1]);
        p.Uv.Add(key.Item2 >= 0 ? vt[key.Item2] : Vector2.zero);
        p.N.Add(key.Item3 >= 0 ? vn[key.Item3] : Vector3.zero);
        p.Map[key] = idx;
        return idx;
    }

    // ---- materials ---------------------------------------------------------------------------

    private static Dictionary<string, (string Texture, Color Color)> ReadMtl(string path)
    {
        var mtl = new Dictionary<string, (string, Color)>(StringComparer.Ordinal);
        if (!File.Exists(path)) return mtl;
        var inv = CultureInfo.InvariantCulture;
        string name = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 2) continue;
            // The name is taken from the rest of the line, so a material name with spaces still
            // matches. Substring(7) skips "newmtl" and the space after it, and Substring(6) does
            // the same for "map_Kd".
            if (t[0] == "newmtl") { name = line.Substring(7).Trim(); mtl[name] = (null, Color.white); }
            else if (name != null && t[0] == "map_Kd") mtl[name] = (line.Substring(6).Trim(), mtl[name].Item2);
            else if (name != null && t[0] == "Kd" && t.Length >= 4)
                mtl[name] = (mtl[name].Item1, new Color(float.Parse(t[1], inv), float.Parse(t[2], inv), float.Parse(t[3], inv)));
        }
        return mtl;
    }

    private static Material MakeMaterial(Material src, Dictionary<string, (string Texture, Color Color)> mats,
        string name, string folder, string id)
    {
        // The game's material is copied so its shader and settings carry over. If no such material
        // was found, an HDRP/Lit material is made instead. If that shader can't be found either,
        // the part is drawn with no material assigned.
        var mtl = src != null ? new Material(src) : (Shader.Find("HDRP/Lit") is { } s ? new Material(s) : null);
        if (mtl == null) return null;
        mtl.name = id + "_" + name;

        mats.TryGetValue(name, out var entry);
        Texture2D tex = null;
        if (!string.IsNullOrEmpty(entry.Texture))
        {
            try { tex = ExteriorLoader.Texture(folder, entry.Texture, false, true); }
            catch (Exception e) { Plugin.L.LogWarning($"[edge] {id}: texture {entry.Texture}: {e.Message}"); }
        }
        // Every known texture slot is set, even when the texture is null. That clears whatever the
        // copied game material had in those slots.
        foreach (var prop in new[] { "_BaseColorMap", "_MainTex", "_BaseMap" })
            try { if (mtl.HasProperty(prop)) mtl.SetTexture(prop, tex); } catch { }
        // A loaded texture gets a white tint so its colours show unchanged. Without a texture, the
        // Kd colour is used, and white when Kd is missing or all zero.
        var color = tex != null ? Color.white : (entry.Color == default ? Color.white : entry.Color);
        foreach (var prop in new[] { "_BaseColor", "_Color" })
            try { if (mtl.HasProperty(prop)) mtl.SetColor(prop, color); } catch { }
        ExteriorLoader.CleanMaterial(mtl, id);
        ExteriorLoader.MakeMatt(mtl);
        mtl.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mtl;
    }

    private static Mesh BuildMesh(Part p, string name)
    {
        var mesh = new Mesh { name = name };
        // Meshes above 65000 vertices switch to 32-bit indices, because the default 16-bit index
        // format tops out at 65535. Each distinct v/vt/vn triple becomes its own vertex, so a part
        // can cross the limit with far fewer than 65000 positions.
        if (p.V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        var v = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(p.V.Count);
        for (var i = 0; i < p.V.Count; i++) v[i] = p.V[i];
        mesh.vertices = v;
        var uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(p.Uv.Count);
        for (var i = 0; i < p.Uv.Count; i++) uv[i] = p.Uv[i];
        mesh.uv = uv;
        // The other UV channels get the same coordinates, for shaders that sample them.
        try { mesh.uv2 = uv; mesh.uv3 = uv; mesh.uv4 = uv; } catch { }
        var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(p.Tris.Count);
        for (var i = 0; i < p.Tris.Count; i++) tris[i] = p.Tris[i];
        mesh.triangles = tris;
        // File normals are used only when at least one part vertex has one. If the file has no
        // normals, they are recalculated from the triangles.
        if (p.N.Count == p.V.Count && p.N.Any(n => n != Vector3.zero))
        {
            var nm = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(p.N.Count);
            for (var i = 0; i < p.N.Count; i++) nm[i] = p.N[i];
            mesh.normals = nm;
        }
        else mesh.RecalculateNormals();
        try { mesh.RecalculateTangents(); } catch { }
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }
}
