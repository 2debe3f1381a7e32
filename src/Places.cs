/*
 * Handles two jobs for our buildings' addresses. ShareLimits scans every address preset and, where
 * the base building is in its limit list and the clone is not, appends the clone. ReservationFor,
 * Find and AddressIndex map an address to the reservation its building's definition holds for that
 * floor name and address number. ReservedPlacePatch uses them around NewAddress.AssignPurpose: the
 * prefix bends the target preset's fields and carries the originals in a State object, and the
 * postfix restores them and logs whether the game chose the reserved place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using CustomBuildings.Shared;
using HarmonyLib;
using UnityEngine;

namespace CustomBuildings;
// Places (address presets) for the addresses of our buildings: sharing the base
// building's place limits, and the reservations a building's file makes for its rooms.

internal static class Places
{
    // Every kind of place limited to the base building is allowed in the clone too.
    public static void ShareLimits(BuildingPreset basePreset, BuildingPreset clone)
    {
        try
        {
            var presets = Toolbox.Instance?.allAddressPresets;
            if (presets == null) return;
            int shared = 0;
            foreach (AddressPreset a in presets)
            {
                var list = a?.limitToBuildings;
                // Presets without a limit list, or with an empty one, are skipped; only presets
                // that name buildings get the clone.
                if (list == null || list.Count == 0) continue;
                bool baseListed = false, cloneListed = false;
                foreach (BuildingPreset p in list)
                {
                    if (p == null) continue;
                    // Presets are compared by their native Pointer, since two managed wrappers can
                    // stand for the same game object.
                    if (p.Pointer == basePreset.Pointer) baseListed = true;
                    // The clone also counts as listed when an entry has its preset name, so
                    // running this again adds no duplicate.
                    if (p.Pointer == clone.Pointer || p.presetName == clone.presetName) cloneListed = true;
                }
                // For example, a preset limited to [base] becomes [base, clone] and shared becomes
                // 1, while one already listing the clone is untouched.
                if (baseListed && !cloneListed) { list.Add(clone); shared++; }
            }
            if (shared > 0)
                Plugin.L.LogInfo($"{clone.presetName}: {shared} kind(s) of place limited to {basePreset.presetName} allowed here too.");
        }
        catch (Exception e) { Plugin.L.LogWarning($"{clone.presetName}: couldn't share place limits: {e.Message}"); }
    }

    internal static AddressPreset? Find(string name)
    {
        var all = Toolbox.Instance?.allAddressPresets;
        if (all == null) return null;
        // ToArray copies the game's list so LINQ can search it; either presetName or the asset
        // name matches, and the first in list order wins.
        return all.ToArray().FirstOrDefault(a => a != null && (a.presetName == name || a.name == name));
    }

    // The reservation for the address about to get its purpose, or null.
    internal static ReservedPlace? ReservationFor(NewAddress ad)
    {
        NewFloor? floor = ad?.floor;
        NewBuilding? b = floor?.building;
        BuildingPreset? preset = b?.preset;
        // Only addresses in our buildings with at least one reservation can get one; all others
        // return null and the game picks as usual.
        if (preset == null || !ContentLoader.IsOurBuilding(preset.presetName)) return null;
        // Definitions are matched by Id equal to presetName, the same name that IsOurBuilding
        // checked.
        BuildingDef? def = ContentLoader.Definitions.FirstOrDefault(d => d.Id == preset.presetName);
        if (def?.ReservedPlaces == null || def.ReservedPlaces.Count == 0) return null;
        int index = AddressIndex(ad!);
        // The log line gives the floor name and address number, so a reservation's Floor and
        // Address can be taken from it.
        Plugin.L.LogInfo($"[places] {preset.presetName} storey {floor!.floor} '{floor.floorName}': address {index} ({ad!.preset?.name}), editorID {ad.editorID}");
        // A reservation matches on the floor's name and the 1-based address number: editorID 2 on
        // a floor whose name equals the reservation's Floor matches Address 3.
        return def.ReservedPlaces.FirstOrDefault(r => r.Floor == floor.floorName && r.Address == index);
    }

    // Address numbers in the building's file start at 1, editorIDs at 0.
    internal static int AddressIndex(NewAddress ad) { return ad.editorID + 1; }
}

// Makes a reserved address of our buildings become the place its reservation names.
[HarmonyPatch(typeof(NewAddress), "AssignPurpose")]
internal static class ReservedPlacePatch
{
    // While the reserved address gets its purpose, the target place's score is boosted,
    // its frequency penalty dropped, its limit list emptied, its floors ignored and the
    // address's layout made compatible; the postfix puts all of it back.
    [HarmonyPrefix]
    private static void Prefix(NewAddress __instance, out State? __state)
    {
        // Every early return leaves __state null, which tells the postfix there is nothing to
        // restore.
        __state = null;
        try
        {
            ReservedPlace? res = Places.ReservationFor(__instance);
            if (res == null) return;
            // The reservation's Place may give either the preset name or the asset name, because
            // Find accepts both.
            AddressPreset? target = Places.Find(res.Place);
            if (target == null)
            {
                Plugin.L.LogWarning($"[places] '{res.Place}' (reserved for {res.Floor} address {res.Address}) isn't a place the game knows; the game picks as usual.");
                return;
            }
            State state = new()
            {
                Target = target, Reservation = res,
                Score = target.baseScore, Penalty = target.baseScoreFrequencyPenalty, Floors = target.minMaxFloors,
                Limit = target.limitToBuildings?.ToArray().ToList(),
            };
            // These values, the floor range and the emptied limit list last only for this one
            // AssignPurpose call, until the postfix puts back the snapshot.
            target.baseScore = 1000000;
            target.baseScoreFrequencyPenalty = 0;
            target.minMaxFloors = new Vector2(-100, 1000);
            target.limitToBuildings?.Clear();
            LayoutConfiguration? preset = __instance.preset;
            // The address's layout is added to compatible only when it is absent, and AddedLayout
            // records this so the postfix removes only what was added here.
            if (preset != null && target.compatible != null && !target.compatible.Contains(preset))
            {
                target.compatible.Add(preset);
                state.AddedLayout = true;
            }
            __state = state;
        }
        catch (Exception e) { Plugin.L.LogWarning($"[places] {e.Message}"); }
    }

    [HarmonyPostfix]
    private static void Postfix(NewAddress __instance, State? __state)
    {
        // A null __state means the prefix changed nothing.
        if (__state == null) return;
        AddressPreset target = __state.Target;
        try
        {
            target.baseScore = __state.Score;
            target.baseScoreFrequencyPenalty = __state.Penalty;
            target.minMaxFloors = __state.Floors;
            // The list was emptied in the prefix, so re-adding the copied entries restores it in
            // its original order.
            if (__state.Limit != null && target.limitToBuildings != null)
                foreach (BuildingPreset p in __state.Limit) target.limitToBuildings.Add(p);
            if (__state.AddedLayout) target.compatible.Remove(__instance.preset);
            AddressPreset? got = __instance.addressPreset;
            ReservedPlace res = __state.Reservation;
            // Success is judged by comparing the native pointers of the chosen preset and the
            // target; a null or different choice is only logged as a warning.
            if (got != null && got.Pointer == target.Pointer)
                Plugin.L.LogInfo($"[places] {res.Floor} address {res.Address} is now {res.Place}.");
            else
                Plugin.L.LogWarning($"[places] {res.Floor} address {res.Address} should be {res.Place}, but the game made it {got?.presetName ?? "nothing"}.");
        }
        catch (Exception e) { Plugin.L.LogWarning($"[places] {e.Message}"); }
    }

    /// <summary>
    /// Carries the target's original values from the prefix to the postfix of one AssignPurpose
    /// call, passed by Harmony through the __state parameter.
    /// </summary>
    private sealed class State
    {
        public AddressPreset Target = null!;
        public int Score;
        public int Penalty;
        public Vector2 Floors;
        public List<BuildingPreset>? Limit;
        public bool AddedLayout;
        public ReservedPlace Reservation = null!;
    }
}
