// Stand-in for the game's shortcuts and Settings window (Mafi.Unity.InputControl), which no registry
// serves: a few of the game's own shortcuts, a ShortcutsManager that answers from Input and keeps the
// collision lookup, and a Settings window with the game's tabs, Controls among them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace Mafi.Unity.InputControl
{
    public enum KbCategory { General, Camera, Tools }

    [Flags]
    public enum KeyBindingsMode { Displayed = 1 }

    public sealed class KeyBinding
    {
        private static readonly KeyCode[] s_modifierOrder =
        {
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift,
            KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        public KbCategory Category { get; }
        public ImmutableArray<KeyCode> Keys { get; }
        public bool IsEmpty => Keys.IsEmpty;

        public KeyBinding(KbCategory category, ImmutableArray<KeyCode> keys)
        {
            Category = category;
            Keys = keys;
        }

        // Modifiers first, as the game names a binding ("LeftControl + G").
        public override string ToString()
        {
            return string.Join(" + ", Keys.OrderBy(k =>
            {
                int i = Array.IndexOf(s_modifierOrder, k);
                return i < 0 ? s_modifierOrder.Length : i;
            }));
        }
    }

    public sealed class KeyBindings
    {
        public KeyBinding Primary { get; }
        public KeyBinding Secondary { get; }
        public KeyBindingsMode Mode { get; }

        public KeyBindings(KeyBindingsMode mode, KeyBinding primary, KeyBinding secondary)
        {
            Mode = mode;
            Primary = primary;
            Secondary = secondary;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class KbAttribute : Attribute
    {
        public KbCategory Category { get; }
        public string Title { get; }
        public bool IgnoreConflicts { get; set; }

        public KbAttribute(KbCategory category, string title)
        {
            Category = category;
            Title = title;
        }
    }

    public static class KbCategoriesData
    {
        public static readonly HashSet<KbCategory> MutuallyExclusiveCategories =
            new HashSet<KbCategory> { KbCategory.General, KbCategory.Tools };
    }

    public static class ShortcutsMap
    {
        public static readonly KeyCode[] AllKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
    }

    // The game's own shortcuts; a field can be given other keys.
    public sealed class ShortcutsStorage
    {
        public static ShortcutsStorage Current { get; } = new ShortcutsStorage();

        [Kb(KbCategory.General, "Pause")]
        public KeyBindings Pause = Keys(KeyBindingsMode.Displayed, KbCategory.General, KeyCode.Space);

        [Kb(KbCategory.General, "Quick save")]
        public KeyBindings QuickSave = Keys(KeyBindingsMode.Displayed, KbCategory.General, KeyCode.LeftControl, KeyCode.S);

        [Kb(KbCategory.General, "Developer console")]
        public KeyBindings DevConsole = Keys(default, KbCategory.General, KeyCode.F12);

        [Kb(KbCategory.Camera, "Rotate camera left")]
        public KeyBindings RotateCameraLeft = Keys(KeyBindingsMode.Displayed, KbCategory.Camera, KeyCode.Q);

        [Kb(KbCategory.Camera, "Free camera", IgnoreConflicts = true)]
        public KeyBindings FreeCamera = Keys(KeyBindingsMode.Displayed, KbCategory.Camera, KeyCode.E);

        [Kb(KbCategory.Tools, "Flip", IgnoreConflicts = true)]
        public KeyBindings Flip = Keys(KeyBindingsMode.Displayed, KbCategory.Tools, KeyCode.F);

        [Kb(KbCategory.Tools, "Copy")]
        public KeyBindings Copy = Keys(KeyBindingsMode.Displayed, KbCategory.Tools, KeyCode.C);

        private static KeyBindings Keys(KeyBindingsMode mode, KbCategory category, params KeyCode[] primary)
        {
            return new KeyBindings(mode, new KeyBinding(category, ImmutableArray.ToImmutableArray(primary)),
                                   new KeyBinding(category, default));
        }

        public static IEnumerable<KeyValuePair<FieldInfo, KbAttribute>> GetAllAttributes()
        {
            foreach (var field in typeof(ShortcutsStorage).GetFields())
            {
                var attr = field.GetCustomAttribute<KbAttribute>();
                if (attr != null) yield return new KeyValuePair<FieldInfo, KbAttribute>(field, attr);
            }
        }
    }

    public sealed class ShortcutsManager
    {
        private Dict<KeyCode, Lyst<KeyBinding>> m_collisionLookup;

        public ShortcutsManager()
        {
            onMapChange();
        }

        // Down: all keys held and one of them went down this frame; on: all held; up: not held.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsDown(KeyBindings bindings) => Down(bindings.Primary) || Down(bindings.Secondary);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsOn(KeyBindings bindings) => On(bindings.Primary) || On(bindings.Secondary);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUp(KeyBindings bindings) => !On(bindings.Primary) && !On(bindings.Secondary);

        private static bool On(KeyBinding b) => !b.IsEmpty && b.Keys.All(Input.GetKey);
        private static bool Down(KeyBinding b) => On(b) && b.Keys.Any(Input.GetKeyDown);

        // Rebuilds the lookup from the game's shortcuts: each key lists the bindings that use it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onMapChange()
        {
            m_collisionLookup = new Dict<KeyCode, Lyst<KeyBinding>>();
            foreach (var kv in ShortcutsStorage.GetAllAttributes())
            {
                var bindings = (KeyBindings)kv.Key.GetValue(ShortcutsStorage.Current);
                foreach (var binding in new[] { bindings.Primary, bindings.Secondary })
                    foreach (var key in binding.Keys)
                        m_collisionLookup.GetOrAdd(key, _ => new Lyst<KeyBinding>()).Add(binding);
            }
        }
    }

    public interface ITabWithInputUpdate
    {
        bool InputUpdate();
    }
}

namespace Mafi.Unity.InputControl.GameMenu.Settings
{
    // The body of the game's Controls tab; the mod finds it by this class name.
    public sealed class ControlsTab : Column
    {
        public ControlsTab() : base(default) { }
    }

    public sealed class SettingsWindow : Column
    {
        private readonly TabContainer m_tabContainer = new TabContainer();

        public SettingsWindow() : base(default)
        {
            m_tabContainer.AddTab(new LocStrFormatted("General"), new Column(default));
            m_tabContainer.AddTab(new LocStrFormatted("Graphics"), new Column(default));
            m_tabContainer.AddTab(new LocStrFormatted("Controls"), new ControlsTab());
            m_tabContainer.AddTab(new LocStrFormatted("Audio"), new Column(default));
            Add(m_tabContainer);
        }

        // Hands the frame to the tabs that take input, as the game does for its open tab.
        public void InputUpdate()
        {
            foreach (var tab in m_tabContainer.Tabs)
                (tab.Body as ITabWithInputUpdate)?.InputUpdate();
        }
    }
}
