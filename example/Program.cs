// Plays the game's part for Keybind Framework, and no more: loads the mod from a mod folder, lets one
// other mod register its keybinds, creates the game's ShortcutsManager and Settings window, and prints
// what the window shows.
// Usage: dotnet run --project example -- <mod folder> [records file]
using System;
using System.IO;
using System.Linq;
using KeybindFramework;
using Mafi.Core.Mods;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.GameMenu.Settings;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: <mod folder> [records file]");
    return 2;
}
Directory.CreateDirectory(args[0]);
var mod = new KeybindFrameworkMod(new ModManifest(args[0]));
mod.RegisterPrototypes(new ProtoRegistrator());

// Another mod registers its bindings: records from the file, one a line, or these.
if (args.Length > 1)
    KeybindFrameworkApi.RegisterRaw("example-mod", "Example Mod", File.ReadAllLines(args[1]));
else
    KeybindFrameworkApi.Register("example-mod", "Example Mod", new[]
    {
        new KbBinding("pause-all", "Pause all machines", KbType.Shortcut, "Space", group: "Machines"),
        new KbBinding("save-layout", "Save layout", KbType.Shortcut, "LeftControl + S", group: "Machines",
                      defaultSecondary: "LeftShift + L"),
        new KbBinding("overview", "Toggle overview", KbType.Shortcut, "LeftControl + O", group: "Camera"),
        new KbBinding("precise", "Precise placement (hold)", KbType.ModifierOnly, "LeftAlt", group: "Building"),
    });

new ShortcutsManager();
var tabs = (TabContainer)new SettingsWindow().Children[0];
Console.WriteLine("Settings: " + string.Join(" | ", tabs.Tabs.Select(t => t.Title)));
Print(tabs.Tabs.First(t => t.Title == "Mod keybinds").Body, "");
return 0;

// Sub-tabs, titles, binding rows (action: primary | secondary) and the visible notes under them.
static void Print(UiComponent c, string indent)
{
    switch (c)
    {
        case TabContainer t:
            foreach (var tab in t.Tabs)
            {
                Console.WriteLine(indent + "[" + tab.Title + "]");
                Print(tab.Body, indent + "  ");
            }
            return;
        case Title title:
            Console.WriteLine(indent + title.Text);
            return;
        case Label label:
            if (label.IsVisible) Console.WriteLine(indent + "    " + label.Text);
            return;
        case Row row when row.Children.Count == 4 && row.Children[0] is Label action:
            Console.WriteLine(indent + "  " + action.Text + ": " + ((Label)row.Children[1]).Text
                              + " | " + ((Label)row.Children[2]).Text);
            return;
        case Row row:
            foreach (var column in row.Children.OfType<Column>()) Print(column, indent);
            return;
        default:
            foreach (var child in c.Children) Print(child, indent);
            return;
    }
}
