/*
 * Adds an extra RAVE station to the game's radio that plays locally loaded OGG tracks back to
 * back, on a loop driven by GameTime. Install patches the radio's playhead, button animation and
 * Update in both modes. It then either extends the radio's own station array and integer limits,
 * or, when CustomRadioPresent is true, hooks the CustomRadio.Stations list and count instead. A
 * hidden, persistent Loader loads the tracks asynchronously and fills the static clip list, start
 * offsets and total length. Until it sets _ready, the playhead and update patches fall back to the
 * radio's normal behaviour. ClipAt maps a time to a track and an offset inside it; the playhead
 * prefix returns that offset, and both patches use the track to rebind the shared slot's clip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace WelvoLix
{
    /// <summary>
    /// In-game RAVE radio station.
    ///
    ///  - Standalone (no Custom Radio): patch Awake to append our station to
    ///    the radio's station array, and widen the radio's station-count and
    ///    station-clamp constants so the extra slot can be selected, synced
    ///    and restored from saves.
    ///
    ///  - Custom Radio installed: append our slot in Stations.Build and add
    ///    one to its Count.
    ///
    /// StationPlayhead is redirected to our computed offset into the
    /// concatenated tracks, and the slot's clip is rebound after Update.
    /// </summary>
    internal static class RaveStation
    {
        internal const string StationName = "RAVE";

        /// <summary>
        /// One shared RadioStation instance is appended to every radio's station list, and its clip
        /// is rewritten in place, so all radios see the same current track. Both append paths
        /// recognise it by reference as the last element.
        /// </summary>
        internal static readonly RadioStation Slot = new RadioStation
        {
            nameKey = StationName,
            volume = 1f,
        };

        /// <summary>
        /// Filled once by Loader in TrackFiles order, skipping tracks that are missing, fail to
        /// load or report zero length.
        /// </summary>
        private static readonly List<AudioClip> Clips = new List<AudioClip>();
        /// <summary>
        /// _starts[i] is the loop time in seconds at which Clips[i] begins, so _starts[0] is 0, and
        /// _total is the summed length. _ready is set only after both are computed.
        /// </summary>
        private static double[] _starts;
        private static double _total;
        private static bool _ready;

        /// <summary>True once Custom Radio has loaded wherever it was in the
        /// plugin list.</summary>
        internal static bool CustomRadioPresent =>
            Chainloader.PluginInfos != null
            && Chainloader.PluginInfos.ContainsKey("dordator.radio");

        /// <summary>
        /// Gives access to the radio's private stations field, both to read the array and to
        /// replace it with an extended copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<Radio, RadioStation[]>
            StationsField = AccessTools.FieldRefAccess<Radio, RadioStation[]>("stations");

        internal static void Initialize(Harmony harmony)
        {
            // Any exception from Install is logged instead of propagating; patches applied before
            // the failure stay in place.
            try { Install(harmony); }
            catch (Exception e) { RavePlugin.Log?.LogError("[Rave] radio station setup failed: " + e); }
        }

        private static void Install(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Radio), "StationPlayhead"),
                prefix: new HarmonyMethod(typeof(RaveStation), nameof(PlayheadPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(Radio), "AnimateButtons"),
                prefix: new HarmonyMethod(typeof(RaveStation), nameof(AnimateButtonsPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(Radio), "Update"),
                postfix: new HarmonyMethod(typeof(RaveStation), nameof(UpdatePostfix)));

            // The mode is decided once, at install time, from whether the plugin is registered.
            if (CustomRadioPresent)
            {
                PatchCustomRadio(harmony);
            }
            else
            {
                // In standalone mode the station array is extended after each radio's Awake. The
                // hard-coded limits in station selection, the set-station command and state
                // restore are raised so index 4 is accepted.
                harmony.Patch(
                    AccessTools.Method(typeof(Radio), "Awake"),
                    postfix: new HarmonyMethod(typeof(RaveStation), nameof(AwakePostfix)));

                harmony.Patch(
                    AccessTools.Method(typeof(Radio), "OnUseStart"),
                    transpiler: new HarmonyMethod(typeof(RaveStation), nameof(StationCountTranspiler)));

                harmony.Patch(
                    AccessTools.Method(typeof(Radio), "UserCode_CmdSetStation__Int32"),
                    transpiler: new HarmonyMethod(typeof(RaveStation), nameof(StationCountTranspiler)));

                // Saved station indices are clamped too; widen that clamp so a
                // saved RAVE selection survives loading.
                harmony.Patch(
                    AccessTools.Method(typeof(Radio), "ApplyState"),
                    transpiler: new HarmonyMethod(typeof(RaveStation), nameof(StationClampTranspiler)));
                harmony.Patch(
                    AccessTools.Method(typeof(Radio), "ApplyItemSaveData"),
                    transpiler: new HarmonyMethod(typeof(RaveStation), nameof(StationClampTranspiler)));
            }

            // The loader is hidden and kept across scene loads, so its loading coroutine is not
            // cut off by a scene change.
            var loader = new GameObject("RaveStationLoader")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            UnityEngine.Object.DontDestroyOnLoad(loader);
            loader.AddComponent<Loader>();

            RavePlugin.Log?.LogInfo("[Rave] radio station hook installed ("
                + (CustomRadioPresent ? "Custom Radio compatibility mode" : "standalone") + ").");
        }

        private static void PatchCustomRadio(Harmony harmony)
        {
            // The type is looked up by name because it lives in another plugin. If it or its
            // members are absent, the slot is never added; the patches applied earlier stay
            // installed but find no slot to act on.
            var stationsType = AccessTools.TypeByName("CustomRadio.Stations");
            if (stationsType == null)
            {
                RavePlugin.Log?.LogWarning("[Rave] Custom Radio found but Stations type was not; station disabled.");
                return;
            }

            var build = AccessTools.Method(stationsType, "Build");
            var count = AccessTools.PropertyGetter(stationsType, "Count");
            if (build == null || count == null)
            {
                RavePlugin.Log?.LogWarning("[Rave] Custom Radio internals changed; station disabled.");
                return;
            }

            harmony.Patch(build, postfix: new HarmonyMethod(
                typeof(RaveStation), nameof(CustomBuildPostfix)));
            harmony.Patch(count, postfix: new HarmonyMethod(
                typeof(RaveStation), nameof(CustomCountPostfix)));
        }

        // Append our station last, unless it is already there.
        private static void CustomBuildPostfix(ref RadioStation[] __result)
        {
            if (__result == null)
            {
                return;
            }
            if (__result.Length > 0 && __result[__result.Length - 1] == Slot)
            {
                return;
            }

            // A new array one element longer is built and handed back through __result, so the
            // caller of Build receives the extended list.
            var extended = new RadioStation[__result.Length + 1];
            Array.Copy(__result, extended, __result.Length);
            extended[extended.Length - 1] = Slot;
            __result = extended;
        }

        private static void CustomCountPostfix(ref int __result)
        {
            // Adds one on every call, whether or not Build has appended the slot: a count of 4
            // becomes 5.
            __result = __result + 1;
        }

        private static void AwakePostfix(Radio __instance)
        {
            // Runs after each radio's Awake, once its station array exists. The last-element check
            // prevents a second append, and the new array is written back through the field
            // reference.
            var stations = StationsField(__instance);
            if (stations == null)
            {
                return;
            }
            if (stations.Length > 0 && stations[stations.Length - 1] == Slot)
            {
                return;
            }

            var extended = new RadioStation[stations.Length + 1];
            Array.Copy(stations, extended, stations.Length);
            extended[extended.Length - 1] = Slot;
            StationsField(__instance) = extended;
        }

        /// <summary>
        /// Folds the index onto four buttons before the original runs, e.g. 4 becomes 0 and 6
        /// becomes 2, so stations past the fourth reuse existing buttons.
        /// </summary>
        private static void AnimateButtonsPrefix(ref int index)
        {
            index = index % 4;
        }

        /// <summary>
        /// Returning true lets the original StationPlayhead run; returning false skips it and uses
        /// __result. The prefix takes over only for the RAVE slot, and only once tracks are loaded
        /// and ClipAt yields a clip.
        /// </summary>
        private static bool PlayheadPrefix(Radio __instance, int index, ref double __result)
        {
            var stations = StationsField(__instance);
            if (stations == null || index < 0 || index >= stations.Length
                || stations[index] != Slot)
            {
                return true;
            }
            if (!_ready)
            {
                return true;
            }

            var clip = ClipAt(GameTime.Now, out double offset);
            if (clip == null)
            {
                return true;
            }
            // Rebinding before returning keeps the returned offset consistent with the clip now on
            // the slot.
            if (stations[index].clip != clip)
            {
                stations[index].clip = clip;
            }
            __result = offset;
            return false;
        }

        /// <summary>
        /// Rebinds the slot's clip after the radio's own Update each frame, so the bound clip
        /// follows track boundaries as GameTime advances. Only the last station is checked because
        /// both append paths put the slot there.
        /// </summary>
        private static void UpdatePostfix(Radio __instance)
        {
            if (!_ready)
            {
                return;
            }
            var stations = StationsField(__instance);
            if (stations == null || stations.Length == 0
                || stations[stations.Length - 1] != Slot)
            {
                return;
            }

            var clip = ClipAt(GameTime.Now, out _);
            if (clip != null && stations[stations.Length - 1].clip != clip)
            {
                stations[stations.Length - 1].clip = clip;
            }
        }

        // Widen the radio's station count constant (4 -> 5) to make room
        // for the extra station slot.
        private static IEnumerable<CodeInstruction> StationCountTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Every ldc.i4.4 in the patched method is replaced. MoveLabelsFrom moves any branch
            // labels, so jumps that targeted the old instruction land on the new one.
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldc_I4_4)
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4, 5).MoveLabelsFrom(code);
                }
                else
                {
                    yield return code;
                }
            }
        }

        // Widen the saved station index clamp (3 -> 4) so the extra slot
        // can be restored.
        private static IEnumerable<CodeInstruction> StationClampTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Same rewrite for ldc.i4.3, so a saved index of 4 is no longer clamped down to 3.
            foreach (var code in instructions)
            {
                if (code.opcode == OpCodes.Ldc_I4_3)
                {
                    yield return new CodeInstruction(OpCodes.Ldc_I4, 4).MoveLabelsFrom(code);
                }
                else
                {
                    yield return code;
                }
            }
        }

        /// <summary>
        /// Wraps now into [0, _total) and picks the last track whose start is at or before it. With
        /// lengths 100, 200 and 50 s, _starts is {0, 100, 300} and _total is 350. A now of 420
        /// gives t 70, the loop stops at i 1, and the result is index 0 with offset 70. A now of
        /// 1000 gives t 300; no start exceeds it, so index stays 2 with offset 0.
        /// </summary>
        private static AudioClip ClipAt(double now, out double offset)
        {
            offset = 0;
            if (!_ready || Clips.Count == 0 || _total <= 0)
            {
                return null;
            }

            var t = now % _total;
            // C#'s % keeps the dividend's sign, so with a 350 s loop a time of -50 yields -50,
            // which is shifted here to 300.
            if (t < 0)
            {
                t += _total;
            }
            int index = _starts.Length - 1;
            for (int i = 0; i < _starts.Length; i++)
            {
                if (t < _starts[i])
                {
                    // t is never below _starts[0], which is 0, so Max only guards the i = 0 case.
                    index = Mathf.Max(0, i - 1);
                    break;
                }
            }
            offset = t - _starts[index];
            return Clips[index];
        }

        /// <summary>
        /// Loads the configured tracks one after another in a coroutine, then publishes the loop
        /// layout.
        /// </summary>
        private sealed class Loader : MonoBehaviour
        {
            private IEnumerator Start()
            {
                for (int i = 0; i < RavePlugin.TrackFiles.Length; i++)
                {
                    var path = Path.Combine(RavePlugin.PluginDirectory, "audio",
                        RavePlugin.TrackFiles[i]);
                    if (!File.Exists(path))
                    {
                        RavePlugin.Log?.LogWarning("[Rave] station track missing: " + path);
                        continue;
                    }

                    AudioClip loaded = null;
                    // An absolute file URI lets UnityWebRequest read the local file; GetFullPath
                    // makes a relative plugin directory resolve first.
                    var uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
                    var www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.OGGVORBIS);
                    using (www)
                    {
                        ((DownloadHandlerAudioClip)www.downloadHandler).compressed = true;
                        // Yields until this request finishes, so tracks load strictly in sequence.
                        yield return www.SendWebRequest();
                        if (www.result == UnityWebRequest.Result.Success)
                        {
                            loaded = ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
                        }
                        else
                        {
                            RavePlugin.Log?.LogWarning("[Rave] station track failed: " + path
                                + " (" + www.error + ")");
                        }
                    }

                    // Zero-length clips are dropped so they cannot take a zero-width span in the
                    // loop.
                    if (loaded != null && loaded.length > 0f)
                    {
                        Clips.Add(loaded);
                    }
                }

                _starts = new double[Clips.Count];
                _total = 0;
                for (int i = 0; i < Clips.Count; i++)
                {
                    _starts[i] = _total;
                    _total += Clips[i].length;
                }
                // _ready flips only after _starts and _total are complete. It stays false when no
                // track loaded, leaving the radio on its normal behaviour.
                _ready = Clips.Count > 0;

                if (_ready)
                {
                    // Binds an initial clip before any playhead query selects the current one.
                    Slot.clip = Clips[0];
                    RavePlugin.Log?.LogInfo("[Rave] station ready: " + Clips.Count
                        + " track(s), " + (_total / 60.0).ToString("0.0") + " min.");
                }
            }
        }
    }
}
