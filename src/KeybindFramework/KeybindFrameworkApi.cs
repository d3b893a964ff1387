using System;
using System.Collections.Generic;
using UnityEngine;

namespace KeybindFramework
{
    /// <summary>
    /// Public entry point for mods that want a single, unified Controls section in Mafi's Settings.
    /// Instead of each mod adding its own keybind rows, collect your bindings into one
    /// <see cref="KbBinding"/> list and call <see cref="Register"/> once; the framework builds
    /// the UI, owns persistence and key capture.
    /// <para>
    /// Versioned independently of the Mafi game version. Bump <see cref="ApiVersion"/> on a
    /// breaking change to anything below.
    /// </para>
    /// </summary>
    public static class KeybindFrameworkApi
    {
        /// <summary>Public framework version. Bump on a breaking change.</summary>
        public const int ApiVersion = 4;

        /// <summary>
        /// s_order keeps mods in the order they were first registered, because Dictionary
        /// enumeration order is not something to rely on; s_mods holds the current registration for
        /// each id.
        /// </summary>
        private static readonly object s_lock = new object();
        private static readonly Dictionary<string, RegisteredMod> s_mods = new Dictionary<string, RegisteredMod>();
        private static readonly List<string> s_order = new List<string>();

        /// <summary>Fired whenever the registered set changes. The Settings tab subscribes to it
        /// to re-render; you rarely need to subscribe yourself.</summary>
        public static event Action RegistryChanged;

        /// <summary>
        /// Register (or re-register) a mod, replacing any earlier registration with the same
        /// mod id. Null bindings are skipped.
        /// </summary>
        public static void Register(string modId, string displayName, IReadOnlyList<KbBinding> bindings, string bundle = null)
        {
            RegisterInternal(modId, displayName, bindings, bundle);
        }

        /// <summary>
        /// String-based registration for mods that cannot reference the <c>KbBinding</c> type.
        /// Each entry of <paramref name="bindings"/> is a record whose fields are separated by
        /// <see cref="RawFieldSeparator"/>.
        /// </summary>
        public static void RegisterRaw(string modId, string displayName, string[] bindings)
        {
            RegisterInternal(modId, displayName, Parse(bindings), null);
        }

        /// <summary>String-based registration with an explicit bundle.</summary>
        public static void RegisterRaw(string modId, string displayName, string[] bindings, string bundle)
        {
            RegisterInternal(modId, displayName, Parse(bindings), bundle);
        }

        /// <summary>
        /// A null or whitespace mod id is ignored without any error. The bindings are copied into a
        /// new list, so later changes to the caller's list do not reach the registry. Null entries
        /// are dropped, and an empty display name falls back to the mod id.
        /// </summary>
        private static void RegisterInternal(string modId, string displayName, IReadOnlyList<KbBinding> bindings, string bundle)
        {
            if (string.IsNullOrWhiteSpace(modId)) return;
            var copy = new List<KbBinding>();
            if (bindings != null)
                foreach (var b in bindings)
                    if (b != null) copy.Add(b);
            var mod = new RegisteredMod(
                modId,
                string.IsNullOrEmpty(displayName) ? modId : displayName,
                copy,
                bundle);
            lock (s_lock)
            {
                // Only a new id is appended to s_order, so re-registering a mod replaces its entry
                // but keeps its original position.
                if (!s_mods.ContainsKey(modId)) s_order.Add(modId);
                s_mods[modId] = mod;
            }
            // This runs after s_lock is released, so change handlers and the collision refresh
            // never run while the registry lock is held.
            RaiseChanged();
        }

        /// <summary>Field separator the string record format uses; a character sequence
        /// vanishingly unlikely to appear in a mod id or keybind identifier.</summary>
        public const string RawFieldSeparator = "~|~";

        /// <summary>
        /// The record fields in order are id, label, type, default, default secondary, category,
        /// bundle and bundle group. Missing trailing fields get defaults. For example, "zoom~|~Zoom
        /// in~|~Shortcut~|~Ctrl+Z" gives id "zoom", label "Zoom in", a Shortcut type, primary
        /// "Ctrl+Z", no secondary and an empty category.
        /// </summary>
        private static List<KbBinding> Parse(string[] bindings)
        {
            var list = new List<KbBinding>();
            if (bindings == null) return list;
            foreach (var rec in bindings)
            {
                if (string.IsNullOrEmpty(rec)) continue;
                // StringSplitOptions.None keeps empty fields, so an empty label still leaves the
                // type at index 2 instead of shifting every later field.
                var f = rec.Split(new[] { RawFieldSeparator }, StringSplitOptions.None);
                string id          = f.Length > 0 ? f[0] : "";
                string label       = f.Length > 1 ? f[1] : "";
                // Only the exact text "Modifier" gives ModifierOnly; any other value, including a
                // missing field, gives Shortcut.
                KbType type        = f.Length > 2 && f[2] == "Modifier" ? KbType.ModifierOnly : KbType.Shortcut;
                string default_    = f.Length > 3 ? f[3] : "None";
                // An empty or absent secondary field becomes null, not "None"; IsNone treats both
                // as unbound.
                string defaultSec  = f.Length > 4 && f[4].Length > 0 ? f[4] : null;
                string category    = f.Length > 5 ? f[5] : "";
                string bundle      = f.Length > 6 && f[6].Length > 0 ? f[6] : "None";
                string bundleGroup = f.Length > 7 ? f[7] : "";
                list.Add(new KbBinding(id, label, type, default_, group: category, defaultSecondary: defaultSec));
            }
            return list;
        }

