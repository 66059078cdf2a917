// Stand-in for the "Custom Radio" plug-in (GUID dordator.radio) that the Rave plug-in works
// alongside: a small working replacement written from its callers. Its Stations type gives the
// radio's station list: the game's four plus its own extra one, and it feeds the radio from it.
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CustomRadio
{
    [BepInPlugin("dordator.radio", "Custom Radio", "1.0.0")]
    public class CustomRadioPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("dordator.radio").CreateClassProcessor(typeof(RadioPatches)).Patch();
    }

    // The radio takes its stations from Build and steps, asks and loads through Count.
    [HarmonyPatch(typeof(Radio))]
    internal static class RadioPatches
    {
        // The game's stations keep their clips; Build's own stations carry none here.
        [HarmonyPatch("Awake"), HarmonyPostfix]
        private static void Awake(ref RadioStation[] ___stations)
        {
            RadioStation[] built = Stations.Build();
            for (int i = 0; i < built.Length && i < ___stations.Length; i++) built[i].clip ??= ___stations[i].clip;
            ___stations = built;
        }

        [HarmonyPatch(nameof(Radio.OnUseStart)), HarmonyPrefix]
        private static bool OnUseStart(Radio __instance, int ___station)
        {
            __instance.UserCode_CmdSetStation__Int32((___station + 1) % Stations.Count);
            return false;
        }

        [HarmonyPatch(nameof(Radio.UserCode_CmdSetStation__Int32)), HarmonyPrefix]
        private static bool SetStation(int value, ref int ___station)
        {
            if (value >= 0 && value < Stations.Count) ___station = value;
            return false;
        }

        [HarmonyPatch(nameof(Radio.ApplyState)), HarmonyPrefix]
        private static bool ApplyState(int savedStation, ref int ___station)
        {
            ___station = Mathf.Clamp(savedStation, 0, Stations.Count - 1);
            return false;
        }

        [HarmonyPatch(nameof(Radio.ApplyItemSaveData)), HarmonyPrefix]
        private static bool ApplyItemSaveData(Radio __instance, string data)
        {
            __instance.ApplyState(int.Parse(data, CultureInfo.InvariantCulture));
            return false;
        }
    }

    // Other plug-ins patch Build and Count with Harmony; NoInlining keeps a call from skipping a patch.
    public static class Stations
    {
        private static readonly string[] Names = { "RADIO_1", "RADIO_2", "RADIO_3", "RADIO_4", "CUSTOM" };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RadioStation[] Build()
        {
            var stations = new RadioStation[Names.Length];
            for (int i = 0; i < stations.Length; i++) stations[i] = new RadioStation { nameKey = Names[i], volume = 1f };
            return stations;
        }

        // Counted apart from Build, so a patch of each keeps the two in step.
        public static int Count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Names.Length;
        }
    }
}
