/*
 * Plain data types for the framework: per-action binding descriptions, their grouping under a mod
 * id, and the resolved state of an action's two slots. All values are set in constructors and
 * exposed read-only.
 */
using System;
using System.Collections.Generic;
using Mafi.Localization;

namespace KeybindFramework
{
    /// <summary>
    /// Only Shortcut bindings are fed into the game's collision lookup and the General overlap
    /// check.
    /// </summary>
    public enum KbType { Shortcut, ModifierOnly }
    public enum KbCollisionPolicy { Conflict, AutoResolve }
    public enum KbSlot { Primary, Secondary }

    public sealed class KbBinding
    {
        public string Id { get; }                 // stable key within the mod
        public string ActionLabel { get; }        // player-visible label
        public KbType Type { get; }
        public string DefaultValue { get; }       // combo name or "None" (Primary default)
        public string DefaultSecondary { get; }   // combo name or "None" (Secondary default)
        public string GestureSuffix { get; }
        public string Group { get; }              // grouping label
        public string Tooltip { get; }            // optional longer hint shown in the UI

        /// <summary>
        /// Null id, label, group and tooltip become empty strings, and null or empty defaults
        /// become "None"; gestureSuffix is kept as given, possibly null.
        /// </summary>
        public KbBinding(string id, string actionLabel, KbType type,
                         string defaultValue, string gestureSuffix = null,
                         string group = null, string defaultSecondary = null,
                         string tooltip = null)
        {
            Id = id ?? "";
            ActionLabel = actionLabel ?? "";
            Type = type;
            DefaultValue = string.IsNullOrEmpty(defaultValue) ? "None"
                                                              : defaultValue;
            DefaultSecondary = string.IsNullOrEmpty(defaultSecondary) ? "None"
                                                                       : defaultSecondary;
            GestureSuffix = gestureSuffix;
            Group = group ?? "";
            Tooltip = tooltip ?? "";
        }
    }

    public sealed class RegisteredMod
    {
        public string ModId { get; }
        public string DisplayName { get; }
        public string Bundle { get; }   // optional bundle/group label
        public IReadOnlyList<KbBinding> Bindings { get; }
        /// <summary>
        /// Only bundle is defaulted; the id, name and bindings list are stored unchecked and are
        /// iterated directly by the conflict code.
        /// </summary>
        public RegisteredMod(string modId, string displayName,
                             IReadOnlyList<KbBinding> bindings,
                             string bundle = null)
        {
            ModId = modId;
            DisplayName = displayName;
            Bundle = bundle ?? "";
            Bindings = bindings;
        }
    }

    // Resolution of one logical action's two assignment slots.
    public sealed class KbResolution
    {
        public string Primary { get; }             // combo name or "None"
        public string Secondary { get; }           // combo name or "None"
        public string Effective { get; }           // combo the ACTION dispatches on
        public KbSlot ActiveSlot { get; }          // which slot is Effective
        public bool AutoResolved { get; }
        public IReadOnlyList<string> PrimaryConflicts { get; }
        public IReadOnlyList<string> SecondaryConflicts { get; }

        /// <summary>
        /// Values are stored as given; nothing here checks that Effective and ActiveSlot agree with
        /// Primary and Secondary.
        /// </summary>
        public KbResolution(string primary, string secondary, string effective,
                            KbSlot activeSlot, bool autoResolved,
                            IReadOnlyList<string> primaryConflicts,
                            IReadOnlyList<string> secondaryConflicts)
        {
            Primary = primary;
            Secondary = secondary;
            Effective = effective;
            ActiveSlot = activeSlot;
            AutoResolved = autoResolved;
            PrimaryConflicts = primaryConflicts;
            SecondaryConflicts = secondaryConflicts;
        }

        // Conflicts of the slot that is active (for status text).
        public IReadOnlyList<string> ActiveConflicts =>
            (ActiveSlot == KbSlot.Secondary) ? SecondaryConflicts : PrimaryConflicts;
    }
}
