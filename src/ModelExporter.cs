using System.Globalization;
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Json = CustomBuildings.Shared.Json;
using ModelInfo = CustomBuildings.Shared.ModelInfo;
using ModelPart = CustomBuildings.Shared.ModelPart;
using ModPaths = CustomBuildings.Shared.ModPaths;

namespace CustomBuildings;

/// <summary>
/// Writes the game's own building models (exported models/&lt;preset&gt;/) as .obj/.mtl files with their textures and a model.json summary,
/// for the editor's 3D preview. The mod's own buildings are skipped.
/// </summary>
internal static class ModelExporter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void ExportAll(string exportDir)
    {
        var loader = AssetLoader.Instance;
        if (loader?.allBuildingData == null)
            return;
        var modelsDir = Path.Combine(exportDir, ModPaths.ModelsDir);
        Directory.CreateDirectory(modelsDir);
        // The texture size limit is clamped to 64–4096, with 1024 when the setting is absent.
        var maxTex = Math.Clamp(Plugin.ModelTextureMaxSize?.Value ?? 1024, 64, 4096);
        var exported = 0;
        var skipped = 0;
        var failed = 0;
        foreach (var preset in loader.allBuildingData)
        {
            if (preset == null || preset.prefab == null)
                continue;
            var name = string.IsNullOrEmpty(preset.presetName) ? preset.name : preset.presetName;
            // the mod's own buildings aren't exported
            if (ContentLoader.IsOurBuilding(name))
                continue;
            var outDir = Path.Combine(modelsDir, ModPaths.ModelFolder(name));
            // When the preset has a boundary, an export counts as current only if it was made with
            // one LOD per group.
            if (AlreadyExported(outDir, preset.boundary))
            {
                skipped++;
                continue;
            }
            // a failed export is recorded with the game version and the export format, and isn't tried again until either of them changes
            var failMarker = Path.Combine(outDir, "export-failed.txt");
            if (File.Exists(failMarker))
            {
                var content = File.ReadAllText(failMarker).Trim();
                // The marker only suppresses a retry if it matches this game version and format 3,
                // and the preset has no boundary. Boundary presets are always tried again. The
                // text must stay identical to what is written in the catch below.
                if (content == $"{Application.version}|{ModelInfo.CurrentExportFormat}" && !preset.boundary)
                {
                    skipped++;
                    continue;
                }
            }
            try
            {
                ExportOne(preset, name, outDir, maxTex);
                exported++;
            }
            catch (Exception e)
            {
                failed++;
                Plugin.L.LogWarning($"Model export of {name} failed: {e.Message} (the editor's 3D preview has no model for it; "
                    + "this isn't tried again until the game updates)");
                try
                {
                    Directory.CreateDirectory(outDir);
                    // This is best effort. If the marker can't be written, the export is simply
                    // tried again next run.
                    File.WriteAllText(failMarker, $"{Application.version}|{ModelInfo.CurrentExportFormat}");
                }
                catch
                {
                }
            }
        }
        Plugin.L.LogInfo($"Building models: exported {exported}, already up to date {skipped}, failed {failed} ({modelsDir}).");
    }

    private static bool AlreadyExported(string outDir, bool needOneLod = false)
    {
        var jsonPath = Path.Combine(outDir, ModPaths.ModelInfoFile);
        if (!File.Exists(jsonPath))
            return false;
        try
        {
            var info = JsonSerializer.Deserialize<ModelInfo>(File.ReadAllText(jsonPath), Json.Options);
            // An export is reused only if its model.json parses, matches the running game version
            // and format 3, and lists at least one part. Any read or parse error means it is
            // exported again.
            return info != null && info.GameVersion == Application.version && info.ExportFormat == ModelInfo.CurrentExportFormat
                && info.Parts.Count > 0 && (!needOneLod || info.OneLod);
        }
        catch
        {
            return false;
        }
    }

    private static void ExportOne(BuildingPreset bp, string name, string outDir, int maxTex)
    {
        Directory.CreateDirectory(outDir);
        var info = new ModelInfo
        {
            Preset = name,
            GameVersion = Application.version,
            ExportFormat = ModelInfo.CurrentExportFormat,
            FloorCount = bp.floorCount,
            MeshHeight = bp.meshHeight,
            BuildingHeight = bp.buildingHeight,
        };
        var root = bp.prefab.transform;    // the prefab root's space
        var obj = new StringBuilder();
        var mtl = new StringBuilder();
        obj.AppendLine($"# {name} from Shadows of Doubt {Application.version}, exported by CustomBuildings");
        obj.AppendLine("mtllib model.mtl");
        // one material (and one copy of the texture) per texture, so a texture shared by several meshes is written only once
        var imageCache = new Dictionary<nint, string>();
        var matCache = new Dictionary<string, string>();
        var min = new System.Numerics.Vector3(float.MaxValue);
        var max = new System.Numerics.Vector3(float.MinValue);
        // OBJ indices are 1-based and global across the file. After a part with 24 vertices, the
        // next part's vertex 0 is written as index 25.
        var vBase = 1;
        var tBase = 1;
        var nBase = 1;
        var objCount = 0;
        // for every LOD group only one detail level is exported (the most detailed readable one)
        var hidden = PickLods(bp.prefab, info);
        foreach (var mf in bp.prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            var mesh = mf.sharedMesh;
            var go = mf.gameObject;
            var mr = go.GetComponent<MeshRenderer>();
            if (mesh == null || mr == null || hidden.Contains(mr.Pointer))
                continue;
            MeshData data;
            try { data = ReadMesh(mesh); }
            catch (Exception e)
            {
                info.Warnings.Add($"{go.name}: couldn't read mesh ({e.Message})");
                continue;
            }
            if (data == null || data.Pos.Length == 0)
                continue;
            // parts named "Base" are the building's base slab
            var isBase = go.name.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0;
            var toWorld = mf.transform.localToWorldMatrix;   // renderer's space -…
            var toRoot = root.worldToLocalMatrix;            // … back to the prefab root, then mirrored on X
            var objName = Safe(go.name) + "_" + objCount++;
            obj.AppendLine("o " + objName);
            foreach (var v in data.Pos)
            {
                // The point goes from mesh space to world space, then back into the prefab root's
                // space. X is negated when written and in the bounds, so min/max describe the
                // mirrored model that is actually in the file.
                var tw = toRoot.MultiplyPoint3x4(toWorld.MultiplyPoint3x4(v));
                obj.Append("v ").Append(F(-tw.x)).Append(' ').Append(F(tw.y)).Append(' ').Append(F(tw.z)).Append('\n');
                min = System.Numerics.Vector3.Min(min, new System.Numerics.Vector3(-tw.x, tw.y, tw.z));
                max = System.Numerics.Vector3.Max(max, new System.Numerics.Vector3(-tw.x, tw.y, tw.z));
            }
            // UVs and normals are written only when there is exactly one per position. Otherwise
            // the face's local index would point past or into the wrong entries.
            var hasUv = data.Uv != null && data.Uv.Length == data.Pos.Length;
            if (hasUv)
                foreach (var uv in data.Uv!)
                    obj.Append("vt ").Append(F(uv.x)).Append(' ').Append(F(uv.y)).Append('\n');
            var hasN = data.Nrm != null && data.Nrm.Length == data.Pos.Length;
            if (hasN)
                foreach (var n in data.Nrm!)
                {
                    var tn = toRoot.MultiplyVector(toWorld.MultiplyVector(n));
                    var len = MathF.Sqrt(tn.x * tn.x + tn.y * tn.y + tn.z * tn.z);
                    // A zero-length normal is divided by 1 instead, so it is written as zeros
                    // rather than NaN.
                    if (len < 1e-8f)
                        len = 1f;
                    obj.Append("vn ").Append(F(-tn.x / len)).Append(' ').Append(F(tn.y / len)).Append(' ').Append(F(tn.z / len)).Append('\n');
                }
            var mats = mr.sharedMaterials;
            var tris = 0;
            for (var si = 0; si < data.Tris.Count; si++)
            {
                // A submesh beyond the renderer's material count reuses the last material. For
                // example, 3 submeshes with 2 materials give materials 0, 1, 1.
                var mat = mats != null && mats.Length > 0 ? mats[Math.Min(si, mats.Length - 1)] : null;
                // the base slab uses the preset's own texture and lit emission map; other parts use their material's main texture
                var tex = isBase && bp.tex != null ? bp.tex : MainTexture(mat);
                var mapKd = SaveTexture(tex, outDir, $"tex{imageCache.Count}", maxTex, imageCache, info);
                var mapKe = isBase ? SaveTexture(bp.emissionMapLit, outDir, $"lit{imageCache.Count}", maxTex, imageCache, info) : null;
                // The material key is the pair of file names, so two meshes with the same diffuse
                // and emission files share one newmtl entry. A failed texture gives null, which
                // keys as an empty part.
                var key = mapKd + "|" + mapKe;
                if (!matCache.TryGetValue(key, out var matName))
                {
                    matName = $"m{matCache.Count}";
                    matCache[key] = matName;
                    mtl.AppendLine($"newmtl {matName}");
                    mtl.AppendLine("Kd 1 1 1");
                    if (mapKd != null)
                        mtl.AppendLine($"map_Kd {mapKd}");
                    if (mapKe != null)
                        mtl.AppendLine($"map_Ke {mapKe}");
                    mtl.AppendLine();
                }
                obj.AppendLine($"usemtl {matName}");
                var ti = data.Tris[si];
                for (var i = 0; i + 2 < ti.Length; i += 3)
                {
                    // Mirroring the coordinates flips the handedness, so each face is written in the opposite winding order
                    // to keep it front-facing.
                    obj.Append('f');
                    // The order 0,2,1 reverses each triangle's winding. Without it, the X mirror
                    // would turn every face inside out in the editor's preview.
                    foreach (var k in new[] { ti[i], ti[i + 2], ti[i + 1] })
                    {
                        obj.Append(' ').Append(vBase + k);
                        // The OBJ face syntax is v, v/vt, v//vn or v/vt/vn. The empty slot keeps
                        // "v//vn" when only normals exist. UV and normal indices count from their
                        // own bases, since an earlier part may have written none.
                        if (hasUv || hasN)
                            obj.Append('/').Append(hasUv ? (tBase + k).ToString(Inv) : "");
                        if (hasN)
                            obj.Append('/').Append(nBase + k);
                    }
                    obj.Append('\n');
                    tris++;
                }
            }
            // This must be advanced after all of the part's faces are written, or later parts
            // would point at the wrong vertices.
            vBase += data.Pos.Length;
            if (hasUv) tBase += data.Pos.Length;
            if (hasN) nBase += data.Pos.Length;
            info.Parts.Add(new ModelPart { Name = objName, Vertices = data.Pos.Length, Triangles = tris, IsBase = isBase });
        }
        // A model with no parts is an error rather than an empty export. This gets it a fail
        // marker instead of a model.json that AlreadyExported would reject on every run.
        if (info.Parts.Count == 0)
        {
            var meshCount = bp.prefab.GetComponentsInChildren<MeshFilter>(true).Length;
            var skinnedCount = bp.prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            var warningsText = info.Warnings.Count > 0 ? " " + string.Join("; ", info.Warnings) : "";
            throw new Exception($"no readable meshes in the prefab ({meshCount} mesh filter(s), {skinnedCount} skinned mesh(es)).{warningsText}");
        }
        // The window and addon maps get a 4096 limit instead of maxTex, so their pixel layout
        // keeps full resolution where the texture allows.
        info.WindowMap = SaveTexture(bp.windowMap, outDir, "windowmap", 4096, imageCache, info);
        info.AddonMap = SaveTexture(bp.addonMap, outDir, "addonmap", 4096, imageCache, info);
        info.EmissionUnlit = SaveTexture(bp.emissionMapUnlit, outDir, "unlit", maxTex, imageCache, info);
        // per-storey window block counts for each side, plus the building's dimensions and attachment point counts
        try
        {
            if (bp.sortedWindows != null)
            {
                var storey = 0;
                foreach (var f in bp.sortedWindows)
                {
                    info.WindowSummary.Add($"storey {storey}: front {f.front?.Count ?? 0}, back {f.back?.Count ?? 0}, left {f.left?.Count ?? 0}, right {f.right?.Count ?? 0}");
                    // the first block of each side is described in detail for the first two storeys
                    if (storey < 2)
                        foreach (var (side, list) in new (string Name, Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVBlock>? Blocks)[]
                                     { ("front", f.front), ("back", f.back), ("left", f.left), ("right", f.right) })
                            if (list is { Count: > 0 })
                            {
                                var b = list[0];
                                info.WindowSummary.Add($"  {side}[0]: origin {b.originPixel} size {b.rectSize} centre {b.centrePixel} " +
                                                       $"left {b.localMeshPositionLeft} right {b.localMeshPositionRight} floor {b.floor} side {b.side} horizontal {b.horizonal}");
                            }
                    storey++;
                }
            }
            info.WindowSummary.Add($"floorCount {bp.floorCount}, meshHeight {bp.meshHeight}, buildingHeight {bp.buildingHeight}, " +
                                   $"captureMesh {(bp.captureMesh != null ? bp.captureMesh.name : "none")}, cable points {bp.cableLinkPoints?.Count ?? 0}, sign points {bp.sideSignPoints?.Count ?? 0}");
        }
        catch (Exception e)
        {
            info.Warnings.Add("window summary: " + e.Message);
        }
        info.Min = new[] { min.X, min.Y, min.Z };
        info.Max = new[] { max.X, max.Y, max.Z };

        // The files are written only after everything succeeded. model.json goes last, so an
        // export interrupted earlier leaves no model.json and is redone.
        File.WriteAllText(Path.Combine(outDir, ModPaths.ModelObjFile), obj.ToString());
        File.WriteAllText(Path.Combine(outDir, ModPaths.ModelMtlFile), mtl.ToString());
        File.WriteAllText(Path.Combine(outDir, ModPaths.ModelInfoFile), JsonSerializer.Serialize(info, Json.Options));
        Plugin.Verbose($"Exported model {name}: {info.Parts.Count} part(s), {vBase - 1} vertices");
    }

    /// <summary>Formats one number for the .obj, independent of the current culture.</summary>
    private static string F(float f) => f.ToString("0.#####", Inv);

    /// <summary>A material's main texture, or else the first of the usual texture properties that is set.</summary>
    internal static Texture? MainTexture(Material? mat)
    {
        if (mat == null)
            return null;
        try
        {
            if (mat.mainTexture != null)
                return mat.mainTexture;
            foreach (var p in new[] { "_MainTex", "_BaseMap", "_BaseColorMap", "_Albedo" })
                if (mat.HasProperty(p) && mat.GetTexture(p) != null)
                    return mat.GetTexture(p);
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Copies a texture into a plain .png, downscaled so the longest side is at most maxSize, and remembers that copy so the same texture is
    /// written at most once per model.
    /// </summary>
    internal static string? SaveTexture(Texture? tex, string outDir, string baseName, int maxSize, Dictionary<nint, string?> cache, ModelInfo info)
    {
        if (tex == null)
            return null;
        // Textures are cached by native pointer, including failures stored as null, so a texture
        // used by many meshes is converted and reported at most once.
        if (cache.TryGetValue(tex.Pointer, out var done))
            return done;
        var w = tex.width;
        var h = tex.height;
        if (w <= 0 || h <= 0)
            return null;
        // The scale never goes above 1, so small textures aren't enlarged. For example, 4096×2048
        // with a limit of 1024 gives 1024×512.
        var scale = Math.Min(1f, (float)maxSize / Math.Max(w, h));
        var tw = Math.Max(1, (int)(w * scale));
        var th = Math.Max(1, (int)(h * scale));

        var oldActive = RenderTexture.active;
        // Blitting into an sRGB ARGB32 render target and reading it back also works for compressed
        // or non-readable source textures.
        var tmp = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D? readable = null;
        try
        {
            Graphics.Blit(tex, tmp);
            RenderTexture.active = tmp;
            readable = new Texture2D(tw, th, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
            readable.Apply();
            var png = ImageConversion.EncodeToPNG(readable);
            var fileName = baseName + ".png";
            File.WriteAllBytes(Path.Combine(outDir, fileName), ToManaged(png));
            cache[tex.Pointer] = fileName;
            return fileName;
        }
        catch (Exception e)
        {
            info.Warnings.Add($"texture {tex.name}: {e.Message}");
            cache[tex.Pointer] = null;
            return null;
        }
        finally
        {
            // The previously active render target is restored and the temporaries are freed even
            // on failure, so later rendering isn't left pointing at the copy.
            RenderTexture.active = oldActive;
            RenderTexture.ReleaseTemporary(tmp);
            if (readable != null)
                Object.Destroy(readable);
        }
    }

    /// <summary>An IL2CPP byte array copied into a plain .NET one.</summary>
    private static byte[] ToManaged(Il2CppStructArray<byte> a)
    {
        var result = new byte[a.Length];
        for (var i = 0; i < result.Length; i++)
            result[i] = a[i];
        return result;
    }

    /// <summary>
    /// Works out which detail level of each LOD group to export: the first one whose meshes can all be read. Records the chosen level of each
    /// group in info.LodLevels (-1 if none). The result is the set of renderers belonging to the levels that are NOT exported.
    /// </summary>
    internal static HashSet<nint> PickLods(GameObject prefab, ModelInfo info)
    {
        var hidden = new HashSet<nint>();
        info.OneLod = true;
        foreach (var lg in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lg.GetLODs();
            // the shown level is the first one with renderers whose meshes can all be read; if there's none, every level is hidden
            var shown = -1;
            // Levels are tried from the most detailed down, and the first fully readable one is
            // chosen. A level with no renderers is never chosen.
            for (var i = 0; i < lods.Length && shown < 0; i++)
            {
                var rends = lods[i].renderers;
                if (rends == null || rends.Length == 0)
                    continue;
                var ok = true;
                foreach (var r in rends)
                {
                    var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                    // A renderer without a MeshFilter or mesh doesn't disqualify its level.
                    if (mf?.sharedMesh == null)
                        continue;
                    try
                    {
                        ReadMesh(mf.sharedMesh);
                    }
                    catch
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok)
                    shown = i;
            }
            // LodLevels holds one entry per LOD group in the order the groups are found. -1 means
            // every level of that group is hidden.
            info.LodLevels.Add(shown);
            for (var i = 0; i < lods.Length; i++)
            {
                if (i == shown)
                    continue;
                var rends = lods[i].renderers;
                if (rends == null)
                    continue;
                foreach (var r in rends)
                    if (r != null)
                        hidden.Add(r.Pointer);
            }
            if (shown > 0)
                info.Warnings.Add($"{lg.gameObject.name}: detail level {shown} exported (the more detailed ones can't be read)");
        }
        return hidden;
    }

    /// <summary>Positions + optional normals/uv + one triangle list per submesh (in the mesh's own coordinate space).</summary>
    internal sealed class MeshData
    {
        public Vector3[]? Pos;
        public Vector3[]? Nrm;
        public Vector2[]? Uv;
        public List<int[]> Tris = new();
    }

    /// <summary>
    /// Reads a mesh. Readable triangle meshes are read directly; any other is copied back from the GPU, and if every vertex then reads back
    /// as one and the same position, that is turned into an error.
    /// </summary>
    internal static MeshData ReadMesh(Mesh mesh)
    {
        var allTriangles = true;
        for (var i = 0; i < mesh.subMeshCount; i++)
            if (mesh.GetSubMesh(i).topology != MeshTopology.Triangles) allTriangles = false;
        // The direct read is used only when the mesh is CPU-readable and every submesh is
        // triangles. One quad or line submesh sends the whole mesh through the GPU path.
        if (mesh.isReadable && allTriangles)
        {
            var data = new MeshData { Pos = Copy(mesh.vertices)! };
            var normals = mesh.normals;
            if (normals != null && normals.Length == data.Pos.Length)
                data.Nrm = Copy(normals);
            var uv = mesh.uv;
            if (uv != null && uv.Length == data.Pos.Length)
                data.Uv = Copy(uv);
            for (var i = 0; i < mesh.subMeshCount; i++)
            {
                var idx = mesh.GetTriangles(i);
                var managed = new int[idx.Length];
                for (var j = 0; j < managed.Length; j++)
                    managed[j] = idx[j];
                data.Tris.Add(managed);
            }
            return data;
        }
        // meshes that aren't readable, or that have submeshes other than triangles, go through the GPU-side path,
        // which reads the index buffer and turns quads into triangles
        var gpu = ReadMeshFromGpu(mesh);
        // A GPU read that returns the same position for every vertex is treated as unreadable. A
        // single-vertex mesh never counts as all-same.
        if (AllSame(gpu.Pos!))
            throw new Exception($"mesh {mesh.name}: the graphics card gives back no positions for it, so it can't be read");
        return gpu;
    }

    private static bool AllSame(Vector3[] p)
    {
        if (p == null || p.Length < 2)
            return false;
        for (var i = 1; i < p.Length; i++)
            if (p[i] != p[0])
                return false;
        return true;
    }

    private static Vector3[] Copy(Il2CppStructArray<Vector3> a)
    {
        var r = new Vector3[a.Length];
        for (var i = 0; i < r.Length; i++)
            r[i] = a[i];
        return r;
    }

    private static Vector2[] Copy(Il2CppStructArray<Vector2> a)
    {
        var r = new Vector2[a.Length];
        for (var i = 0; i < r.Length; i++)
            r[i] = a[i];
        return r;
    }

    /// <summary>
    /// The fallback for meshes Unity won't give back CPU-side: every attribute stream is copied back from the GPU (GraphicsBuffer.InternalGetData)
    /// and decoded per its declared vertex format. Quad submeshes are split into triangles.
    /// </summary>
    private static MeshData ReadMeshFromGpu(Mesh mesh)
    {
        var n = mesh.vertexCount;
        var bufferCache = new Dictionary<int, byte[]>();
        var data = new MeshData();
        // attributes are read in the mesh's own space; the caller transforms and mirrors them
        var pos = ReadAttribute(mesh, VertexAttribute.Position, bufferCache, n, out var posDim);
        if (pos == null || posDim < 3)
            throw new Exception("mesh has no positions");
        data.Pos = new Vector3[n];
        for (var i = 0; i < n; i++)
            data.Pos[i] = new Vector3(pos[i * posDim], pos[i * posDim + 1], pos[i * posDim + 2]);
        var nrm = ReadAttribute(mesh, VertexAttribute.Normal, bufferCache, n, out var nrmDim);
        if (nrm != null && nrmDim >= 3)
        {
            data.Nrm = new Vector3[n];
            for (var i = 0; i < n; i++)
                data.Nrm[i] = new Vector3(nrm[i * nrmDim], nrm[i * nrmDim + 1], nrm[i * nrmDim + 2]);
        }
        // TEXCOORD0 as stored
        var uv = ReadAttribute(mesh, VertexAttribute.TexCoord0, bufferCache, n, out var uvDim);
        if (uv != null && uvDim >= 2)
        {
            data.Uv = new Vector2[n];
            for (var i = 0; i < n; i++)
                data.Uv[i] = new Vector2(uv[i * uvDim], uv[i * uvDim + 1]);
        }
        var indexBuffer = mesh.GetIndexBuffer();
        byte[] indexData;
        try
        {
            indexData = ReadBuffer(indexBuffer);
        }
        finally
        {
            indexBuffer.Dispose();
        }
        var is32 = mesh.indexFormat == IndexFormat.UInt32;
        for (var si = 0; si < mesh.subMeshCount; si++)
        {
            var sub = mesh.GetSubMesh(si);
            var raw = new int[sub.indexCount];
            for (var i = 0; i < raw.Length; i++)
            {
                var at = sub.indexStart + i;
                // Index values are stored as 2 or 4 bytes by the mesh's index format. baseVertex
                // is added so the indices refer into the full vertex array.
                var v = is32 ? BitConverter.ToInt32(indexData, at * 4) : BitConverter.ToUInt16(indexData, at * 2);
                raw[i] = v + sub.baseVertex;
            }
            // quads are split into two triangles each; anything else (lines, points) is skipped
            if (sub.topology == MeshTopology.Quads)
            {
                var tris = new List<int>(raw.Length / 4 * 6);
                for (var i = 0; i + 3 < raw.Length; i += 4)
                    tris.AddRange(new[] { raw[i], raw[i + 1], raw[i + 2], raw[i], raw[i + 2], raw[i + 3] });
                raw = tris.ToArray();
            }
            else if (sub.topology != MeshTopology.Triangles)
                raw = Array.Empty<int>();
            data.Tris.Add(raw);
        }
        return data;
    }

    /// <summary>Decodes one vertex attribute: its whole stream is read back once (cached) and each vertex's component(s) pulled out per the format.</summary>
    private static float[]? ReadAttribute(Mesh mesh, VertexAttribute attr, Dictionary<int, byte[]> streams, int n, out int dim)
    {
        dim = 0;
        if (!mesh.HasVertexAttribute(attr))
            return null;
        var stream = mesh.GetVertexAttributeStream(attr);
        var offset = mesh.GetVertexAttributeOffset(attr);
        dim = mesh.GetVertexAttributeDimension(attr);
        var format = mesh.GetVertexAttributeFormat(attr);
        var stride = mesh.GetVertexBufferStride(stream);
        // Attributes often share one vertex stream, so each stream is read back from the GPU once
        // and reused, for example position and normal in stream 0.
        if (!streams.TryGetValue(stream, out var data))
        {
            var buf = mesh.GetVertexBuffer(stream);
            try
            {
                data = ReadBuffer(buf);
            }
            finally
            {
                buf.Dispose();
            }
            streams[stream] = data;
        }
        var compSize = Size(format);
        var r = new float[n * dim];
        for (var i = 0; i < n; i++)
            for (var c = 0; c < dim; c++)
            {
                // The byte position is the vertex times the stride, plus the attribute offset,
                // plus the component times its size. For example, vertex 2 with stride 32, offset
                // 12 and float component 1 gives 2*32+12+4 = 80.
                var at = i * stride + offset + c * compSize;
                // Components that would run past the read-back data stay 0 instead of throwing.
                if (at + compSize <= data.Length)
                    r[i * dim + c] = Decode(data, at, format);
            }
        return r;
    }

    private static byte[] ReadBuffer(GraphicsBuffer buf)
    {
        // The size is the element count times the element stride. For the index buffer this is the
        // number of indices times 2 or 4.
        var size = buf.count * buf.stride;
        var arr = new Il2CppStructArray<byte>(size);
        buf.InternalGetData(arr.Cast<Il2CppSystem.Array>(), 0, 0, size, 1);
        return ToManaged(arr);
    }

    /// <summary>Byte size of one component in the given vertex format.</summary>
    private static int Size(VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.Float32 or VertexAttributeFormat.SInt32 or VertexAttributeFormat.UInt32 => 4,
        VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16
            or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
        _ => 1,
    };

    /// <summary>One component decoded to float (normalised formats per their defined ranges).</summary>
    private static float Decode(byte[] d, int o, VertexAttributeFormat f) => f switch
    {
        VertexAttributeFormat.Float32 => BitConverter.ToSingle(d, o),
        VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(d, o),
        VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(d, o) / 65535f,
        VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(d, o) / 32767f),
        VertexAttributeFormat.UNorm8 => d[o] / 255f,
        VertexAttributeFormat.SNorm8 => Math.Max(-1f, ((sbyte)d[o]) / 127f),
        VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(d, o),
        VertexAttributeFormat.SInt16 => BitConverter.ToInt16(d, o),
        VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(d, o),
        VertexAttributeFormat.SInt32 => BitConverter.ToInt32(d, o),
        VertexAttributeFormat.UInt8 => d[o],
        VertexAttributeFormat.SInt8 => (sbyte)d[o],
        _ => 0f,
    };

    /// <summary>Keeps letters, digits, dashes and underscores - building names are arbitrary, and the .obj format has no escaping.</summary>
    private static string Safe(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        return sb.ToString();
    }
}
