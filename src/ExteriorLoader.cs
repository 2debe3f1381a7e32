/*
 * Gives a building type a replacement exterior taken from its own folder and fits it into a cloned
 * preset. Apply reads the info file and gets a hidden model from Build, or from the Built cache.
 * Build turns the .obj into parts with ReadObj and Vertex, makes a mesh for each part with
 * BuildMesh, and gives them a copy of the stock material cleaned by CleanMaterial and MakeMatt.
 * Texture loads every picture, caching it by path and maybe downscaling it or converting it to
 * sRGB. Apply then sets the clone's textures and window data, taking the Base part that Build
 * recorded.
 */
using System.Diagnostics;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using CustomBuildings.Shared;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace CustomBuildings;

/// <summary>
/// Gives a building type its own outside, read from its "exterior" folder: an .obj model with its
/// colour, glow and window-map textures, described by exterior.json.
/// </summary>
internal static class ExteriorLoader
{
    /// <summary>
    /// Returns true once the clone carries the new exterior. Returns false when the folder has no
    /// info file, or when anything outside the inner window step throws; in that case the error is
    /// logged.
    /// </summary>
    public static bool Apply(BuildingPreset clone, BuildingPreset basePreset, BuildingDef def, string buildingDir)
    {
        string folder = Path.Combine(buildingDir, ModPaths.ExteriorDir);
        string file = Path.Combine(folder, ModPaths.ExteriorInfoFile);
        // A missing info file is the normal case for a type without its own exterior, so nothing
        // is logged.
        if (!File.Exists(file))
            return false;
        try
        {
            // JSON that holds only null still gives an ExteriorInfo with default values instead of
            // failing later.
            ExteriorInfo info = JsonSerializer.Deserialize<ExteriorInfo>(File.ReadAllText(file), Json.Options) ?? new ExteriorInfo();
            var clock = Stopwatch.StartNew();
            // Each Step line carries the milliseconds since the clock started, so the log shows
            // how long each stage took.
            void Step(string what) => Plugin.L.LogInfo($"{def.Id}: {what} ({clock.ElapsedMilliseconds} ms)");
            Step("loading its own exterior");
            // A model is built once per id and reused. One whose native object has been collected
            // is rebuilt and stored again.
            if (!Built.TryGetValue(def.Id, out GameObject model) || model == null || model.WasCollected)
            {
                model = Build(def, info, folder, basePreset);
                Built[def.Id] = model;
            }
            Step("model built");
            // Null when the model has no child named Base; captureMesh then keeps the value the
            // clone already had.
            Mesh baseMesh = model.transform.Find("Base")?.GetComponent<MeshFilter>()?.sharedMesh;

            clone.prefab = model;
            // Build already asked for the same path with the same flags, so this call returns the
            // cached texture rather than loading a second copy.
            clone.tex = Texture(folder, info.Diffuse, false, true);
            // "Lit" is the night-time picture: the lights in the windows.
            clone.emissionMapLit = Texture(folder, info.Lit);
            // Stored even when null, so LitMapOf reports a type without a lit picture as null
            // rather than as unknown.
            LitMaps[def.Id] = clone.emissionMapLit;
            clone.emissionMapUnlit = Texture(folder, info.Unlit);
            // Loaded as a mask: a linear texture, and a downscale keeps its pixels strictly on or
            // off by majority.
            clone.windowMap = Texture(folder, info.WindowMap, true);
            Step($"textures loaded ({clone.tex?.width}x{clone.tex?.height}, colour {clone.tex?.graphicsFormat}, glow {clone.emissionMapUnlit?.graphicsFormat}, {clone.emissionMapUnlit?.mipmapCount} mips)");
            clone.addonMap = null;
            if (baseMesh != null)
                clone.captureMesh = baseMesh;
            // Cables and those little things are fixed points on the building's stock shape: they aren't
            // brought along.
            clone.cableLinkPoints = new Il2CppSystem.Collections.Generic.List<BuildingPreset.CableLinkPoint>();
            clone.sideSignPoints = new Il2CppSystem.Collections.Generic.List<BuildingPreset.CableLinkPoint>();
            clone.featuresSmokestack = false;
            // Puts the lightning rod at the middle of the building, one unit above the wall top.
            // For example, WallTopY 12 gives a height of 13.
            clone.lightningRodLocalPos = new Vector3(0f, info.WallTopY + 1f, 0f);
            // A storey count of zero or below leaves the floor count taken from the base preset.
            if (info.Storeys > 0)
                clone.floorCount = info.Storeys;
            // Measures the model - the caller doesn't.
            try { clone.CalculateMeshHeight(); }
            catch (System.Exception ex) { Plugin.L.LogWarning($"{def.Id}: couldn't measure the exterior: {ex.Message}"); }
            Step($"measured (height {clone.meshHeight:0.#})");
            // Starts from an empty list, so a failed or skipped window step leaves the building
            // with no windows rather than the stock shape's windows.
            clone.sortedWindows = new Il2CppSystem.Collections.Generic.List<BuildingPreset.WindowUVFloor>();
            int totalWindows = 0, storeysWithWindows = 0;
            // The game's own result is kept in a cache file: working it out again is slow.
            string windowFile = WindowCache.FileFor(def.Id, folder, info);
            try
            {
                if (!Plugin.ExteriorWindowLights.Value)
                    Step("window lights are off in the config (ExteriorWindowLights), skipping the window map");
                else if (Plugin.ExteriorWindowMethod.Value != "Game"
                    && BaseParts.TryGetValue(def.Id, out Part shapeForWindows) && clone.windowMap != null)
                {
                    // The windows worked out straight from the window map and the model's "Base" part,
                    // without the game's own way of finding them.
                    Texture2D map = clone.windowMap;
                    Il2CppStructArray<Color32> pixels = map.GetPixels32();
                    // One flag per pixel, in the same row order as GetPixels32, so WindowFinder
                    // can index the flags with the UVs of the Base part.
                    bool[] lit = new bool[map.width * map.height];
                    for (int i = 0; i < lit.Length; i++)
                    {
                        Color32 c = pixels[i];
                        // A pixel is lit when any colour channel is above 127, whatever its alpha.
                        // (200, 10, 10) is lit; (127, 127, 127) is not.
                        lit[i] = c.r > 127 || c.g > 127 || c.b > 127;
                    }
                    System.Collections.Generic.List<WindowFinder.Window> found =
                        WindowFinder.Find(lit, map.width, map.height, shapeForWindows.V, shapeForWindows.Uv, shapeForWindows.N, shapeForWindows.Tris);
                    WindowFinder.Apply(clone, found);
                    Step($"windows worked out from the window map ({found.Count})");
                }
                else if (WindowCache.TryLoad(windowFile, clone))
                    Step("window data read from the cache");
                else
                {
                    Step("working out the windows from the window map (first start after a change; can take a while)");
                    clone.GenerateWindowData();
                    Step("windows worked out");
                    WindowCache.Save(windowFile, clone);
                }
                if (clone.sortedWindows != null)
                    foreach (var storey in clone.sortedWindows)
                    {
                        // Adds up all four sides of a storey. For example, 3 front, 2 back, 0 left
                        // and 1 right gives 6, and that storey counts as one with windows.
                        int n = (storey.front?.Count ?? 0) + (storey.back?.Count ?? 0)
                            + (storey.left?.Count ?? 0) + (storey.right?.Count ?? 0);
                        totalWindows += n;
                        if (n > 0) storeysWithWindows++;
                    }
            }
            catch (System.Exception ex)
            {
                // A failure here only loses the windows. The exterior itself is still used, and
                // Apply still returns true.
                Plugin.L.LogWarning($"{def.Id}: window data from the window map failed: {ex.Message}");
            }
            // info.Windows is the count given in the info file, so the log sets it beside the
            // number actually found.
            Plugin.L.LogInfo($"{def.Id}: using its own exterior ({info.Storeys} storeys, height {clone.meshHeight:0.#}). "
                + $"The game found {totalWindows} of {info.Windows} windows on {storeysWithWindows} storey(s).");
            return true;
        }
        catch (System.Exception ex)
        {
            // The whole exception is logged, stack included, and false tells the caller to keep
            // the base preset's look.
            Plugin.L.LogError($"{def.Id}: couldn't load its exterior, using {def.BasePreset}'s look instead: {ex}");
            return false;
        }
    }

