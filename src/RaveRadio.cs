using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WelvoLix;

/// <summary>
/// During a rave the radios go fully quiet: every Radio's audio source is clamped to zero
/// whenever the game re-applies its volume. Both the field and the method are resolved by name.
/// </summary>
public static class RaveRadio
{
    internal static bool Suppressed;
    private static readonly FieldInfo SourceField =
        AccessTools.Field(typeof(Radio), "source");
    private static readonly MethodInfo ApplyMethod =
        AccessTools.Method(typeof(Radio), "ApplyVolume");

    public static void SetMuted(bool muted)
    {
        // Set before the loop so the postfix already sees the new state when ApplyVolume runs
        // below.
        Suppressed = muted;
        var radios = Object.FindObjectsByType<Radio>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < radios.Length; i++)
        {
            if (radios[i] == null)
                continue;
            // Re-running the game's ApplyVolume lets the postfix zero the volume while muted, and
            // leaves the game's own level in place once unmuted.
            if (ApplyMethod != null)
                ApplyMethod.Invoke(radios[i], null);
            else
            {
                var source = SourceField?.GetValue(radios[i]) as AudioSource;
                if (source is not null && muted)
                    source.volume = 0f;
            }
        }

        Debug.Log($"[Rave] radios {(muted ? "muted" : "restored")} ({radios.Length}).");
    }

    [HarmonyPatch(typeof(Radio), "ApplyVolume")]
    internal static class RadioVolumePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Radio __instance)
        {
            // Outside a rave the game's volume stands unchanged.
            if (!Suppressed)
                return;
            var source = SourceField?.GetValue(__instance) as AudioSource;
            if (source is not null)
                source.volume = 0f;
        }
    }
}
