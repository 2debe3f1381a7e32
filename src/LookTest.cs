/*
 * A Harmony postfix on SessionData.Update checks the keyboard every tick. When Ctrl and Shift are
 * both held and a key 1 to 7 goes down, it sets MattKeeper.Paused for every mode except 1 and
 * calls Apply. Apply finds each MeshRenderer whose shared material name starts with a definition
 * Id followed by "_Exterior". It snapshots each material once into Originals and restores that
 * snapshot. It then layers the chosen mode's overrides on top and logs what it did.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace CustomBuildings
{
    // A look switcher for the custom exteriors: hold Ctrl+Shift and press 1-7 to compare surface
    // settings on every exterior part of ours.  The original values are remembered per material, so
    // option 1 always goes back to them.
    [HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))] // once per tick: cheap way to run on the game's own thread
    internal static class LookTest
    {
        /// <summary>
        /// Mode 5 copies these onto our materials, and only when they are non-null.
        /// </summary>
        internal static Texture BaseMask, BaseNormal;
        /// <summary>
        /// Snapshot of every material property and keyword set that Apply changes, so any mode can
        /// be undone.
        /// </summary>
        private sealed class Saved
        {
            public Color Emissive, BaseColor;
            public float Smoothness, SmoothMin, SmoothMax, Metallic, MetalMin, MetalMax;
            public Texture Mask, Normal, Emission;
            public Il2CppStringArray Keywords;
        }
        /// <summary>
        /// Keyed by the material's native pointer, so a material shared by many renderers is saved
        /// once. The first snapshot stays in place, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<IntPtr, Saved> Originals = new Dictionary<IntPtr, Saved>();

        private static void Postfix()
        {
            try
            {
                if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return; // don't mess with built-in numeric keys
                if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)) return;
                // GetKeyDown is true only on the frame the key goes down, so holding a key applies
                // once. If several keys go down together, the lowest number wins.
                int mode = Input.GetKeyDown(KeyCode.Alpha1) ? 1 : Input.GetKeyDown(KeyCode.Alpha2) ? 2 : Input.GetKeyDown(KeyCode.Alpha3) ? 3
                         : Input.GetKeyDown(KeyCode.Alpha4) ? 4 : Input.GetKeyDown(KeyCode.Alpha5) ? 5 : Input.GetKeyDown(KeyCode.Alpha6) ? 6
                         : Input.GetKeyDown(KeyCode.Alpha7) ? 7 : 0;
                if (mode == 0) return;
                MattKeeper.Paused = mode != 1;
                Apply(mode);
            }
            catch (Exception e) { Plugin.L.LogWarning("[look] " + e.Message); }
        }

        private static void Apply(int mode)
        {
            // A definition Id "X" gives the prefix "X_Exterior", which is then matched against
            // material names with an ordinal StartsWith.
            var prefixes = ContentLoader.Definitions.Select(d => d.Id + "_Exterior").ToList();
            int n = 0;
            // The IL2CPP call returns base Unity objects, so each one is cast back with TryCast
            // and skipped if the cast fails.
            foreach (var r in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<MeshRenderer>()))
            {
                var mr = r.TryCast<MeshRenderer>(); if (mr == null) continue;
                var m = mr.sharedMaterial;
                if (m == null || !prefixes.Any(prefix => m.name.StartsWith(prefix, StringComparison.Ordinal))) continue;
                if (!Originals.TryGetValue(m.Pointer, out var s))
                    Originals[m.Pointer] = s = new Saved
                    {   // remember the original values once
                        Emissive = m.GetColor("_EmissiveColor"), BaseColor = m.GetColor("_BaseColor"),
                        Smoothness = m.GetFloat("_Smoothness"), SmoothMin = m.GetFloat("_SmoothnessRemapMin"), SmoothMax = m.GetFloat("_SmoothnessRemapMax"),
                        Metallic = m.GetFloat("_Metallic"), MetalMin = m.GetFloat("_MetallicRemapMin"), MetalMax = m.GetFloat("_MetallicRemapMax"),
                        Mask = m.GetTexture("_MaskMap"), Normal = m.GetTexture("_NormalMap"), Emission = m.GetTexture("_EmissiveColorMap"),
                        Keywords = m.shaderKeywords };
                // Restoring the snapshot first keeps modes from stacking. Pressing 4 and then 2
                // leaves the smoothness and metallic values original and applies only the glow
                // change.
                m.SetColor("_EmissiveColor", s.Emissive); m.SetColor("_BaseColor", s.BaseColor);
                m.SetFloat("_Smoothness", s.Smoothness); m.SetFloat("_SmoothnessRemapMin", s.SmoothMin); m.SetFloat("_SmoothnessRemapMax", s.SmoothMax);
                m.SetFloat("_Metallic", s.Metallic); m.SetFloat("_MetallicRemapMin", s.MetalMin); m.SetFloat("_MetallicRemapMax", s.MetalMax);
                m.SetTexture("_MaskMap", s.Mask); m.SetTexture("_NormalMap", s.Normal); m.SetTexture("_EmissiveColorMap", s.Emission);
                m.shaderKeywords = s.Keywords;
                // Every mode but 1 switches the mask keyword on and the normal-map keyword off.
                // Only mode 5 switches the normal map back on.
                if (mode != 1) { m.EnableKeyword("_MASKMAP"); m.DisableKeyword("_NORMALMAP"); }
                switch (mode)
                {
                    case 2: m.SetColor("_EmissiveColor", Color.black); m.DisableKeyword("_EMISSIVECOLORMAP"); break;
                    case 3: m.SetColor("_BaseColor", Color.black); m.DisableKeyword("_EMISSIVECOLORMAP"); break;
                    case 4: m.SetFloat("_SmoothnessRemapMin", 0f); m.SetFloat("_SmoothnessRemapMax", 0f); m.SetFloat("_Smoothness", 0f);
                            m.SetFloat("_MetallicRemapMin", 0f); m.SetFloat("_MetallicRemapMax", 0f); m.SetFloat("_Metallic", 0f);
                            m.DisableKeyword("_EMISSIVECOLORMAP"); break;
                    case 6: // the exterior's own prepared lit.png as the glow map
                        {
                            // Picks the first LitMapOf result whose Item1 followed by "_" starts
                            // the material name. The texture is set only when that result's Item2
                            // is non-null.
                            var lit = ContentLoader.Definitions.Select(d => ExteriorLoader.LitMapOf(d.Id)).FirstOrDefault(t => m.name.StartsWith(t.Item1 + "_", StringComparison.Ordinal)).Item2;
                            if (lit != null) m.SetTexture("_EmissiveColorMap", lit);
                        }
                        break;
                    case 7: // the game's own glow at a tenth the strength
                        // An emissive colour of (2, 1, 0.5, 1) becomes (0.2, 0.1, 0.05, 1); alpha
                        // is kept.
                        m.SetColor("_EmissiveColor", new Color(s.Emissive.r * 0.1f, s.Emissive.g * 0.1f, s.Emissive.b * 0.1f, s.Emissive.a)); break;
                    case 5: // the shared base building's maps, remembered earlier
                        if (BaseMask != null) m.SetTexture("_MaskMap", BaseMask);
                        // The normal-map keyword must be turned back on here, because the step
                        // above switched it off for every mode but 1.
                        if (BaseNormal != null) { m.SetTexture("_NormalMap", BaseNormal); m.EnableKeyword("_NORMALMAP"); }
                        break;
                }
                // Only the first two matching materials are logged in detail, to keep the log
                // short; n still counts every match for the summary.
                if (n < 2) Plugin.L.LogInfo($"[look]   {m.name}: glow map {m.GetTexture("_EmissiveColorMap")?.name} {m.GetTexture("_EmissiveColorMap")?.width}x{m.GetTexture("_EmissiveColorMap")?.height} average {(m.GetTexture("_EmissiveColorMap") != null ? (object)ExteriorLoader.Average(m.GetTexture("_EmissiveColorMap")) : "-")}, " +
                    $"glow colour {m.GetColor("_EmissiveColor")}, keywords [{string.Join(" ", m.shaderKeywords)}]");
                n++;
            }
            string what = mode switch { 1 => "normal", 2 => "no glow (emission off)", 3 => "black colour", 4 => "matt (no shine)",
                5 => "base building's surface maps", 6 => "glow from the exterior's own lit.png instead of the game's copy", 7 => "glow at 10%", _ => "?" };
            Plugin.L.LogInfo($"[look] {what} on {n} custom exterior part(s)");
        }
    }
}
