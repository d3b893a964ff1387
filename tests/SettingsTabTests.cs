/*
 * Drives the settings window's Mod keybinds tab through helpers imported statically from Game
 * (Tabs, Tab, SubTab, Row, Slot, Note, Button, Click, Frame, All), checking layout, conflict notes
 * and editing. Edits are staged: a captured or cleared combo changes only the field's text and
 * colour until Apply all writes it to KeybindFrameworkApi. Row and tab resets, by contrast, change
 * the stored slots at once. Each test registers mods under its own ids and only then builds a
 * SettingsWindow to inspect them.
 */
using System.Linq;
using Mafi;
using Mafi.Unity.InputControl.GameMenu.Settings;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;
using static KeybindFramework.Tests.Game;

namespace KeybindFramework.Tests
{
    public class SettingsTabTests
    {
        /// <summary>
        /// Text colour a slot field shows while it holds a staged value that has not been applied.
        /// </summary>
        private static readonly ColorRgba s_changed = new ColorRgba(235, 195, 85, 255);

        public SettingsTabTests() { Start(); }

        [Fact]
        public void ModKeybindsFollowsControlsAndIsEmptyUntilAModRegisters()
        {
            Assert.Equal(new[] { "General", "Graphics", "Controls", "Mod keybinds", "Audio" },
                         Tabs(new SettingsWindow()).Tabs.Select(t => t.Title));
            // The placeholder is checked on WindowBeforeMods because a window built now would also
            // list mods registered by other tests.
            var empty = Tab(Tabs(WindowBeforeMods), "Mod keybinds").Children.Cast<Label>().Select(l => l.Text);
            Assert.Equal(new[]
            {
                "No mods have registered keybinds yet.",
                "Install a mod that uses the Keybind Framework and its keybinds will appear here, each in its own sub-tab.",
            }, empty);
        }

        [Fact]
        public void BundlesAndSuiteModsShareASubTabAndAllIsSortedByName()
        {
            // One binding with no default combo is enough to make a mod appear in the tab.
            var none = new[] { new KbBinding("a", "A", KbType.Shortcut, null) };
            KeybindFrameworkApi.Register("tab-b", "Beta", none, "Pack X");
            KeybindFrameworkApi.Register("tab-a", "Alpha", none, "Pack X");
            KeybindFrameworkApi.Register("tweaks-plus-plus", "Tweaks++", none);
            KeybindFrameworkApi.Register("cheat-plus-plus", "Cheat++", none);
            KeybindFrameworkApi.Register("tab-g", "Gamma", none);

            var subTabs = Tabs(Tab(Tabs(new SettingsWindow()), "Mod keybinds"));
            var ours = new[] { "Bradelin++ Suite", "Gamma", "Pack X" };
            // Other tests' mods show up here too, so the list is filtered to this test's titles
            // before the order is compared. Alpha and Beta share "Pack X" because they pass it as
            // a bundle name. The two "++" mods share the suite sub-tab without passing any bundle.
            Assert.Equal(ours, subTabs.Tabs.Select(t => t.Title).Where(ours.Contains));
            string[] Titles(string tab) => All(Tab(subTabs, tab)).OfType<Title>().Select(t => t.Text).ToArray();
            Assert.Equal(new[] { "Alpha", "Beta" }, Titles("Pack X"));
            Assert.Equal(new[] { "Cheat++", "Tweaks++" }, Titles("Bradelin++ Suite"));
            // A mod that is alone in its sub-tab gets no per-mod title. Shared sub-tabs list their
            // mods' titles sorted by name, not by registration order.
            Assert.Empty(Titles("Gamma"));
        }

        [Fact]
        public void RowsShowTheirValuesAndWhereTheyClashANote()
        {
            KeybindFrameworkApi.Register("tab-n", "Notes", new[]
            {
                new KbBinding("free", "Free", KbType.Shortcut, "LeftControl + V"),
                new KbBinding("red", "Red", KbType.Shortcut, "LeftControl + S"),
                new KbBinding("green", "Green", KbType.Shortcut, "Space", defaultSecondary: "LeftShift + O"),
            });
            var tab = SubTab(new SettingsWindow(), "Notes");

            var free = Row(tab, "Free");
            // Slots show display names, so LeftControl appears as "Ctrl" and an empty slot as
            // "None". A row with no clash hides its note.
            Assert.Equal("Ctrl + V", Slot(free, KbSlot.Primary).Text);
            Assert.Equal("None", Slot(free, KbSlot.Secondary).Text);
            Assert.False(Note(tab, free).IsVisible);
            var red = Note(tab, Row(tab, "Red"));
            // Red marks a primary that clashes with no free secondary to fall back on. Green marks
            // an automatic switch to the secondary, and its note names the primary and what it
            // clashes with.
            Assert.StartsWith("Conflicts with: [Vanilla] Quick save", red.Text);
            Assert.Equal(new ColorRgba(255, 60, 60, 255), red.TextColor);
            var green = Note(tab, Row(tab, "Green"));
            Assert.StartsWith("Secondary in use — your main shortcut (Space) clashes with [Vanilla] Pause", green.Text);
            Assert.Equal(new ColorRgba(120, 210, 120, 255), green.TextColor);
        }

        [Fact]
        public void TextsComeFromTheModFoldersTranslationsAndABrokenTemplateFallsBackToEnglish()
        {
            KeybindFrameworkApi.Register("tab-t", "Translated", new[] { new KbBinding("a", "A", KbType.Shortcut, "LeftControl + S") });
            var tab = SubTab(new SettingsWindow(), "Translated");

            // One label carries German text from the mod folder's translations, yet the conflict
            // note still starts in English. The fallback therefore works per text, not for the
            // whole tab.
            Assert.Contains("zum Entfernen", All(tab).OfType<Label>().Select(l => l.Text));
            Assert.StartsWith("Conflicts with: [Vanilla] Quick save", Note(tab, Row(tab, "A")).Text);
        }

