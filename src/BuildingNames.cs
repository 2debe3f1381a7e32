/*
 * Gives each custom building definition a display name by copying name keys from the game's string
 * tables. Apply goes through each definition that has both a base preset and an id, and runs AddTo
 * on the main table and the ENG table. AddTo uses MatchKey and IsSep to find keys that name the
 * preset as a whole word, rewrites them with Replace, and stores the building's game name under
 * the new keys. HasName is checked only when nothing was added, to decide whether to warn. The
 * static Logged set lasts across calls, so each message is written at most once.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using Strings = Il2CppAssets.Scripts.Utility.Strings;

namespace CustomBuildings
{
    internal static class BuildingNames
    {
        /// <summary>
        /// Holds keys of the form "&lt;id&gt;|ok", "&lt;id&gt;|none" and "error". HashSet.Add
        /// returns false for a repeat, which keeps later Apply calls quiet.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();

        public static void Apply(string from)
        {
            try
            {
                // Only the main table is checked here. AddTo returns 0 for a null ENG table.
                if (Strings.stringTable == null) return;

                int added = 0;
                foreach (Shared.BuildingDef d in ContentLoader.Definitions)
                {
                    if (string.IsNullOrEmpty(d.BasePreset) || string.IsNullOrEmpty(d.Id)) continue;

                    // A key found in both tables is counted twice in n.
                    int n = AddTo(Strings.stringTable, d) + AddTo(Strings.stringTableENG, d);
                    added += n;
                    // The warning needs three things: nothing was added, no key names the id yet
                    // (for example from an earlier Apply), and the text files are loaded. An early
                    // call therefore does not warn.
                    if (n > 0 && Logged.Add(d.Id + "|ok"))
                        Plugin.L.LogInfo($"[{from}] Named {d.Id} \"{d.GameName()}\" ({n} text entr{(n == 1 ? "y" : "ies")}).");
                    else if (n == 0 && !HasName(Strings.stringTable, d) && Strings.textFilesLoaded && Logged.Add(d.Id + "|none"))
                        Plugin.L.LogWarning($"[{from}] Couldn't find a name entry for '{d.BasePreset}' to copy, so {d.Id} may show without a name. " +
                                            "Turn on VerboseLogging and send the log.");
                }
                if (added > 0)
                    Plugin.Verbose($"[{from}] Added {added} name entr{(added == 1 ? "y" : "ies")}.");
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later exceptions are swallowed without a
                // message.
                if (Logged.Add("error"))
                    Plugin.L.LogWarning("Couldn't add building names: " + e.Message);
            }
        }

        // Whether any table already holds an entry naming this building's id.
        static bool HasName(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> table, Shared.BuildingDef def)
        {
            if (table == null) return false;
            Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>>.Enumerator e = table.GetEnumerator();
            // Returns true at the first key in any category that names the id as a whole word.
            while (e.MoveNext())
            {
                Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>.Enumerator inner = e.Current.Value.GetEnumerator();
                while (inner.MoveNext())
                    if (MatchKey(inner.Current.Key, def.Id) != null) return true;
            }
            return false;
        }

        // For every entry naming our preset, adds an entry with the preset replaced by the new id,
        // unless one already exists. Each new entry gets its own DisplayString holding the game name.
        static int AddTo(Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> table, Shared.BuildingDef def)
        {
            if (table == null) return 0;

            int n = 0;
            string name = def.GameName();
            Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>>.Enumerator outer = table.GetEnumerator();
            while (outer.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<string, Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>> cat = outer.Current;
                Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString> inner = cat.Value;
                if (inner == null) continue;

                // New keys are gathered first and written after the loop, because changing inner
                // while enumerating it would break the enumerator.
                List<string> fresh = new List<string>();
                Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString>.Enumerator e = inner.GetEnumerator();
                while (e.MoveNext())
                {
                    Il2CppSystem.Collections.Generic.KeyValuePair<string, Strings.DisplayString> pair = e.Current;
                    string key = MatchKey(pair.Key, def.BasePreset) != null ? Replace(pair.Key, def.BasePreset, def.Id) : null;
                    // The ContainsKey check means a second run adds nothing for keys that already
                    // exist.
                    if (key != null && !inner.ContainsKey(key)) fresh.Add(key);
                }

                foreach (string key in fresh)
                {
                    // Each key gets its own DisplayString, so no two entries share one object.
                    Strings.DisplayString v = new Strings.DisplayString();
                    v.displayStr = name; v.alternateStr = name;
                    inner[key] = v;
                    n++;
                    Plugin.Verbose($"  name: [{cat.Key}] {key} = {name}");
                }
            }
            return n;
        }

        // A key that names the preset as a whole, rather than part of a longer one.
        static string MatchKey(string key, string preset)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(preset)) return null;

            // Only the first case-insensitive hit is tested. If that hit is embedded in a longer
            // word, null is returned even when a later hit stands alone.
            int i = key.IndexOf(preset, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;

            // Separators or the ends of the string count as word edges. For example, "Fly" in
            // "Item_Fly_Name" has i=5, key[4]='_', end=8 and key[8]='_', so it matches.
            bool leftEdge = i == 0 || IsSep(key[i - 1]);
            int end = i + preset.Length;
            bool rightEdge = end == key.Length || IsSep(key[end]);
            if (!leftEdge || !rightEdge) return null;   // Fly would otherwise match "Flying_Ace"

            // Callers only test the result against null.
            return key;
        }

        static bool IsSep(char c) { return c == '_' || c == '.' || c == '-' || c == ' '; }

        static string Replace(string key, string basePreset, string id)
        {
            int i = key.IndexOf(basePreset, StringComparison.OrdinalIgnoreCase);
            string matched = key.Substring(i, basePreset.Length);
            // The id follows the case of the matched text. "desc_fly" with preset "Fly" and id
            // "MyHut" gives "desc_myhut", "FLY" gives "MYHUT", and mixed case keeps "MyHut".
            string newText = matched == matched.ToLowerInvariant() ? id.ToLowerInvariant()
                           : matched == matched.ToUpperInvariant() ? id.ToUpperInvariant()
                           : id;
            return key.Substring(0, i) + newText + key.Substring(i + basePreset.Length);
        }
    }
}
