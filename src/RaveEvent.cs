/*
 * Wraps the rave as a WorldEvent whose state mirrors RavePlugin. Beginning the event starts the
 * rave, and ServerTick ends the event once the plugin reports that raving has stopped. A Harmony
 * postfix on EventDirector.Awake appends one RaveEvent to the director's private events array,
 * writing its scheduling fields by reflection.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace WelvoLix;

/// <summary>
/// The Rave as a WorldEvent the game can roll on its normal schedule.
/// </summary>
public sealed class RaveEvent : WorldEvent
{
    /// <summary>
    /// A rave already running, for example one started from the console, keeps the event from being
    /// rolled.
    /// </summary>
    public override bool ServerCanRun() => !RavePlugin.IsRaving;

    public override void ServerTick()
    {
        if (!RavePlugin.IsRaving) // the rave has stopped: end the event too
        {
            base.ServerRequestEnd();
        }
    }

    protected override void OnServerBegin()
    {
        UnityEngine.Debug.Log("[Rave] RaveEvent began from the event rotation.");
        RavePlugin.TriggerFromEvent();
    }

    protected override void OnServerEnd()
    {
        UnityEngine.Debug.Log("[Rave] RaveEvent ended.");
        RavePlugin.EndFromEvent();
    }
}

/// <summary>Adds <see cref="RaveEvent"/> to the random rotation when EventDirector wakes.</summary>
[HarmonyPatch(typeof(EventDirector), "Awake")]
internal static class RaveEventRegistration
{
    internal static RaveEvent Instance;

    [HarmonyPostfix]
    private static void Postfix(EventDirector __instance)
    {
        // Registers only on the director that is the current singleton.
        if (__instance == null || EventDirector.instance != __instance)
        {
            return;
        }
        FieldInfo eventsField = AccessTools.Field(typeof(EventDirector), "events");
        WorldEvent[] current = eventsField?.GetValue(__instance) as WorldEvent[];
        if (current == null)
        {
            return;
        }
        // Avoids adding a second RaveEvent if Awake runs again.
        foreach (WorldEvent evt in current)
        {
            if (evt is RaveEvent)
            {
                return;
            }
        }
        // Lists already holding 32 or more events get no rave added.
        if (current.Length >= 32)
        {
            UnityEngine.Debug.LogWarning("[Rave] event list is full; rave not added to the rotation.");
            return;
        }
        GameObject host = new GameObject("Rave Event");
        host.transform.SetParent(__instance.transform, false);
        RaveEvent rave = host.AddComponent<RaveEvent>();
        // Set leaves a field unchanged when WorldEvent has no field of that name.
        Set(rave, "idOverride", "Rave");
        Set(rave, "schedulable", true);
        Set(rave, "weight", 1f);
        Set(rave, "minDay", 4);
        Set(rave, "cooldownDays", 3);
        Set(rave, "earliestHour", 10);
        Set(rave, "latestHour", 18);
        Set(rave, "requiresWorkPhase", true);
        Set(rave, "minPlayers", 1);
        Set(rave, "canOverlap", true);
        Set(rave, "canBeOverlapped", true);
        Set(rave, "dayEvent", false);
        // Arrays cannot grow, so a longer copy is made and written back to the private field.
        Array.Resize(ref current, current.Length + 1);
        current[current.Length - 1] = rave;
        eventsField.SetValue(__instance, current);
        Instance = rave;
        UnityEngine.Debug.Log("[Rave] registered in the random event rotation (#" + (current.Length - 1) + ").");
    }

    private static void Set(WorldEvent evt, string name, object value)
    {
        FieldInfo field = AccessTools.Field(typeof(WorldEvent), name);
        field?.SetValue(evt, value);
    }
}
