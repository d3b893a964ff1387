// Stand-in for the game's UI toolkit (Mafi.Unity.UiToolkit), which no registry serves. Nothing is
// rendered: each component keeps its children in order, its text, colour, visibility and, for a button,
// its enabled state and action, so that what a tab shows can be read and clicked. Layout calls keep
// nothing.
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    public static class UiExtensions
    {
        public static Px pt(this int value) => default;
        public static Px px(this int value) => default;

        public static T Fill<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsStretch<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsStart<T>(this T c) where T : UiComponent => c;
        public static T AlignItemsCenter<T>(this T c) where T : UiComponent => c;
        public static T JustifyItemsSpaceBetween<T>(this T c) where T : UiComponent => c;
        public static T NoShrink<T>(this T c) where T : UiComponent => c;
        public static T FlexGrow<T>(this T c, float grow, Percent basis) where T : UiComponent => c;
        public static T MarginTop<T>(this T c, Px value) where T : UiComponent => c;
        public static T MarginLeftRight<T>(this T c, Px value) where T : UiComponent => c;
        public static T PaddingTop<T>(this T c, Px value) where T : UiComponent => c;
        public static T Width<T>(this T c, Px value) where T : UiComponent => c;
        public static T Tooltip<T>(this T c, LocStrFormatted text) where T : UiComponent => c;
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public struct Px
    {
        public static readonly Px Auto = default;
    }

    public enum TextOverflow { None }

    public interface IComponentWithText
    {
        void SetValue(LocStrFormatted value);
        void SetTextOverflow(TextOverflow overflow);
    }

    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public VisualElement RootElement { get; } = new VisualElement();
        public IReadOnlyList<UiComponent> Children => m_children;
        public bool IsVisible { get; private set; } = true;

        public void Add(UiComponent child) => m_children.Add(child);

        public T AddAndReturn<T>(T child) where T : UiComponent
        {
            Add(child);
            return child;
        }

        public void SetVisible(bool visible) => IsVisible = visible;

        public void RegisterCallback<TEvent>(Action<TEvent> callback, TrickleDown useTrickleDown) =>
            RootElement.RegisterCallback(callback, useTrickleDown);
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public static class Cls
    {
        public const string inputText = "input-text";
    }

    public enum Outer { EdgeShadowTop }

    // Button styles.
    public enum Button { General, Primary }

    public class Column : UiComponent
    {
        public Column(Px gap) { }
    }

    public class ScrollColumn : Column
    {
        public ScrollColumn() : base(default) { }
    }

    public class Row : UiComponent
    {
        public Row(Px gap) { }
        public Row(Outer outer, string name, Px gap) { }
    }

    public class Icon : UiComponent
    {
        public Icon(string assetPath) { }
    }

    public class Label : UiComponent, IComponentWithText
    {
        public enum InfoIconPos { BeforeText, AfterText }

        public string Text { get; private set; }
        public ColorRgba TextColor { get; private set; }

        public Label(LocStrFormatted text) { Text = text.Value; }

        public void SetValue(LocStrFormatted value) => Text = value.Value;
        public void SetTextOverflow(TextOverflow overflow) { }
        public void Color(ColorRgba color) => TextColor = color;
        public void InfoIconPosition(InfoIconPos position) { }
    }

    public class Title : Label
    {
        public Title(LocStrFormatted text) : base(text) { }
    }

    public class ButtonText : UiComponent
    {
        private readonly Action m_onClick;

        public string Text { get; }
        public bool IsEnabled { get; private set; } = true;

        public ButtonText(Button style, LocStrFormatted text, Action onClick)
        {
            Text = text.Value;
            m_onClick = onClick;
        }

        public void Enabled(bool enabled) => IsEnabled = enabled;

        // A click runs the button's action while it is enabled.
        public void Click()
        {
            if (IsEnabled) m_onClick();
        }
    }

    public class TabContainer : UiComponent
    {
        public sealed class Tab
        {
            public string Title;
            public UiComponent Body;
        }

        public List<Tab> Tabs { get; } = new List<Tab>();

        public int IndexOfTab(Func<UiComponent, bool> predicate) => Tabs.FindIndex(t => predicate(t.Body));

        public void AddTab(LocStrFormatted title, UiComponent body, string iconAssetPath = null,
                           LocStrFormatted? tooltip = null, bool isDisabled = false, bool scrollable = true,
                           int? index = null)
        {
            Tabs.Insert(index ?? Tabs.Count, new Tab { Title = title.Value, Body = body });
        }
    }
}
