/*
 * Checks how registered bindings are resolved against the game's own shortcuts and against other
 * mods' bindings. Each test registers mods under ids used by no other test, then asks Resolve,
 * GetCombo or CheckConflicts which slot is live and what it clashes with. xUnit builds a new
 * instance of the class for each test, so the constructor calls Game.Start before every test.
 */
using Xunit;

namespace KeybindFramework.Tests
{
    public class ResolutionTests
    {
        public ResolutionTests() { Game.Start(); }

        [Fact]
        public void APrimaryTheGameUsesFallsBackToAFreeSecondaryUntilRebound()
        {
            KeybindFrameworkApi.Register("res-a", "Res A", new[]
            {
                new KbBinding("a", "A", KbType.Shortcut, "Space", defaultSecondary: "LeftShift + Y"),
            });

            // Space clashes with the game's Pause and the secondary is free, so resolution
            // switches to the secondary and sets AutoResolved. GetCombo then returns the secondary
            // rather than the default primary.
            var res = KeybindFrameworkApi.Resolve("res-a", "a");
            Assert.Equal(KbSlot.Secondary, res.ActiveSlot);
            Assert.True(res.AutoResolved);
            Assert.Contains("[Vanilla] Pause", res.PrimaryConflicts);
            Assert.Equal("LeftShift + Y", KeybindFrameworkApi.GetCombo("res-a", "a"));

            // An explicit override replaces the automatic choice: GetCombo returns the override
            // and AutoResolved turns false.
            KeybindFrameworkApi.SetOverride("res-a", "a", "LeftShift + H");
            Assert.Equal("LeftShift + H", KeybindFrameworkApi.GetCombo("res-a", "a"));
            Assert.False(KeybindFrameworkApi.Resolve("res-a", "a").AutoResolved);
        }

        [Fact]
        public void ModsOnOneKeyListEachOtherAndASecondaryClashingWithAModsPrimaryKeepsThePrimary()
        {
            KeybindFrameworkApi.Register("res-b", "Res B", new[] { new KbBinding("b", "Bee", KbType.Shortcut, "LeftAlt + U") });
            KeybindFrameworkApi.Register("res-c", "Res C", new[] { new KbBinding("c", "Sea", KbType.Shortcut, "LeftAlt + U") });
            KeybindFrameworkApi.Register("res-d", "Res D", new[]
            {
                new KbBinding("d", "Dee", KbType.Shortcut, "Space", defaultSecondary: "LeftAlt + U"),
            });

            // Two mods on the same combo each list the other, labelled as "[mod name] binding
            // name", and never list themselves.
            Assert.Equal(new[] { "[Res C] Sea" }, KeybindFrameworkApi.CheckConflicts("res-b", "b"));
            Assert.Equal(new[] { "[Res B] Bee" }, KeybindFrameworkApi.CheckConflicts("res-c", "c"));
            // Here the secondary also clashes, with Res B's primary, so there is no free slot to
            // switch to. Space stays effective and AutoResolved stays false, while both conflict
            // lists are still filled.
            var both = KeybindFrameworkApi.Resolve("res-d", "d");
            Assert.Equal("Space", both.Effective);
            Assert.False(both.AutoResolved);
            Assert.Contains("[Res B] Bee", both.SecondaryConflicts);
        }

        [Fact]
        public void OnlyDisplayedGameShortcutsThatCanClashCountAndHeldKeysNeverDo()
        {
            KeybindFrameworkApi.Register("res-e", "Res E", new[]
            {
                new KbBinding("hidden", "Hidden", KbType.Shortcut, "F12"),  // not Displayed
                new KbBinding("free", "Free", KbType.Shortcut, "E"),        // IgnoreConflicts, Camera
                new KbBinding("flip", "Flip", KbType.Shortcut, "F"),        // IgnoreConflicts, Tools
                new KbBinding("copy", "Copy", KbType.Shortcut, "C"),        // Tools, exclusive of General
                new KbBinding("camera", "Camera", KbType.Shortcut, "Q"),    // Camera
                new KbBinding("hold", "Hold", KbType.ModifierOnly, "F9"),
                new KbBinding("key", "Key", KbType.Shortcut, "F9"),
            });

            // Of these bindings, only "camera" reports a game clash. The ModifierOnly binding on
            // F9 and the Shortcut on F9 in the same mod report nothing against each other, in
            // either direction.
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "hidden"));
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "free"));
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "flip"));
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "copy"));
            Assert.Contains("[Vanilla] Rotate camera left", KeybindFrameworkApi.CheckConflicts("res-e", "camera"));
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "hold"));
            Assert.Empty(KeybindFrameworkApi.CheckConflicts("res-e", "key"));
        }
    }
}
