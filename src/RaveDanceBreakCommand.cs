/*
 * Two Harmony patches on ConsoleApp add a DANCEBREAK console command and its help line. The prefix
 * matches the trimmed command case-insensitively, echoes through the private Literal method,
 * starts the rave, and returns false so the game's handler never sees it. Every other command
 * passes through unchanged.
 */
using HarmonyLib;
using System.Reflection;

namespace WelvoLix;

// The admin console gets a DANCEBREAK command that starts the rave directly.
[HarmonyPatch(typeof(ConsoleApp), "ServerRun")]
internal static class ConsoleDanceBreakPatch
{
    /// <summary>
    /// Resolved once by reflection; if it is not found, the echo is skipped but the rave still
    /// starts.
    /// </summary>
    private static readonly MethodInfo Literal = AccessTools.Method(typeof(ConsoleApp), "Literal", new[] { typeof(string) });

    [HarmonyPrefix]
    private static bool Prefix(ConsoleApp __instance, string command)
    {
        if (command == null || !command.Trim().Equals("DANCEBREAK", System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        Literal?.Invoke(__instance, new object[] { "FACS> " + command });
        Literal?.Invoke(__instance, new object[] { "DANCE BREAK AUTHORIZED. Lights down, glowsticks out." });
        RavePlugin.TriggerFromConsole();
        return false; // skip the original command handling
    }
}

[HarmonyPatch(typeof(ConsoleApp), "ServerHelp")]
internal static class ConsoleDanceBreakHelpPatch
{
    private static readonly MethodInfo HelpItem = AccessTools.Method(typeof(ConsoleApp), "HelpItem", new[] { typeof(string), typeof(string) });

    [HarmonyPostfix]
    private static void Postfix(ConsoleApp __instance)
    {
        HelpItem?.Invoke(__instance, new object[] { "DANCEBREAK", "Start a dance break." });
    }
}
