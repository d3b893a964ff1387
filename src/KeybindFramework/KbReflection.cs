/*
 * Reflection helpers for finding types by name and for reaching a UI tab container's IndexOfTab
 * and AddTab methods without binding to one exact signature at compile time. Each helper swallows
 * exceptions and returns a sentinel instead: null, -1 or false.
 */
using System;
using System.Reflection;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;

namespace KeybindFramework
{
    public static class KbReflection
    {
        /// <summary>
        /// Tries Type.GetType first, which handles assembly-qualified names. It then asks each
        /// loaded assembly for the full name and returns the first match. It returns null when
        /// nothing is found or a lookup throws.
        /// </summary>
        public static Type GetTypeOrWarn(string assemblyQualifiedOrFull, string featureLabel)
        {
            try
            {
                var type = Type.GetType(assemblyQualifiedOrFull, false);
                if (type != null) return type;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(assemblyQualifiedOrFull);
                    if (type != null) return type;
                }
            }
            catch { return null; }
            return null;
        }

        /// <summary>
        /// Looks for an IndexOfTab overload taking Func&lt;UiComponent, bool&gt; and calls it with
        /// a predicate matching components whose runtime type name is exactly "ControlsTab". It
        /// returns -1 for a null container, a missing overload, a non-int result or any exception.
        /// </summary>
        public static int IndexOfControlsTab(object tabContainer)
        {
            try
            {
                if (tabContainer == null) return -1;
                MethodInfo indexOfTab = null;
                foreach (var method in tabContainer.GetType().GetMethods())
                {
                    if (method.Name != "IndexOfTab") continue;
                    var ps = method.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(Func<UiComponent, bool>))
                    {
                        indexOfTab = method;
                        break;
                    }
                }
                if (indexOfTab == null) return -1;

                Func<UiComponent, bool> isControlsTab =
                    c => !ReferenceEquals(c, null) && c.GetType().Name == "ControlsTab";
                var result = indexOfTab.Invoke(tabContainer, new object[] { isControlsTab });
                return result is int index ? index : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Uses the exact seven-parameter AddTab first, passing null for the string and the
        /// optional title, false for the first flag, then scroll and index. Otherwise any AddTab
        /// overload starting with a LocStrFormatted and a UiComponent-compatible parameter is
        /// called, with the remaining arguments filled by DefaultFor. In that fallback, index and
        /// scroll are not passed. It returns true once an invoke completes without throwing.
        /// </summary>
        public static bool TryAddTab(object tabContainer, LocStrFormatted title, UiComponent body,
                                     int? index, bool scroll = true)
        {
            try
            {
                if (tabContainer == null || ReferenceEquals(body, null)) return false;
                var type = tabContainer.GetType();
                var addTab = type.GetMethod("AddTab", new[]
                {
                    typeof(LocStrFormatted), typeof(UiComponent), typeof(string),
                    typeof(LocStrFormatted?), typeof(bool), typeof(bool), typeof(int?)
                });
                if (addTab != null)
                {
                    addTab.Invoke(tabContainer, new object[] { title, body, null, null, false, scroll, index });
                    return true;
                }

                foreach (var method in type.GetMethods())
                {
                    if (method.Name != "AddTab") continue;
                    var ps = method.GetParameters();
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(LocStrFormatted)
                        && typeof(UiComponent).IsAssignableFrom(ps[1].ParameterType))
                    {
                        var args = new object[ps.Length];
                        args[0] = title;
                        args[1] = body;
                        for (int i = 2; i < ps.Length; i++)
                            args[i] = DefaultFor(ps[i]);
                        method.Invoke(tabContainer, args);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Falls back in order: the declared default, then null for reference types, then a zeroed
        /// value. For example, bool gives false and int? gives null, because Activator boxes an
        /// empty nullable as null.
        /// </summary>
        private static object DefaultFor(ParameterInfo p)
        {
            if (p.HasDefaultValue) return p.DefaultValue;
            var type = p.ParameterType;
            if (!type.IsValueType) return null;
            return Activator.CreateInstance(type);
        }
    }
}