        /// <summary>Find a registered binding by mod and id, or null if either isn't present.</summary>
        private static KbBinding Find(string modId, string id)
        {
            // This is a linear scan, and if a mod declares the same id twice the first binding
            // wins.
            lock (s_lock)
            {
                RegisteredMod mod;
                if (!s_mods.TryGetValue(modId, out mod)) return null;
                foreach (var b in mod.Bindings)
                    if (b.Id == id) return b;
            }
            return null;
        }

        /// <summary>Storage/override id for a slot. Secondary uses a suffixed id so the two slots'
        /// overrides and save-file lines never collide.</summary>
        private static string SlotId(string id, KbSlot slot)
        {
            // For example, the secondary slot of "zoom" is stored as "zoom::2", so its store key
            // becomes "modId::zoom::2".
            return slot == KbSlot.Secondary ? id + "::2" : id;
        }

        /// <summary>
        /// Null, empty and the literal "None" all mean unbound.
        /// </summary>
        private static bool IsNone(string s)
        {
            return string.IsNullOrEmpty(s) || s == "None";
        }

        /// <summary>Effective combo for a specific slot: override if set, else that slot's declared
        /// default (or "None" if unset).</summary>
        public static string GetSlot(string modId, string id, KbSlot slot)
        {
            var b = Find(modId, id);
            // If the binding is not registered, both slots default to "None".
            string def = slot == KbSlot.Secondary
                ? (b != null ? b.DefaultSecondary : "None")
                : (b != null ? b.DefaultValue : "None");
            return KeybindStore.Get(modId, SlotId(id, slot), def);
        }

        /// <summary>Effective (resolved) combo string for a registered binding.
        /// Resolution is Base-Game-first: a free primary wins; if the primary clashes, a free
        /// secondary is used; if both clash, the action falls back to its primary.
        /// Use <see cref="Resolve"/> for the full breakdown.</summary>
        public static string GetCombo(string modId, string id)
        {
            return Resolve(modId, id).Effective;
        }

        // ----- Conflict-aware resolution, cached per generation -----------------------------------

        private static readonly object s_resLock = new object();
        /// <summary>
        /// s_cacheGen starts at -1 and s_resGen at 0, so the first Resolve always clears both
        /// caches. Invalidation only bumps s_resGen, and the actual clearing happens lazily on the
        /// next Resolve.
        /// </summary>
        private static readonly Dictionary<string, KbResolution> s_resCache = new Dictionary<string, KbResolution>();
        private static int s_resGen;
        private static int s_cacheGen = -1;

        /// <summary>Conflict-aware resolution for a registered binding: which slot's combo is bound
        /// (Base-Game-first), whether it fell back, and which other combos each slot clashes
        /// with. Cached until a binding or the registry changes.</summary>
        public static KbResolution Resolve(string modId, string id)
        {
            // The whole computation runs under s_resLock. s_occCache has no lock of its own, so it
            // relies on only being touched from here. The lock order is always s_resLock and then
            // s_lock.
            lock (s_resLock)
            {
                EnsureGen();
                string key = modId + "::" + id;
                KbResolution hit;
                if (s_resCache.TryGetValue(key, out hit))
                    return hit;

                // Unregistered ids are computed and cached as well; they resolve to their primary
                // with no conflicts listed.
                KbResolution res = ComputeResolution(modId, id);
                s_resCache[key] = res;
                return res;
            }
        }

        /// <summary>Marks all cached resolutions stale; they are recomputed on next access.</summary>
        public static void InvalidateResolutions()
        {
            lock (s_resLock)
            {
                s_resGen++;
            }
        }

        // Drops the cached resolutions and occupancy when the generation has moved on.
        private static void EnsureGen()
        {
            // The caller must hold s_resLock.
            if (s_cacheGen != s_resGen)
            {
                s_resCache.Clear();
                s_occCache.Clear();
                s_cacheGen = s_resGen;
            }
        }

