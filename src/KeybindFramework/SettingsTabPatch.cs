/*
 * Finds the settings window type by name, then patches its first public constructor so that a
 * keybind tab is added to every new window. If the type, constructor, container field or container
 * is missing, or any step throws, the code returns quietly and the game runs without the tab.
 */
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.UiToolkit.Component;

namespace KeybindFramework {
    // Injects a Mod keybinds tab into Mafi's native settings window by patching
    // SettingsWindow's constructor and appending a TabItem after its Controls tab.
    public static class SettingsTabPatch {
        public static void Apply(Harmony harmony) {
            try {
                var windowType = KbReflection.GetTypeOrWarn("Mafi.Unity.InputControl.GameMenu.Settings.SettingsWindow, Mafi.Unity", "Keybind Framework settings tab");
                if (windowType == null) {
                    return;
                }

                // Only the first public instance constructor is patched, so windows built through
                // another constructor get no tab.
                var ctors = windowType.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
                if (ctors == null || ctors.Length == 0) {
                    return;
                }

                var postfix = typeof(SettingsTabPatch).GetMethod(nameof(SettingsWindowPostfix),
                    BindingFlags.Public | BindingFlags.Static);
                harmony.Patch(ctors[0], null, new HarmonyMethod(postfix));
            } catch {
            }
        }

        /// <summary>
        /// Harmony calls this after the constructor body runs and passes the new window as
        /// __instance.
        /// </summary>
        public static void SettingsWindowPostfix(object __instance) {
            try {
                var instType = __instance.GetType();
                var containerField = instType.GetField("m_tabContainer", BindingFlags.Instance | BindingFlags.NonPublic);
                if (containerField == null) {
                    return;
                }
                var container = containerField.GetValue(__instance);
                if (container == null) {
                    return;
                }

                int controlsIdx = KbReflection.IndexOfControlsTab(container);
                // For example, a Controls tab at index 2 gives an insert position of 3; when no
                // Controls tab is found, the value is -1 and null is passed instead.
                int? insertAt = controlsIdx >= 0 ? (int?)(controlsIdx + 1) : null;

                UiComponent body = new KeybindTabBody();
                KbReflection.TryAddTab(container, ModTranslation.Loc("Mod keybinds"), body, insertAt, false);
            } catch {
            }
        }
    }
}
