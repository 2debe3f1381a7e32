using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;

/// Keeps the building's exterior materials matt/rough: watches these materials and restores the matt
/// remap whenever something drifts.
[HarmonyPatch(typeof(SessionData), nameof(SessionData.Update))]
internal static class MattKeeper
{
    /// <summary>
    /// The pointer set stops a material reached through several renderers from being added to Known
    /// twice.
    /// </summary>
    internal static void Track(Material? m) { if (m != null && KnownPtrs.Add(m.Pointer)) Known.Add(m); }
    internal static bool Paused;

    static int _frame, _logged;

    // Scan the scene for our own buildings' renderers (material name starts "<id>_Exterior") and
    // track whatever materials they currently hold.
    static int _scans;
    static nint _city;
    static void Scan()
    {
        var prefixes = ContentLoader.Definitions.Select(d => d.Id + "_Exterior").ToList();
        // With no loaded definitions there is no name prefix to match, so the renderer search is
        // skipped.
        if (prefixes.Count == 0) return;
        foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<MeshRenderer>()))
        {
            var r = o?.TryCast<MeshRenderer>();
            if (r == null) continue;
            foreach (var m in r.sharedMaterials)
                if (m != null && prefixes.Any(prefix => m.name.StartsWith(prefix, System.StringComparison.Ordinal)))
                    Track(m);
        }
    }

    static void Postfix()
    {
        try
        {
            // Every 30th frame: a drifted material is set back within a second or so. While the look
            // switcher has paused it, nothing is touched.
            if (++_frame % 30 != 0 || Paused) return;
            // A new city (another native object) has new buildings to find; each city is scanned on
            // its first few passes only, while its buildings appear, since a scan walks every renderer.
            var city = CityData.Instance;
            nint cityPtr = city != null ? city.Pointer : 0;
            if (cityPtr != _city) { _city = cityPtr; _scans = 0; }
            if (_scans < 5) { _scans++; Scan(); }
            foreach (var m in Known)
                if (m != null) Enforce(m);
        }
        catch (System.Exception e) { Plugin.Verbose("[matt] " + e.Message); }
    }

    static void Enforce(Material m)
    {
        // Properties the shader lacks read as 0, which counts as already matt for every check
        // except the smoothness maximum.
        float Get(string p) => m.HasProperty(p) ? m.GetFloat(p) : 0f;

        // The shine setting is clamped to 0..1, so a config value of 1.5 is compared as 1 against
        // _SmoothnessRemapMax.
        float wantMax = System.Math.Clamp(Plugin.ExteriorShine.Value, 0f, 1f);
        // A colour only counts when the player turned glow off.
        bool emissiveLikely = false;
        try
        {
            if (Plugin.ExteriorGlow.Value <= 0f && m.HasProperty("_EmissiveColor"))
            {
                var c = m.GetColor("_EmissiveColor");
                // Summed channels above 0.0001 count as leftover glow, so an emissive colour of
                // pure black never triggers a reset.
                emissiveLikely = c.r + c.g + c.b > 0.0001f;
            }
        }
        catch { }
        bool needs = emissiveLikely
            || System.Math.Abs(Get("_MetallicRemapMax")) > 0.0001f
            || System.Math.Abs(Get("_Metallic")) > 0.0001f
            || System.Math.Abs(Get("_SmoothnessRemapMax") - wantMax) > 0.0001f
            || System.Math.Abs(Get("_SmoothnessRemapMin")) > 0.0001f;
        if (!needs) return;
        // Only the first six resets are logged, for the whole session.
        if (_logged < 6)
        {
            _logged++;
            Plugin.L.LogInfo($"[matt] {m.name} had metal {Get("_Metallic"):0.###} ({Get("_MetallicRemapMin"):0.###}-{Get("_MetallicRemapMax"):0.###}), " +
                             $"smoothness {Get("_Smoothness"):0.###} ({Get("_SmoothnessRemapMin"):0.###}-{Get("_SmoothnessRemapMax"):0.###}); set back to matt.");
        }
        ExteriorLoader.MakeMatt(m);
    }

    // Materials we watch, keyed by object identity (pointer), never by name.
    static readonly List<Material> Known = new List<Material>();
    static readonly HashSet<nint> KnownPtrs = new HashSet<nint>();
}
