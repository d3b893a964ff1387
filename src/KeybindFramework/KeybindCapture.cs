/*
 * Captures one key or chord for a single binding id and hands it to a callback. Begin stores the
 * id, mode, callback and start frame. Tick must then be called every frame: it reads Unity input
 * and finishes through End, which clears the state before invoking the callback. While capturing,
 * each frame number is written to an AppDomain data slot, and IsSuppressing reads it back. Any
 * code in the same AppDomain can therefore detect an active capture by the slot name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mafi.Collections.ImmutableCollections;
using Mafi.Unity.InputControl;

namespace KeybindFramework
{
    // Full-control key capture for our own Keybinds page. While capturing, Escape
    // cancels and right-click unbinds (set None); otherwise any chord is accepted.
    internal static class KeybindCapture
    {
        /// <summary>
        /// Name of the AppDomain slot; any reader must use this exact string.
        /// </summary>
        public const string SuppressionKey = "CyleRio_KeybindCapturingFrame";
        /// <summary>
        /// Non-null exactly while a capture is running.
        /// </summary>
        private static string s_id;
        private static bool s_modifierOnly;
        private static Action<string> s_onResult;
        /// <summary>
        /// Frame on which Begin ran; Tick takes no input on that frame.
        /// </summary>
        private static int s_startFrame;

        public static bool IsCapturing => s_id != null;

        // True when a capture marked the current or the previous frame.
        public static bool IsSuppressing()
        {
            // Example: marked on frame 100 gives true on frames 100 and 101 and false from 102.
            // Suppression therefore outlasts End by one frame, since End leaves the slot alone.
            try
            {
                var v = AppDomain.CurrentDomain.GetData(SuppressionKey);
                return v is int fc && (UnityEngine.Time.frameCount - fc) <= 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any running capture is cancelled first, so its callback receives null before the new
        /// state is set.
        /// </summary>
        public static void Begin(string id, bool modifierOnly, Action<string> onResult)
        {
            Cancel();
            s_id = id;
            s_modifierOnly = modifierOnly;
            s_onResult = onResult;
            s_startFrame = UnityEngine.Time.frameCount;
            MarkSuppressed();
        }

        /// <summary>
        /// The callback gets null for a cancel; does nothing when idle.
        /// </summary>
        public static void Cancel() { if (s_id != null) End(null); }

        /// <summary>
        /// State is cleared before the callback runs, so the callback may call Begin again;
        /// exceptions it throws are swallowed.
        /// </summary>
        private static void End(string result)
        {
            var cb = s_onResult;
            s_id = null;
            s_onResult = null;
            try { cb?.Invoke(result); } catch { }
        }

        // Stores the current frame in the shared suppression slot.
        private static void MarkSuppressed()
        {
            try { AppDomain.CurrentDomain.SetData(SuppressionKey, UnityEngine.Time.frameCount); }
            catch { }
        }

        // Returns true while capture is active (so callers can suspend their own toggles).
        public static bool Tick()
        {
            // Results passed to End: null for Escape, "None" for right-click, a single key name in
            // modifier-only mode, otherwise a chord string.
            if (s_id == null) return false;
            MarkSuppressed();

            // Ignore the very frame capture began.
            if (UnityEngine.Time.frameCount == s_startFrame) return true;

            if (Input.GetKeyDown(KeyCode.Escape)) { End(null); return true; }
            if (Input.GetMouseButtonDown(1))   { End("None"); return true; }    // unbind

            // Escape and both mouse buttons are never captured as keys. In modifier-only mode the
            // first key pressed this frame, modifier or not, is returned by name, e.g.
            // "LeftShift".
            foreach (var k in ShortcutsMap.AllKeys)
            {
                if (k == KeyCode.Escape || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
                if (!Input.GetKeyDown(k)) continue;
                if (s_modifierOnly)
                {
                    End(k.ToString());
                    return true;
                }
                // A modifier pressed alone keeps a normal capture open until a non-modifier key
                // goes down.
                if (IsModifier(k)) continue;

                // Held modifiers are always recorded as left variants, and Command and Windows are
                // not recorded. Example: holding RightShift and Alt while pressing F5 gives
                // "LeftShift + LeftAlt + F5".
                var parts = new List<KeyCode>();
                if (Held(KeyCode.LeftControl)) parts.Add(KeyCode.LeftControl);
                if (Held(KeyCode.LeftShift)) parts.Add(KeyCode.LeftShift);
                if (Held(KeyCode.LeftAlt)) parts.Add(KeyCode.LeftAlt);
                parts.Add(k);
                string combo = string.Join(" + ", parts.OrderBy(Priority).Select(x => x.ToString()));
                End(combo);
                return true;
            }
            // With no key pressed this frame, capture stays open and true is still returned.
            return true;
        }

        private static bool IsModifier(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl:
                case KeyCode.LeftShift: case KeyCode.RightShift:
                case KeyCode.LeftAlt: case KeyCode.RightAlt:
                case KeyCode.LeftCommand: case KeyCode.RightCommand:
                case KeyCode.LeftWindows: case KeyCode.RightWindows:
                    return true;
                default: return false;
            }
        }

        private static bool Held(KeyCode mod)
        {
            switch (mod)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl:
                    return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                case KeyCode.LeftShift: case KeyCode.RightShift:
                    return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                case KeyCode.LeftAlt: case KeyCode.RightAlt:
                    return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                default:
                    return Input.GetKey(mod);
            }
        }

        /// <summary>
        /// Orders Control, Shift, Alt, then all other keys; OrderBy is stable, so ties keep their
        /// insertion order. The same table appears in KeybindCollisionInjector and
        /// KeybindConflicts, and the three must agree for combo strings to compare equal.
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
