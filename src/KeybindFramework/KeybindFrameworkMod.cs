using System;
using System.IO;
using HarmonyLib;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace KeybindFramework
{
    /// <summary>
    /// UI-only Keybind Framework mod. Carries no content of its own. On load it hooks the shared
    /// Settings window so other mods get a single "Mod keybinds" tab.
    /// </summary>
    public sealed class KeybindFrameworkMod : IMod, IDisposable
    {
        /// <summary>
        /// These are static so that patching happens once per process across instances; Dispose
        /// clears both so the patches can be applied again.
        /// </summary>
        private static Harmony s_harmony;
        private static bool s_patchesApplied;

        public string Name { get { return "Keybind Framework"; } }
        public int Version { get { return 1; } }
        public bool IsUiOnly { get { return true; } }
        public Option<IConfig> ModConfig { get; set; }

        public ModManifest Manifest { get; }
        public ModJsonConfig JsonConfig { get; }

        public KeybindFrameworkMod(ModManifest manifest)
        {
            Manifest = manifest;
            EnsureConfigExists(manifest.RootDirectoryPath);
            JsonConfig = new ModJsonConfig(this);
        }

        // mod.json names config.json; create it with defaults on first run (no message).
        private static void EnsureConfigExists(string modDir)
        {
            var path = Path.Combine(modDir, "config.json");
            // The file is written only when it is missing, so an existing config.json is never
            // overwritten.
            if (!File.Exists(path))
                File.WriteAllText(path, "{\"message\": {\"default\": 0, \"is_integer\": true, \"description\": \"A shared home for modded keybinds. Adds a Mod keybinds tab to the Settings window; mods that use the framework appear there, each in its own sub-tab.\", \"min\": 0, \"max\": 0}}");
        }

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            // Repeat calls return before the translation and store initialization as well, not
            // only before the patches.
            if (s_patchesApplied) return;
            s_patchesApplied = true;

            // Localize first (loads translations/<language>.json from the mod folder) before any Label() fires.
            ModTranslation.Initialize(Manifest.RootDirectoryPath);

            // Load saved custom keybind overrides (keyed by mod folder) before any reads/register
            // calls; the on-disk file persists rebinds between runs.
            KeybindStore.Init(Manifest.RootDirectoryPath);

            // The Dispose method passes this same id to UnpatchAll, so the two strings must stay
            // identical.
            s_harmony = new Harmony("com.keybind-framework.mod");
            EscapeHandlerGuard.Apply(s_harmony);
            SettingsTabPatch.Apply(s_harmony);
            ShortcutCaptureGuard.Apply(s_harmony);
            KeybindCollisionInjector.Apply(s_harmony);
        }

        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) { }
        public void EarlyInit(DependencyResolver resolver) { }
        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) { }
        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) { }

        public void Dispose()
        {
            s_harmony?.UnpatchAll("com.keybind-framework.mod");
            s_harmony = null;
            s_patchesApplied = false;
        }
    }
}
