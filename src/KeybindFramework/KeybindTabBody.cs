using System.Collections.Generic;
using Mafi;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Button = Mafi.Unity.UiToolkit.Library.Button;

namespace KeybindFramework {
  /// <summary>
  /// Body of the keybind settings tab, with one sub-tab per bundle or standalone mod. Captures and
  /// clears are staged in m_pending until Apply, while resets are written immediately.
  /// </summary>
  internal sealed class KeybindTabBody : Column, ITabWithInputUpdate {
    // One staged slot value that has not been applied yet.
    private sealed class Pending {
      /// <summary>
      /// Everything needed to write the override later, without looking the binding up again.
      /// </summary>
      public string ModId;
      public string Id;
      public KbSlot Slot;
      public string Value;
    }

    /// <summary>
    /// Keyed by SlotKey, with at most one entry per mod, binding and slot. Staging again replaces
    /// the entry.
    /// </summary>
    private readonly Dictionary<string, Pending> m_pending =
        new Dictionary<string, Pending>();

    // Hooks each binding registers so we can refresh its value label, colour
    // and conflict note after a capture, reset or Apply.
    private readonly List<System.Action> m_refreshers =
        new List<System.Action>();

    /// <summary>
    /// There is one Apply button per sub-tab, but they all share m_pending. "Apply all" from any
    /// tab writes the changes staged in every tab, while "Reset all to default" touches only its
    /// own tab.
    /// </summary>
    private readonly List<ButtonText> m_applyButtons =
        new List<ButtonText>();

    /// <summary>
    /// Matched case-insensitively against mod ids.
    /// </summary>
    private static readonly HashSet<string> s_suiteIds =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
          "utilities-plus-plus", "tweaks-plus-plus", "cheat-plus-plus",
          "gameplay-plus-plus",
        };

    // Mods of the suite that do not name a bundle share one tab under this name.
    private const string SuiteBundleName = "Bradelin++ Suite";

    // One sub-tab: a bundle (several mods) or a single standalone mod. Members
    // are already sorted, and each becomes a section of the tab.
    private sealed class TabGroup {
      public string Title;
      public bool Bundled;
      public readonly List<RegisteredMod> Members = new List<RegisteredMod>();
    }

    // One titled block (a mod) placed into a column; weight balances the two.
    private sealed class Section {
      public int Weight;
      public System.Action<Column> Build;
    }

    // Bundle name if the mod says so; legacy suite members fall back to the
    // hard-coded name. Null = standalone.
    private static string BundleOf(RegisteredMod m) {
      if (!string.IsNullOrEmpty(m.Bundle)) return m.Bundle;
      return s_suiteIds.Contains(m.ModId) ? SuiteBundleName : null;
    }

