using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mafi.Core.Mods;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.GameMenu.Settings;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// The registry, the store and the game's input are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeybindFramework.Tests
{
    // Plays the game's part: loads the mod once, as the game does, from a mod folder that holds a German
    // translations file (read under a German UI), then creates the game's ShortcutsManager.
    internal static class Game
    {
        /// <summary>
        /// A fresh folder per run keeps runs from reading each other's translation files.
        /// </summary>
        public static readonly string ModFolder =
            Path.Combine(Path.GetTempPath(), "kbf-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly KeybindFrameworkMod Mod;
        public static readonly ShortcutsManager Shortcuts;
        // Opened before any test registers a mod.
        public static readonly SettingsWindow WindowBeforeMods;

        static Game()
        {
            Directory.CreateDirectory(Path.Combine(ModFolder, "translations"));
            File.WriteAllText(Path.Combine(ModFolder, "translations", "de.json"),
                "{ \"to clear\": \"zum Entfernen\", \"Conflicts with: {0}\": \"Konflikt mit: {1}\" }");
            var ui = CultureInfo.CurrentUICulture;
            // The culture is restored right after loading, so only the translation lookup at load
            // sees de-DE.
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Mod = new KeybindFrameworkMod(new ModManifest(ModFolder));
            Mod.RegisterPrototypes(new ProtoRegistrator());
            CultureInfo.CurrentUICulture = ui;
            // Built after the mod is loaded. If loading applies the patch, a manager built earlier
            // would never reach OnMapChangePostfix, and Refresh would have no instance.
            Shortcuts = new ShortcutsManager();
            WindowBeforeMods = new SettingsWindow();
        }

        /// <summary>
        /// Empty on purpose: calling it forces the static constructor, and so the load, to run
        /// first.
        /// </summary>
        public static void Start() { }

        /// <summary>
        /// Relies on the tab container being the window's first child.
        /// </summary>
        public static TabContainer Tabs(UiComponent window) => (TabContainer)window.Children[0];

        public static UiComponent Tab(TabContainer tabs, string title) => tabs.Tabs.First(t => t.Title == title).Body;

        // A sub-tab of the Mod keybinds tab.
        public static UiComponent SubTab(SettingsWindow window, string title) =>
            Tab(Tabs(Tab(Tabs(window), "Mod keybinds")), title);

        public static IEnumerable<UiComponent> All(UiComponent c)
        {
            // A TabContainer keeps its bodies in Tabs, not in Children, so the walk descends
            // through Tabs.
            var inner = c is TabContainer t ? t.Tabs.Select(x => x.Body) : c.Children;
            return new[] { c }.Concat(inner.SelectMany(All));
        }

        // A binding's row: action label, primary field, secondary field, Reset.
        public static Row Row(UiComponent tab, string action) =>
            All(tab).OfType<Row>().First(r => r.Children.FirstOrDefault() is Label l && l.Text == action);

        public static Label Slot(Row row, KbSlot slot) => (Label)row.Children[slot == KbSlot.Primary ? 1 : 2];

        // The note under a row.
        public static Label Note(UiComponent tab, Row row)
        {
            var column = All(tab).First(c => c.Children.Contains(row));
            // The note is the row's next sibling. A row with nothing after it throws here.
            return (Label)column.Children[column.Children.ToList().IndexOf(row) + 1];
        }

        public static ButtonText Button(UiComponent tab, string text) =>
            All(tab).OfType<ButtonText>().First(b => b.Text == text);

        public static void Click(Label field, int button = 0)
        {
            // A left click is sent as mouse-up, any other button as mouse-down.
            if (button == 0) field.RootElement.SendEvent(new MouseUpEvent { button = 0 });
            else field.RootElement.SendEvent(new MouseDownEvent { button = button });
        }

        // The next frame, with these keys going down in it.
        public static void Frame(SettingsWindow window, params KeyCode[] down)
        {
            // Order matters: advance the frame first, then press, so the keys count as gone down
            // in this frame.
            Input.NextFrame();
            Input.Press(down);
            window.InputUpdate();
        }
    }
}
