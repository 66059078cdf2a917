/*
 * Runs a timed rave event in a multiplayer Unity game from a BepInEx plugin. The server picks a
 * track, spawns colored glowsticks and necklaces on the party table or around the first player,
 * starts the show helpers and schedules track changes. Every client reacts to two small Mirror
 * messages by cutting the lights, muting the game's music bus and playing the same looping tracks
 * from files beside the dll. Two audio sources take turns so each track change can crossfade, and
 * the player's music level is saved before muting and put back afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace WelvoLix;

[BepInPlugin(Guid, "Rave", Version)]
public sealed class RavePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id for the main patch set.
    /// </summary>
    public const string Guid = "Solrilix.WelvoLix";
    public const string Version = "1.2.1";
    /// <summary>
    /// File names inside the "audio" folder next to the dll; an index into this array is the track
    /// byte sent in every state message.
    /// </summary>
    internal static readonly string[] TrackFiles =
    {
        "sunrise-trance-01.ogg",
        "sunrise-trance-02.ogg",
        "get-cracking.ogg",
        "morale-will-be-raised.ogg",
        "eggscelent.ogg",
        "work.ogg",
        "i-dream-of-eggs.ogg",
    };
    /// <summary>
    /// Length in seconds of each track, in the same order as TrackFiles; TrackRoutine uses it to
    /// start the next crossfade just before the current loop ends.
    /// </summary>
    internal static readonly float[] TrackLengths =
    {
        186.9f, // sunrise-trance-01
        183.8f, // sunrise-trance-02
        214.4f, // get-cracking
        219.96f, // morale-will-be-raised
        229.88f, // eggscelent
        243.2f, // work
        283.44f, // i-dream-of-eggs
    };
    /// <summary>
    /// This is shared by the crossfade, the fade-out and the track timer's early start.
    /// </summary>
    private const float CrossfadeSeconds = 3f;
    /// <summary>
    /// Set in Awake; the static entry points and Harmony prefixes reach the running plugin through
    /// it and do nothing while it is null.
    /// </summary>
    internal static RavePlugin Instance;
    internal static ManualLogSource Log;
    private ConfigEntry<float> _duration;
    private ConfigEntry<int> _stickCount;
    private ConfigEntry<bool> _blackout;
    private ConfigEntry<float> _musicVolume;
    private ConfigEntry<float> _throwMultiplier;
    private ConfigEntry<bool> _trails;
    private ConfigEntry<float> _trailThickness;
    private ConfigEntry<bool> _signShow;
    private ConfigEntry<bool> _cartLights;
    private ConfigEntry<bool> _bubbles;
    private ConfigEntry<int> _bubbleRate;
    private ConfigEntry<bool> _verbose;
    private ConfigEntry<bool> _testHotkeys;
    private ConfigEntry<bool> _station;
    /// <summary>
    /// True from a successful StartRave until EndRave or AbortRave; StartRave refuses to run again
    /// while it is set.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Reset whenever the client goes inactive, so handlers are registered again on the next
    /// connection.
    /// </summary>
    private bool _handlersRegistered;
    private Coroutine _timer;
    /// <summary>
    /// Track the server is currently playing; also the track byte sent to clients.
    /// </summary>
    private byte _track;
    private GameObject _raveTable;
    /// <summary>
    /// Kept across runs so the next opener can differ from the last one; -1 means no run yet.
    /// </summary>
    private int _lastTrack = -1;
    private readonly List<GameObject> _sticks = new();
    private readonly List<HatItem> _hats = new();
    /// <summary>
    /// Table pieces that EnsureTable switched on, so ReleaseTable can hide only those again.
    /// </summary>
    private readonly List<GameObject> _dressing = new();

    // Game music suppression: clamp the music bus well below inaudible instead of pausing the
    // game's music source, so the source keeps playing (avoids the stopped-switch de-click pop)
    // yet the music is drowned completely under the jam. Our own music keeps its own volume.
    private const float MusicMuteDb = -79.5f;
    /// <summary>
    /// These three statics are shared by the static SetMusicSuppressed and the instance volume
    /// code; _musicSavedValue is the player's music level in dB from before the mute.
    /// </summary>
    private static bool _musicSuppressed;
    private static bool _musicSaved;
    private static float _musicSavedValue;
    /// <summary>
    /// Time.time at which PollMusicVolume may next read the mixer.
    /// </summary>
    private float _nextVolumePoll;

    /// <summary>
    /// Two looping sources take turns: the one playing is _activeSource, and the other receives the
    /// next track during a crossfade.
    /// </summary>
    private AudioSource _sourceA;
    private AudioSource _sourceB;
    private AudioSource _activeSource;
    private Coroutine _musicLoad;
    private Coroutine _crossfade;
    private Coroutine _fade;
    private Coroutine _trackRoutine;
    /// <summary>
    /// Track last asked for, used to ignore repeat requests; -1 means none.
    /// </summary>
    private int _requestedTrack = -1;
    private int _activeTrack = -1;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Every config value is read when it is used, except the glowstick settings copied into
        // GlowstickVisual below, which only take effect on the next launch.
        _duration = Config.Bind("Rave", "DurationSeconds", 360f, "Event length in seconds.");
        _stickCount = Config.Bind("Rave", "Glowsticks", 8, "Number of glowsticks to spawn.");
        _blackout = Config.Bind("Rave", "Blackout", true, "Cut the lights for the event.");
        _musicVolume = Config.Bind("Rave", "MusicVolume", 0.65f, "Trim applied on top of the game's music/master volume settings (0..1).");
        _throwMultiplier = Config.Bind("Rave", "ThrowMultiplier", 3f, "Glowstick throw velocity multiplier.");
        _trails = Config.Bind("Rave", "GlowTrails", true, "Give thrown glowsticks a colored trail.");
        _trailThickness = Config.Bind("Rave", "TrailThickness", 0.09f, "Thickness of each glowstick trail strand.");
        _signShow = Config.Bind("Rave", "SignLightShow", true, "Animate the room signs during the rave.");
        _cartLights = Config.Bind("Rave", "CartPoliceLights", true, "Flash the golf-cart roof light bars red/blue in a police wig-wag.");
        _bubbles = Config.Bind("Rave", "Bubbles", true, "Release floating bubbles from the ceiling during the event.");
        _bubbleRate = Config.Bind("Rave", "BubbleRate", 20, new ConfigDescription("Bubbles emitted per second during the event. Lower this on slower GPUs; 0 disables them.", new AcceptableValueRange<int>(0, 80)));
        _verbose = Config.Bind("Debug", "VerboseLogging", false, "Log event details.");
        _testHotkeys = Config.Bind("Debug", "EnableTestHotkeys", false, "Enable F10 (start) and F9 (end) test hotkeys for development.");
        _station = Config.Bind("Radio", "RaveStation", true, "Add a RAVE station to the boombox radio with the same music.");

        // Trail thickness is clamped to 0.02..0.2 whatever the config holds.
        GlowstickVisual.ThrowMultiplier = _throwMultiplier.Value;
        GlowstickVisual.TrailsEnabled = _trails.Value;
        GlowstickVisual.TrailWidth = Mathf.Clamp(_trailThickness.Value, 0.02f, 0.2f);

        var harmony = new Harmony(Guid);
        // Applies every attribute patch in this assembly, including the two nested ReturnToMenu
        // prefixes.
        harmony.PatchAll();
        SceneManager.sceneLoaded += OnSceneLoaded;
        // The radio station gets its own Harmony id and is only patched in when the option is on.
        if (_station.Value)
        {
            RaveStation.Initialize(new Harmony("Solrilix.WelvoLix.station"));
        }
        Logger.LogInfo("Rave loaded. Runs from the random event rotation, the lab console, or test hotkeys.");
    }

    /// <summary>
    /// Wire layout of the state message is state byte then track byte; ReadState must read them in
    /// the same order.
    /// </summary>
    private static void WriteState(NetworkWriter writer, RaveStateMessage message)
    {
        writer.WriteByte(message.state);
        writer.WriteByte(message.track);
    }

    private static RaveStateMessage ReadState(NetworkReader reader) =>
        new RaveStateMessage { state = reader.ReadByte(), track = reader.ReadByte() };

    /// <summary>
    /// Called every frame: registers the custom serializers and client handlers once per client
    /// session.
    /// </summary>
    private void EnsureHandlers()
    {
        if (!NetworkClient.active)
        {
            _handlersRegistered = false;
            return;
        }

        if (_handlersRegistered)
        {
            return;
        }

        // Mirror serializes these message types through these static delegates, so they must be
        // set before either message is sent or received.
        Writer<RaveStateMessage>.write = static (writer, message) => WriteState(writer, message);
        Reader<RaveStateMessage>.read = static reader => ReadState(reader);
        Writer<RaveVisualMessage>.write = static (writer, message) => WriteVisual(writer, message);
        Reader<RaveVisualMessage>.read = static reader => ReadVisual(reader);

        // Authentication is not required, so the handlers work for any connected client.
        NetworkClient.RegisterHandler<RaveStateMessage>(OnRaveState, requireAuthentication: false);
        NetworkClient.RegisterHandler<RaveVisualMessage>(OnRaveVisual, requireAuthentication: false);
        _handlersRegistered = true;
        Log?.LogInfo("[Rave] network handlers registered.");
    }

    /// <summary>
    /// Wire layout of the visual message is a uint netId, then the color byte, then the kind byte
    /// (0 glowstick, anything else necklace).
    /// </summary>
    private static void WriteVisual(NetworkWriter writer, RaveVisualMessage message)
    {
        writer.WriteUInt(message.netId);
        writer.WriteByte(message.color);
        writer.WriteByte(message.kind);
    }

    private static RaveVisualMessage ReadVisual(NetworkReader reader) =>
        new RaveVisualMessage { netId = reader.ReadUInt(), color = reader.ReadByte(), kind = reader.ReadByte() };

    private void Update()
    {
        EnsureHandlers();
        PollMusicVolume();

        // The test keys are ignored unless enabled in the config and a keyboard is present.
        if (!_testHotkeys.Value || Keyboard.current is null)
        {
            return;
        }

        if (Keyboard.current.f10Key.wasPressedThisFrame)
        {
            if (_active)
            {
                Log?.LogInfo("[Rave] already running; F9 ends it.");
            }
            else if (NetworkServer.active)
            {
                // Prefer the game's event director so the run is tracked like any other event; if
                // the registration or the director is missing, start directly.
                bool regOk = RaveEventRegistration.Instance != null;
                bool dirOk = EventDirector.instance != null;
                Log?.LogInfo($"[Rave] F10 test path: event={regOk} director={dirOk}");
                // Run through the game's dynamic event path so it shows up in game monitoring.
                if (regOk && dirOk)
                {
                    EventDirector.instance.ServerForceRun(
                        RaveEventRegistration.Instance,
                        sendMessage: false);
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

        // F9 ends through the director when both pieces exist; otherwise EndRave is called
        // directly with the reason "F9".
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

    // Music ships next to the plugin dll, not in any Unity Resources folder.
    internal static string PluginDirectory => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    /// <summary>
    /// Server-side start: chooses the opener, tells all clients, spawns the items and starts the
    /// shows and the two coroutines. It does nothing unless this is an active server with at least
    /// one player object.
    /// </summary>
    private void StartRave()
    {
        if (_active || !NetworkServer.active)
        {
            return;
        }

        var players = FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        if (players.Length == 0)
        {
            Log?.LogWarning("[Rave] no player found; the event needs a player position.");
            return;
        }

        _active = true;

        // Pick the opener and remember it so the next run never repeats it back-to-back.
        int first = Random.Range(0, TrackFiles.Length);
        if (TrackFiles.Length > 1 && first == _lastTrack)
        {
            first = (first + Random.Range(1, TrackFiles.Length)) % TrackFiles.Length;
        }
        _lastTrack = first;
        _track = (byte)first;

        SetBlackout(_blackout.Value);
        // Clients apply lights, music, table and bubbles in OnRaveState for state 1. If the host's
        // own client also receives this, the _requestedTrack guard in StartMusic keeps the track
        // from restarting.
        NetworkServer.SendToAll(new RaveStateMessage { state = 1, track = _track });
        // Music is started here as well for a host that plays audio itself; see IsLocalHost.
        if (IsLocalHost())
        {
            StartMusic(_track);
        }
        // The table has to be out before spawning, since the rave table's spawn points come from
        // its clone.
        EnsureTable();

        SetMusicSuppressed(true);
        RaveRadio.SetMuted(true);

        // The first player found is only a fallback centre for when the party table has no spawn
        // points.
        Vector3 target = players[0].transform.position;
        SpawnSticks(target);
        SpawnHats(target);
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
        if (_bubbles.Value)
        {
            RaveBubbles.Begin(_bubbleRate.Value);
        }
        // One coroutine ends the run after the configured duration; the other keeps changing
        // tracks while the run is active.
        _timer = StartCoroutine(TimerRoutine());
        _trackRoutine = StartCoroutine(TrackRoutine());

        Log?.LogInfo($"[Rave] started: {_sticks.Count} glowstick(s), {_hats.Count} necklace(s), track {_track + 1}.");
    }

    /// <summary>
    /// Clears its own handle before EndRave so EndRave does not stop the coroutine that is calling
    /// it.
    /// </summary>
    private IEnumerator TimerRoutine()
    {
        yield return new WaitForSeconds(_duration.Value);
        _timer = null;

        if (_active)
        {
            EndRave("timer");
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Never auto-end. The jam ends only via EndRave (timer, the director's force-end, or F9).
        // But a scene load restarts the whole test cycle (quit to menu, new lab), so it must stop any
        // lingering music/state instead of leaving it running into (or across) a fresh test.
        if (_active || (_sourceA != null && _sourceA.isPlaying) || (_sourceB != null && _sourceB.isPlaying))
        {
            AbortRave($"scene {scene.name}");
        }
    }

    // Resets every jam/music field to a clean state on a scene-load boundary. Unlike EndRave this never
    // overrides the scene's own blackout (a fresh load is already lit).
    internal void AbortRave(string reason)
    {
        bool wasActive = _active;
        _active = false;
        // Every coroutine is stopped before the music is cut, so none of them can start a source
        // again afterwards.
        if (_timer != null) { StopCoroutine(_timer); _timer = null; }
        if (_trackRoutine != null) { StopCoroutine(_trackRoutine); _trackRoutine = null; }
        if (_musicLoad != null) { StopCoroutine(_musicLoad); _musicLoad = null; }
        if (_crossfade != null) { StopCoroutine(_crossfade); _crossfade = null; }
        if (_fade != null) { StopCoroutine(_fade); _fade = null; }
        // No fade here; the sources stop at once.
        StopMusic(false);
        SetMusicSuppressed(false);
        // Set again directly because SetMusicSuppressed returns early without changing the flags
        // when no mixer is found; this makes sure the next run starts unsuppressed.
        _musicSuppressed = false;
        _musicSaved = false;
        RaveRadio.SetMuted(false);
        ReleaseTable();
        // The tracked items are only forgotten here, not destroyed through the network.
        _sticks.Clear();
        _hats.Clear();
        RaveLightShow.End();
        // Passes false where EndRave passes true to the tentacle show.
        RaveTentacleShow.End(false);
        RaveScannerShow.End();
        RaveBubbles.End();
        if (wasActive)
        {
            Log?.LogInfo($"[Rave] aborted ({reason}).");
        }
    }

    /// <summary>
    /// Normal server-side end: tells clients to stop, fades the music out, destroys spawned items,
    /// ends every show and lifts the blackout. A second call is a no-op because of the _active
    /// check.
    /// </summary>
    private void EndRave(string reason)
    {
        if (!_active)
        {
            return;
        }

        _active = false;

        if (_timer is not null)
        {
            StopCoroutine(_timer);
            _timer = null;
        }

        if (_trackRoutine is not null)
        {
            StopCoroutine(_trackRoutine);
            _trackRoutine = null;
        }

        // State 0 makes every client run the end branch of OnRaveState; the track byte is ignored
        // there.
        NetworkServer.SendToAll(new RaveStateMessage { state = 0, track = _track });
        if (IsLocalHost())
        {
            StopMusic(true);
        }
        SetMusicSuppressed(false);
        RaveRadio.SetMuted(false);
        ReleaseTable();

        // Destroy our spawned sticks/necklaces. Some may already be despawned.
        foreach (var stick in _sticks)
        {
            // Unity null check: sticks already destroyed elsewhere are skipped.
            if (stick != null)
            {
                NetworkServer.Destroy(stick);
            }
        }
        _sticks.Clear();

        // Clear any necklace that is worn or floating before removing our spawned hats.
        var wearers = FindObjectsByType<PlayerHatWearer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        // A worn necklace is removed through its wearer so the wearer's own state is cleared; each
        // necklace matches at most one wearer, and only unworn ones are destroyed directly.
        for (int i = 0; i < _hats.Count; i++)
        {
            HatItem hat = _hats[i];
            if (hat == null)
            {
                continue;
            }

            bool worn = false;
            for (int p = 0; p < wearers.Length; p++)
            {
                if (wearers[p] != null && wearers[p].ServerWornHat == hat)
                {
                    wearers[p].ServerDestroyWornHat();
                    worn = true;
                    break;
                }
            }

            if (!worn)
            {
                NetworkServer.Destroy(hat.gameObject);
            }
        }
        _hats.Clear();

        // Also clears this machine's leftover glow visuals, which includes the host's own client.
        SweepVisuals();

        RaveLightShow.End();
        RaveTentacleShow.End(true);
        RaveScannerShow.End();
        RaveBubbles.End();
        SetBlackout(false);

        Log?.LogInfo($"[Rave] ended ({reason}).");
    }

    // Make sure the game's party table is out on the map; it is what the spawned items sit on.
    private void EnsureTable()
    {
        var events = FindObjectsByType<PizzaPartyEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (events.Length == 0)
        {
            return;
        }

        var dressingField = AccessTools.Field(typeof(PizzaPartyEvent), "dressing");
        var dressing = dressingField?.GetValue(events[0]) as GameObject[];
        if (dressing is null)
        {
            return;
        }

        foreach (var piece in dressing)
        {
            // Pieces that are already active were not switched on here, so they are not recorded
            // and ReleaseTable leaves them alone.
            if (piece == null || piece.activeSelf || piece.name.IndexOf("Table", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            piece.SetActive(true);
            _dressing.Add(piece);
            Log?.LogInfo($"[Rave] enabled table dressing: {piece.name}");
        }

        // Only one clone is made per run; ReleaseTable destroys it and clears the field.
        if (_raveTable == null && dressing.Length > 0)
        {
            for (int i = 0; i < dressing.Length; i++)
            {
                var source = dressing[i];
                if (source == null || source.name.IndexOf("Table", System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                _raveTable = Object.Instantiate(source);
                _raveTable.name = "Rave Glow Table";
                Transform t = _raveTable.transform;
                t.SetParent(source.transform.parent, true);

                // Put the glow table one full table-length beside the pizza table.
                float localLength = 2.15f;
                BoxCollider collider = source.GetComponent<BoxCollider>();
                if (collider != null)
                {
                    // World length along z is the collider size times the absolute scale, for
                    // example 1.0 × 1.5 = 1.5.
                    localLength = collider.size.z * Mathf.Abs(source.transform.lossyScale.z);
                }

                // The clone is moved along the source's forward axis by twice the length: 1.5
                // gives 3.0 units, and the fallback 2.15 gives 4.3.
                t.position = source.transform.position + source.transform.forward * (localLength * 2f);
                t.rotation = source.transform.rotation;
                _raveTable.SetActive(true);
                Log?.LogInfo("[Rave] spawned necklace table beside the pizza table.");
                break;
            }
        }
    }

    /// <summary>
    /// Undoes EnsureTable: destroys the clone and hides only the table pieces recorded in
    /// _dressing.
    /// </summary>
    private void ReleaseTable()
    {
        if (_raveTable != null)
        {
            Object.Destroy(_raveTable);
            _raveTable = null;
        }

        foreach (var piece in _dressing)
        {
            if (piece != null && piece.name.IndexOf("Table", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                piece.SetActive(false);
            }
        }
        _dressing.Clear();
    }

    /// <summary>
    /// Reads the private "mixer" field of the first SettingsManager; returns null when there is no
    /// manager or the field is missing or not an AudioMixer.
    /// </summary>
    private static AudioMixer GetMixer()
    {
        var settings = Object.FindFirstObjectByType<SettingsManager>();
        return settings == null ? null : AccessTools.Field(typeof(SettingsManager), "mixer")?.GetValue(settings) as AudioMixer;
    }

    /// <summary>
    /// Mixer values are in dB; the fallback is used when there is no mixer or it does not expose
    /// the parameter.
    /// </summary>
    private static float ReadMixerDb(AudioMixer mixer, string parameter, float fallback)
    {
        return mixer != null && mixer.GetFloat(parameter, out float value) ? value : fallback;
    }

    // Effective jam level = our trim x the player's own music and master settings.
    private float EffectiveMusicVolume()
    {
        AudioMixer mixer = GetMixer();
        float music = _musicSuppressed ? _musicSavedValue : ReadMixerDb(mixer, "MusicVolume", 0f);
        float master = ReadMixerDb(mixer, "MasterVolume", 0f);
        return _musicVolume.Value * Mathf.Pow(10f, (music + master) / 20f);
    }

    // Polls the level being enforced and reacts to a manual change: if the player moves the music
    // slider while suppressed, that becomes the new expected level and the jam volume follows it
    // live. The comparison keeps the 0.5s poll from rewriting the mixer every pass.
    private void PollMusicVolume()
    {
        // Only runs while suppressed, at most once every 0.5 s.
        if (!_musicSuppressed || Time.time < _nextVolumePoll)
        {
            return;
        }

        _nextVolumePoll = Time.time + 0.5f;
        AudioMixer mixer = GetMixer();
        if (mixer == null || !mixer.GetFloat("MusicVolume", out float current))
        {
            return;
        }

        // Still at the mute level within 0.01 dB, so the player has not touched the slider.
        if (Mathf.Abs(current - MusicMuteDb) < 0.01f)
        {
            return;
        }

        // Any other value is taken as the player's new level: it is saved for restoring later, the
        // bus is muted again and the jam follows the new level.
        _musicSavedValue = current;
        _musicSaved = true;
        mixer.SetFloat("MusicVolume", MusicMuteDb);
        ApplyMusicVolume();
        Log?.LogInfo($"[Rave] music volume changed: {EffectiveMusicVolume():0.00}.");
    }

    /// <summary>
    /// Pushes the current effective level onto the playing sources, but leaves them alone while a
    /// crossfade or fade-out coroutine is setting volumes itself.
    /// </summary>
    private void ApplyMusicVolume()
    {
        float volume = EffectiveMusicVolume();
        if (_crossfade is null && _fade is null && _activeSource != null && _activeSource.isPlaying)
        {
            _activeSource.volume = volume;
        }

        // During a crossfade the loops manage their own volumes; otherwise keep both tracks in
        // step so a source picked up mid-fade still lands on the right level.
        if (_crossfade is null && _fade is null)
        {
            if (_sourceA != null && _sourceA.isPlaying) _sourceA.volume = volume;
            if (_sourceB != null && _sourceB.isPlaying) _sourceB.volume = volume;
        }
    }

    /// <summary>
    /// Static so it can be called from anywhere; calls that do not change the state return at once.
    /// If no mixer is found the flag stays unchanged, so a later call tries again.
    /// </summary>
    private static void SetMusicSuppressed(bool suppressed)
    {
        if (_musicSuppressed == suppressed)
        {
            return;
        }

        var mixer = GetMixer();
        if (mixer == null)
        {
            VerboseStatic("[Rave] no audio mixer found for music suppression.");
            return;
        }

        if (suppressed)
        {
            // The player's level is saved only if the mixer exposes it; otherwise _musicSaved
            // stays false and nothing is restored later.
            if (mixer.GetFloat("MusicVolume", out float current))
            {
                _musicSavedValue = current;
                _musicSaved = true;
            }

            mixer.SetFloat("MusicVolume", MusicMuteDb);
            Log?.LogInfo($"[Rave] game music muted (player music level {_musicSavedValue:0.0} dB).");
        }
        else
        {
            // Restore the player's own level exactly as it was.
            if (_musicSaved)
            {
                mixer.SetFloat("MusicVolume", _musicSavedValue);
                _musicSaved = false;
            }

            Log?.LogInfo("[Rave] game music restored.");
        }

        // The flag changes only after the mixer has been updated, so EffectiveMusicVolume switches
        // to the saved level at the same moment.
        _musicSuppressed = suppressed;
        if (Instance != null)
        {
            Instance.ApplyMusicVolume();
        }
    }

    /// <summary>
    /// Static counterpart of Verbose for static callers; it is silent until Instance exists.
    /// </summary>
    private static void VerboseStatic(string message)
    {
        if (Instance != null && Instance._verbose.Value)
        {
            Log?.LogInfo(message);
        }
    }

    /// <summary>
    /// Server-side: spawns a flashlight (or lantern) item per configured glowstick, network-spawns
    /// each, and tells every client which palette color to attach. At least one stick is spawned
    /// even if the config says 0 or less.
    /// </summary>
    private void SpawnSticks(Vector3 basePosition)
    {
        GameObject prefab = FindPrefab("PF_Item_Flashlight") ?? FindPrefab("PF_Item_Lantern");
        if (prefab == null)
        {
            Log?.LogError("[Rave] could not find a flashlight/lantern prefab for glowsticks.");
            return;
        }

        int count = Mathf.Max(1, _stickCount.Value);

        // Random sample of distinct colors. Cycling by spawn order alone would give the same
        // colors every time, since spawn order is fixed.
        var colorOrder = new List<int>();
        for (int c = 0; c < RavePalette.Colors.Length; c++)
        {
            colorOrder.Add(c);
        }

        // Fisher–Yates shuffle of the palette indices; stick i takes colorOrder[i % length], so
        // with 5 colors and 8 sticks, sticks 5 to 7 repeat the first three shuffled colors.
        for (int i = colorOrder.Count - 1; i > 0; i--)
        {
            int swap = Random.Range(0, i + 1);
            (colorOrder[i], colorOrder[swap]) = (colorOrder[swap], colorOrder[i]);
        }

        bool hasPoints = TryGetTablePoints(out var stickPoints, out _);
        var chosenPoints = hasPoints ? PickPoints(stickPoints, count) : null;

        for (int i = 0; i < count; i++)
        {
            Vector3 spawnPosition;
            if (hasPoints)
            {
                // Table points are lifted 0.06 units so the item does not start inside the table.
                spawnPosition = chosenPoints[i] + Vector3.up * 0.06f;
            }
            else
            {
                // Without table points, sticks form a circle of radius 1.15 around the player:
                // with 8 sticks, one every 45 degrees.
                float angle = 2f * Mathf.PI * i / count;
                spawnPosition = basePosition + new Vector3(Mathf.Cos(angle) * 1.15f, 0f, Mathf.Sin(angle) * 1.15f);

                // Casts down from 2 units above the circle point for up to 6 units, ignoring
                // triggers, and places the stick 0.35 above whatever it hits; with no hit it
                // floats 0.6 above the player's height.
                if (Physics.Raycast(spawnPosition + Vector3.up * 2f, Vector3.down, out RaycastHit hit,
                        6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    spawnPosition = hit.point + Vector3.up * 0.35f;
                }
                else
                {
                    spawnPosition = basePosition + new Vector3(Mathf.Cos(angle) * 1.15f, 0.6f, Mathf.Sin(angle) * 1.15f);
                }
            }
            GameObject spawned = Object.Instantiate(prefab, spawnPosition, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            var held = spawned.GetComponent<HeldItem>();
            held?.ServerExemptFromSave();

            // The visual message is sent after Spawn, because Spawn gives the object its netId and
            // clients look the object up by that id in OnRaveVisual.
            NetworkServer.Spawn(spawned);
            _sticks.Add(spawned);

            byte color = (byte)colorOrder[i % colorOrder.Count];
            var identity = spawned.GetComponent<NetworkIdentity>();
            if (identity != null)
            {
                NetworkServer.SendToAll(new RaveVisualMessage { netId = identity.netId, color = color, kind = 0 });
            }

            // The host attaches its visual directly as well; if its own client also gets the
            // message, GlowstickVisual.Attach is called a second time.
            if (IsLocalHost())
            {
                GlowstickVisual.Attach(spawned, color);
            }
        }

        Log?.LogInfo($"[Rave] glowsticks spawned {(hasPoints ? "on the pizza table" : "around the player")}");
    }

    /// <summary>
    /// Server-side: spawns one party-hat necklace per palette color, so each necklace has its own
    /// color index i. Items without a HatItem are destroyed again and skipped, which leaves their
    /// color unused.
    /// </summary>
    private void SpawnHats(Vector3 basePosition)
    {
        // Use the game's own necklace prefab.
        GameObject prefab = FindPrefab("PF_Hat_Party");
        if (prefab == null)
        {
            Log?.LogError("[Rave] could not find PF_Hat_Party.");
            return;
        }

        int count = RavePalette.Colors.Length;

        // Necklaces prefer their own rave table, then fall back to the party table's points.
        bool hasSource = TryGetTablePoints(out var stickPoints, out var hatPoints);
        // Rave table points win when the clone has any; otherwise hat points, then pizza points.
        // When TryGetTablePoints succeeds, at least one of those lists has points.
        var sources = GetRaveTablePoints();
        if (sources.Count == 0)
        {
            sources = hatPoints.Count > 0 ? hatPoints : stickPoints;
        }
        var chosenPoints = hasSource && sources.Count > 0 ? PickPoints(sources, count) : null;

        for (int i = 0; i < count; i++)
        {
            Vector3 spawnPosition;
            // When TryGetTablePoints fails, necklaces go to the circle around the player even if
            // the rave table has points.
            if (hasSource)
            {
                spawnPosition = chosenPoints[i] + Vector3.up * 0.06f;
            }
            else
            {
                float angle = 2f * Mathf.PI * i / count; // symmetric with the glowsticks
                // Same 1.15 circle as the sticks but always 0.6 above the player, with no ground
                // raycast.
                spawnPosition = basePosition + new Vector3(
                    Mathf.Cos(angle) * 1.15f, 0.6f, Mathf.Sin(angle) * 1.15f);
            }
            GameObject spawned = Object.Instantiate(prefab, spawnPosition, Quaternion.identity);
            NetworkServer.Spawn(spawned);

            var hat = spawned.GetComponent<HatItem>();
            if (hat == null)
            {
                Log?.LogWarning("[Rave] spawned hat has no HatItem; skipping.");
                NetworkServer.Destroy(spawned);
                continue;
            }

            _hats.Add(hat);

            byte color = (byte)i;
            var identity = spawned.GetComponent<NetworkIdentity>();
            if (identity != null)
            {
                NetworkServer.SendToAll(new RaveVisualMessage { netId = identity.netId, color = color, kind = 1 });
            }

            if (IsLocalHost())
            {
                NecklaceVisual.Attach(spawned, color);
            }
        }

        Log?.LogInfo($"[Rave] necklaces spawned {(hasSource ? "on the separate rave table" : "around the player")}");
    }

    /// <summary>
    /// Collects world positions of every child of the cloned table, inactive ones included, whose
    /// name starts with "PizzaSpawn"; returns an empty list when there is no clone.
    /// </summary>
    private List<Vector3> GetRaveTablePoints()
    {
        var list = new List<Vector3>();
        if (_raveTable == null)
        {
            return list;
        }

        var transforms = _raveTable.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < transforms.Length; i++)
        {
            if (transforms[i] != null && transforms[i].name.StartsWith("PizzaSpawn", System.StringComparison.OrdinalIgnoreCase))
            {
                list.Add(transforms[i].position);
            }
        }

        return list;
    }

    // Up to count points from the list (shuffled). If there are more items than spots, the
    // overflow is staggered beside the spots.
    private static List<Vector3> PickPoints(List<Vector3> source, int count)
    {
        // Shuffles a copy, so the caller's list keeps its order.
        var pool = new List<Vector3>(source);
        for (int i = pool.Count - 1; i > 0; i--)
        {
            int swap = Random.Range(0, i + 1);
            (pool[i], pool[swap]) = (pool[swap], pool[i]);
        }

        // Enough spots: the first count shuffled points are distinct.
        if (pool.Count >= count)
        {
            return pool.GetRange(0, count);
        }

        // Wrap around onto the same spots, staggered slightly so the copies do not sit exactly
        // on top of each other.
        return ExpandPoints(pool, count, 0.16f);
    }

    // The party table's pizza spots and hat spots. If one of the two lists is missing, its
    // counterpart fills in. If the game has neither, the rave falls back to spawning around
    // the player.
    internal static bool TryGetTablePoints(out List<Vector3> stickPoints, out List<Vector3> hatPoints)
    {
        stickPoints = new List<Vector3>();
        hatPoints = new List<Vector3>();

        var events = FindObjectsByType<PizzaPartyEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (events.Length == 0)
        {
            return false;
        }

        var partyEvent = events[0];
        // Field-ref accessors read the private arrays directly; a changed field name makes these
        // lookups fail.
        var pizzaPointsField = AccessTools.FieldRefAccess<PizzaPartyEvent, PizzaPartyEvent.PizzaPlace[]>("pizzaPoints");
        var hatPointsField = AccessTools.FieldRefAccess<PizzaPartyEvent, Transform[]>("hatPoints");
        var places = pizzaPointsField.Invoke(partyEvent);
        var hatTransforms = hatPointsField.Invoke(partyEvent);

        if (places is not null)
        {
            for (int i = 0; i < places.Length; i++)
            {
                if (places[i].point != null)
                {
                    stickPoints.Add(places[i].point.position);
                }
            }
        }

        if (hatTransforms is not null)
        {
            for (int i = 0; i < hatTransforms.Length; i++)
            {
                if (hatTransforms[i] != null)
                {
                    hatPoints.Add(hatTransforms[i].position);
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
    /// Repeats the source points in order until count is reached, shifting each extra round along
    /// world x by offset times the round number. Example: 3 points, 7 items, offset 0.16 gives
    /// shifts of 0, 0, 0, 0.16, 0.16, 0.16, 0.32. The source must not be empty when count is above
    /// zero.
    /// </summary>
    private static List<Vector3> ExpandPoints(List<Vector3> source, int count, float offset)
    {
        var list = new List<Vector3>(count);
        for (int i = 0; i < count; i++)
        {
            Vector3 p = source[i % source.Count];
            int pass = i / source.Count;

            if (pass > 0)
            {
                p += new Vector3(offset * pass, 0f, 0f);
            }

            list.Add(p);
        }

        return list;
    }

    /// <summary>
    /// False before Awake as well as between runs.
    /// </summary>
    internal static bool IsRaving => Instance != null && Instance._active;

    /// <summary>
    /// Entry point for the game's event system; StartRave itself ignores the call when already
    /// active or not the server.
    /// </summary>
    internal static void TriggerFromEvent()
    {
        if (Instance != null)
        {
            Instance.StartRave();
        }
    }

    /// <summary>
    /// Entry point used when the event system ends the run; does nothing if no run is active.
    /// </summary>
    internal static void EndFromEvent()
    {
        if (Instance != null && Instance._active)
        {
            Instance.EndRave("event");
        }
    }

    /// <summary>
    /// Both ReturnToMenu overloads, with and without a string argument, abort before the network
    /// shuts down.
    /// </summary>
    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.ReturnToMenu), new System.Type[] { })]
    private static class ReturnToMenuPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => Instance?.AbortRave("return to menu");
    }

    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.ReturnToMenu), new System.Type[] { typeof(string) })]
    private static class ReturnToMenuErrorPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => Instance?.AbortRave("return to menu");
    }

    /// <summary>
    /// Entry point for the lab console; logs instead of starting when a run is already active.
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
    /// Finds a prefab by exact name, first among the prefabs registered with Mirror's client, then
    /// among all loaded GameObjects, including scene objects; the first match wins and null means
    /// none.
    /// </summary>
    private static GameObject FindPrefab(string name)
    {
        // Loaded prefabs known to Mirror on the client.
        foreach (var pair in NetworkClient.prefabs)
        {
            if (pair.Value != null && pair.Value.name == name)
            {
                return pair.Value;
            }
        }

        // Fallback for prefabs known only as game assets.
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

    /// <summary>
    /// On the server, networked objects with an assigned netId are destroyed through Mirror so all
    /// clients drop them; anything else is destroyed locally.
    /// </summary>
    private static void DestroyVisual(GameObject go)
    {
        var identity = go.GetComponent<NetworkIdentity>();
        if (NetworkServer.active && identity != null && identity.netId != 0)
        {
            NetworkServer.Destroy(go);
            return;
        }

        Object.Destroy(go);
    }

    /// <summary>
    /// Toggles the ScriptedEvent reason on the first PowerCutController found; with none it only
    /// logs in verbose mode.
    /// </summary>
    private void SetBlackout(bool on)
    {
        var controllers = FindObjectsByType<PowerCutController>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        if (controllers.Length > 0)
        {
            controllers[0].SetReason(PowerCutReason.ScriptedEvent, on);
        }
        else
        {
            Verbose("[Rave] no PowerCutController found");
        }
    }

    /// <summary>
    /// Client handler for every state change: 1 starts all local effects and the given track, 2
    /// crossfades to a new track, and any other value ends them.
    /// </summary>
    private void OnRaveState(RaveStateMessage message)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        if (message.state == 1)
        {
            SetBlackout(_blackout.Value);
            // The sign and cart light show is only started here, never in StartRave, and only when
            // at least one of its two options is on.
            if (_signShow.Value || _cartLights.Value)
            {
                RaveLightShow.Begin(_signShow.Value, _cartLights.Value);
            }
            RaveTentacleShow.BeginLocal();
            RaveScannerShow.BeginLocal();
            // Music starts before suppression; LoadInto reads the volume only after the clip has
            // loaded.
            StartMusic(message.track);
            EnsureTable();
            if (_bubbles.Value)
            {
                RaveBubbles.Begin(_bubbleRate.Value);
            }
            SetMusicSuppressed(true);
            RaveRadio.SetMuted(true);
        }
        else if (message.state == 2)
        {
            // Track changes crossfade; if nothing is playing yet, CrossfadeTo falls back to
            // StartMusic.
            CrossfadeTo(message.track);
        }
        else
        {
            RaveLightShow.End();
            RaveTentacleShow.End(false);
            RaveScannerShow.End();
            RaveBubbles.End();
            SetBlackout(false);
            StopMusic(true);
            SetMusicSuppressed(false);
            RaveRadio.SetMuted(false);
            ReleaseTable();
            // Drop visuals on other players' clients too; their copies can otherwise linger
            // once the host unspawns.
            SweepVisuals();
        }
    }

    // Destroys any glow visuals this client still has, necklaces first, then glowsticks.
    private static void SweepVisuals()
    {
        var necklaces = FindObjectsByType<NecklaceVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < necklaces.Length; i++)
        {
            if (necklaces[i] != null)
            {
                DestroyVisual(necklaces[i].gameObject);
            }
        }

        var visuals = FindObjectsByType<GlowstickVisual>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < visuals.Length; i++)
        {
            if (visuals[i] != null)
            {
                DestroyVisual(visuals[i].gameObject);
            }
        }
    }

    /// <summary>
    /// Attaches the glow visual to the item the server named by netId; kind 0 is a glowstick and
    /// any other kind a necklace.
    /// </summary>
    private void OnRaveVisual(RaveVisualMessage message)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        // Messages for objects this client has not spawned are logged in verbose mode and dropped.
        if (!NetworkClient.spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
        {
            Verbose($"[Rave] visual message for missing netId {message.netId}");
            return;
        }

        if (message.kind == 0)
        {
            GlowstickVisual.Attach(identity.gameObject, message.color);
        }
        else
        {
            NecklaceVisual.Attach(identity.gameObject, message.color);
        }
    }

    /// <summary>
    /// True when the server is not listening for remote clients or a local client is running, that
    /// is when this process should produce the effects itself.
    /// </summary>
    private static bool IsLocalHost() => !NetworkServer.listen || NetworkClient.active;

    /// <summary>
    /// Creates the two music sources once; later calls reuse them until they are destroyed.
    /// </summary>
    private void EnsureSources()
    {
        if (_sourceA == null) _sourceA = CreateSource("RaveMusicA");
        if (_sourceB == null) _sourceB = CreateSource("RaveMusicB");
    }

    /// <summary>
    /// Sources are children of the plugin object, looping, non-positional and silent until given a
    /// volume.
    /// </summary>
    private AudioSource CreateSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0f; // straight to the mixer, not positional
        source.volume = 0f;
        return source;
    }

    /// <summary>
    /// Hard start of a track on source A: ignores a repeat request for the same track, cuts any
    /// music without fading, and loads the clip asynchronously.
    /// </summary>
    private void StartMusic(byte track)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        // This guard also makes a second start for the same track a no-op.
        if (_requestedTrack == track)
        {
            return;
        }

        StopMusic(fade: false);
        EnsureSources();

        _requestedTrack = track;
        _activeTrack = track;
        // A is marked active at once so a crossfade arriving during the load knows which source to
        // leave alone.
        _activeSource = _sourceA;
        _musicLoad = StartCoroutine(LoadInto(_sourceA, track));
    }

    /// <summary>
    /// Waits for LoadClip; on failure, or if the source is gone, nothing plays.
    /// </summary>
    private IEnumerator LoadInto(AudioSource source, byte track)
    {
        AudioClip clip = null;
        yield return LoadClip(track, c => clip = c);
        if (clip == null || source == null)
        {
            yield break;
        }

        source.clip = clip;
        // The volume is read after the load, so a mute or slider change during loading is
        // included.
        source.volume = EffectiveMusicVolume();
        source.Play();
        _musicLoad = null;
        Log?.LogInfo($"[Rave] music playing: {TrackFiles[Mathf.Clamp(track, 0, TrackFiles.Length - 1)]}");
    }

    // Three-second smooth fade between the two loops.
    private void CrossfadeTo(byte track)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        if (_requestedTrack == track)
        {
            return;
        }

        EnsureSources();

        // Nothing playing yet (state packet raced the start): just start the pick directly.
        if (_activeSource == null || !_activeSource.isPlaying)
        {
            // Cleared so the StartMusic guard does not reject the same track number.
            _requestedTrack = -1;
            StartMusic(track);
            return;
        }

        // The next track always goes to whichever source is not playing the current one.
        AudioSource next = _activeSource == _sourceA ? _sourceB : _sourceA;

        // A newer change replaces a pending load or a running crossfade; an interrupted crossfade
        // leaves _activeSource pointing at the older source.
        if (_musicLoad != null) { StopCoroutine(_musicLoad); _musicLoad = null; }
        if (_crossfade != null) { StopCoroutine(_crossfade); _crossfade = null; }

        _requestedTrack = track;
        _activeTrack = track;
        _musicLoad = StartCoroutine(LoadCrossfade(next, track));
    }

    /// <summary>
    /// Starts the next source silently once its clip is ready, then hands over to CrossfadeRoutine.
    /// </summary>
    private IEnumerator LoadCrossfade(AudioSource next, byte track)
    {
        AudioClip clip = null;
        yield return LoadClip(track, c => clip = c);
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
    /// Linear ramp over CrossfadeSeconds, re-reading the target level each frame so slider changes
    /// apply mid-fade. Example: at 1.5 s of 3 s, u = 0.5 and both sources play at half the target.
    /// </summary>
    private IEnumerator CrossfadeRoutine(AudioSource next)
    {
        AudioSource old = _activeSource;
        float time = 0f;

        while (time < CrossfadeSeconds && next != null)
        {
            time += Time.deltaTime;
            float u = Mathf.Clamp01(time / CrossfadeSeconds);
            float target = EffectiveMusicVolume();
            next.volume = target * u;
            if (old != null)
            {
                old.volume = target * (1f - u);
            }
            yield return null;
        }

        // The old source is stopped, emptied and set back to the current level so it is ready for
        // the next handover.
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

        // Handover is complete: later changes crossfade away from this source.
        _activeSource = next;
        _activeTrack = _requestedTrack;
        _crossfade = null;
    }

    /// <summary>
    /// Cancels loading, crossfading and any earlier fade, then either fades the active source out
    /// or silences both sources at once; it also clears _requestedTrack so the same track can be
    /// started again.
    /// </summary>
    private void StopMusic(bool fade)
    {
        if (_musicLoad != null) { StopCoroutine(_musicLoad); _musicLoad = null; }
        if (_crossfade != null) { StopCoroutine(_crossfade); _crossfade = null; }
        if (_fade != null) { StopCoroutine(_fade); _fade = null; }

        _requestedTrack = -1;
        // With nothing audible there is nothing to fade, so both sources are just reset.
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
    /// Stops and empties both sources and marks that nothing is active.
    /// </summary>
    private void StopSources()
    {
        if (_sourceA != null) { _sourceA.Stop(); _sourceA.clip = null; }
        if (_sourceB != null) { _sourceB.Stop(); _sourceB.clip = null; }
        _activeTrack = -1;
        _activeSource = null;
    }

    /// <summary>
    /// Example: from volume 0.4, at 1.5 s of 3 s the source is at 0.2, and both sources are stopped
    /// when the ramp ends.
    /// </summary>
    private IEnumerator FadeOutRoutine()
    {
        AudioSource source = _activeSource;
        float start = source != null ? source.volume : 0f;
        float t = 0f;
        while (t < CrossfadeSeconds && source != null)
        {
            t += Time.deltaTime;
            source.volume = Mathf.Lerp(start, 0f, t / CrossfadeSeconds);
            yield return null;
        }

        StopSources();
        _fade = null;
    }

    // Server-only: crossfade through random picks of the loops, announcing each change.
    private IEnumerator TrackRoutine()
    {
        while (_active)
        {
            // Wait for the current loop to nearly end.
            int ti = Mathf.Clamp(_track, 0, TrackLengths.Length - 1);
            float length = TrackLengths[ti];
            // Waits the track's length minus the crossfade minus 0.2 s, at least 1 s: for a 186.9
            // s track that is 183.7 s, so the crossfade finishes before the loop would restart.
            yield return new WaitForSeconds(Mathf.Max(1f, length - CrossfadeSeconds - 0.2f));
            if (!_active)
            {
                yield break;
            }

            // Example: with 7 tracks, a roll equal to the current track is bumped by one, so 6
            // becomes 0.
            int next = Random.Range(0, TrackFiles.Length);
            if (TrackFiles.Length > 1 && next == _track)
            {
                next = (next + 1) % TrackFiles.Length;
            }
            _track = (byte)next;
            // State 2 makes every client crossfade to the new track.
            NetworkServer.SendToAll(new RaveStateMessage { state = 2, track = _track });
            if (IsLocalHost())
            {
                CrossfadeTo(_track);
            }
        }
    }

    /// <summary>
    /// Loads a track from the "audio" folder beside the dll as an Ogg Vorbis clip through a file
    /// URI. The callback runs only on success, so callers see null for a missing file, a failed
    /// request or an empty decode.
    /// </summary>
    private IEnumerator LoadClip(byte track, System.Action<AudioClip> result)
    {
        // The index is clamped, so an out-of-range track byte loads the first or last file.
        int index = Mathf.Clamp(track, 0, TrackFiles.Length - 1);
        string path = Path.Combine(PluginDirectory, "audio", TrackFiles[index]);
        if (!File.Exists(path))
        {
            Log?.LogError($"[Rave] music file missing: {path}");
            yield break;
        }

        string url = new System.Uri(Path.GetFullPath(path)).AbsoluteUri;
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Log?.LogError($"[Rave] music load failed: {request.error}");
            yield break;
        }

        AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
        if (clip == null)
        {
            Log?.LogError("[Rave] music decode failed.");
            yield break;
        }

        result?.Invoke(clip);
    }

    /// <summary>
    /// Logs only when verbose logging is configured; safe to call before the config is bound.
    /// </summary>
    private void Verbose(string message)
    {
        if (_verbose is not null && _verbose.Value)
        {
            Log?.LogInfo(message);
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes so a destroyed plugin does not receive scene-load callbacks.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
}
