/*
 * Turns combo text into a fixed " + "-joined form ordered Control, Shift, Alt, then other keys. It
 * collects the titles of player-visible vanilla bindings whose primary or secondary KeyBinding
 * prints as that same text. Matching compares against KeyBinding.ToString, so it depends on the
 * two formats agreeing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mafi.Collections.ImmutableCollections;
using Mafi.Unity.InputControl;

namespace KeybindFramework
{
    internal static class KeybindConflicts
    {
        // Normalize a display combo ("Control + G") to modifier-order-stable form.
        public static string Normalize(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo)) return "None";
            var raw = combo.Trim();
            if (raw == "None") return "None";
            var keys = new List<KeyCode>();
            foreach (var part in raw.Split('+'))
            {
                var t = part.Trim();
                if (t.Length == 0) continue;
                if (Enum.TryParse<KeyCode>(t, out var k)) keys.Add(k);
            }
            if (keys.Count == 0) return "None";
            return string.Join(" + ", keys.OrderBy(Priority).Select(k => k.ToString()));
        }

        // Player-visible vanilla bindings that `combo` would collide with.
        public static void AddVanillaConflicts(string norm, List<string> hits)
        {
            try
            {
                foreach (var kv in ShortcutsStorage.GetAllAttributes())
                {
                    var b = (KeyBindings)kv.Key.GetValue(ShortcutsStorage.Current);
                    // Bindings lacking the Displayed mode flag are skipped.
                    if ((b.Mode & KeyBindingsMode.Displayed) == 0) continue;
                    if (!Matches(b.Primary, norm) && !Matches(b.Secondary, norm)) continue;
                    if (!IsRealConflict(kv.Value)) continue;
                    var label = kv.Value.Title.ToString();
                    if (!string.IsNullOrEmpty(label) && !hits.Contains(label)) hits.Add(label);
                }
            }
            catch { }
        }

        private static bool Matches(KeyBinding b, string norm)
        {
            if (b.IsEmpty) return false;
            return b.ToString() == norm;
        }

        /// <summary>
        /// A General vanilla binding always conflicts. Otherwise IgnoreConflicts excludes it, and a
        /// conflict is reported unless both General and the other category are in
        /// MutuallyExclusiveCategories.
        /// </summary>
        private static bool IsRealConflict(KbAttribute other)
        {
            if (other.Category == KbCategory.General) return true;
            if (other.IgnoreConflicts) return false;
            var general = KbCategoriesData.MutuallyExclusiveCategories.Contains(KbCategory.General);
            var excl    = KbCategoriesData.MutuallyExclusiveCategories.Contains(other.Category);
            return !(general && excl);
        }

        private static int Priority(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl: return 0;
                case KeyCode.RightControl: return 1;
                case KeyCode.LeftShift: return 2;
                case KeyCode.RightShift: return 3;
                case KeyCode.LeftAlt: return 4;
                case KeyCode.RightAlt: return 5;
                default: return 100;
            }
        }
    }
}