    // Members of each tab are sorted by display name, and the tabs by title.
    private static List<TabGroup> GroupIntoTabs(
        IReadOnlyList<RegisteredMod> mods) {
      var byKey = new Dictionary<string, TabGroup>();
      var tabs = new List<TabGroup>();
      foreach (var m in mods) {
        var bundle = BundleOf(m);
        // The "b:" and "s:" prefixes keep a bundle name from matching a standalone mod id that
        // happens to be spelled the same.
        var key = bundle != null ? "b:" + bundle : "s:" + m.ModId;
        TabGroup tab;
        if (!byKey.TryGetValue(key, out tab)) {
          // A standalone tab takes the display name of its mod, and a bundle tab takes the bundle
          // name. The first mod seen for a key creates the tab.
          tab = new TabGroup { Title = bundle ?? m.DisplayName, Bundled = bundle != null };
          byKey[key] = tab;
          tabs.Add(tab);
        }
        tab.Members.Add(m);
      }
      foreach (var t in tabs) {
        t.Members.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName,
            System.StringComparison.CurrentCultureIgnoreCase));
      }
      tabs.Sort((a, b) => string.Compare(a.Title, b.Title,
          System.StringComparison.CurrentCultureIgnoreCase));
      return tabs;
    }

    public KeybindTabBody() : base(2.pt()) {
      this.AlignItemsStretch().Fill();

      // Every tab must work from the keys the player already has, so derive
      // the shared-key resolutions now, once all mods are registered.
      KeybindFrameworkApi.InvalidateResolutions();
      var mods = KeybindFrameworkApi.Snapshot();
      if (mods.Count == 0) {
        var empty = new Label(
            ModTranslation.Loc("No mods have registered keybinds yet."));
        empty.Color(COLOR_MUTED);
        Add(empty);
        var hint = new Label(
            ModTranslation.Loc("Install a mod that uses the Keybind Framework and its keybinds will appear here, each in its own sub-tab."));
        hint.Color(COLOR_MUTED);
        Add(hint);
        return;
      }

      var root = new TabContainer();
      foreach (var tab in GroupIntoTabs(mods)) {
        KbReflection.TryAddTab(root, ModTranslation.Loc(tab.Title), BuildTabBody(tab), null, false);
      }
      Add(root);

      // Each sub-tab adds its own Apply button while it is built, so they are all set here at
      // once. With nothing staged yet, every one starts disabled.
      RefreshApplyButtons();
    }

    /// <summary>
    /// Forwards input to the key capture; the result of its tick is returned unchanged.
    /// </summary>
    public bool InputUpdate() {
      return KeybindCapture.Tick();
    }

    private Column BuildTabBody(TabGroup tab) {
      var root = new Column(2.pt());
      root.Fill().AlignItemsStretch();

      // Only the keybind columns scroll; the bottom bar stays outside the
      // scroll area so it is always visible.
      var columns = new Row(6.pt());
      columns.AlignItemsStart().JustifyItemsSpaceBetween();
      var scrolled = new ScrollColumn();
      scrolled.Add(columns);
      scrolled.Fill();

      // Each mod is its own block; blocks are dealt into two columns whole,
      // split by the number of bindings so both columns are about as long.
      var col1 = columns.AddAndReturn(new Column(2.pt()).FlexGrow(1f, 50.Percent()).AlignItemsStretch());
      var col2 = columns.AddAndReturn(new Column(2.pt()).FlexGrow(1f, 50.Percent()).AlignItemsStretch());
      var sections = BuildSections(tab);
      int total = 0;
      foreach (var s in sections) total += s.Weight;
      // Blocks go to the first column while the weight dealt so far is below half, and are never
      // split. With weights 3, 4 and 5 the total is 12 and half is 6, so the first two blocks
      // (starting at 0 and 3) go left and the last (starting at 7) goes right. If the total is 0,
      // half is 0, so every block lands in the second column.
      int half = (total + 1) / 2;
      int running = 0;
      foreach (var s in sections) {
        s.Build(running < half ? col1 : col2);
        running += s.Weight;
      }

      root.Add(scrolled);
      root.Add(BuildBottomBar(tab));
      return root;
    }

    // Every mod is a section: a title where the tab is a bundle, its keys
    // directly where it stands alone (the title would only repeat the sub-tab).
    private List<Section> BuildSections(TabGroup tab) {
      var sections = new List<Section>();
      foreach (var mod in tab.Members) {
        bool bundled = tab.Bundled;
        sections.Add(new Section {
          Weight = mod.Bindings.Count,
          Build = col => {
            if (bundled) {
              var t = new Title(ModTranslation.Loc(mod.DisplayName));
              t.MarginTop(10.px());
              col.Add(t);
            }
            BuildModBindings(col, mod, groupAsTitle: !bundled);
          },
        });
      }
      return sections;
    }

    // Bottom action row with a top edge shadow: "Reset all to default" on the
    // left, the instructions in the middle and the Apply button on the
    // right-hand edge.
    private Row BuildBottomBar(TabGroup tab) {
      var wrap = new Row(Outer.EdgeShadowTop, null, 2.pt());
      wrap.NoShrink();
      wrap.PaddingTop(3.pt());
      wrap.AlignItemsCenter();
      var reset = new ButtonText(Button.General,
          ModTranslation.Loc("Reset all to default"), () => ResetTab(tab));
      reset.Tooltip(ModTranslation.Loc("Resets only the keybinds in this tab, not in other tabs."));
      wrap.Add(reset);

      var instructions = new Row(6.pt());
      instructions.AlignItemsCenter();
      var left = new Row(2.px());
      left.AlignItemsCenter();
      left.Add(new Icon("Assets/Unity/UserInterface/General/LeftClick.png"));
      left.Add(new Label(ModTranslation.Loc("to edit")));
      instructions.Add(left);

      var right = new Row(2.px());
      right.AlignItemsCenter();
      right.Add(new Icon("Assets/Unity/UserInterface/General/RightClick.png"));
      right.Add(new Label(ModTranslation.Loc("to clear")));
      instructions.Add(right);

      // Auto margins take all the middle space, keeping the buttons apart.
      instructions.MarginLeftRight(Px.Auto);
      wrap.Add(instructions);
      var applyButton = new ButtonText(Button.Primary,
          ModTranslation.Loc("Apply all"), ApplyAll);
      m_applyButtons.Add(applyButton);
      wrap.Add(applyButton);
      return wrap;
    }

    private void BuildModBindings(Column col, RegisteredMod mod, bool groupAsTitle) {
      // Consecutive Group headers become a single Title, then the rows under
      // it carry that header until the next one arrives.
      string currentGroup = null;
      foreach (var b in mod.Bindings) {
        if (!string.IsNullOrEmpty(b.Group) && b.Group != currentGroup) {
          currentGroup = b.Group;
          var t = new Title(ModTranslation.Loc(b.Group));
          if (groupAsTitle) {
            t.MarginTop(6.px());
          } else {
            // Under a mod title: tighter top margin and mildly indented so the
            // group header reads as subordinate to the mod title.
            t.MarginTop(4.px());
            // The indent is set on the raw style in pixels, since the title is under a mod title
            // here.
            t.RootElement.style.marginLeft = 14f;
          }
          col.Add(t);
        }
        BuildBinding(col, mod, b);
      }
    }

    // Slot field: a text-input styled label; left click starts a key capture
    // for the slot, right click clears it.
    private Label MakeSlotField(RegisteredMod mod, KbBinding b, KbSlot slot,
                                bool held, bool interactive) {
      // This is placeholder text; the row's first refresh overwrites it with the real value.
      var field = new Label(ModTranslation.Loc("None"));
      field.RootElement.AddToClassList(Cls.inputText);
      field.RootElement.style.paddingLeft = 6;
      field.RootElement.style.paddingRight = 6;
      field.RootElement.style.paddingTop = 5;
      field.RootElement.style.paddingBottom = 5;
      // Fixed width keeps the slot fields in line: without it key combos of
      // different lengths got different widths. flex-grow/-shrink 0 pins it.
      field.RootElement.style.flexGrow = 0f;
      field.RootElement.style.flexShrink = 0f;
      field.Width(132.px());
      // The tooltip names the slot, since the two fields look the same.
      field.Tooltip(ModTranslation.Loc(slot == KbSlot.Secondary ? "Secondary" : "Primary"));
      field.InfoIconPosition(Label.InfoIconPos.BeforeText);
      if (!interactive) {
        field.Color(COLOR_MUTED);
        field.RootElement.style.opacity = 0.5f;
        // Picking is ignored, so the disabled field gets no mouse events and can never start a
        // capture or clear.
        field.RootElement.pickingMode = PickingMode.Ignore;
        return field;
      }
      field.RegisterCallback<MouseUpEvent>(
          evt => {
            // Only left clicks start a new capture.
            if (evt.button != (int)UnityEngine.UIElements.MouseButton.LeftMouse) return;
            KeybindCapture.Cancel();
            ((IComponentWithText)field).SetValue(ModTranslation.Loc("Press a key..."));
            // Secondary-slot captures are tagged with a suffix on the binding id.
            KeybindCapture.Begin(
                b.Id + (slot == KbSlot.Secondary ? "::2" : ""), held,
                result => {
                  // A null result means no key was taken. The refresh replaces the "Press a
                  // key..." text with the slot's current value.
                  if (result != null) { Stage(mod, b, slot, result); return; }
                  RefreshAll();
                });
          },
          TrickleDown.NoTrickleDown);
      // Right click stages the explicit "unbound" value ("None"); plain Reset
      // (back to default) is the button at the end of the row.
      field.RegisterCallback<MouseDownEvent>(
          evt => {
            // Right click is handled on mouse down and left click on mouse up. The two buttons
            // therefore use separate events and do not interfere.
            if (evt.button != (int)UnityEngine.UIElements.MouseButton.RightMouse) return;
            KeybindCapture.Cancel();
            Stage(mod, b, slot, "None");
          },
          TrickleDown.NoTrickleDown);
      return field;
    }

    // One row per binding: the action label, the two slot fields and a Reset
    // button, with the inline note below it.
    private void BuildBinding(Column col, RegisteredMod mod, KbBinding b) {
      bool held = b.Type == KbType.ModifierOnly;
      var row = new Row(2.pt());
      row.AlignItemsCenter();

      var nameLabel = new Label(ModTranslation.Loc(b.ActionLabel));
      nameLabel.Color(COLOR_NOTE);
      nameLabel.Width(260.px());
      if (!string.IsNullOrEmpty(b.Tooltip)) {
        nameLabel.InfoIconPosition(Label.InfoIconPos.AfterText);
        nameLabel.Tooltip(ModTranslation.Loc(b.Tooltip));
      }
      row.Add(nameLabel);

      Label primary = MakeSlotField(mod, b, KbSlot.Primary, held, true);
      row.Add(primary);
      // A held gesture's only key lives on the primary slot, so its secondary
      // field is shown but cannot be bound.
      Label secondaryField = MakeSlotField(mod, b, KbSlot.Secondary, held, !held);
      row.Add(secondaryField);
      // Plain "Reset" clears the override (back to effective default).
      row.Add(new ButtonText(Button.General,
          ModTranslation.Loc("Reset"), () => ResetBinding(mod, b)));
      // Below fields: auto-fallback note (green) when our logic swapped this
      // binding onto secondary because primary conflicts; otherwise the red
      // "Conflicts with" note for whichever slots are still in conflict.
      var conflictLabel = new Label(ModTranslation.Loc(""));
      ((IComponentWithText)conflictLabel).SetTextOverflow(Mafi.Unity.UiToolkit.Component.TextOverflow.None);
      conflictLabel.SetVisible(false);

      System.Action refresh = () => {
        UpdateField(primary, mod, b, KbSlot.Primary);
        // A held binding's secondary field is never refreshed, so it keeps its initial text.
        if (!held) UpdateField(secondaryField, mod, b, KbSlot.Secondary);
        // Holds have a single key slot, so there is no highlight or note.
        if (held) return;
        // While either slot has an unapplied change the resolution is stale,
        // so the highlight and the note stay off.
        bool hasPending = m_pending.ContainsKey(SlotKey(mod.ModId, b.Id, KbSlot.Primary))
                          || m_pending.ContainsKey(SlotKey(mod.ModId, b.Id, KbSlot.Secondary));
        if (hasPending) {
          SetHighlight(secondaryField, false);
          conflictLabel.SetVisible(false);
        } else {
          var res = KeybindFrameworkApi.Resolve(mod.ModId, b.Id);
          SetHighlight(secondaryField, res.AutoResolved);
          // Auto-fallback message wins the inline note when active.
          if (res.AutoResolved) {
            conflictLabel.Color(COLOR_AUTO);
            ((IComponentWithText)conflictLabel).SetValue(ModTranslation.Loc(ModTranslation.Fmt("Secondary in use — your main shortcut ({0}) clashes with {1}.", PrettyCombo(res.Primary), string.Join(", ", res.PrimaryConflicts))));
            conflictLabel.SetVisible(true);
          } else {
            var active = res.ActiveConflicts;
            if (active.Count > 0) {
              conflictLabel.Color(COLOR_CONFLICT);
              ((IComponentWithText)conflictLabel).SetValue(ModTranslation.Loc(ModTranslation.Fmt("Conflicts with: {0}", string.Join(", ", active))));
              conflictLabel.SetVisible(true);
            } else {
              conflictLabel.SetVisible(false);
            }
          }
        }
      };
      m_refreshers.Add(refresh);

      col.Add(row);
      // A held binding never shows a note, so its label is not added to the column.
      if (!held) col.Add(conflictLabel);
      // Run once so the label, colour and conflict note reflect the real value.
      refresh();
    }

    private void UpdateField(Label field, RegisteredMod mod, KbBinding b,
                             KbSlot slot) {
      var key = SlotKey(mod.ModId, b.Id, slot);
      bool isPending = m_pending.TryGetValue(key, out var p);
      // A staged value wins over the applied one, so the field shows what Apply would write.
      string cur = isPending ? p.Value
                             : KeybindFrameworkApi.GetSlot(mod.ModId, b.Id, slot);
      ((IComponentWithText)field).SetValue(ModTranslation.Loc(DisplayCombo(b, cur)));
      // Amber marks a staged, unapplied value; white marks the applied one.
      field.Color(isPending ? COLOR_CHANGED : COLOR_NOTE);
    }

    private static string SlotKey(string modId, string id, KbSlot slot) {
      // Example: mod "m", binding "zoom", secondary slot gives "m|zoom|2". Primary ends in "1".
      return modId + "|" + id + "|" + (slot == KbSlot.Secondary ? "2" : "1");
    }

    private void Stage(RegisteredMod mod, KbBinding b, KbSlot slot, string value) {
      var key = SlotKey(mod.ModId, b.Id, slot);
      string live = KeybindFrameworkApi.GetSlot(mod.ModId, b.Id, slot);
      // Pending only while it actually differs from the applied value; an
      // identical result means the change was undone, so the row stops being
      // marked as unapplied.
      if (KeybindConflicts.Normalize(value) == KeybindConflicts.Normalize(live)) {
        m_pending.Remove(key);
      } else {
        m_pending[key] = new Pending {
          ModId = mod.ModId, Id = b.Id, Slot = slot, Value = value,
        };
      }
      RefreshAll();
      // The rows are refreshed first, then the Apply buttons are enabled only if anything is still
      // staged.
      RefreshApplyButtons();
    }

    // Reset a single binding to its registered default. Wired to each row's
    // plain "Reset" button; "Reset all to default" is the bottom one.
    private void ResetBinding(RegisteredMod mod, KbBinding b) {
      KeybindCapture.Cancel();
      m_pending.Remove(SlotKey(mod.ModId, b.Id, KbSlot.Primary));
      m_pending.Remove(SlotKey(mod.ModId, b.Id, KbSlot.Secondary));
      // A held gesture's only key slot is the primary slot.
      KeybindFrameworkApi.ResetOverride(mod.ModId, b.Id, KbSlot.Primary);
      if (b.Type != KbType.ModifierOnly)
        KeybindFrameworkApi.ResetOverride(mod.ModId, b.Id, KbSlot.Secondary);
      RefreshAll();
      RefreshApplyButtons();
    }

    // Reset every binding in this tab to its registered defaults, primary and
    // secondary, and drop their un-applied pending changes.
    private void ResetTab(TabGroup tab) {
      KeybindCapture.Cancel();
      foreach (var mod in tab.Members) {
        foreach (var b in mod.Bindings) {
          m_pending.Remove(SlotKey(mod.ModId, b.Id, KbSlot.Primary));
          m_pending.Remove(SlotKey(mod.ModId, b.Id, KbSlot.Secondary));
          // Also written immediately, for every binding of every member mod in this tab.
          KeybindFrameworkApi.ResetOverride(mod.ModId, b.Id, KbSlot.Primary);
          if (b.Type != KbType.ModifierOnly)
            KeybindFrameworkApi.ResetOverride(mod.ModId, b.Id, KbSlot.Secondary);
        }
      }
      RefreshAll();
      RefreshApplyButtons();
    }

    private void ApplyAll() {
      KeybindCapture.Cancel();
      // Apply from a copy of the pending values.
      foreach (var p in new List<Pending>(m_pending.Values))
        KeybindFrameworkApi.SetOverride(p.ModId, p.Id, p.Slot, p.Value);
      m_pending.Clear();
      RefreshAll();
      RefreshApplyButtons();
    }

    private void RefreshApplyButtons() {
      bool hasPending = m_pending.Count > 0;
      foreach (var btn in m_applyButtons) {
        // Never let a failing button update kill the tab.
        try { btn.Enabled(hasPending); } catch (System.Exception) { }
      }
    }

    // Outlines the field with a 2px border when on, none when off.
    private static void SetHighlight(Label field, bool on) {
      // A null field is ignored.
      if (field == null) return;
      var style = field.RootElement.style;
      // When off, the widths are 0, so the border colour set below has no visible effect.
      float w = on ? 2f : 0f;
      style.borderTopWidth = w;
      style.borderBottomWidth = w;
      style.borderLeftWidth = w;
      style.borderRightWidth = w;
      // Green, distinct from the red conflict note.
      var borderColor = new StyleColor(new UnityEngine.Color(0.42f, 0.85f, 0.46f));
      style.borderTopColor = borderColor;
      style.borderBottomColor = borderColor;
      style.borderLeftColor = borderColor;
      style.borderRightColor = borderColor;
    }

    private void RefreshAll() {
      foreach (var r in m_refreshers) {
        // Each row is refreshed on its own, so one failing row does not stop the rest from
        // updating.
        try { r(); } catch (System.Exception) { }
      }
    }

    // The display form of a binding's value: a key stored for a
    // ModifierOnly binding is its click key and the gesture suffix (if any)
    // rides along; the neutral value stays the bare suffix.
    private static string DisplayCombo(KbBinding b, string value) {
      // Both an empty value and the literal "None" count as unbound.
      bool neutral = string.IsNullOrEmpty(value) || value == "None";
      if (b.Type == KbType.ModifierOnly) {
        if (neutral)
          return string.IsNullOrEmpty(b.GestureSuffix) ? "None" : b.GestureSuffix;
        return PrettyCombo(value) +
               (string.IsNullOrEmpty(b.GestureSuffix) ? "" : " + " + b.GestureSuffix);
      }
      return neutral ? "None" : PrettyCombo(value);
    }

    // Capture stores the engine's key names ("LeftControl"); they are shown
    // in the short form ("Ctrl").
    private static string PrettyCombo(string combo) {
      var parts = new List<string>();
      // Example: "LeftControl+LeftShift+K" becomes "Ctrl + Shift + K". Each part is trimmed, so
      // spaces around '+' do not matter.
      foreach (var p in combo.Split('+')) parts.Add(PrettyKey(p.Trim()));
      return string.Join(" + ", parts);
    }

    private static string PrettyKey(string token) {
      switch (token) {
        // Left and right variants collapse to one name, so the display cannot tell them apart even
        // though the stored value can.
        case "LeftControl": case "RightControl": return "Ctrl";
        case "LeftShift": case "RightShift": return "Shift";
        case "LeftAlt": case "RightAlt": return "Alt";
        default: return token;
      }
    }

    private static readonly ColorRgba COLOR_NOTE =
        new ColorRgba(255, 255, 255, 255);
    private static readonly ColorRgba COLOR_MUTED =
        new ColorRgba(180, 180, 180, 255);
    private static readonly ColorRgba COLOR_CONFLICT =
        new ColorRgba(255, 60, 60, 255);
    // Colour for "we did this automatically (fallback secondary)".
    private static readonly ColorRgba COLOR_AUTO =
        new ColorRgba(120, 210, 120, 255);
    // "Not applied yet": staged from a rebind but not written back yet.
    private static readonly ColorRgba COLOR_CHANGED =
        new ColorRgba(235, 195, 85, 255);
  }
}
