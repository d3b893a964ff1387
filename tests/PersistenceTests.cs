/*
 * Checks Keybinds.txt, kept under Saved Settings in the mod folder. It holds one line per slot
 * that differs from its default: mod::id=combo for the primary and mod::id::2=combo for the
 * secondary. A fresh load reads the file back.
 */
using System.IO;
using Mafi.Core.Mods;
using Xunit;

namespace KeybindFramework.Tests
{
    public class PersistenceTests
    {
        private static readonly string s_file = Path.Combine(Game.ModFolder, "Saved Settings", "Keybinds.txt");

        public PersistenceTests() { Game.Start(); }

        [Fact]
        public void RebindsAreSavedPerSlotAndDefaultsAreNot()
        {
            KeybindFrameworkApi.Register("per-a", "Per A", new[]
            {
                new KbBinding("a", "A", KbType.Shortcut, "LeftControl + M", defaultSecondary: "LeftShift + M"),
            });

            KeybindFrameworkApi.SetOverride("per-a", "a", "F5");
            // Clearing the secondary with null stores it as None. That differs from its LeftShift
            // + M default, so it is saved.
            KeybindFrameworkApi.SetOverride("per-a", "a", KbSlot.Secondary, null);
            Assert.Equal("F5", KeybindFrameworkApi.GetSlot("per-a", "a", KbSlot.Primary));
            Assert.Equal("None", KeybindFrameworkApi.GetSlot("per-a", "a", KbSlot.Secondary));
            Assert.Contains("per-a::a=F5", File.ReadAllLines(s_file));
            Assert.Contains("per-a::a::2=None", File.ReadAllLines(s_file));

            // Setting the primary back to its default and resetting the secondary removes every
            // per-a line.
            KeybindFrameworkApi.SetOverride("per-a", "a", "LeftControl + M");
            KeybindFrameworkApi.ResetOverride("per-a", "a", KbSlot.Secondary);
            Assert.DoesNotContain("per-a::", File.ReadAllText(s_file));
            Assert.Equal("LeftShift + M", KeybindFrameworkApi.GetSlot("per-a", "a", KbSlot.Secondary));
        }

        [Fact]
        public void AFreshLoadReadsTheFileBackPastCommentsAndMalformedLines()
        {
            KeybindFrameworkApi.Register("per-b", "Per B", new[]
            {
                new KbBinding("x", "X", KbType.Shortcut, "F6"),
                new KbBinding("y", "Y", KbType.Shortcut, "F7"),
            });
            Directory.CreateDirectory(Path.GetDirectoryName(s_file));
            // The appended lines are a commented line, a line without =, a line with an empty key,
            // and a line with spaces around =.
            File.AppendAllLines(s_file, new[] { "# per-b::y=F8", "per-b::y F8", "=F8", "per-b::x = LeftAlt + F6" });

            Game.Mod.Dispose();
            // Dispose followed by RegisterPrototypes makes the mod read the file anew.
            Game.Mod.RegisterPrototypes(new ProtoRegistrator());

            // The spaces around = are dropped; the other three lines leave Y at its default F7.
            Assert.Equal("LeftAlt + F6", KeybindFrameworkApi.GetSlot("per-b", "x", KbSlot.Primary));
            Assert.Equal("F7", KeybindFrameworkApi.GetSlot("per-b", "y", KbSlot.Primary));
        }
    }
}
