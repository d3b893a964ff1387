/*
 * Reports whether a vanilla General binding should count as overlapped by a framework Shortcut
 * chord that is currently being held. For either slot of the vanilla binding, it parses every
 * registered Shortcut combo and looks for one that has all the vanilla keys plus at least one
 * more. Every extra key must be down right now. The vanilla keys themselves are not checked for
 * being held here.
 */
using System;
using System.Collections.Generic;
using Mafi.Collections.ImmutableCollections;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace KeybindFramework
{
    // Detects a General vanilla binding whose keys are part of a held, longer framework chord.
    internal static class GeneralShortcutOverlap
    {
        /// <summary>
        /// Any exception counts as no overlap.
        /// </summary>
        public static bool IsOverlapped(KeyBindings bindings)
        {
            try
            {
                return Overlaps(bindings.Primary) || Overlaps(bindings.Secondary);
            }
            catch { return false; }
        }

        private static bool Overlaps(KeyBinding vanilla)
        {
            // Only General-category bindings are tested, and a binding with no keys never
            // overlaps.
            if (vanilla.Category != KbCategory.General) return false;
            var vanillaKeys = vanilla.Keys;
            if (vanillaKeys.IsEmpty) return false;

            // Scans all registered mods on each call; ModifierOnly bindings are ignored.
            foreach (var m in KeybindFrameworkApi.Snapshot())
            {
                foreach (var b in m.Bindings)
                {
                    if (b.Type == KbType.Shortcut &&
                        StrictSupersetHeld(KeybindFrameworkApi.GetCombo(m.ModId, b.Id), vanillaKeys))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: vanilla [G] and combo "LeftControl + G" parse to [LeftControl, G]. That is 2
        /// keys against 1, and G is shared, so the result is true exactly while either Control key
        /// is held. A blank or "None" combo, or parts that fail to parse, add no keys.
        /// </summary>
        private static bool StrictSupersetHeld(string combo, ImmutableArray<KeyCode> vanillaKeys)
        {
            if (string.IsNullOrWhiteSpace(combo) || combo == "None") return false;
            var keys = new List<KeyCode>();
            foreach (var part in combo.Split('+'))
            {
                var t = part.Trim();
                if (t.Length == 0) continue;
                if (Enum.TryParse<KeyCode>(t, out var k)) keys.Add(k);
            }
            // Requires strictly more keys, so a combo equal to the vanilla keys is not an overlap.
            if (keys.Count <= vanillaKeys.Length) return false;

            for (int i = 0; i < vanillaKeys.Length; i++)
            {
                if (!keys.Contains(vanillaKeys[i])) return false;
            }
            for (int i = 0; i < keys.Count; i++)
            {
                // Keys shared with the vanilla binding are skipped; only the extra keys must be
                // held.
                if (!Contains(vanillaKeys, keys[i]) && !HeldKey(keys[i])) return false;
            }
            return true;
        }

        private static bool Contains(ImmutableArray<KeyCode> keys, KeyCode k)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i] == k) return true;
            }
            return false;
        }

        /// <summary>
        /// Left and right Control, Shift and Alt are interchangeable, so a combo stored with
        /// LeftShift is satisfied by RightShift.
        /// </summary>
        private static bool HeldKey(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl:
                    return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case KeyCode.LeftShift: case KeyCode.RightShift:
                    return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case KeyCode.LeftAlt: case KeyCode.RightAlt:
                    return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                default:
                    return Input.GetKey(k);
            }
        }
    }
}
