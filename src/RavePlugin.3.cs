/*
 * Hooks the rave into the game from two directions. Harmony patches on ConsoleApp catch a
 * DANCEBREAK command, echo it through the console's Literal method, start the rave and add a help
 * line for the command. A patch on EventDirector.Awake appends a RaveEvent to the director's
 * events array and sets its fields by reflection. The event rotation can then start and end the
 * rave through RavePlugin.
 */
using System;
using System.Reflection;
using Mirror;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;

namespace WelvoLix
{
    // In-game trigger: type DANCEBREAK in the game console.
    [HarmonyPatch(typeof(ConsoleApp), "ServerRun")]
    internal static class ConsoleDanceBreakPatch
    {
        /// <summary>
        /// Looked up once by reflection; if the method is not found this stays null, the ?. calls
        /// skip the echo lines, and the command still runs.
        /// </summary>
        private static readonly MethodInfo Literal =
            AccessTools.Method(typeof(ConsoleApp), "Literal", new[] { typeof(string) });

        [HarmonyPrefix]
        private static bool Prefix(ConsoleApp __instance, string command)
        {
            // Anything other than DANCEBREAK (ignoring case and surrounding spaces) returns true,
            // so the original ServerRun handles it.
            if (command == null || !command.Trim().Equals("DANCEBREAK", StringComparison.OrdinalIgnoreCase))
                return true;

            Literal?.Invoke(__instance, new object[] { "FACS> " + command });
            Literal?.Invoke(__instance, new object[] { "DANCE BREAK AUTHORIZED. Lights down, glowsticks out." });
            RavePlugin.TriggerFromConsole();
            // Returning false skips the original ServerRun for this command.
            return false;
        }
    }

    [HarmonyPatch(typeof(ConsoleApp), "ServerHelp")]
    internal static class ConsoleDanceBreakHelpPatch
    {
        private static readonly MethodInfo HelpItem =
            AccessTools.Method(typeof(ConsoleApp), "HelpItem", new[] { typeof(string), typeof(string) });

        [HarmonyPostfix]
        private static void Postfix(ConsoleApp __instance)
        {
            HelpItem?.Invoke(__instance, new object[] { "DANCEBREAK", "Start a dance break." });
        }
    }

    // Registers Rave as a game event, so it joins the world's random rotation.
    public sealed class RaveEvent : WorldEvent
    {
        protected override void OnServerBegin()
        {
            Debug.Log("[Rave] RaveEvent began from the event rotation.");
            RavePlugin.TriggerFromEvent();
        }

        protected override void OnServerEnd()
        {
            Debug.Log("[Rave] RaveEvent ended.");
            RavePlugin.EndFromEvent();
        }

        public override bool ServerCanRun()
        {
            // Don't start while a rave is already going (from console or a previous event).
            return !RavePlugin.IsRaving;
        }

        public override void ServerTick()
        {
            // Step aside if the rave ends some other way.
            if (!RavePlugin.IsRaving)
                ServerRequestEnd();
        }
    }

    // Right after EventDirector wakes, append our RaveEvent to its event array.
    [HarmonyPatch(typeof(EventDirector), "Awake")]
    internal static class RaveEventRegistration
    {
        internal static RaveEvent Instance;

        [HarmonyPostfix]
        private static void Postfix(EventDirector __instance)
        {
            // Only the director that is EventDirector.instance gets the event; any other instance
            // is left alone.
            if (__instance == null || EventDirector.instance != __instance)
                return;

            FieldInfo eventsField = AccessTools.Field(typeof(EventDirector), "events");
            WorldEvent[] current = eventsField?.GetValue(__instance) as WorldEvent[];
            if (current == null)
                return;

            // Prevents a second RaveEvent if Awake runs again on the same director.
            for (int i = 0; i < current.Length; i++)
                if (current[i] is RaveEvent)
                    return; // already registered

            if (current.Length >= 32)
            {
                Debug.LogWarning("[Rave] event list is full; rave not added to the rotation.");
                return;
            }

            // The host is parented to the director, so it is destroyed along with it.
            GameObject host = new GameObject("Rave Event");
            host.transform.SetParent(__instance.transform, false);
            var evt = host.AddComponent<RaveEvent>();

            // Fields are written by name through reflection; Set skips any name it cannot find on
            // WorldEvent without an error.
            Set(evt, "idOverride", "Rave");
            Set(evt, "schedulable", true);
            Set(evt, "weight", 1f);
            Set(evt, "minDay", 4);
            Set(evt, "cooldownDays", 3);
            Set(evt, "earliestHour", 10);
            Set(evt, "latestHour", 18);
            Set(evt, "requiresWorkPhase", true);
            Set(evt, "minPlayers", 1);
            Set(evt, "canOverlap", true);
            Set(evt, "canBeOverlapped", true);
            Set(evt, "dayEvent", false);

            // Arrays cannot grow, so a longer copy replaces the field's value.
            var resized = new WorldEvent[current.Length + 1];
            Array.Copy(current, resized, current.Length);
            resized[current.Length] = evt;
            eventsField.SetValue(__instance, resized);

            Instance = evt;
            // The number logged is the new event's index in the array.
            Debug.Log("[Rave] registered in the random event rotation (#" + (current.Length) + ").");
        }

        private static void Set(WorldEvent evt, string name, object value)
        {
            AccessTools.Field(typeof(WorldEvent), name)?.SetValue(evt, value);
        }
    }
}
