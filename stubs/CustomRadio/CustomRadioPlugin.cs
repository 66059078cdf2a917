// Stand-in for the "Custom Radio" plug-in (GUID dordator.radio) that the Rave plug-in works
// alongside: a small working replacement written from its callers. Its Stations type gives the
// radio's station list: the game's four plus its own extra one.
using System.Runtime.CompilerServices;
using BepInEx;

namespace CustomRadio
{
    [BepInPlugin("dordator.radio", "Custom Radio", "1.0.0")]
    public class CustomRadioPlugin : BaseUnityPlugin
    {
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
