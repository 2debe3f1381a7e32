/*
 * Builds a multi-line diagnostic report after each building's emission texture is set up, covering
 * its emission textures, preset maps, exterior material and every mesh renderer under its model
 * objects. Fmt and Desc render textures, and Describe renders a material's colour, mask, normal
 * and emissive properties. The postfix uses the static set and counter to limit which buildings
 * are reported and how often. Every read that can throw is caught so the report can still be
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using CustomBuildings.Shared;

namespace CustomBuildings;

// When a building spawns, describes how it actually came out: which materials rendered what, and
// whether its emission texture is the right format or has come out black. Logged once per building.
[HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.SetupEmissionTexture))]
internal static class BuildingDiagnostics
{
    /// <summary>
    /// Keys of buildings already reported. The key is added before the report is built, so a
    /// building whose report throws is not retried.
    /// </summary>
    private static readonly HashSet<string> Done = new HashSet<string>();
    /// <summary>
    /// Counts reported game buildings, including base presets of custom definitions, so the cap of
    /// two also uses up slots on them.
    /// </summary>
    private static int _vanillaShown;

    /// <summary>
    /// A short texture label. If reading the graphics format throws, only the name is returned.
    /// </summary>
    private static string Fmt(Texture t)
    {
        if (t == null)
            return "none";
        try
        {
            return t.name + " " + t.graphicsFormat;
        }
        catch
        {
            return t.name;
        }
    }

    // "name width x height format mips N avg [r, g, b, a]" - the average is in linear colour.
    internal static string Desc(Texture t)
    {
        if (t == null)
            return "none";
        // A null average prints as "?" instead of failing the whole line.
        Color32? avg = ExteriorLoader.Average(t);
        var tex = t.TryCast<Texture2D>();
        // Only a Texture2D shows its format and mip count; other textures, such as render
        // textures, show their IL2CPP type name in that slot.
        return $"{t.name} {t.width}x{t.height} {(tex != null ? tex.format + " mips " + tex.mipmapCount : t.GetIl2CppType().Name)} avg {avg?.ToString() ?? "?"}";
    }

    // What a material is set up to do: its colour, mask, normal and emissive properties, with textures given as name + format.
    private static string Describe(Material m)
    {
        if (m == null)
            return "no material";

        string keywords;
        // Keyword reads are guarded so a failure prints "?" and leaves the rest of the line
        // intact.
        try
        {
            keywords = string.Join(" ", m.shaderKeywords);
        }
        catch
        {
            keywords = "?";
        }

        // These helpers print "-" for a property the shader lacks and "?" when reading it throws,
        // so one bad property never hides the others.
        string Clr(string p)
        {
            try
            {
                return m.HasProperty(p) ? m.GetColor(p).ToString() : "-";
            }
            catch
            {
                return "?";
            }
        }

        string Flt(string p)
        {
            try
            {
                return m.HasProperty(p) ? m.GetFloat(p).ToString("0.###") : "-";
            }
            catch
            {
                return "?";
            }
        }

        string Tex(string p)
        {
            try
            {
                return m.HasProperty(p) ? Fmt(m.GetTexture(p)) : "-";
            }
            catch
            {
                return "?";
            }
        }

        string baseAvg;
        try
        {
            // The base map is fetched twice: once to check for null and once to average it.
            baseAvg = m.HasProperty("_BaseColorMap") && m.GetTexture("_BaseColorMap") != null
                ? (ExteriorLoader.Average(m.GetTexture("_BaseColorMap"))?.ToString() ?? "?")
                : "-";
        }
        catch
        {
            baseAvg = "?";
        }

        return $"material {m.name} / {m.shader?.name}; base {Tex("_BaseColorMap")} (linear avg {baseAvg}) x {Clr("_BaseColor")}; " +
               $"mask {Tex("_MaskMap")} metal {Flt("_Metallic")} ({Flt("_MetallicRemapMin")}-{Flt("_MetallicRemapMax")}) " +
               $"smooth {Flt("_Smoothness")} ({Flt("_SmoothnessRemapMin")}-{Flt("_SmoothnessRemapMax")}) AO {Flt("_AORemapMin")}-{Flt("_AORemapMax")}; " +
               $"normal {Tex("_NormalMap")} x{Flt("_NormalScale")}; " +
               $"emissive {Tex("_EmissiveColorMap")} x {Clr("_EmissiveColor")} albedoAffects {Flt("_AlbedoAffectEmissive")}; " +
               $"keywords [{keywords}]";
    }

    /// <summary>
    /// Runs after SetupEmissionTexture, so the emission textures logged are the ones that method
    /// left on the building.
    /// </summary>
    private static void Postfix(NewBuilding __instance)
    {
        // A null setting means the config entry is not bound, and logging stays off.
        if (Plugin.VerboseLogging == null || !Plugin.VerboseLogging.Value)
            return; // per-building detail is chatty, so keep it behind the Verbose logging switch
        try
        {
            var preset = __instance.preset;
            if (preset == null)
                return;
            string name = preset.presetName;
            bool ours = ContentLoader.IsOurBuilding(name);
            // The prefix keeps a game preset and a custom building with the same name as separate
            // entries in Done.
            string key = ours ? name : "vanilla:" + name;
            // Custom buildings and the base presets of custom definitions are always reported
            // once. Any other game building is reported only while fewer than two game buildings
            // have been shown.
            if (!ours && !ContentLoader.Definitions.Any(d => d.BasePreset == name) && _vanillaShown >= 2)
                return; // not a building we care about, besides a couple of others for reference
            if (!Done.Add(key))
                return; // describe each building once

            if (!ours)
                _vanillaShown++;

            var lines = new List<string> { $"[diag] {(ours ? "custom" : "game")} building {name}:" };
            lines.Add($"  emissionTextureInstanced: {Desc(__instance.emissionTextureInstanced)}");
            lines.Add($"  emissionTextureUnlit: {Desc(__instance.emissionTextureUnlit)}");
            lines.Add($"  preset maps: unlit {Desc(preset.emissionMapUnlit)}, lit {Desc(preset.emissionMapLit)}, window {Desc(preset.windowMap)}");
            var extMat = __instance.extMat;
            if (extMat != null)
                lines.Add($"  extMat {extMat.name} shader {extMat.shader?.name}: emissive map {Desc(extMat.HasProperty("_EmissiveColorMap") ? extMat.GetTexture("_EmissiveColorMap") : null)}, " +
                          $"emissive colour {(extMat.HasProperty("_EmissiveColor") ? extMat.GetColor("_EmissiveColor").ToString() : "-")}, " +
                          $"base map {(extMat.HasProperty("_BaseColorMap") ? extMat.GetTexture("_BaseColorMap")?.name : "-")}");

            void DescribeRenderer(string label, GameObject go)
            {
                if (go == null)
                    return;
                // The true argument includes inactive children, which is why the active state is
                // logged for each one.
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // A fresh block is filled from the renderer; isEmpty means no per-renderer
                    // overrides, so the shared material alone decides the look.
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    string blockDesc = block.isEmpty ? "no property block" : $"block emissive map {Desc(block.GetTexture("_EmissiveColorMap"))}, emissive colour {block.GetColor("_EmissiveColor")}";
                    var m = r.sharedMaterial;
                    var mf = r.GetComponent<MeshFilter>();
                    // One character per UV channel 0 to 3, for example "01--" for a mesh with
                    // TexCoord0 and TexCoord1 only.
                    string mesh = mf?.sharedMesh == null
                        ? "no mesh"
                        : $"mesh {mf.sharedMesh.name} {mf.sharedMesh.vertexCount} verts, bounds {mf.sharedMesh.bounds.size}, uv sets " +
                          string.Join("", Enumerable.Range(0, 4).Select(k => mf.sharedMesh.HasVertexAttribute(VertexAttribute.TexCoord0 + k) ? k.ToString() : "-"));
                    lines.Add($"  {label} {r.gameObject.name} (active {r.gameObject.activeInHierarchy}, enabled {r.enabled}, layer {r.gameObject.layer}, renderingLayers {r.renderingLayerMask}, " +
                              $"probes {r.lightProbeUsage}, {mesh}): {Describe(m)}; {blockDesc}");
                }
            }

            DescribeRenderer("base", __instance.buildingModelBase);
            if (__instance.buildingModelsActual != null)
                foreach (var go in __instance.buildingModelsActual)
                    DescribeRenderer("actual", go);
            if (__instance.buildingModelsLights != null)
                foreach (var go in __instance.buildingModelsLights)
                    DescribeRenderer("lights", go);

            // A single LogInfo call keeps the whole report together in the log.
            Plugin.L.LogInfo(string.Join("\n", lines));
        }
        catch (Exception e)
        {
            // Catching here keeps a diagnostic failure from escaping the patched game method. Only
            // the message is logged, not the stack.
            Plugin.L.LogWarning($"[diag] {e.Message}");
        }
    }
}
