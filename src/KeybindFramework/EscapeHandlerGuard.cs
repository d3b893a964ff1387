/*
 * Hooks the game's static Log.Error(string) with a Harmony prefix; returning false from that
 * prefix makes Harmony skip the original call, so only messages containing the escape-handler text
 * are dropped.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace KeybindFramework
{
    // Drops one specific error message from the game log.
    internal static class EscapeHandlerGuard
    {
        public static void Apply(Harmony harmony)
        {
            // Any lookup or patch failure is swallowed, and logging then stays unpatched.
            try
            {
                var error = typeof(Mafi.Log).GetMethod("Error",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null);
                if (error != null)
                    harmony.Patch(error, prefix:
                        new HarmonyMethod(typeof(EscapeHandlerGuard), nameof(ErrorPrefix)));
            }
            catch { }
        }

        private static bool ErrorPrefix(string message)
        {
            return message == null
                || message.IndexOf("Clearing esc handlers out of order", StringComparison.Ordinal) < 0;
        }
    }
}
