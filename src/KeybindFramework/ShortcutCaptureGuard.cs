using HarmonyLib;
using Mafi.Unity.InputControl;

namespace KeybindFramework {
    // Stops the game from seeing a shortcut while it is being captured, and answers false for shortcut
    // queries whose bindings are currently overlapped (see GeneralShortcutOverlap). Patches the
    // IsDown/IsOn/IsUp queries of ShortcutsManager.
    internal static class ShortcutCaptureGuard {
        public static void Apply(Harmony harmony) {
            try {
                var shortcuts = typeof(ShortcutsManager);
                var queryPrefix = new HarmonyMethod(typeof(ShortcutCaptureGuard), nameof(QueryPrefix));
                // Only overloads taking a single KeyBindings are patched; an absent one is
                // skipped.
                foreach (string methodName in new[] { "IsDown", "IsOn", "IsUp" }) {
                    var method = shortcuts.GetMethod(methodName,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, new[] { typeof(KeyBindings) }, null);
                    if (method != null) {
                        harmony.Patch(method, prefix: queryPrefix);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returning false skips the original query and the game reads __result, so the shortcut
        /// reads as not pressed while capture suppresses input or its bindings overlap.
        /// </summary>
        static bool QueryPrefix(KeyBindings bindings, ref bool __result) {
            if (KeybindCapture.IsCapturing && KeybindCapture.IsSuppressing()) {
                __result = false;
                return false;
            }
            if (GeneralShortcutOverlap.IsOverlapped(bindings)) {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