        [Fact]
        public void ACapturedComboIsStagedUntilApplied()
        {
            KeybindFrameworkApi.Register("ed-a", "Edit A", new[] { new KbBinding("act", "Act", KbType.Shortcut, "LeftControl + J") });
            var window = new SettingsWindow();
            var tab = SubTab(window, "Edit A");
            var field = Slot(Row(tab, "Act"), KbSlot.Primary);
            var apply = Button(tab, "Apply all");
            Assert.False(apply.IsEnabled);

            // A left click starts capture. Each Frame call runs one frame with the given keys
            // held, so Ctrl is pressed before K. Releasing them ends the capture with "Ctrl + K".
            Click(field);
            Assert.Equal("Press a key...", field.Text);
            Frame(window, KeyCode.LeftControl);
            Frame(window, KeyCode.K);
            Input.Release(KeyCode.LeftControl, KeyCode.K);
            Assert.Equal("Ctrl + K", field.Text);
            Assert.Equal(s_changed, field.TextColor);
            // The capture is only staged, so the stored slot still holds J.
            Assert.Equal("LeftControl + J", KeybindFrameworkApi.GetSlot("ed-a", "act", KbSlot.Primary));

            // Apply writes every staged value and then disables itself, since nothing is pending
            // anymore.
            apply.Click();
            Assert.Equal("LeftControl + K", KeybindFrameworkApi.GetSlot("ed-a", "act", KbSlot.Primary));
            Assert.False(apply.IsEnabled);
        }

        [Fact]
        public void RightClickClearsEscapeCancelsAndTheLiveValueUnstages()
        {
            KeybindFrameworkApi.Register("ed-b", "Edit B", new[] { new KbBinding("act", "Act", KbType.Shortcut, "LeftControl + H") });
            var window = new SettingsWindow();
            var tab = SubTab(window, "Edit B");
            var field = Slot(Row(tab, "Act"), KbSlot.Primary);
            var apply = Button(tab, "Apply all");

            Click(field);
            // Escape cancels capture: the field shows the live value again and nothing is staged.
            Frame(window, KeyCode.Escape);
            Input.Release(KeyCode.Escape);
            Assert.Equal("Ctrl + H", field.Text);
            Assert.False(apply.IsEnabled);

            // Button 1, the right click, clears the slot to "None", and this counts as a staged
            // change.
            Click(field, 1);
            Assert.Equal("None", field.Text);
            Assert.True(apply.IsEnabled);

            // Capturing the live combo again unstages the edit: the changed colour goes away and
            // Apply turns disabled.
            Click(field);
            Frame(window, KeyCode.LeftControl, KeyCode.H);
            Input.Release(KeyCode.LeftControl, KeyCode.H);
            Assert.Equal("Ctrl + H", field.Text);
            Assert.NotEqual(s_changed, field.TextColor);
            Assert.False(apply.IsEnabled);
        }

        [Fact]
        public void ResetsDropOverridesOfTheirRowOrTabOnly()
        {
            var bindings = new[] { new KbBinding("a", "A", KbType.Shortcut, "F10"), new KbBinding("b", "B", KbType.Shortcut, "F11") };
            KeybindFrameworkApi.Register("ed-c", "Edit C", bindings);
            KeybindFrameworkApi.Register("ed-d", "Edit D", bindings);
            // Every binding of both mods gets a secondary override, so the test can see exactly
            // which overrides each reset drops.
            foreach (var mod in new[] { "ed-c", "ed-d" })
                foreach (var id in new[] { "a", "b" })
                    KeybindFrameworkApi.SetOverride(mod, id, KbSlot.Secondary, "LeftAlt + F10");
            var tab = SubTab(new SettingsWindow(), "Edit C");

            ((ButtonText)Row(tab, "A").Children[3]).Click();
            Assert.Equal("None", KeybindFrameworkApi.GetSlot("ed-c", "a", KbSlot.Secondary));
            Assert.Equal("LeftAlt + F10", KeybindFrameworkApi.GetSlot("ed-c", "b", KbSlot.Secondary));

            // The tab reset clears Edit C's B, while Edit D keeps its overrides even though both
            // mods were registered with the same bindings array.
            Button(tab, "Reset all to default").Click();
            Assert.Equal("None", KeybindFrameworkApi.GetSlot("ed-c", "b", KbSlot.Secondary));
            Assert.Equal("LeftAlt + F10", KeybindFrameworkApi.GetSlot("ed-d", "a", KbSlot.Secondary));
        }

        [Fact]
        public void AHeldKeyRowCapturesOneKeyAndItsSecondaryTakesNoClicks()
        {
            KeybindFrameworkApi.Register("ed-e", "Edit E", new[] { new KbBinding("hold", "Hold", KbType.ModifierOnly, "LeftAlt") });
            var window = new SettingsWindow();
            var row = Row(SubTab(window, "Edit E"), "Hold");

            // Clicking the secondary slot of a ModifierOnly row starts no capture, so it stays
            // "None". The primary records a single key: LeftShift pressed and released alone
            // becomes "Shift".
            Click(Slot(row, KbSlot.Secondary));
            Assert.Equal("None", Slot(row, KbSlot.Secondary).Text);
            Click(Slot(row, KbSlot.Primary));
            Frame(window, KeyCode.LeftShift);
            Input.Release(KeyCode.LeftShift);
            Assert.Equal("Shift", Slot(row, KbSlot.Primary).Text);
        }
    }
}
