/*
 * Harmony patches that make any item carrying a GlowstickVisual act as a glowstick. Its name and
 * inventory icon come from the component, its drop velocity is scaled, and the flashlight prompts
 * and use action are suppressed. Items without the component are left unchanged.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WelvoLix
{
    [HarmonyPatch(typeof(HeldItem), "GetDisplayName")]
    internal static class GlowstickDisplayNamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem __instance, ref string __result)
        {
            GlowstickVisual visual = __instance.GetComponent<GlowstickVisual>();
            if (visual != null) __result = visual.DisplayName;
        }
    }

    [HarmonyPatch(typeof(ItemIcons), "For")]
    internal static class GlowstickIconPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem item, ref Sprite __result)
        {
            // Unlike __instance in the other patches, item may be null here, so it is checked
            // before the component lookup.
            GlowstickVisual visual = item != null ? item.GetComponent<GlowstickVisual>() : null;
            if (visual == null) return;
            Sprite sprite = visual.Icon;
            // A null sprite means that colour's icon failed to load, and in that case the original
            // icon stays in place.
            if (sprite != null) __result = sprite;
        }
    }

    [HarmonyPatch(typeof(HeldItem), "ModifyDropVelocity")]
    internal static class GlowstickThrowPatch
    {
        [HarmonyPostfix]
        private static void Postfix(HeldItem __instance, ref Vector3 __result)
        {
            if (__instance.GetComponent<GlowstickVisual>() != null)
                __result *= GlowstickVisual.ThrowMultiplier;
        }
    }

    // Nothing but "throw" is possible with the glowstick.
    [HarmonyPatch(typeof(Flashlight), "GetActionPrompts")]
    internal static class GlowstickPromptPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Flashlight __instance, List<string> list)
        {
            if (__instance.GetComponent<GlowstickVisual>() != null) list.Clear();
        }
    }

    [HarmonyPatch(typeof(Flashlight), "OnUseStart")]
    internal static class GlowstickUsePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Flashlight __instance)
        {
            // When this returns false, Harmony skips the original OnUseStart, so a glowstick never
            // runs the flashlight's use action.
            return __instance.GetComponent<GlowstickVisual>() == null;
        }
    }
}