        // Base-Game-first resolution of a binding's two slots.
        private static KbResolution ComputeResolution(string modId, string id)
        {
            string primary = GetSlot(modId, id, KbSlot.Primary);
            string secondary = GetSlot(modId, id, KbSlot.Secondary);

            var b = Find(modId, id);
            // ModifierOnly rows and unknown ids skip the clash checks and always report the
            // primary slot.
            if (b == null || b.Type == KbType.ModifierOnly)
                return new KbResolution(primary, secondary, primary, KbSlot.Primary,
                    false, s_empty, s_empty);

            var primaryConf = ConflictsFor(modId, id, primary);
            var secondaryConf = ConflictsFor(modId, id, secondary);

            bool pSet = !IsNone(primary);
            bool sSet = !IsNone(secondary);
            bool primaryFree = pSet && primaryConf.Count == 0;
            bool secondaryFree = sSet && secondaryConf.Count == 0;

            // Priority order: a free primary, then a free secondary, then whichever slot is set
            // (primary first), then "None". For example, if primary Ctrl+Z clashes with vanilla
            // and secondary Alt+Z is free, the effective combo is Alt+Z on the Secondary slot with
            // FellBack true. If both clash, the primary is used with FellBack false.
            if (primaryFree)
                return new KbResolution(primary, secondary, primary, KbSlot.Primary,
                    false, primaryConf, secondaryConf);

            if (secondaryFree)
            {
                // A fallback is reported only when a set primary clashed; an unset primary with a
                // free secondary is not a fallback.
                bool fellBack = pSet && primaryConf.Count > 0;
                return new KbResolution(primary, secondary, secondary, KbSlot.Secondary,
                    fellBack, primaryConf, secondaryConf);
            }

            if (pSet)
                return new KbResolution(primary, secondary, primary, KbSlot.Primary,
                    false, primaryConf, secondaryConf);
            if (sSet)
                return new KbResolution(primary, secondary, secondary, KbSlot.Secondary,
                    false, primaryConf, secondaryConf);

            return new KbResolution(primary, secondary, "None", KbSlot.Primary,
                false, primaryConf, secondaryConf);
        }

        // Conflicting occupants of `combo` relative to (modId,bindingId): vanilla + other mods.
        // Self never occupies. Display text is "[Mod] Label" so the UI can wrap each
        // occupant in a per-mod coloured tag.
        private static List<string> ConflictsFor(string modId, string bindingId, string combo)
        {
            var hits = new List<string>();
            string norm = KeybindConflicts.Normalize(combo);
            // A combo that normalizes to "None" occupies nothing, so it has no conflicts.
            if (norm == "None") return hits;

            var vanilla = new List<string>();
            KeybindConflicts.AddVanillaConflicts(norm, vanilla);
            foreach (var v in vanilla)
            {
                var display = "[Vanilla] " + v;
                // Duplicate entries are removed by display text. Two occupants with the same mod
                // name and label therefore appear once.
                if (!hits.Contains(display)) hits.Add(display);
            }

            // Peers are compared on their effective occupied combo, so a peer that has moved to
            // its own secondary is reported there and not on its primary.
            foreach (var other in Snapshot())
            {
                foreach (var ob in other.Bindings)
                {
                    if (ob.Type == KbType.ModifierOnly) continue;
                    // Only the binding itself is skipped. Other bindings of the same mod can still
                    // be reported as conflicts.
                    if (other.ModId == modId && ob.Id == bindingId) continue;
                    if (!string.Equals(KeybindConflicts.Normalize(OccupiedRaw(other.ModId, ob)), norm, StringComparison.Ordinal))
                        continue;
                    var display = "[" + other.DisplayName + "] " + ob.ActionLabel;
                    if (!hits.Contains(display)) hits.Add(display);
                }
            }
            return hits;
        }

        // Occupied by `ob` for conflict checks (effective combo). Memoized within cache lifetime.
        private static readonly Dictionary<string, string> s_occCache = new Dictionary<string, string>();
        /// <summary>
        /// This must be called under s_resLock, and EnsureGen empties the cache whenever the
        /// generation changes.
        /// </summary>
        private static string OccupiedRaw(string modId, KbBinding ob)
        {
            string key = modId + "::" + ob.Id;
            string hit;
            if (s_occCache.TryGetValue(key, out hit)) return hit;
            var v = ComputeOccupied(modId, ob);
            s_occCache[key] = v;
            return v;
        }

