/*
 * Checks what loading the mod does beyond registering bindings. config.json is written only on the
 * first load. One esc-handler error message is kept out of the log, and the Settings window gains
 * a Mod keybinds tab; Dispose undoes both of these.
 */
using System;
using System.IO;
using Mafi;
using Mafi.Core.Mods;
using Mafi.Unity.InputControl.GameMenu.Settings;
using Xunit;

namespace KeybindFramework.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesConfigOnceAndPatchesTheGameUntilDisposed()
        {
            Game.Start();
            var config = Path.Combine(Game.ModFolder, "config.json");
            Assert.Contains("\"message\": {\"default\": 0", File.ReadAllText(config));
            // A second construction over the rewritten config leaves the file as it is.
            File.WriteAllText(config, "{}");
            new KeybindFrameworkMod(new ModManifest(Game.ModFolder));
            Assert.Equal("{}", File.ReadAllText(config));

            Assert.Equal("", Logged("Clearing esc handlers out of order: 2"));
            Assert.Contains("Other error", Logged("Other error"));
            Assert.Contains("Mod keybinds", Game.Tabs(new SettingsWindow()).Tabs.ConvertAll(t => t.Title));

            Game.Mod.Dispose();
            try
            {
                Assert.Contains("Clearing esc handlers", Logged("Clearing esc handlers out of order: 3"));
                Assert.DoesNotContain("Mod keybinds", Game.Tabs(new SettingsWindow()).Tabs.ConvertAll(t => t.Title));
            }
            finally
            {
                // Loads the mod again, so later tests find it in place.
                Game.Mod.RegisterPrototypes(new ProtoRegistrator());
            }
        }

        /// <summary>
        /// The stub Log.Error writes to Console.Error, so the message is caught by swapping that
        /// writer for one call.
        /// </summary>
        private static string Logged(string message)
        {
            var stderr = Console.Error;
            var written = new StringWriter();
            Console.SetError(written);
            try { Log.Error(message); }
            finally { Console.SetError(stderr); }
            return written.ToString();
        }
    }
}
