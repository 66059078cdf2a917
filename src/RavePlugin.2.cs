/*
 * Runs a networked rave event through a BepInEx plugin. The server starts it from the event
 * director, the console entry point or debug hotkeys, picks a track, sets out a cloned table and
 * spawns glowsticks and party-hat necklaces. Clients are told through two custom Mirror messages:
 * a state message (start, next track, end) and a visual message that colours one spawned object. A
 * host is driven directly, because it does not receive its own broadcasts. While `_active` is set,
 * a timer coroutine and a track-rotation coroutine run, and EndRave undoes each start step. Music
 * plays on two AudioSources that crossfade, at a level derived from the game's mixer, which is
 * muted for the event and polled every half second.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace WelvoLix
{
    /// <summary>
    /// Registers the plugin with BepInEx under Guid and Version; the same Guid also identifies the
    /// Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(Guid, "Rave", Version)]
    public sealed class RavePlugin : BaseUnityPlugin
    {
        public const string Guid = "Solrilix.WelvoLix";
        public const string Version = "1.0.1";

        /// <summary>
        /// Set in Awake. The static entry points and SetMusicSuppressed reach the plugin through
        /// it, and TriggerFromEvent, EndFromEvent and TriggerFromConsole do nothing while it is
        /// null.
        /// </summary>
        internal static RavePlugin Instance;
        internal static ManualLogSource Log;

        // Track files, read from an `audio` folder next to the dll.
        static readonly string[] TrackFiles =
        {
            "sunrise-trance-01.ogg",
            "sunrise-trance-02.ogg",
            "hardhouse-folk-01.ogg",
            "hardhouse-folk-02.ogg",
            "get-cracking.ogg",
            "morale-will-be-raised.ogg"
        };

        // Length of each track in seconds, in the same order as TrackFiles.
        static readonly float[] TrackLengths =
        {
            186.9f,
            183.8f,
            156.6f,
            176.95f,
            214.4f,
            219.96f
        };

        /// <summary>
        /// Used for three timings: the blend between two tracks, the fade-out when the rave ends,
        /// and how early TrackRoutine switches before a track's listed length runs out.
        /// </summary>
        const float CrossfadeSeconds = 3f;

        // Configuration
        ConfigEntry<float> _duration;
        ConfigEntry<int> _stickCount;
        ConfigEntry<bool> _blackout;
        ConfigEntry<float> _musicVolume;
        ConfigEntry<float> _throwMultiplier;
        ConfigEntry<bool> _trails;
        ConfigEntry<float> _trailThickness;
        ConfigEntry<bool> _signShow;
        ConfigEntry<bool> _cartLights;
        ConfigEntry<bool> _verbose;
        ConfigEntry<bool> _testHotkeys;

        // Server state
        bool _active;
        /// <summary>
        /// Handle to TimerRoutine; it is nulled both by the routine itself when it fires and by
        /// EndRave when it stops it.
        /// </summary>
        Coroutine _timer;
        readonly List<GameObject> _sticks = new List<GameObject>();
        readonly List<HatItem> _hats = new List<HatItem>();
        /// <summary>
        /// Index into TrackFiles and TrackLengths of the server's current track; it is sent as the
        /// track byte of every state message.
        /// </summary>
        byte _track;
        /// <summary>
        /// -1 means no track has played yet, so the first pick in StartRave has no track to avoid.
        /// </summary>
        int _lastTrack = -1;

        // The rave's own table, cloned from the pizza table as the necklace display.
        // Separate from the pizza table, which keeps its pizzas.
        GameObject _raveTable;
        /// <summary>
        /// True once the custom serialisers and client handlers are installed for the current
        /// client session; cleared whenever the client is inactive.
        /// </summary>
        bool _handlersRegistered;

        // Dressing the event enables is remembered so the event can put it back out.
        readonly List<GameObject> _dressing = new List<GameObject>();

        // Game music is driven by the game's own mixer and restored on every exit path.
        const float MusicMuteDb = -79.5f;
        /// <summary>
        /// Static so the static SetMusicSuppressed can keep it; true while the mixer's MusicVolume
        /// group is held at MusicMuteDb.
        /// </summary>
        static bool _musicSuppressed;
        /// <summary>
        /// True only while _musicSavedValue holds a level actually read from the mixer; the restore
        /// path writes that value back only in that case.
        /// </summary>
        static bool _musicSaved;
        static float _musicSavedValue;
        /// <summary>
        /// Time.time before which PollMusicVolume does nothing, spacing mixer reads half a second
        /// apart.
        /// </summary>
        float _nextVolumePoll;

        // Music (client side, two-source crossfade so a track can end any second).
        AudioSource _sourceA, _sourceB, _activeSource;
        /// <summary>
        /// _musicLoad is a pending clip load, _crossfade the A/B blend, _fade the end-of-rave
        /// fade-out and _trackRoutine the server's rotation; each is set back to null when it
        /// finishes or is stopped.
        /// </summary>
        Coroutine _musicLoad, _crossfade, _fade, _trackRoutine;
        /// <summary>
        /// -1 means no track. StartMusic and CrossfadeTo compare a request against _requestedTrack
        /// so that asking again for the track already requested does nothing.
        /// </summary>
        int _requestedTrack = -1, _activeTrack = -1;

        /// <summary>
        /// Binds every config entry, pushes the glowstick settings into GlowstickVisual's statics
        /// and installs the Harmony patches; the rave itself starts only later, through StartRave.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Each Bind creates the entry in the plugin's config file with this default if it is
            // missing, and otherwise returns the stored value.
            _duration = Config.Bind("Rave", "DurationSeconds", 360f, "Event length in seconds.");
            _stickCount = Config.Bind("Rave", "Glowsticks", 8, "Number of glowsticks to spawn.");
            _blackout = Config.Bind("Rave", "Blackout", true, "Cut the lights for the event.");
            _musicVolume = Config.Bind("Rave", "MusicVolume", 0.65f, "Trim applied on top of the game's music/master volume settings (0..1).");
            _throwMultiplier = Config.Bind("Rave", "ThrowMultiplier", 3f, "Glowstick throw velocity multiplier.");
            _trails = Config.Bind("Rave", "GlowTrails", true, "Give thrown glowsticks a colored trail.");
            _trailThickness = Config.Bind("Rave", "TrailThickness", 0.09f, "Thickness of each glowstick trail strand.");
            _signShow = Config.Bind("Rave", "SignLightShow", true, "Animate the room signs during the rave.");
            _cartLights = Config.Bind("Rave", "CartPoliceLights", true, "Flash the golf-cart roof light bars red/blue in a police wig-wag.");
            _verbose = Config.Bind("Debug", "VerboseLogging", false, "Log event details.");
            _testHotkeys = Config.Bind("Debug", "EnableTestHotkeys", false, "Enable F10 (start) and F9 (end) test hotkeys for development.");

            // These values are copied only once, here, so changing the throw, trail or thickness
            // settings while the game runs has no effect until the next load. Width is clamped to
            // 0.02..0.2: 0.5 becomes 0.2, and the default 0.09 passes unchanged.
            GlowstickVisual.ThrowMultiplier = _throwMultiplier.Value;
            GlowstickVisual.TrailsEnabled = _trails.Value;
            GlowstickVisual.TrailWidth = Mathf.Clamp(_trailThickness.Value, 0.02f, 0.2f);

            // PatchAll applies every Harmony patch class declared in this assembly.
            new Harmony(Guid).PatchAll();
            Logger.LogInfo("Rave loaded. Runs from the random event rotation, the lab console, or test hotkeys.");
        }

        // --- Messages ---------------------------------------------------------

        static void WriteState(NetworkWriter writer, RaveStateMessage message)
        {
            // The write order here must match ReadState, state byte first and then track. State 1
            // starts the rave, 2 crossfades to a new track, and any other value ends it (see
            // OnRaveState).
            writer.WriteByte(message.state);
            writer.WriteByte(message.track);
        }

        /// <summary>
        /// Reads the two bytes back in the order WriteState wrote them; object initialisers run in
        /// textual order, so state is read first.
        /// </summary>
        static RaveStateMessage ReadState(NetworkReader reader)
        {
            return new RaveStateMessage { state = reader.ReadByte(), track = reader.ReadByte() };
        }

        static void WriteVisual(NetworkWriter writer, RaveVisualMessage message)
        {
            // Layout is netId (uint), then colour, then kind, and ReadVisual reads them in that
            // order. Kind 0 marks a glowstick and any other value a necklace.
            NetworkWriterExtensions.WriteUInt(writer, message.netId);
            writer.WriteByte(message.color);
            writer.WriteByte(message.kind);
        }

        static RaveVisualMessage ReadVisual(NetworkReader reader)
        {
            return new RaveVisualMessage
            {
                netId = NetworkReaderExtensions.ReadUInt(reader),
                color = reader.ReadByte(),
                kind = reader.ReadByte()
            };
        }

        // Custom Mirror types are not covered by the generated Writer<T> statics, so
        // explicit read/write functions and the handlers are installed once the
        // client is active.
        void EnsureHandlers()
        {
            // Clearing the flag while no client is active makes the next client session register
            // the handlers again.
            if (!NetworkClient.active)
            {
                _handlersRegistered = false;
                return;
            }

            if (_handlersRegistered)
            {
                return;
            }

            // Assigning these static Writer/Reader delegates lets Mirror serialise the two message
            // types, both for SendToAll and for receiving.
            Writer<RaveStateMessage>.write = WriteState;
            Reader<RaveStateMessage>.read = ReadState;
            Writer<RaveVisualMessage>.write = WriteVisual;
            Reader<RaveVisualMessage>.read = ReadVisual;

            // Handlers are registered with requireAuthentication false, so they run as soon as the
            // messages arrive.
            NetworkClient.RegisterHandler<RaveStateMessage>(OnRaveState, false);
            NetworkClient.RegisterHandler<RaveVisualMessage>(OnRaveVisual, false);
            _handlersRegistered = true;
            Log?.LogInfo("[Rave] network handlers registered.");
        }

        /// <summary>
        /// Runs every frame. It keeps the handlers registered and polls the mixer while music is
        /// suppressed, then handles the test hotkeys only if they are enabled and a keyboard
        /// exists.
        /// </summary>
        void Update()
        {
            EnsureHandlers();
            PollMusicVolume();
            if (!_testHotkeys.Value || Keyboard.current == null)
            {
                return;
            }

            // F10 goes through the event director's ServerForceRun when both the registered rave
            // event and the director exist. Otherwise it calls StartRave directly. On a pure
            // client it only logs a warning.
            if (Keyboard.current.f10Key.wasPressedThisFrame)
            {
                if (_active)
                {
                    Log?.LogInfo("[Rave] already running; F9 ends it.");
                }
                else if (NetworkServer.active)
                {
                    bool hasEvent = RaveEventRegistration.Instance != null;
                    bool hasDirector = EventDirector.instance != null;
                    Log?.LogInfo("[Rave] F10 test path: event=" + hasEvent + " director=" + hasDirector);
                    if (hasEvent && hasDirector)
                    {
                        EventDirector.instance.ServerForceRun(RaveEventRegistration.Instance, false);
                    }
                    else
                    {
                        StartRave();
                    }
                }
                else
                {
                    Log?.LogWarning("[Rave] F10 only works on the host/server.");
                }
            }

            // F9 acts only while a rave is active. It ends it through the director's ServerEnd
            // when possible, and otherwise directly with reason "F9".
            if (Keyboard.current.f9Key.wasPressedThisFrame && _active)
            {
                if (RaveEventRegistration.Instance != null && EventDirector.instance != null)
                {
                    EventDirector.instance.ServerEnd(RaveEventRegistration.Instance);
                }
                else
                {
                    EndRave("F9");
                }
            }
        }

        // --- Server lifecycle -------------------------------------------------

        static string PluginDirectory
        {
            // The folder holding this plugin's assembly; LoadClip looks for tracks in its "audio"
            // subfolder.
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                return Path.GetDirectoryName(assembly.Location);
            }
        }

        /// <summary>
        /// Starts the rave on the server. It picks a track, blacks out, broadcasts state 1, drives
        /// the host's own effects, sets out the table, mutes game music and radio, spawns items,
        /// begins the shows and starts both coroutines.
        /// </summary>
        void StartRave()
        {
            // Only an active server can start a rave, and only one at a time; a repeat call while
            // _active returns at once.
            if (_active || !NetworkServer.active)
            {
                return;
            }

            // Only active PlayerControllers count. The first one returned anchors the fallback
            // ring for both glowsticks and necklaces.
            PlayerController[] players = FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (players.Length == 0)
            {
                Log?.LogWarning("[Rave] no player found; the event needs a player position.");
                return;
            }

            // Set before anything else, so any nested trigger returns at the guard above.
            _active = true;

            // Random track, never the same one twice back to back.
            int picked = UnityEngine.Random.Range(0, TrackFiles.Length);
            // This re-roll can never land on the last track. With six tracks and last track 3, the
            // added Range(1, 6) is 1..5, e.g. (3 + 4) % 6 = 1, so any of the other five can come
            // up.
            if (TrackFiles.Length > 1 && picked == _lastTrack)
            {
                picked = (picked + UnityEngine.Random.Range(1, TrackFiles.Length)) % TrackFiles.Length;
            }
            _lastTrack = picked;
            _track = (byte)picked;

            // The server applies the blackout itself, then broadcasts state 1 so each client runs
            // OnRaveState and applies its own.
            SetBlackout(_blackout.Value);
            NetworkServer.SendToAll(new RaveStateMessage { state = 1, track = _track });

            // The host client is also a Mirror client. It does not receive its own
            // SendToAll, so drive it directly so single-player still gets the effect.
            if (IsLocalHost())
            {
                StartMusic(_track);
            }

            // Set out the table and mute the game's own music and radio.
            EnsureTable();
            SetMusicSuppressed(true);
            RaveRadio.SetMuted(true);

            // Glowsticks and necklaces share one anchor, the first player's position, for use when
            // no table anchors exist.
            SpawnSticks(players[0].transform.position);
            SpawnHats(players[0].transform.position);

            // The guard at the top already requires an active server, so BeginServer runs on every
            // start; the local halves run only where IsLocalHost is true.
            if (NetworkServer.active)
            {
                RaveTentacleShow.BeginServer(_duration.Value);
            }
            if (IsLocalHost())
            {
                RaveTentacleShow.BeginLocal();
            }

            RaveScannerShow.BeginServer();
            if (IsLocalHost())
            {
                RaveScannerShow.BeginLocal();
            }

            // Both coroutines run on this component; EndRave stops them.
            _timer = StartCoroutine(TimerRoutine());
            _trackRoutine = StartCoroutine(TrackRoutine());

            Log?.LogInfo("[Rave] started: " + _sticks.Count + " glowstick(s), " + _hats.Count + " necklace(s), track " + (_track + 1) + ".");
        }

        /// <summary>
        /// Ends the rave after DurationSeconds unless EndRave has stopped this routine first.
        /// </summary>
        IEnumerator TimerRoutine()
        {
            yield return new WaitForSeconds(_duration.Value);
            // Cleared before EndRave runs, so EndRave does not try to stop the very routine that
            // is calling it.
            _timer = null;

            if (_active)
            {
                EndRave("timer");
            }
        }

        /// <summary>
        /// Undoes StartRave on the server: broadcasts state 0, stops the host's music with a fade,
        /// restores mixer music and radio, removes the table, sticks, necklaces and visuals, ends
        /// the shows and lifts the blackout.
        /// </summary>
        void EndRave(string reason)
        {
            if (!_active)
            {
                return;
            }

            // Cleared first, so the early return blocks any re-entry and TrackRoutine's loop
            // condition fails.
            _active = false;

            if (_timer != null)
            {
                StopCoroutine(_timer);
                _timer = null;
            }

            if (_trackRoutine != null)
            {
                StopCoroutine(_trackRoutine);
                _trackRoutine = null;
            }

            // The end message still carries a track byte, but OnRaveState reads the track only for
            // states 1 and 2.
            NetworkServer.SendToAll(new RaveStateMessage { state = 0, track = _track });

            if (IsLocalHost())
            {
                StopMusic(true);
            }

            // Restore the venue's own music and the mixers it was sharing.
            SetMusicSuppressed(false);
            RaveRadio.SetMuted(false);
            ReleaseTable();

            // Sticks that Unity has already destroyed compare equal to null and are skipped.
            for (int i = 0; i < _sticks.Count; i++)
            {
                if (_sticks[i] != null)
                {
                    NetworkServer.Destroy(_sticks[i]);
                }
            }
            _sticks.Clear();

            // Each necklace worn by a player is removed through that wearer's
            // ServerDestroyWornHat, and one still lying loose is destroyed directly. The break
            // stops at the first matching wearer.
            PlayerHatWearer[] wearers = FindObjectsByType<PlayerHatWearer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < _hats.Count; i++)
            {
                HatItem hat = _hats[i];
                if (hat == null)
                {
                    continue;
                }

                bool hadOwner = false;

                for (int j = 0; j < wearers.Length; j++)
                {
                    if (wearers[j] != null && wearers[j].ServerWornHat == hat)
                    {
                        wearers[j].ServerDestroyWornHat();
                        hadOwner = true;
                        break;
                    }
                }

                if (!hadOwner)
                {
                    NetworkServer.Destroy(hat.gameObject);
                }
            }
            _hats.Clear();

            // Afterwards SweepVisuals removes any remaining object that still carries a glowstick
            // or necklace visual.
            SweepVisuals();

            RaveLightShow.End();
            RaveTentacleShow.End(true);
            RaveScannerShow.End();
            SetBlackout(false);
            Log?.LogInfo("[Rave] ended (" + reason + ").");
        }

        // Pizza relationship: the pizza party keeps a `dressing` GameObject[] of
        // props it enables. We find the table among them, enable it for the rave
        // and remember it, so ReleaseTable can switch it back off when the rave ends.
        void EnsureTable()
        {
            // Runs on the server from StartRave and on clients from OnRaveState. It reads the
            // private dressing field of the first PizzaPartyEvent by reflection, counting inactive
            // ones too. If there is no party or no field, nothing is enabled and no copy is made,
            // and the spawners fall back to other anchors.
            PizzaPartyEvent[] parties = FindObjectsByType<PizzaPartyEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (parties.Length == 0)
            {
                return;
            }

            FieldInfo dressingField = AccessTools.Field(typeof(PizzaPartyEvent), "dressing");
            GameObject[] dressing = dressingField?.GetValue(parties[0]) as GameObject[];
            if (dressing == null)
            {
                return;
            }

            // Turn on whichever table parts of the pizza party's dressing are off.
            for (int i = 0; i < dressing.Length; i++)
            {
                GameObject go = dressing[i];
                // Only inactive entries are switched on and recorded. Entries already active are
                // left alone and so are not switched off by ReleaseTable.
                if (go == null || go.activeSelf)
                {
                    continue;
                }

                // The match is a case-insensitive substring search, so any entry whose name
                // contains "table" qualifies.
                if (go.name.IndexOf("Table", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                go.SetActive(true);
                _dressing.Add(go);
                Log?.LogInfo("[Rave] enabled table dressing: " + go.name);
            }

            // This rave has its own table (necklace display), placed beside the
            // pizza table by duplicating it, so the two events don't share one surface.
            if (_raveTable == null && dressing.Length > 0)
            {
                // The first table-named entry, active or not, is cloned. The _raveTable check
                // above stops a second copy on later calls until ReleaseTable clears it.
                for (int i = 0; i < dressing.Length; i++)
                {
                    GameObject src = dressing[i];
                    if (src == null || src.name.IndexOf("Table", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    _raveTable = UnityEngine.Object.Instantiate(src);
                    _raveTable.name = "Rave Glow Table";
                    Transform t = _raveTable.transform;
                    // worldPositionStays true keeps the clone's world pose while it joins the
                    // source's parent.
                    t.SetParent(src.transform.parent, true);

                    // Sit it just past the pizza table's own depth, derived from the
                    // table's collider rather than a fixed number where possible.
                    float halfDepth = 2.15f;
                    // The offset is twice halfDepth along the table's forward axis. A collider 1.2
                    // deep with z scale 1 gives halfDepth 1.2, so the copy sits 2.4 m ahead.
                    // Without a BoxCollider the 2.15 default gives 4.3 m.
                    BoxCollider col = src.GetComponent<BoxCollider>();
                    if (col != null)
                    {
                        halfDepth = col.size.z * Mathf.Abs(src.transform.lossyScale.z);
                    }
                    t.position = src.transform.position + src.transform.forward * (halfDepth * 2f);
                    t.rotation = src.transform.rotation;
                    // A clone takes its source's active state, so this line makes the copy visible
                    // even when the source is switched off.
                    _raveTable.SetActive(true);
                    Log?.LogInfo("[Rave] spawned necklace table beside the pizza table.");
                    break;
                }
            }
        }

        /// <summary>
        /// Undoes EnsureTable: destroys the clone and switches off only the objects EnsureTable
        /// turned on, then forgets them.
        /// </summary>
        void ReleaseTable()
        {
            if (_raveTable != null)
            {
                UnityEngine.Object.Destroy(_raveTable);
                _raveTable = null;
            }

            // Switch the pizza kit's table dressing back off -- wanted only during the event.
            for (int i = 0; i < _dressing.Count; i++)
            {
                // Every recorded object already passed the "Table" check when it was added, so
                // each one that still exists is switched off.
                if (_dressing[i] != null && _dressing[i].name.IndexOf("Table", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _dressing[i].SetActive(false);
                }
            }
            _dressing.Clear();
        }

        // --- Music levels -----------------------------------------------------
        // The game's own mixer carries the player's music/master settings. During a
        // rave the MusicVolume group is forced down to MusicMuteDb, silencing the
        // game's music. Our own music level is derived from the saved music level
        // and the master level, and the mixer is polled every half second so a
        // change to the music level during the event is picked up.

        static AudioMixer GetMixer()
        {
            // Finds a SettingsManager on every call and reads its private mixer field through
            // reflection; the result is null when either is missing.
            SettingsManager settings = UnityEngine.Object.FindFirstObjectByType<SettingsManager>();
            if (settings == null)
            {
                return null;
            }
            return AccessTools.Field(typeof(SettingsManager), "mixer")?.GetValue(settings) as AudioMixer;
        }

        static float ReadMixerDb(AudioMixer mixer, string parameter, float fallback)
        {
            float value;
            // The fallback is returned when there is no mixer or GetFloat cannot read the
            // parameter.
            return mixer != null && mixer.GetFloat(parameter, out value) ? value : fallback;
        }

        // The level our own music should sit at right now: the game's effective
        // MusicVolume (in dB) and MasterVolume, then our own trim on top.
        float EffectiveMusicVolume()
        {
            // Adds the music and master levels in dB, converts the sum to linear gain with
            // 10^(dB/20) and applies our trim. For example, music −10 dB, master 0 dB and trim
            // 0.65 give 0.65 × 0.316 ≈ 0.21. With no mixer both levels read 0 dB, leaving the trim
            // alone.
            AudioMixer mixer = GetMixer();
            // While suppressed, the mixer's MusicVolume sits at the mute level, so the saved
            // player level is used instead.
            float musicDb = _musicSuppressed ? _musicSavedValue : ReadMixerDb(mixer, "MusicVolume", 0f);
            float masterDb = ReadMixerDb(mixer, "MasterVolume", 0f);
            return _musicVolume.Value * Mathf.Pow(10f, (musicDb + masterDb) / 20f);
        }

        /// <summary>
        /// Runs only while game music is suppressed, at most every half second. It notices when the
        /// game's settings write a new music level into the muted group.
        /// </summary>
        void PollMusicVolume()
        {
            if (!_musicSuppressed || Time.time < _nextVolumePoll)
            {
                return;
            }
            _nextVolumePoll = Time.time + 0.5f;

            // If the music group is no longer at the muted level, take its value as
            // the player's new music level and mute it again.
            AudioMixer mixer = GetMixer();
            float liveDb;
            if (mixer == null || !mixer.GetFloat("MusicVolume", out liveDb))
            {
                return;
            }

            // A value within 0.01 dB of MusicMuteDb means the group is still at our mute, so
            // nothing has changed.
            if (Mathf.Abs(liveDb - MusicMuteDb) < 0.01f)
            {
                return;
            }

            // Any other value is taken as the player's new music level: it is saved, the group is
            // muted again, and our own sources are re-levelled from it.
            _musicSavedValue = liveDb;
            _musicSaved = true;
            mixer.SetFloat("MusicVolume", MusicMuteDb);
            ApplyMusicVolume();
            Log?.LogInfo("[Rave] music volume changed: " + EffectiveMusicVolume().ToString("0.00") + ".");
        }

        /// <summary>
        /// Pushes EffectiveMusicVolume onto whichever sources are playing, but only when no
        /// crossfade or fade is running. Those routines recompute the level every frame themselves.
        /// </summary>
        void ApplyMusicVolume()
        {
            float v = EffectiveMusicVolume();
            if (_crossfade == null && _fade == null && _activeSource != null && _activeSource.isPlaying)
            {
                _activeSource.volume = v;
            }
            // While a crossfade or fade runs, those routines set the volumes each frame, so no
            // source is updated here.
            if (_crossfade == null && _fade == null)
            {
                if (_sourceA != null && _sourceA.isPlaying)
                {
                    _sourceA.volume = v;
                }
                if (_sourceB != null && _sourceB.isPlaying)
                {
                    _sourceB.volume = v;
                }
            }
        }

        // Forcing the game's MusicVolume group down to MusicMuteDb for the rave
        // silences the game's music without touching the game files; the saved
        // level is restored afterwards.
        static void SetMusicSuppressed(bool suppressed)
        {
            // Calling with the current state does nothing, so start and end paths may each call it
            // without double-saving a level.
            if (_musicSuppressed == suppressed)
            {
                return;
            }

            AudioMixer mixer = GetMixer();
            // Without a mixer the flag stays unchanged, so a later call tries again.
            if (mixer == null)
            {
                VerboseStatic("[Rave] no audio mixer found for music suppression.");
                return;
            }

            if (suppressed)
            {
                float current;
                // The restore branch writes back only a level that was actually read, either here
                // or by PollMusicVolume; if GetFloat fails, _musicSaved stays false.
                if (mixer.GetFloat("MusicVolume", out current))
                {
                    _musicSavedValue = current;
                    _musicSaved = true;
                }
                mixer.SetFloat("MusicVolume", MusicMuteDb);
                Log?.LogInfo("[Rave] game music muted (player music level " + _musicSavedValue.ToString("0.0") + " dB).");
            }
            else
            {
                if (_musicSaved)
                {
                    mixer.SetFloat("MusicVolume", _musicSavedValue);
                    _musicSaved = false;
                }
                Log?.LogInfo("[Rave] game music restored.");
            }
            // The flag changes only after the mixer does, so ApplyMusicVolume below reads the new
            // state in EffectiveMusicVolume.
            _musicSuppressed = suppressed;

            // Our music level is derived from the saved music level, so it has to
            // be re-applied whenever the suppression changes.
            if (Instance != null)
            {
                Instance.ApplyMusicVolume();
            }
        }

        /// <summary>
        /// A static twin of Verbose for static callers. It logs only when the plugin exists and
        /// VerboseLogging is on.
        /// </summary>
        static void VerboseStatic(string message)
        {
            if (Instance != null && Instance._verbose.Value)
            {
                Log?.LogInfo(message);
            }
        }

        // --- Spawning ---------------------------------------------------------

        void SpawnSticks(Vector3 basePosition)
        {
            // Glowsticks are spawned from the flashlight item prefab, or from the lantern when the
            // flashlight is not found. If neither exists, none are spawned.
            GameObject prefab = FindPrefab("PF_Item_Flashlight");
            if (prefab == null)
            {
                prefab = FindPrefab("PF_Item_Lantern");
            }

            if (prefab == null)
            {
                Log?.LogError("[Rave] could not find a flashlight/lantern prefab for glowsticks.");
                return;
            }

            // At least one stick is spawned, even if the setting is zero or negative.
            int count = Mathf.Max(1, _stickCount.Value);

            // Every glow colour on the sticks, shuffled so the pack is never in a
            // rainbow order and wraps evenly when there are more sticks than colours.
            List<int> shuffled = new List<int>();
            for (int c = 0; c < RavePalette.Colors.Length; c++) shuffled.Add(c);
            // A Fisher–Yates shuffle: each position i swaps with a random j in 0..i, so every
            // order of the palette indices is equally likely.
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int swap = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = swap;
            }

            // Table anchors come from the pizza party. If there are any, PickPoints returns
            // exactly count positions, repeating anchors with offsets when there are too few.
            bool onTable = TryGetTablePoints(out List<Vector3> stickPoints, out _);
            List<Vector3> targets = onTable ? PickPoints(stickPoints, count) : null;

            for (int i = 0; i < count; i++)
            {
                Vector3 position;
                if (onTable)
                {
                    position = targets[i] + Vector3.up * 0.06f;
                }
                else
                {
                    // The fallback ring has radius 1.15 m and even angles. With 8 sticks the step
                    // is 45°, so stick 2 sits at 90°, offset (0, 0, 1.15) from the player.
                    float angle = 2f * Mathf.PI * i / count;
                    position = basePosition + new Vector3(Mathf.Cos(angle) * 1.15f, 0f, Mathf.Sin(angle) * 1.15f);

                    // The ray starts 2 m above the ring point, goes down 6 m against all layers
                    // and ignores triggers. A hit places the stick 0.35 m above the surface, and a
                    // miss leaves it 0.6 m above the player's height.
                    if (Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        position = hit.point + Vector3.up * 0.35f;
                    }
                    else
                    {
                        position = basePosition + new Vector3(Mathf.Cos(angle) * 1.15f, 0.6f, Mathf.Sin(angle) * 1.15f);
                    }
                }

                // Each stick gets a random rotation about the vertical axis only.
                GameObject stick = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                HeldItem held = stick.GetComponent<HeldItem>();
                if (held != null)
                {
                    held.ServerExemptFromSave();
                }

                // The netId read below is assigned by NetworkServer.Spawn, so the visual message
                // has to follow the spawn.
                NetworkServer.Spawn(stick);
                _sticks.Add(stick);

                // Colours wrap through the shuffled palette. If the palette had 6 colours and 8
                // sticks were spawned, sticks 6 and 7 would reuse the first two shuffled colours.
                byte color = (byte)shuffled[i % shuffled.Count];
                NetworkIdentity identity = stick.GetComponent<NetworkIdentity>();
                if (identity != null)
                {
                    NetworkServer.SendToAll(new RaveVisualMessage { netId = identity.netId, color = color, kind = 0 });
                }

                if (IsLocalHost())
                {
                    // The host attaches the visual directly, because it does not receive its own
                    // SendToAll.
                    GlowstickVisual.Attach(stick, color);
                }
            }

            Log?.LogInfo("[Rave] glowsticks spawned " + (onTable ? "on the pizza table" : "around the player"));
        }

        /// <summary>
        /// Spawns one necklace per palette colour, each tracked in _hats so EndRave can remove it
        /// whether worn or lying loose.
        /// </summary>
        void SpawnHats(Vector3 basePosition)
        {
            GameObject prefab = FindPrefab("PF_Hat_Party");
            if (prefab == null)
            {
                Log?.LogError("[Rave] could not find PF_Hat_Party.");
                return;
            }

            int count = RavePalette.Colors.Length;

            // The necklaces go on their OWN table beside the pizza table. When that
            // table is not there they fall back to the pizza party's anchors, and
            // without those they sit in a ring around the player.
            bool onTable = TryGetTablePoints(out List<Vector3> stickPoints, out List<Vector3> necklacePoints);
            // Anchor preference is the rave table copy's PizzaSpawn children, then the party's hat
            // points, then its pizza points.
            List<Vector3> raveTable = GetRaveTablePoints();
            if (raveTable.Count == 0)
            {
                raveTable = necklacePoints.Count > 0 ? necklacePoints : stickPoints;
            }

            // When no pizza anchors exist, onTable is false, nTargets stays null and the loop
            // below uses the ring. When onTable is true, the fallback above always leaves points
            // to pick from.
            List<Vector3> nTargets = onTable && raveTable.Count > 0 ? PickPoints(raveTable, count) : null;

            for (int i = 0; i < count; i++)
            {
                Vector3 position;
                if (onTable)
                {
                    position = nTargets[i] + Vector3.up * 0.06f;
                }
                else
                {
                    float angle = 2f * Mathf.PI * i / count;
                    // The necklace ring uses the same 1.15 m radius as the sticks but a fixed 0.6
                    // m height, with no ground raycast.
                    position = basePosition + new Vector3(Mathf.Cos(angle) * 1.15f, 0.6f, Mathf.Sin(angle) * 1.15f);
                }

                GameObject hat = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                NetworkServer.Spawn(hat);

                // A hat without HatItem could not be found through ServerWornHat at the end, so it
                // is destroyed again at once and left out of _hats.
                HatItem item = hat.GetComponent<HatItem>();
                if (item == null)
                {
                    Log?.LogWarning("[Rave] spawned hat has no HatItem; skipping.");
                    NetworkServer.Destroy(hat);
                    continue;
                }

                _hats.Add(item);

                // The OBJECT's colour, so a necklace lying on the table is already the
                // right colour before anyone picks it up.
                byte color = (byte)i;
                // The colour is the loop index, so necklace i always shows palette colour i.
                NetworkIdentity identity = hat.GetComponent<NetworkIdentity>();
                if (identity != null)
                {
                    NetworkServer.SendToAll(new RaveVisualMessage { netId = identity.netId, color = color, kind = 1 });
                }

                if (IsLocalHost())
                {
                    NecklaceVisual.Attach(hat, color);
                }
            }

            Log?.LogInfo("[Rave] necklaces spawned " + (onTable ? "on the separate rave table" : "around the player"));
        }

        // The separate rave table's spawn anchors -- the necklaces ride on it instead
        // of the pizza table. Empty when the copy does not exist.
        List<Vector3> GetRaveTablePoints()
        {
            // Collects the world positions of every transform under the copy, including inactive
            // ones, whose name starts with "PizzaSpawn". The copy inherits these from the cloned
            // pizza table's hierarchy.
            List<Vector3> points = new List<Vector3>();
            if (_raveTable == null)
            {
                return points;
            }

            Transform[] all = _raveTable.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name.StartsWith("PizzaSpawn", StringComparison.OrdinalIgnoreCase))
                {
                    points.Add(all[i].position);
                }
            }
            return points;
        }

        // Takes the first `count` points from a shuffled copy of `source`, expanding
        // only if there are fewer anchors than items.
        static List<Vector3> PickPoints(List<Vector3> source, int count)
        {
            // Shuffles a copy, leaving the caller's list untouched. With enough anchors it takes
            // the first count of them; otherwise ExpandPoints repeats them with offsets.
            List<Vector3> shuffled = new List<Vector3>(source);
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector3 swap = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = swap;
            }
            return shuffled.Count >= count ? shuffled.GetRange(0, count) : ExpandPoints(shuffled, count, 0.16f);
        }

        /// <summary>
        /// Reads the first pizza party's private pizzaPoints and hatPoints arrays through Harmony
        /// field references. Null transforms are skipped, and if one list ends up empty it is
        /// filled from the other. The result is true exactly when stick anchors exist, and then hat
        /// anchors exist too.
        /// </summary>
        static bool TryGetTablePoints(out List<Vector3> stickPoints, out List<Vector3> hatPoints)
        {
            stickPoints = new List<Vector3>();
            hatPoints = new List<Vector3>();

            PizzaPartyEvent[] events = FindObjectsByType<PizzaPartyEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            if (events.Length == 0)
            {
                return false;
            }

            PizzaPartyEvent pizzaParty = events[0];
            // FieldRefAccess builds a getter for a private field by name; a null array is handled
            // below.
            PizzaPartyEvent.PizzaPlace[] pizzaPoints = AccessTools.FieldRefAccess<PizzaPartyEvent, PizzaPartyEvent.PizzaPlace[]>("pizzaPoints").Invoke(pizzaParty);
            Transform[] hatSpawnPoints = AccessTools.FieldRefAccess<PizzaPartyEvent, Transform[]>("hatPoints").Invoke(pizzaParty);

            if (pizzaPoints != null)
            {
                for (int i = 0; i < pizzaPoints.Length; i++)
                {
                    if (pizzaPoints[i].point != null)
                    {
                        stickPoints.Add(pizzaPoints[i].point.position);
                    }
                }
            }

            if (hatSpawnPoints != null)
            {
                for (int i = 0; i < hatSpawnPoints.Length; i++)
                {
                    if (hatSpawnPoints[i] != null)
                    {
                        hatPoints.Add(hatSpawnPoints[i].position);
                    }
                }
            }

            if (stickPoints.Count == 0 && hatPoints.Count > 0)
            {
                stickPoints.AddRange(hatPoints);
            }

            if (hatPoints.Count == 0 && stickPoints.Count > 0)
            {
                hatPoints.AddRange(stickPoints);
            }

            return stickPoints.Count > 0;
        }

        /// <summary>
        /// Reuses source points in order and shifts each further pass along world x by offset. With
        /// 3 points and count 8: items 0–2 use the points as they are, 3–5 move 0.16 m, and 6–7
        /// move 0.32 m.
        /// </summary>
        static List<Vector3> ExpandPoints(List<Vector3> source, int count, float offset)
        {
            List<Vector3> points = new List<Vector3>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3 point = source[i % source.Count];
                int repeat = i / source.Count;
                if (repeat > 0)
                {
                    point += new Vector3(offset * repeat, 0f, 0f);
                }
                points.Add(point);
            }

            return points;
        }

        // Entry points for the random event path and the lab console.
        internal static bool IsRaving => Instance != null && Instance._active;

        /// <summary>
        /// Called by the random event path; StartRave's own guards still apply, so a client or a
        /// running rave does nothing.
        /// </summary>
        internal static void TriggerFromEvent()
        {
            if (Instance != null)
            {
                Instance.StartRave();
            }
        }

        /// <summary>
        /// Ends only a running rave, with reason "event" in the log.
        /// </summary>
        internal static void EndFromEvent()
        {
            if (Instance != null && Instance._active)
            {
                Instance.EndRave("event");
            }
        }

        /// <summary>
        /// Console entry point: same as TriggerFromEvent, but logs a message when a rave is already
        /// running.
        /// </summary>
        public static void TriggerFromConsole()
        {
            if (Instance == null)
            {
                return;
            }

            if (Instance._active)
            {
                Log?.LogInfo("[Rave] dance break already active.");
                return;
            }

            Instance.StartRave();
        }

        /// <summary>
        /// Searches Mirror's registered spawnable prefabs first, then every loaded GameObject,
        /// including inactive ones and assets. It returns the first exact name match, or null.
        /// </summary>
        static GameObject FindPrefab(string name)
        {
            foreach (KeyValuePair<uint, GameObject> pair in NetworkClient.prefabs)
            {
                if (pair.Value != null && pair.Value.name == name)
                {
                    return pair.Value;
                }
            }

            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    return all[i];
                }
            }

            return null;
        }

        // A spawned visual must be removed via NetworkServer (it owns it); a
        // client-only visual via plain Destroy.
        static void DestroyVisual(GameObject go)
        {
            // A netId of 0 means the object was never network-spawned. Only an active server may
            // remove spawned objects through NetworkServer.Destroy, so a pure client destroys
            // locally.
            NetworkIdentity identity = go.GetComponent<NetworkIdentity>();
            if (NetworkServer.active && identity != null && identity.netId != 0)
            {
                NetworkServer.Destroy(go);
            }
            else
            {
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Toggles the Admin power-cut reason on the first PowerCutController found; with none, it
        /// only logs when verbose.
        /// </summary>
        void SetBlackout(bool on)
        {
            PowerCutController[] controllers = FindObjectsByType<PowerCutController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (controllers.Length > 0)
            {
                controllers[0].SetReason(PowerCutReason.Admin, on);
                return;
            }

            Verbose("[Rave] no PowerCutController found");
        }

        // --- Client messages --------------------------------------------------

        void OnRaveState(RaveStateMessage message)
        {
            // Client reaction to the state broadcast. Start applies the blackout, shows, music,
            // table and mixer mute; state 2 changes track; any other value tears everything down.
            if (!NetworkClient.active) return;

            if (message.state == 1)
            {
                SetBlackout(_blackout.Value);

                // The light show starts only if at least one of signs or cart lights is enabled,
                // and receives both flags.
                if (_signShow.Value || _cartLights.Value)
                {
                    RaveLightShow.Begin(_signShow.Value, _cartLights.Value);
                }

                RaveTentacleShow.BeginLocal();

                RaveScannerShow.BeginLocal();

                StartMusic(message.track);
                EnsureTable();
                SetMusicSuppressed(true);
                RaveRadio.SetMuted(true);
            }
            else if (message.state == 2)
            {
                // State 2 is sent by TrackRoutine when it rotates to a new track.
                CrossfadeTo(message.track);
            }
            else
            {
                // End mirrors the start branch in reverse, finishing with SweepVisuals to clear
                // any leftover glowstick or necklace objects.
                RaveLightShow.End();
                RaveTentacleShow.End(false);
                RaveScannerShow.End();
                SetBlackout(false);
                StopMusic(true);
                SetMusicSuppressed(false);
                RaveRadio.SetMuted(false);
                ReleaseTable();
                SweepVisuals();
            }
        }

        /// <summary>
        /// Called from both EndRave and the client end branch. On a pure client
        /// NetworkServer.active is false, so DestroyVisual removes each match locally.
        /// </summary>
        static void SweepVisuals()
        {
            // Removes every necklace and glowstick visual left in the scene, whether
            // it is networked or client-only.
            NecklaceVisual[] necklaces = FindObjectsByType<NecklaceVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < necklaces.Length; i++)
            {
                if (necklaces[i] != null)
                {
                    DestroyVisual(necklaces[i].gameObject);
                }
            }

            GlowstickVisual[] sticks = FindObjectsByType<GlowstickVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < sticks.Length; i++)
            {
                if (sticks[i] != null)
                {
                    DestroyVisual(sticks[i].gameObject);
                }
            }
        }

        /// <summary>
        /// Colours one spawned object on a client. The netId is looked up among the client's
        /// spawned identities; an unknown id is logged when verbose and ignored.
        /// </summary>
        void OnRaveVisual(RaveVisualMessage message)
        {
            if (!NetworkClient.active)
            {
                return;
            }

            NetworkIdentity identity;
            if (!NetworkClient.spawned.TryGetValue(message.netId, out identity) || identity == null)
            {
                Verbose("[Rave] visual message for missing netId " + message.netId);
                return;
            }

            // Kind 0 gets the glowstick visual, and any other kind the necklace visual.
            if (message.kind == 0)
            {
                GlowstickVisual.Attach(identity.gameObject, message.color);
            }
            else
            {
                NecklaceVisual.Attach(identity.gameObject, message.color);
            }
        }

        // --- Music ------------------------------------------------------------

        static bool IsLocalHost()
        {
            // A server that is not listening, or any process with an active client,
            // plays the effects locally.
            return !NetworkServer.listen || NetworkClient.active;
        }

        /// <summary>
        /// Each of the two crossfade sources is created once and then reused for the life of the
        /// plugin.
        /// </summary>
        void EnsureSources()
        {
            if (_sourceA == null)
            {
                _sourceA = CreateSource("RaveMusicA");
            }
            if (_sourceB == null)
            {
                _sourceB = CreateSource("RaveMusicB");
            }
        }

        /// <summary>
        /// Each source is a looping 2D AudioSource on a child of the plugin object. It starts
        /// silent and unplayed until a load sets its clip and level.
        /// </summary>
        AudioSource CreateSource(string sourceName)
        {
            GameObject holder = new GameObject(sourceName);
            holder.transform.SetParent(transform, false);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// Starts a track on source A from silence, cancelling any current music immediately
        /// instead of fading it.
        /// </summary>
        void StartMusic(byte track)
        {
            // Only the client participates in music.
            if (!NetworkClient.active)
            {
                return;
            }

            // A repeat request for the track already requested is ignored, so a duplicate start
            // does not restart playback.
            if (_requestedTrack == track)
            {
                return;
            }

            // StopMusic(false) clears _requestedTrack, so the new track has to be recorded after
            // this call.
            StopMusic(false);
            EnsureSources();

            _requestedTrack = track;
            _activeTrack = track;
            _activeSource = _sourceA;

            _musicLoad = StartCoroutine(LoadInto(_sourceA, track));
        }

        /// <summary>
        /// Waits for LoadClip, then plays the clip on the given source at the current effective
        /// level. If the load failed or the source is gone, nothing plays.
        /// </summary>
        IEnumerator LoadInto(AudioSource source, byte track)
        {
            AudioClip clip = null;
            yield return LoadClip(track, delegate (AudioClip c) { clip = c; });

            if (clip == null || source == null)
            {
                yield break;
            }

            source.clip = clip;
            source.volume = EffectiveMusicVolume();
            source.Play();
            _musicLoad = null;
            Log?.LogInfo("[Rave] music playing: " + TrackFiles[Mathf.Clamp(track, 0, TrackFiles.Length - 1)]);
        }

        /// <summary>
        /// Loads a track file from disk as an AudioClip and hands it to result only on success.
        /// Every failure is logged and leaves the caller's clip null.
        /// </summary>
        IEnumerator LoadClip(byte track, Action<AudioClip> result)
        {
            // Out-of-range track bytes are clamped, so a track byte of 200 loads the last file.
            int index = Mathf.Clamp(track, 0, TrackFiles.Length - 1);
            string path = Path.Combine(PluginDirectory, "audio", TrackFiles[index]);
            if (!File.Exists(path))
            {
                Log?.LogError("[Rave] music file missing: " + path);
                yield break;
            }

            // Turning the full path into a file URI escapes characters such as spaces for
            // UnityWebRequest.
            string url = new Uri(Path.GetFullPath(path)).AbsoluteUri;

            // The request is decoded as Ogg Vorbis and disposed when the block exits, after the
            // clip has been handed on.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Log?.LogError("[Rave] music load failed: " + request.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip == null)
                {
                    Log?.LogError("[Rave] music decode failed.");
                    yield break;
                }

                if (result != null)
                {
                    result(clip);
                }
            }
        }

        // Fade the current track out while the next one fades in.
        void CrossfadeTo(byte track)
        {
            // Switches to a new track by loading it onto the idle source and then blending over
            // CrossfadeSeconds.
            if (!NetworkClient.active)
            {
                return;
            }

            if (_requestedTrack == track)
            {
                return;
            }

            EnsureSources();

            // With nothing playing there is nothing to blend from, so it falls back to a plain
            // start. Resetting _requestedTrack makes sure StartMusic's duplicate check cannot
            // block it.
            if (_activeSource == null || !_activeSource.isPlaying)
            {
                _requestedTrack = -1;
                StartMusic(track);
                return;
            }

            // The idle source is whichever of A and B is not the active one.
            AudioSource next = _activeSource == _sourceA ? _sourceB : _sourceA;

            if (_musicLoad != null)
            {
                StopCoroutine(_musicLoad);
                _musicLoad = null;
            }
            if (_crossfade != null)
            {
                StopCoroutine(_crossfade);
                _crossfade = null;
            }

            _requestedTrack = track;
            _activeTrack = track;
            _musicLoad = StartCoroutine(LoadCrossfade(next, track));
        }

        /// <summary>
        /// After the load, the new clip starts at volume 0 on the idle source, and the blend
        /// routine raises it. If the load fails, the old track keeps playing.
        /// </summary>
        IEnumerator LoadCrossfade(AudioSource next, byte track)
        {
            AudioClip clip = null;
            yield return LoadClip(track, delegate (AudioClip c) { clip = c; });

            if (clip == null || next == null)
            {
                _musicLoad = null;
                yield break;
            }

            next.clip = clip;
            next.volume = 0f;
            next.Play();
            _musicLoad = null;

            _crossfade = StartCoroutine(CrossfadeRoutine(next));
        }

        /// <summary>
        /// Each frame it recomputes the target level, so a music-setting change during the blend is
        /// honoured. The new source rises linearly and the old one falls: at 1.5 s of 3 s both sit
        /// at half the target. At the end the old source is stopped and emptied, and the new one
        /// becomes active.
        /// </summary>
        IEnumerator CrossfadeRoutine(AudioSource next)
        {
            AudioSource old = _activeSource;
            float time = 0f;
            float duration = CrossfadeSeconds;

            while (time < duration && next != null)
            {
                time += Time.deltaTime;
                float k = Mathf.Clamp01(time / duration);
                float target = EffectiveMusicVolume();
                next.volume = target * k;
                if (old != null)
                {
                    old.volume = target * (1f - k);
                }
                yield return null;
            }

            if (old != null)
            {
                old.Stop();
                old.clip = null;
                old.volume = EffectiveMusicVolume();
            }

            if (next != null)
            {
                next.volume = EffectiveMusicVolume();
            }

            _activeSource = next;
            _activeTrack = _requestedTrack;
            _crossfade = null;
        }

        /// <summary>
        /// Cancels the load, blend and fade first, so no routine keeps writing volumes. It then
        /// stops at once, or fades out when asked to and something is actually playing.
        /// </summary>
        void StopMusic(bool fade)
        {
            if (_musicLoad != null)
            {
                StopCoroutine(_musicLoad);
                _musicLoad = null;
            }
            if (_crossfade != null)
            {
                StopCoroutine(_crossfade);
                _crossfade = null;
            }
            if (_fade != null)
            {
                StopCoroutine(_fade);
                _fade = null;
            }

            _requestedTrack = -1;

            if (_activeSource == null || !_activeSource.isPlaying)
            {
                StopSources();
                return;
            }

            if (fade)
            {
                _fade = StartCoroutine(FadeOutRoutine());
            }
            else
            {
                StopSources();
            }
        }

        /// <summary>
        /// Stops and empties both sources and marks no track as active; volumes are left as they
        /// are.
        /// </summary>
        void StopSources()
        {
            if (_sourceA != null)
            {
                _sourceA.Stop();
                _sourceA.clip = null;
            }
            if (_sourceB != null)
            {
                _sourceB.Stop();
                _sourceB.clip = null;
            }
            _activeTrack = -1;
            _activeSource = null;
        }

        /// <summary>
        /// Fades linearly to silence over CrossfadeSeconds. From 0.2, for example, the level is 0.1
        /// at 1.5 s. Then both sources are stopped.
        /// </summary>
        IEnumerator FadeOutRoutine()
        {
            AudioSource source = _activeSource;
            // Fade from whatever the music is actually at right now — that already
            // folds in the game's music/master volume, so the fade-out can never go
            // back above the player's own level.
            float startVolume = source != null ? source.volume : 0f;
            float time = 0f;
            float duration = CrossfadeSeconds;

            while (time < duration && source != null)
            {
                time += Time.deltaTime;
                source.volume = Mathf.Lerp(startVolume, 0f, time / duration);
                yield return null;
            }

            StopSources();
            _fade = null;
        }

        // --- Auto rotation ----------------------------------------------------

        // Moves on to a different random track shortly before the current one ends.
        IEnumerator TrackRoutine()
        {
            // Runs on the server while the rave is active. Each pass waits almost the length of
            // the current track, picks a different track, broadcasts state 2 and, on a host,
            // crossfades locally.
            while (_active)
            {
                int current = Mathf.Clamp(_track, 0, TrackLengths.Length - 1);
                float length = TrackLengths[current];

                // Start the crossfade CrossfadeSeconds (plus a little) before the
                // track ends.
                float wait = Mathf.Max(1f, length - CrossfadeSeconds - 0.2f);

                // The wait is the listed length minus the crossfade and 0.2 s, but at least 1 s:
                // for the first track, 186.9 − 3 − 0.2 = 183.7 s.
                yield return new WaitForSeconds(wait);

                if (!_active)
                {
                    yield break;
                }

                // A repeat of the current track moves on to the next index, wrapping from the last
                // track to 0, so the track always changes when there is more than one.
                int next = UnityEngine.Random.Range(0, TrackFiles.Length);
                if (TrackFiles.Length > 1 && next == _track)
                {
                    next = (next + 1) % TrackFiles.Length;
                }

                _track = (byte)next;
                NetworkServer.SendToAll(new RaveStateMessage { state = 2, track = _track });

                if (IsLocalHost())
                {
                    CrossfadeTo(_track);
                }
            }
        }

        /// <summary>
        /// Logs only when the VerboseLogging entry exists and is enabled.
        /// </summary>
        void Verbose(string message)
        {
            if (_verbose != null && _verbose.Value)
            {
                Log?.LogInfo(message);
            }
        }
    }
}