        // Effective raw combo for conflict purposes (Base-Game-first).
        private static string ComputeOccupied(string modId, KbBinding ob)
        {
            // This follows the same order as ComputeResolution, but it tests against peers' raw
            // primaries through ClashesBasis. Using their effective combos instead would make two
            // bindings' OccupiedRaw calls recurse into each other.
            string p = GetSlot(modId, ob.Id, KbSlot.Primary);
            string s = GetSlot(modId, ob.Id, KbSlot.Secondary);
            if (!IsNone(p) && !ClashesBasis(modId, ob.Id, p)) return p;
            if (!IsNone(s) && !ClashesBasis(modId, ob.Id, s)) return s;
            if (!IsNone(p)) return p;
            // With both slots unset, this returns the secondary as stored, which may be "None",
            // empty or null.
            return s;
        }

        // True if `combo` clashes with base-game OR any peer's primary (excluding self).
        private static bool ClashesBasis(string modId, string bindingId, string combo)
        {
            string norm = KeybindConflicts.Normalize(combo);
            if (norm == "None") return false;

            var vanilla = new List<string>();
            KeybindConflicts.AddVanillaConflicts(norm, vanilla);
            // Any vanilla occupant at all counts as a clash.
            if (vanilla.Count > 0) return true;

            foreach (var other in Snapshot())
            {
                foreach (var ob in other.Bindings)
                {
                    if (ob.Type == KbType.ModifierOnly) continue;
                    if (other.ModId == modId && ob.Id == bindingId) continue;
                    string raw = GetSlot(other.ModId, ob.Id, KbSlot.Primary);
                    if (string.Equals(KeybindConflicts.Normalize(raw), norm, StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the PRIMARY combo's conflict occupants, ignoring the secondary.
        /// Use <see cref="Resolve"/> (<c>KbResolution.PrimaryConflicts</c> /
        /// <c>SecondaryConflicts</c>) for the full picture.
        /// </summary>
        public static IReadOnlyList<string> CheckConflicts(string modId, string bindingId)
        {
            // The secondary slot's conflicts are not included here.
            return Resolve(modId, bindingId).PrimaryConflicts;
        }

        /// <summary>Records the combo for a registered binding's PRIMARY slot
        /// (storage + immediate effect + refresh).</summary>
        public static void SetOverride(string modId, string id, string combo)
        {
            SetOverride(modId, id, KbSlot.Primary, combo);
        }

        /// <summary>Records the combo for a registered binding's PRIMARY or SECONDARY slot. The two
        /// are stored independently (the secondary under a suffixed id); its default falls to the
        /// binding's declared secondary (or "None").</summary>
        public static void SetOverride(string modId, string id, KbSlot slot, string combo)
        {
            var b = Find(modId, id);
            string def = slot == KbSlot.Secondary
                ? (b != null ? b.DefaultSecondary : "None")
                : (b != null ? b.DefaultValue : "None");
            // A combo equal to the slot's default removes the stored override instead of saving a
            // copy of the default.
            KeybindStore.Set(modId, SlotId(id, slot), combo, def);
            // The cache is invalidated before Refresh so that any resolution read during the
            // refresh is recomputed from the new value.
            InvalidateResolutions();
            KeybindCollisionInjector.Refresh();
        }

        /// <summary>Drops a user override so the binding's PRIMARY falls back to its declared default.</summary>
        public static void ResetOverride(string modId, string id)
        {
            ResetOverride(modId, id, KbSlot.Primary);
        }

        /// <summary>Drops a user override for the chosen slot (defaults to its declared default).</summary>
        public static void ResetOverride(string modId, string id, KbSlot slot)
        {
            KeybindStore.Reset(modId, SlotId(id, slot));
            InvalidateResolutions();
            KeybindCollisionInjector.Refresh();
        }

        /// <summary>True if a mod with this id is currently registered.</summary>
        public static bool IsModRegistered(string modId)
        {
            if (string.IsNullOrWhiteSpace(modId)) return false;
            lock (s_lock) return s_mods.ContainsKey(modId);
        }

        /// <summary>Snapshot of registered mods, in registration order.</summary>
        public static IReadOnlyList<RegisteredMod> Snapshot()
        {
            lock (s_lock)
            {
                // This returns a new list so callers can iterate without holding s_lock. The
                // RegisteredMod entries are shared, not copied.
                var list = new List<RegisteredMod>(s_order.Count);
                foreach (var id in s_order)
                {
                    RegisteredMod mod;
                    if (s_mods.TryGetValue(id, out mod)) list.Add(mod);
                }
                return list;
            }
        }

        // Shared empty occupant list handed out for ModifierOnly rows that skip the comparison.
        private static readonly IReadOnlyList<string> s_empty = new List<string>();

        private static void RaiseChanged()
        {
            // The registry changed (a mod was added/re-registered), so the resolution
            // cache is no longer trustworthy.
            InvalidateResolutions();
            try { RegistryChanged?.Invoke(); }
            catch { /* never let a subscriber break a register call */ }
            // Re-evaluate the game's reactive keybind-collision check now.
            KeybindCollisionInjector.Refresh();
        }
    }
}
