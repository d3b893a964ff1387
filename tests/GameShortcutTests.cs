/*
 * Checks how the game's ShortcutsManager answers once the mod is loaded. While a Settings field
 * captures a key, the game's shortcuts go quiet. A General shortcut gives way to a longer mod
 * combo that is held. The manager's private collision lookup holds each mod's effective combos.
 * Input state is shared between tests, so each test releases the keys it pressed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.GameMenu.Settings;
using UnityEngine;
using Xunit;
using static KeybindFramework.Tests.Game;

namespace KeybindFramework.Tests
{
    public class GameShortcutTests
    {
        /// <summary>
        /// Pause is Space in the General category; RotateCameraLeft is Q in the Camera category.
        /// </summary>
        private static readonly KeyBindings s_pause = ShortcutsStorage.Current.Pause;
        private static readonly KeyBindings s_rotate = ShortcutsStorage.Current.RotateCameraLeft;

        public GameShortcutTests() { Start(); }

        [Fact]
        public void TheGamesShortcutsAreHiddenWhileAKeyIsCaptured()
        {
            KeybindFrameworkApi.Register("gs-a", "Game A", new[] { new KbBinding("a", "A", KbType.Shortcut, "F4") });
            var window = new SettingsWindow();
            // A left click on A's primary field begins the capture that this test is about.
            Click(Slot(Row(SubTab(window, "Game A"), "A"), KbSlot.Primary));

            Input.Press(KeyCode.Space);
            window.InputUpdate();
            Assert.False(Shortcuts.IsDown(s_pause));
            Assert.False(Shortcuts.IsOn(s_pause));
            // Q is not held, so the stub's own IsUp would give true; while the field captures, the
            // answer is false as well.
            Assert.False(Shortcuts.IsUp(s_rotate));
            // After a frame with Escape, Pause reads as on again, because Space has stayed held
            // since it was pressed above.
            Frame(window, KeyCode.Escape);
            Assert.True(Shortcuts.IsOn(s_pause));
            Input.Release(KeyCode.Space, KeyCode.Escape);
        }

        [Fact]
        public void AGeneralShortcutInsideAHeldLongerModComboIsHidden()
        {
            KeybindFrameworkApi.Register("gs-b", "Game B", new[]
            {
                new KbBinding("pause", "Pause", KbType.Shortcut, "LeftControl + Space"),
                new KbBinding("rotate", "Rotate", KbType.Shortcut, "LeftControl + Q"),
            });

            Input.Press(KeyCode.Space, KeyCode.Q);
            Assert.True(Shortcuts.IsOn(s_pause));
            // With LeftControl added, the mod's LeftControl + Space is fully held and Pause is
            // hidden. Rotate stays on beside the held LeftControl + Q; it is a Camera shortcut,
            // and Camera is not in KbCategoriesData.MutuallyExclusiveCategories.
            Input.Press(KeyCode.LeftControl);
            Assert.False(Shortcuts.IsOn(s_pause));
            Assert.True(Shortcuts.IsOn(s_rotate));
            Input.Release(KeyCode.LeftControl, KeyCode.Space, KeyCode.Q);
        }

        [Fact]
        public void TheCollisionLookupListsTheModsEffectiveCombos()
        {
            KeybindFrameworkApi.Register("gs-c", "Game C", new[]
            {
                new KbBinding("n", "N", KbType.Shortcut, "LeftAlt + N"),
                new KbBinding("p", "P", KbType.ModifierOnly, "P"),
                new KbBinding("none", "None", KbType.Shortcut, "None"),
            });
            // The stub builds the lookup only from ShortcutsStorage, and none of its shortcuts
            // uses N, so these entries come from the mod. KeyBinding.ToString puts the modifier
            // first.
            Assert.Contains("LeftAlt + N", Lookup()[KeyCode.N].Select(b => b.ToString()));
            Assert.Contains("LeftAlt + N", Lookup()[KeyCode.LeftAlt].Select(b => b.ToString()));
            // A ModifierOnly binding and a binding of None leave no key in the lookup.
            Assert.False(Lookup().ContainsKey(KeyCode.P));
            Assert.False(Lookup().ContainsKey(KeyCode.None));

            KeybindFrameworkApi.SetOverride("gs-c", "n", "LeftAlt + B");
            // After an override, the lookup lists the new combo under B and drops the old key N.
            Assert.Contains("LeftAlt + B", Lookup()[KeyCode.B].Select(b => b.ToString()));
            Assert.False(Lookup().ContainsKey(KeyCode.N));
        }

        /// <summary>
        /// Dict derives from Dictionary, so the private field can be cast to it.
        /// </summary>
        private static Dictionary<KeyCode, Mafi.Collections.Lyst<KeyBinding>> Lookup() =>
            (Dictionary<KeyCode, Mafi.Collections.Lyst<KeyBinding>>)typeof(ShortcutsManager)
                .GetField("m_collisionLookup", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Shortcuts);
    }
}
