/*
 * Checks the registry of the mods' bindings: the listing order, replacement on a repeated id, the
 * RegistryChanged event, and how a raw record split by ~|~ fills a binding's fields.
 */
using System;
using System.Linq;
using Xunit;

namespace KeybindFramework.Tests
{
    public class RegistryTests
    {
        public RegistryTests() { Game.Start(); }

        [Fact]
        public void RegisteredModsAreListedInOrderAndReplacedInPlace()
        {
            KeybindFrameworkApi.Register("order-a", "Reg A", new[] { new KbBinding("x", "X", KbType.Shortcut, "F1") });
            KeybindFrameworkApi.RegisterRaw("order-b", "Reg B", new[] { "y~|~Y~|~Key~|~F2" });
            // Registering order-a again replaces its name and bindings but keeps its place before
            // order-b. The null entry is dropped, leaving only z.
            KeybindFrameworkApi.Register("order-a", "Reg A2", new[] { null, new KbBinding("z", "Z", KbType.Shortcut, "F3") });
            // Counted before the blank id is registered, to show below that the blank id adds
            // nothing.
            int count = KeybindFrameworkApi.Snapshot().Count;
            // An id of a single space is not registered and leaves the count unchanged.
            KeybindFrameworkApi.Register(" ", "Blank", new KbBinding[0]);

            var ours = KeybindFrameworkApi.Snapshot().Where(m => m.ModId.StartsWith("order-")).ToList();
            Assert.Equal(new[] { "order-a", "order-b" }, ours.Select(m => m.ModId));
            Assert.Equal("Reg A2", ours[0].DisplayName);
            Assert.Equal(new[] { "z" }, ours[0].Bindings.Select(b => b.Id));
            Assert.True(KeybindFrameworkApi.IsModRegistered("order-b"));
            Assert.Equal(count, KeybindFrameworkApi.Snapshot().Count);
            Assert.False(KeybindFrameworkApi.IsModRegistered(" "));
        }

        [Fact]
        public void RegistryChangedFiresAndAThrowingSubscriberBreaksNothing()
        {
            int fired = 0;
            Action count = () => fired++;
            Action fail = () => throw new InvalidOperationException();
            KeybindFrameworkApi.RegistryChanged += count;
            // fail throws, yet Register must still return, since no catch surrounds the call, and
            // reg-c must end up registered.
            KeybindFrameworkApi.RegistryChanged += fail;
            try
            {
                KeybindFrameworkApi.Register("reg-c", "Reg C", new[] { new KbBinding("x", "X", KbType.Shortcut, "F1") });
            }
            finally
            {
                KeybindFrameworkApi.RegistryChanged -= count;
                KeybindFrameworkApi.RegistryChanged -= fail;
            }
            // One Register raises the event once.
            Assert.Equal(1, fired);
            Assert.True(KeybindFrameworkApi.IsModRegistered("reg-c"));
        }

        [Fact]
        public void RawRecordsGiveEachFieldToItsNamedPart()
        {
            // The fields come in order: id, title, type, primary, secondary, group. Key gives
            // Shortcut and Modifier gives ModifierOnly. The second record has an empty secondary
            // and two more fields.
            KeybindFrameworkApi.RegisterRaw("reg-raw", "Raw", new[]
            {
                "zoom~|~Zoom~|~Key~|~LeftControl + Z~|~LeftShift + Z~|~Camera",
                "hold~|~Hold~|~Modifier~|~LeftAlt~|~~|~Camera~|~Pack~|~Group",
            });

            Assert.Equal("LeftShift + Z", KeybindFrameworkApi.GetSlot("reg-raw", "zoom", KbSlot.Secondary));
            var bindings = KeybindFrameworkApi.Snapshot().Single(m => m.ModId == "reg-raw").Bindings;
            Assert.Equal(new[] { KbType.Shortcut, KbType.ModifierOnly }, bindings.Select(b => b.Type));
            Assert.All(bindings, b => Assert.Equal("Camera", b.Group));
            // A record with no fields past the group leaves GestureSuffix null.
            Assert.Null(bindings[0].GestureSuffix);
            // An empty secondary field becomes None. The tooltip stays empty, so neither extra
            // field turns into it.
            Assert.Equal("None", bindings[1].DefaultSecondary);
            Assert.Equal("", bindings[1].Tooltip);
        }
    }
}
