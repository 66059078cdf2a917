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
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RadioStation[] Build() => new[]
        {
            new RadioStation { nameKey = "RADIO_1", volume = 1f },
            new RadioStation { nameKey = "RADIO_2", volume = 1f },
            new RadioStation { nameKey = "RADIO_3", volume = 1f },
            new RadioStation { nameKey = "RADIO_4", volume = 1f },
            new RadioStation { nameKey = "CUSTOM", volume = 1f },
        };

        public static int Count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Build().Length;
        }
    }
}
