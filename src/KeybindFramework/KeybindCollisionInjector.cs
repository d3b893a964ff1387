/*
 * Adds framework chords to the game's shortcut collision data. A Harmony postfix on
 * ShortcutsManager's private onMapChange reads the private m_collisionLookup dictionary, keyed by
 * KeyCode. It then adds one KeyBinding for each framework Shortcut's current combo under every key
 * of that combo. Refresh invokes onMapChange again on the remembered manager, and since Harmony
 * patches the method body, the postfix runs again too.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace KeybindFramework
{
    internal static class KeybindCollisionInjector
    {
        /// <summary>
        /// Resolved once in Apply and reused by later calls.
        /// </summary>
        private static FieldInfo s_lookupField;
        private static MethodInfo s_onMapChange;
        /// <summary>
        /// First manager seen by the postfix; until onMapChange has run once this is null and
        /// Refresh does nothing.
        /// </summary>
        private static object s_mgr;

        public static void Apply(Harmony harmony)
        {
            try
            {
                var t = typeof(ShortcutsManager);
                if (s_lookupField == null)
                    s_lookupField = t.GetField("m_collisionLookup",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                if (s_onMapChange == null)
                    s_onMapChange = t.GetMethod("onMapChange",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                if (s_onMapChange != null)
                    harmony.Patch(s_onMapChange, postfix:
                        new HarmonyMethod(typeof(KeybindCollisionInjector), nameof(OnMapChangePostfix)));
            }
            catch { }
        }

        public static void Refresh()
        {
            try
            {
                if (s_mgr != null && s_onMapChange != null) s_onMapChange.Invoke(s_mgr, null);
            }
            catch { }
        }

        /// <summary>
        /// Harmony supplies the patched instance through the __instance parameter name.
        /// </summary>
        public static void OnMapChangePostfix(ShortcutsManager __instance)
        {
            if (s_mgr == null) s_mgr = __instance;
            AddOurCombos(__instance);
        }

        private static void AddOurCombos(ShortcutsManager mgr)
        {
            try
            {
                if (s_lookupField == null) return;
                // If the field is not exactly this Dict type, the cast yields null and nothing is
                // added.
                var lookup = s_lookupField.GetValue(mgr) as Dict<KeyCode, Lyst<KeyBinding>>;
                if (lookup == null) return;

                foreach (var m in KeybindFrameworkApi.Snapshot())
                {
                    foreach (var b in m.Bindings)
                    {
                        if (b.Type != KbType.Shortcut) continue;
                        var combo = KeybindFrameworkApi.GetCombo(m.ModId, b.Id);
                        var keys = ParseKeysOrdered(combo);
                        if (keys.Count < 1) continue;
                        // Example: "G + LeftControl" becomes [LeftControl, G], and one KeyBinding
                        // object with the default category is added to the lists under both
                        // LeftControl and G.
                        var kb = new KeyBinding(default(KbCategory), ImmutableArray.ToImmutableArray(keys));
                        foreach (var k in keys)
                            lookup.GetOrAdd(k, _ => new Lyst<KeyBinding>()).Add(kb);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty list for blank or "None", which makes the caller skip the binding;
        /// parts that fail to parse are dropped.
        /// </summary>
        private static System.Collections.Generic.List<KeyCode> ParseKeysOrdered(string combo)
        {
            var keys = new System.Collections.Generic.List<KeyCode>();
            if (string.IsNullOrWhiteSpace(combo) || combo == "None") return keys;
            foreach (var part in combo.Split('+'))
            {
                var t = part.Trim();
                if (t.Length == 0) continue;
                if (Enum.TryParse<KeyCode>(t, out var k)) keys.Add(k);
            }
            return keys.OrderBy(Priority).ToList();
        }

        /// <summary>
        /// Must match the ordering in KeybindCapture and KeybindConflicts.
        /// </summary>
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
