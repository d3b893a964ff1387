/*
 * Keeps per-binding key combo overrides in memory under "modId::id" keys and mirrors them to a
 * text file in the mod's folder. Init sets the directory and loads the file. Get, Set and Reset
 * first call EnsureLoaded, so the first read loads lazily. Set and Reset rewrite the whole file
 * after each change. File errors are swallowed, so an unreadable file leaves only the lines parsed
 * before the error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace KeybindFramework
{
    /// <summary>
    /// Persists user keybind overrides in a plain human-readable text file inside each mod's own
    /// folder (<c>Saved Settings/Keybinds.txt</c>, one <c>modId::bindingId=combo</c> per line) instead of
    /// PlayerPrefs, which is an obscure platform blob. Init() from the mod's RegisterPrototypes;
    /// reads and writes lazily load too.
    /// </summary>
    internal static class KeybindStore
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, string> s_overrides = new Dictionary<string, string>();
        private static string s_dir;     // <modfolder>/Saved Settings/
        private static bool s_loaded;

        private static string Key(string modId, string id) { return modId + "::" + id; }

        private static string FilePath
        {
            // With no directory set this is a bare relative name, but Load and Save both return
            // before touching the file in that case.
            get { return Path.Combine(s_dir ?? "", "Keybinds.txt"); }
        }

        public static void Init(string modRootPath)
        {
            try
            {
                s_dir = Path.Combine(modRootPath, "Saved Settings");
                Load();
            }
            catch { }
        }

        public static string Get(string modId, string id, string defaultCombo)
        {
            EnsureLoaded();
            lock (s_lock)
            {
                string v;
                if (s_overrides.TryGetValue(Key(modId, id), out v)) return v;
            }
            return defaultCombo;
        }

        public static void Set(string modId, string id, string combo, string defaultCombo)
        {
            EnsureLoaded();
            lock (s_lock)
            {
                // A null or empty combo is stored as "None", meaning explicitly unbound. For
                // example, with default "Ctrl+K", passing "" keeps an override of "None" rather
                // than dropping it.
                var v = string.IsNullOrEmpty(combo) ? "None" : combo;
                // The comparison is ordinal, so "ctrl+k" against a default of "Ctrl+K" is still
                // kept as an override.
                if (string.Equals(v, defaultCombo, StringComparison.Ordinal))
                    s_overrides.Remove(Key(modId, id));   // matches default = drop the override
                else
                    s_overrides[Key(modId, id)] = v;
            }
            Save();
        }

        public static void Reset(string modId, string id)
        {
            EnsureLoaded();
            lock (s_lock) s_overrides.Remove(Key(modId, id));
            Save();
        }

        private static void EnsureLoaded()
        {
            if (!s_loaded) Load();
        }

        private static void Load()
        {
            lock (s_lock)
            {
                s_overrides.Clear();
                // The flag is set before the directory check, so a read before Init loads nothing
                // and never retries; Init's own Load clears and refills the set.
                s_loaded = true;
                if (string.IsNullOrEmpty(s_dir)) return;
                var path = FilePath;
                if (!File.Exists(path)) return;
                try
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
                        var eq = line.IndexOf('=');
                        // The line is split at the first '=', so "a::b=Ctrl+=" gives key "a::b"
                        // and combo "Ctrl+=". A value of 0 means the key is empty and the line is
                        // skipped.
                        if (eq <= 0) continue;
                        var k = line.Substring(0, eq).Trim();
                        var v = line.Substring(eq + 1).Trim();
                        // Keys must contain "::" after at least one character, matching the format
                        // that Key produces.
                        if (k.IndexOf("::", StringComparison.Ordinal) <= 0) continue;
                        s_overrides[k] = v;
                    }
                }
                catch { }
            }
        }

        private static void Save()
        {
            try
            {
                if (string.IsNullOrEmpty(s_dir)) return;
                Directory.CreateDirectory(s_dir);
                var lines = new List<string> {
                    "# Keybind Framework saved key overrides.",
                    "# One line per rebound key: modId::bindingId=combo  ('None' = unbound). Defaults are not stored.",
                };
                lock (s_lock)
                    foreach (var kv in s_overrides) lines.Add(kv.Key + "=" + kv.Value);
                // The file is rewritten in full, in dictionary enumeration order, with the two
                // header lines first.
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }
    }
}