    /// <summary>
    /// The Base part of each id's most recent Build. It keeps the raw vertex, UV, normal and index
    /// lists that the window finder needs.
    /// </summary>
    private static readonly Dictionary<string, Part> BaseParts = new();
    /// <summary>
    /// The lit emission texture that Apply last gave each building id.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> LitMaps = new();

    /// <summary>The window-light picture a building of this type has.</summary>
    internal static (string id, Texture2D tex) LitMapOf(string id)
        => (id, LitMaps.TryGetValue(id, out Texture2D t) ? t : null);
    /// <summary>
    /// Maps a building id to the holder object of its built model.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Built = new();
    // Built and cleaned once, and the same model is handed to every new building of its type from then on.

    /// <summary>
    /// Puts the model together from the .obj, one child object per part of it, with a copy of the
    /// base building's material carrying the model's own colour texture.
    /// </summary>
    private static GameObject Build(BuildingDef def, ExteriorInfo info, string dir, BuildingPreset basePreset)
    {
        // The model file name comes from the info file. A missing file or a bad number makes
        // ReadObj throw, and Apply's catch handles it.
        List<Part> parts = ReadObj(Path.Combine(dir, info.Obj), info.MirrorX);
        if (parts.Count == 0)
            throw new System.Exception("the exterior model has no faces");
        // Only the part named Base takes part in window finding and gets a collider.
        Part shape = parts.Find(p => p.Name == "Base");
        if (shape != null)
            BaseParts[def.Id] = shape;

        GameObject prefab = basePreset.prefab;
        // The stock prefab's Base child gives the material and renderer settings to copy. Without
        // one, the first MeshRenderer anywhere under the prefab is used, inactive ones included.
        Transform oldBase = prefab != null ? prefab.transform.Find("Base") : null;
        MeshRenderer mr = oldBase != null ? oldBase.GetComponent<MeshRenderer>() : null;
        if (mr == null && prefab != null)
        {
            var all = prefab.GetComponentsInChildren<MeshRenderer>(true);
            if (all != null && all.Length > 0) mr = all[0];
        }

        Texture2D diffuse = Texture(dir, info.Diffuse, false, true);
        // Stays null when no stock renderer or material was found. The new renderers then get no
        // material assigned.
        Material mat = null;
        if (mr != null && mr.sharedMaterial != null)
        {
            // A copy of the building's own material, with the model's texture put in it and cleaned
            // (see CleanMaterial).
            mat = new Material(mr.sharedMaterial) { name = def.Id + "_Exterior" };
            // Each way of setting the texture has its own try, so a shader that lacks one property
            // name still gets the others.
            try { mat.mainTexture = diffuse; } catch { }
            foreach (string p in new[] { "_MainTex", "_BaseColorMap", "_BaseMap" })
                try { if (mat.HasProperty(p)) mat.SetTexture(p, diffuse); } catch { }
            CleanMaterial(mat, def.Id);
            // Kept from being unloaded as unused, because the material is shared by every part and
            // by every later building of this type.
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        // One inactive holder for all the models, kept across scene loads.
        if (_holder == null || _holder.WasCollected)
        {
            // The holder is inactive, so the models under it are neither drawn nor updated where
            // they sit; they serve only as templates.
            _holder = new GameObject("CustomBuildings.Exteriors");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _holder.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        var holder = new GameObject(def.Id + "_Model");
        holder.transform.SetParent(_holder.transform, false);
        // The tag is set inside a try, since Unity throws when a tag isn't defined. The layer copy
        // can't fail that way.
        if (prefab != null) { try { holder.tag = prefab.tag; } catch { } holder.layer = prefab.layer; }
        holder.hideFlags = HideFlags.DontUnloadUnusedAsset;

        foreach (Part part in parts)
        {
            var go = new GameObject(part.Name);
            go.transform.SetParent(holder.transform, false);
            // Each part becomes a child named after it, with its own mesh and the shared material.
            Mesh mesh = BuildMesh(part, def.Id + "_" + part.Name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            if (mat != null) renderer.sharedMaterial = mat;
            if (mr != null) CopyRendererSettings(mr, renderer);
            if (part.Name == "Base")
            {
                // Only the Base mesh gets a collider. A failure is logged only in verbose mode,
                // and the model is used without one.
                try { go.AddComponent<MeshCollider>().sharedMesh = mesh; }
                catch (System.Exception ex) { Plugin.Verbose(def.Id + ": no collider: " + ex.Message); }
            }
            if (oldBase != null) { try { go.tag = oldBase.gameObject.tag; } catch { } go.layer = oldBase.gameObject.layer; }
            go.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        // Each triangle takes three indices, so 1200 indices across the parts are logged as 400
        // triangles.
        Plugin.Verbose($"{def.Id}: exterior built from {parts.Count} part(s), {parts.Sum(p => p.Tris.Count) / 3} triangles");
        return holder;
    }

    private static GameObject _holder;
    private static bool _loggedRenderer;

    /// <summary>
    /// Takes the surface maps (normal, mask, detail and the like) off the exterior's material, turns
    /// its mask map into one flat colour, scales its glow, makes it matt and logs what it ended up with.
    /// </summary>
    internal static void CleanMaterial(Material mat, string id)
    {
        // These helpers ignore properties the shader lacks. Col and Num print "-" for a missing
        // property and "?" when reading it throws.
        void F(string prop, float v) { try { if (mat.HasProperty(prop)) mat.SetFloat(prop, v); } catch { } }
        string Col(string p) { try { return mat.HasProperty(p) ? mat.GetColor(p).ToString() : "-"; } catch { return "?"; } }
        string Num(string p) { try { return mat.HasProperty(p) ? mat.GetFloat(p).ToString("0.###") : "-"; } catch { return "?"; } }
        // The surface maps go; the mask map becomes one flat colour.
        var removed = new List<string>();
        string mask = "none";
        try
        {
            // A property is matched by a lowercase substring. "_DetailAlbedoMap" contains "detail"
            // and is removed; "_BaseColorMap" and "_EmissiveColorMap" contain no listed word and
            // stay.
            foreach (string prop in mat.GetTexturePropertyNames())
            {
                string lower = prop.ToLowerInvariant();
                Texture tex = mat.GetTexture(prop);
                // Empty slots are skipped, so they don't appear in the removed list.
                if (tex == null || !SurfaceMapWords.Any(w => lower.Contains(w)))
                    continue;
                // The stock textures are handed to LookTest before this loop replaces or clears
                // them. Moving this below the SetTexture calls would hand over the wrong textures.
                if (prop == "_MaskMap")
                    LookTest.BaseMask = tex; // The stock building's own mask, for the look test's picture.
                if (prop == "_NormalMap")
                    LookTest.BaseNormal = tex; // As the stock building's, for the side-by-side picture.
                if (prop == "_MaskMap")
                {
                    // When the average can't be read back, the mask falls through and is cleared
                    // like the other maps.
                    Color32? flat = Average(tex);
                    if (flat != null)
                    {
                        // One flat colour over every pixel of the mask: its average.
                        var tex2d = new Texture2D(4, 4, TextureFormat.RGBA32, false, true)
                        {
                            name = id + "_FlatMask"
                        };
                        // A 4x4 linear texture without mips, every pixel the same colour, stands
                        // in for the whole mask.
                        var px = new Color32[16];
                        for (int i = 0; i < 16; i++) px[i] = flat.Value;
                        tex2d.SetPixels32(px);
                        tex2d.Apply(false, true);
                        tex2d.hideFlags = HideFlags.DontUnloadUnusedAsset;
                        mat.SetTexture(prop, tex2d);
                        // The log names the channels as metal (r), occlusion (g) and smoothness
                        // (a). An average of (128, 255, 0, 64) logs metal 0.50, occlusion 1.00 and
                        // smoothness 0.25.
                        mask = $"metal {flat.Value.r / 255f:0.00}, occlusion {flat.Value.g / 255f:0.00}, smoothness {flat.Value.a / 255f:0.00}";
                        continue;
                    }
                }
                mat.SetTexture(prop, null);
                removed.Add(prop);
            }
        }
        catch (System.Exception ex) { Plugin.L.LogWarning($"{id}: couldn't look at the material's textures: {ex.Message}"); }
        // Clears the normal strength as well, in case a normal map is still reached some other
        // way.
        F("_NormalScale", 0f);
        // The emissive colour scaled by the glow setting (Plugin.ExteriorGlow).
        try
        {
            // Nothing is done when the glow setting is within 0.0001 of 1. Otherwise negative
            // values count as 0, and a glow of 0.5 turns (1, 0.8, 0.4) into (0.5, 0.4, 0.2) with
            // the alpha kept.
            if (mat.HasProperty("_EmissiveColor") && System.Math.Abs(Plugin.ExteriorGlow.Value - 1f) > 0.0001f)
            {
                Color em = mat.GetColor("_EmissiveColor");
                float g = System.Math.Max(0f, Plugin.ExteriorGlow.Value);
                mat.SetColor("_EmissiveColor", new Color(em.r * g, em.g * g, em.b * g, em.a));
            }
        }
        catch { }
        // MakeMatt runs after the scaling, so a glow of zero or below ends as black whatever the
        // scaling did.
        MakeMatt(mat);
        // The keywords are switched off so that the shader variant chosen doesn't expect the maps
        // that were just removed.
        foreach (string kw in new[] { "_NORMALMAP", "_DETAIL_MAP", "_BENTNORMALMAP", "_SPECULARCOLORMAP", "_NORMALMAP_TANGENT_SPACE", "_HEIGHTMAP" })
            try { mat.DisableKeyword(kw); } catch { }
        Plugin.L.LogInfo($"{id}: exterior material '{mat.shader?.name}': removed [{string.Join(", ", removed)}]; "
            + $"mask map → flat ({mask}). "
            + $"BaseColor {Col("_BaseColor")}, Emissive {Col("_EmissiveColor")} x{Num("_EmissiveIntensity")}, "
            + $"Metallic {Num("_Metallic")} ({Num("_MetallicRemapMin")}-{Num("_MetallicRemapMax")}), "
            + $"Smoothness {Num("_Smoothness")} ({Num("_SmoothnessRemapMin")}-{Num("_SmoothnessRemapMax")}), "
            + $"AO {Num("_AORemapMin")}-{Num("_AORemapMax")}, emission map {mat.GetTexture("_EmissiveColorMap")?.name ?? "none"}.");
    }

    /// <summary>
    /// The matt look of the exterior models: no metal, and the smoothness from Plugin.ExteriorShine.
    /// </summary>
    internal static void MakeMatt(Material mat)
    {
        if (mat == null)
            return;
        void F(string prop, float v) { try { if (mat.HasProperty(prop)) mat.SetFloat(prop, v); } catch { } }
        // The setting is clamped to 0 to 1, so 1.4 gives 1 and -0.2 gives 0. The remap range then
        // runs from 0 to that value.
        float shine = System.Math.Clamp(Plugin.ExteriorShine.Value, 0f, 1f);
        F("_Metallic", 0f);
        F("_MetallicRemapMin", 0f);
        F("_MetallicRemapMax", 0f);
        F("_Smoothness", shine);
        F("_SmoothnessRemapMin", 0f);
        F("_SmoothnessRemapMax", shine);
        // No glow at all when the glow setting is off.
        try
        {
            if (Plugin.ExteriorGlow.Value <= 0f && mat.HasProperty("_EmissiveColor"))
                mat.SetColor("_EmissiveColor", Color.black);
        }
        catch { }
    }

    /// <summary>
    /// The average colour of a texture, read back through a 32x32 render texture.
    /// </summary>
    internal static Color32? Average(Texture tex)
    {
        // The active render texture is saved first and put back in finally, so the read-back
        // doesn't leave the GPU target changed.
        RenderTexture previous = RenderTexture.active;
        RenderTexture rt = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        Texture2D small = null;
        try
        {
            // The blit scales the whole texture into 32x32, so the average covers all of it
            // whatever its size.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            small = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
            small.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
            small.Apply();
            Il2CppStructArray<Color32> px = small.GetPixels32();
            // The sums are kept as long; n is 1024. A red sum of 102400 gives 100.
            long r = 0, g = 0, b = 0, a = 0;
            for (int i = 0; i < 32 * 32; i++)
            {
                Color32 c = px[i];
                r += c.r; g += c.g; b += c.b; a += c.a;
            }
            const int n = 32 * 32;
            return new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
        }
        catch { return null; }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            // The temporary render texture is released, and the readback texture destroyed, even
            // when reading fails.
            if (small != null) UnityEngine.Object.Destroy(small);
        }
    }

    /// <summary>
    /// Copies the base building's renderer settings (light layers, shadows, probes and the like) onto
    /// the new model's, and logs the base building's renderer once.
    /// </summary>
    internal static void CopyRendererSettings(MeshRenderer from, MeshRenderer to)
    {
        // Each setting has its own try, so one the renderer doesn't support doesn't stop the rest.
        void Try(System.Action a) { try { a(); } catch { } }
        Try(() => to.renderingLayerMask = from.renderingLayerMask);
        Try(() => to.shadowCastingMode = from.shadowCastingMode);
        Try(() => to.receiveShadows = from.receiveShadows);
        Try(() => to.lightProbeUsage = from.lightProbeUsage);
        Try(() => to.reflectionProbeUsage = from.reflectionProbeUsage);
        Try(() => to.motionVectorGenerationMode = from.motionVectorGenerationMode);
        Try(() => to.allowOcclusionWhenDynamic = from.allowOcclusionWhenDynamic);
        Try(() => to.staticShadowCaster = from.staticShadowCaster);
        Try(() => to.rendererPriority = from.rendererPriority);

        // The flag is static, so only the first renderer ever copied is described, whatever
        // building type it belongs to.
        if (_loggedRenderer)
            return;
        _loggedRenderer = true;
        try
        {
            var parts = new List<string>();
            // Lists the components under the whole stock prefab as object:type pairs, without
            // repeats and at most 40 of them.
            foreach (var c in from.transform.root.GetComponentsInChildren<Component>(true))
                if (c != null) parts.Add(c.gameObject.name + ":" + c.GetIl2CppType().Name);
            Plugin.L.LogInfo($"Base building renderer '{from.gameObject.name}': renderingLayerMask {from.renderingLayerMask}, "
                + $"shadows {from.shadowCastingMode}/{from.receiveShadows}, "
                + $"lightProbes {from.lightProbeUsage}, reflectionProbes {from.reflectionProbeUsage}, lightmapIndex {from.lightmapIndex}, "
                + $"layer {from.gameObject.layer}. "
                + $"Model parts: {string.Join(", ", parts.Distinct().Take(40))}");
        }
        catch (System.Exception ex) { Plugin.L.LogWarning("Couldn't describe the base building's renderer: " + ex.Message); }
    }

    #region The model

    /// <summary>
    /// Lowercase fragments of texture property names. CleanMaterial removes any texture whose
    /// property contains one of them.
    /// </summary>
    private static readonly string[] SurfaceMapWords = { "normal", "mask", "detail", "bent", "specular", "coat", "height", "tangent", "aniso", "iridescence", "thickness" };

    /// <summary>
    /// V, N and Uv are parallel per-vertex lists once they are in use; Tris indexes into V. Map
    /// gives each zero-based OBJ (position, uv, normal) triple its vertex index in the part, with
    /// -1 for a missing item, so a shared corner is added only once.
    /// </summary>
    private sealed class Part
    {
        public string Name;
        public readonly List<Vector3> V = new();
        public readonly List<Vector3> N = new();
        public readonly List<Vector2> Uv = new();
        public readonly List<int> Tris = new();
        public readonly Dictionary<(int, int, int), int> Map = new();
    }

    private static Mesh BuildMesh(Part p, string name)
    {
        var mesh = new Mesh { name = name };
        // Meshes over 65000 vertices switch to 32-bit indices, since 16-bit indices stop at 65535.
        if (p.V.Count > 65000)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        var verts = new Il2CppStructArray<Vector3>(p.V.Count);
        for (int i = 0; i < p.V.Count; i++) verts[i] = p.V[i];
        mesh.vertices = verts;
        // UVs are set only when every vertex has one. A part whose first vertices had no UV ends
        // up with fewer UVs than vertices and gets none.
        if (p.Uv.Count == p.V.Count)
        {
            var uvs = new Il2CppStructArray<Vector2>(p.Uv.Count);
            for (int i = 0; i < p.Uv.Count; i++) uvs[i] = p.Uv[i];
            mesh.uv = uvs;
            // Copied onto the other UV sets too, instead of leaving them empty.
            try { mesh.uv2 = uvs; mesh.uv3 = uvs; mesh.uv4 = uvs; }
            catch (System.Exception ex) { Plugin.Verbose(name + ": extra UV sets: " + ex.Message); }
        }
        var tris = new Il2CppStructArray<int>(p.Tris.Count);
        for (int i = 0; i < p.Tris.Count; i++) tris[i] = p.Tris[i];
        mesh.triangles = tris;
        // The file's normals are used only when each vertex has one; otherwise they are worked out
        // from the triangles.
        if (p.N.Count == p.V.Count)
        {
            var ns = new Il2CppStructArray<Vector3>(p.N.Count);
            for (int i = 0; i < p.N.Count; i++) ns[i] = p.N[i];
            mesh.normals = ns;
        }
        else
            mesh.RecalculateNormals();
        // Tangents worked out from the UVs, where there are any.
        if (p.Uv.Count == p.V.Count)
        {
            try { mesh.RecalculateTangents(); }
            catch { }
        }
        // Bounds are worked out from the final vertices, after the normals and tangents are done.
        mesh.RecalculateBounds();
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    private static List<Part> ReadObj(string path, bool mirrorX)
    {
        // The invariant culture makes "1.5" parse the same way in every system locale.
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var parts = new List<Part>();
        Part cur = null;
        // With mirrorX false, the X of every position and normal is negated; with it true, both
        // keep their sign.
        float sx = mirrorX ? 1f : -1f; // Faces are wound the other way when X is flipped, so they stay the right way round.
        foreach (string raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            // Blank lines, one-character lines and # comments are skipped. Other keywords, such as
            // g, usemtl or s, fall through the switch and are ignored.
            if (line.Length < 2 || line[0] == '#')
                continue;
            string[] bits = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (bits[0])
            {
                case "o":
                    // An "o" without a name becomes "Part" plus the part count so far; for
                    // example, the third such object becomes "Part2".
                    cur = new Part { Name = bits.Length > 1 ? bits[1] : "Part" + parts.Count };
                    parts.Add(cur);
                    break;
                case "v":
                    // Positions, UVs and normals are gathered for the whole file, because face
                    // indices refer to the file as a whole rather than to one object.
                    verts.Add(new Vector3(sx * float.Parse(bits[1], ci), float.Parse(bits[2], ci), float.Parse(bits[3], ci)));
                    break;
                case "vt":
                    uvs.Add(new Vector2(float.Parse(bits[1], ci), bits.Length > 2 ? float.Parse(bits[2], ci) : 0f));
                    break;
                case "vn":
                    normals.Add(new Vector3(sx * float.Parse(bits[1], ci), float.Parse(bits[2], ci), float.Parse(bits[3], ci)));
                    break;
                case "f":
                    // Faces that come before any "o" line go into a part named Base.
                    if (cur == null)
                    {
                        cur = new Part { Name = "Base" };
                        parts.Add(cur);
                    }
                    int[] corners = new int[bits.Length - 1];
                    for (int i = 1; i < bits.Length; i++)
                        corners[i - 1] = Vertex(cur, bits[i], verts, uvs, normals);
                    // Polygons are split into a fan around the first corner. With mirrorX, the
                    // quad a b c d gives (a, b, c) and (a, c, d); without it, the order is
                    // reversed to (a, c, b) and (a, d, c).
                    for (int i = 1; i + 1 < corners.Length; i++)
                    {
                        if (mirrorX)
                        {
                            cur.Tris.Add(corners[0]);
                            cur.Tris.Add(corners[i]);
                            cur.Tris.Add(corners[i + 1]);
                        }
                        else
                        {
                            cur.Tris.Add(corners[0]);
                            cur.Tris.Add(corners[i + 1]);
                            cur.Tris.Add(corners[i]);
                        }
                    }
                    break;
            }
        }
        // Objects that end up with no faces are dropped, such as an "o" followed only by vertices.
        return parts.Where(p => p.Tris.Count > 0).ToList();
    }

    private static int Vertex(Part p, string token, List<Vector3> v, List<Vector2> vt, List<Vector3> vn)
    {
        // A corner token is "v", "v/vt", "v//vn" or "v/vt/vn". An empty or missing slot gives -1.
        string[] bits = token.Split('/');
        // OBJ indices count from 1; negative ones count back from the end of the list.
        int Ix(int i, int count)
        {
            if (bits.Length <= i || bits[i].Length == 0)
                return -1;
            int n = int.Parse(bits[i], System.Globalization.CultureInfo.InvariantCulture);
            // A positive index counts from 1, so 3 becomes 2. A negative one counts back from the
            // end, so -1 with 10 entries becomes 9.
            return n >= 0 ? n - 1 : count + n;
        }

        var key = (Ix(0, v.Count), Ix(1, vt.Count), Ix(2, vn.Count));
        // A corner already seen in this part reuses its vertex, so faces that share a triple also
        // share the vertex.
        if (p.Map.TryGetValue(key, out int existing))
            return existing;
        int index = p.V.Count;
        p.V.Add(v[key.Item1]);
        // A corner with no UV gets zero only when the part already has UVs. This keeps the lists
        // in step after the first UV, though not before it.
        if (key.Item2 >= 0)
            p.Uv.Add(vt[key.Item2]);
        else if (p.Uv.Count > 0)
            p.Uv.Add(Vector2.zero);
        if (key.Item3 >= 0)
            p.N.Add(vn[key.Item3]);
        else if (p.N.Count > 0)
            p.N.Add(Vector3.up);
        p.Map[key] = index;
        return index;
    }

    #endregion

    #region Textures

    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for an empty name or a missing file, and throws when the bytes can't be
    /// decoded. Mask textures are created linear. The cache key is the full path with case ignored,
    /// so whichever call loads a path first decides its flags.
    /// </summary>
    internal static Texture2D Texture(string dir, string file, bool mask = false, bool srgb = false)
    {
        if (string.IsNullOrEmpty(file))
            return null;
        string path = Path.Combine(dir, file);
        if (!File.Exists(path))
            return null;
        if (Textures.TryGetValue(path, out Texture2D cached) && cached != null && !cached.WasCollected)
            return cached;

        var bytes = (Il2CppStructArray<byte>)File.ReadAllBytes(path);
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, mask);
        // Passing false for markNonReadable keeps the pixels readable on the CPU, which Downscale,
        // AsSrgb and the window finder all need.
        if (!ImageConversion.LoadImage(tex, bytes, false))
            throw new System.Exception("couldn't read " + file);
        int max = Plugin.ExteriorTextureMaxSize.Value;
        // A size of zero or below means no limit. Only the width is checked against it.
        if (max > 0 && tex.width > max)
            tex = Downscale(tex, max, mask);
        if (srgb)
            tex = AsSrgb(tex);
        tex.name = Path.GetFileNameWithoutExtension(file);
        // Point filtering and clamping, so texels stay sharp and don't wrap at the UV edges.
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        // Handed to one building after another and never destroyed, so they're kept by path; one
        // that's gone is made again.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Textures[path] = tex;
        return tex;
    }

    /// <summary>
    /// The picture copied into an sRGB texture, pixels unchanged, so the shader reads its colours
    /// as colours.
    /// </summary>
    private static Texture2D AsSrgb(Texture2D src)
    {
        try
        {
            // A texture that is already 8-bit sRGB is returned as it is.
            if (src.graphicsFormat == GraphicsFormat.R8G8B8A8_SRGB)
                return src;
            var fresh = new Texture2D(src.width, src.height, GraphicsFormat.R8G8B8A8_SRGB, TextureCreationFlags.MipChain);
            fresh.SetPixels32(src.GetPixels32());
            // The mip chain is built from the copied pixels, and the texture stays readable.
            fresh.Apply(true, false);
            fresh.name = src.name;
            // The source is destroyed only after its pixels have been copied. On failure the
            // source itself is returned untouched.
            UnityEngine.Object.Destroy(src);
            return fresh;
        }
        catch (System.Exception ex)
        {
            Plugin.L.LogWarning($"Couldn't make {src.name} an sRGB texture: {ex.Message}");
            return src;
        }
    }

    /// <summary>
    /// The picture with its sides halved as many times as it takes to get its width to maxWidth or
    /// under: each output pixel is the average of the block of input pixels over it. A mask takes the
    /// blocks' majority of lit pixels instead, so its windows stay sharp. See ExteriorTextureMaxSize.
    /// </summary>
    private static Texture2D Downscale(Texture2D src, int maxWidth, bool mask)
    {
        int w = src.width;
        int h = src.height;
        int factor = 1;
        // The factor doubles until the width fits or the height would drop to 1. 4096x2048 with a
        // limit of 1024 gives a factor of 4 and 1024x512.
        while (w / factor > maxWidth && h / factor > 1)
            factor *= 2;
        if (factor == 1)
            return src;
        // Leftover rows and columns are dropped when a side doesn't divide by the factor. A width
        // of 1001 at factor 2 gives 500, and the last column is ignored.
        int nw = w / factor;
        int nh = h / factor;
        var pixels = src.GetPixels32();
        var outPixels = new Color32[nw * nh];
        int n = factor * factor;
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                int r = 0, g = 0, b = 0, a = 0, litCount = 0;
                for (int yy = 0; yy < factor; yy++)
                {
                    int row = (y * factor + yy) * w + x * factor;
                    for (int xx = 0; xx < factor; xx++)
                    {
                        Color32 c = pixels[row + xx];
                        r += c.r; g += c.g; b += c.b; a += c.a;
                        if (c.r > 127 || c.g > 127 || c.b > 127)
                            litCount++;
                    }
                }
                // For a mask, a block turns white when at least half its pixels are lit. With a
                // factor of 2, 2 lit pixels out of 4 give white. Other textures take the plain
                // average of each channel.
                outPixels[y * nw + x] = mask
                    ? (litCount * 2 >= n ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255))
                    : new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            }
        bool mips = src.mipmapCount > 1;
        // Same format as the source, linear when it is a mask, and mips only if the source had
        // them.
        var small = new Texture2D(nw, nh, src.format, mips, mask);
        small.SetPixels32(outPixels);
        small.Apply(mips, false);
        UnityEngine.Object.Destroy(src);
        return small;
    }

    #endregion
}
