/*
 * Three Harmony postfixes on NewBuilding share one routine. For buildings that ContentLoader
 * claims, it walks the base model and every actual and light model, then passes each material
 * whose name contains "_Exterior" to ExteriorLoader.MakeMatt and then to MattKeeper.Track. Each of
 * the three game steps re-runs it, whichever of them ran last.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CustomBuildings;

// After the game sets up, lights or recolours one of our buildings' models, the
// exterior materials of every part of it are made matt (again) and kept that way.
[HarmonyPatch]
internal static class PlacedBuildingFix
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), "SetupModel")]
    private static void AfterModel(NewBuilding __instance) { Fix(__instance); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), "SetupEmissionTexture")]
    private static void AfterEmission(NewBuilding __instance) { Fix(__instance); }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(NewBuilding), "UpdateColourSchemeAndMaterials")]
    private static void AfterColours(NewBuilding __instance) { Fix(__instance); }

    private static void Fix(NewBuilding b)
    {
        void Under(GameObject? go)
        {
            if (go == null) return;
            // Passing true also collects renderers on inactive child objects, so parts hidden at
            // this moment are included.
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // sharedMaterials are the material assets themselves, so the change reaches every
                // renderer that uses the same material.
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat != null && mat.name.Contains("_Exterior"))
                    {
                        ExteriorLoader.MakeMatt(mat);
                        MattKeeper.Track(mat);
                    }
                }
            }
        }
        try
        {
            // A building with no preset, or one that is not ours, is left alone; exceptions are
            // logged only in verbose mode.
            if (b?.preset == null || !ContentLoader.IsOurBuilding(b.preset.presetName)) return;
            Under(b.buildingModelBase);
            if (b.buildingModelsActual != null) foreach (GameObject model in b.buildingModelsActual) Under(model);
            if (b.buildingModelsLights != null) foreach (GameObject model in b.buildingModelsLights) Under(model);
        }
        catch (Exception e) { Plugin.Verbose("matt fix: " + e.Message); }
    }
}
