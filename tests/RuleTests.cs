/*
 * Checks the rave plug-in's rules inside a lab scene. Each fact resets the lab with Lab.Fresh,
 * changes settings or private fields by reflection, and drives the plug-in through Lab.Run
 * commands or single EngineHost frames. It then reads private state back to check the result.
 * Settings are shared plug-in state, so every fact that changes one sets it back in a finally
 * block. Otherwise a leftover value would change later facts. Random picks are predicted with
 * Peek, which reseeds Unity's generator so the plug-in's next draw is the one just seen.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using WelvoLix;
using Xunit;

/// <summary>The rules the jobs rest on, each through the plug-in as the start program joins it.</summary>
public class RuleTests
{
    /// <summary>
    /// Reads RavePlugin.Instance on every use rather than keeping a reference, so each use sees the
    /// instance current at that moment.
    /// </summary>
    private static RavePlugin P => RavePlugin.Instance;

    /// <summary>
    /// Looks the field up on the object's runtime type, so private fields can be written without
    /// changing their access.
    /// </summary>
    private static void Set(object target, string field, object value) => AccessTools.Field(target.GetType(), field).SetValue(target, value);

    /// <summary>The next Random.Range(0, n) after InitState(seed), with the state put back to that seed.</summary>
    private static int Peek(int seed, int n)
    {
        // Seeds, draws once, then reseeds with the same seed. The next Random.Range(0, n) made by
        // the code under test therefore returns the value returned here.
        Random.InitState(seed);
        int value = Random.Range(0, n);
        Random.InitState(seed);
        return value;
    }

    /// <summary>
    /// Compares by the length of the difference vector, so a 1 mm error on any axis fails.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    /// <summary>
    /// Finds the station type by name in the plug-in's assembly and reads its static Clips list.
    /// </summary>
    private static List<AudioClip> StationClips() =>
        (List<AudioClip>)AccessTools.Field(typeof(RavePlugin).Assembly.GetType("WelvoLix.RaveStation"), "Clips").GetValue(null);

    /// <summary>
    /// Expected source volume is the music setting times the linear gain of db. For example, -6 dB
    /// gives 10^(-0.3) ≈ 0.501 of the setting.
    /// </summary>
    private static float Level(float db) => Lab.Setting<float>("_musicVolume").Value * Mathf.Pow(10f, db / 20f);

    [Fact]
    public void TrackChoice_NeverRepeatsAndCrossfadesCrossfadeSecondsPlus02BeforeTheEnd()
    {
        Lab.Fresh();
        var duration = Lab.Setting<float>("_duration");
        var bubbles = Lab.Setting<bool>("_bubbles");
        try
        {
            // A 400 s rave keeps the rave running until the first crossfade is reached.
            duration.Value = 400f;
            bubbles.Value = false;
            Lab.Fresh(); // again, so nothing left from an earlier test draws random numbers
            // With seven tracks, the plug-in's first draw after DANCEBREAK is the peeked value.
            // Marking that value as the last track forces the repeat rule to pick another one.
            int peeked = Peek(7, 7);
            Set(P, "_lastTrack", peeked);
            float start = Time.time;
            Lab.Run("console DANCEBREAK");
            byte opener = Lab.Get<byte>(P, "_track");
            Assert.NotEqual(peeked, opener);

            // Every track is as long as its TrackLengths entry, so the schedule below fits each one.
            List<AudioClip> clips = StationClips();
            // The clip lengths must match TrackLengths to two decimals, because the frame loop
            // below times the crossfade from TrackLengths.
            Assert.All(Enumerable.Range(0, clips.Count), i => Assert.Equal(RavePlugin.TrackLengths[i], clips[i].length, 2));
            AudioSource a = Lab.Music("RaveMusicA"), b = Lab.Music("RaveMusicB");
            // The switch is due crossfade (3 s) plus 0.2 s before the end, with a 1 s floor for
            // short tracks. For a 180 s track, the loop stops just short of 176.8 s after the
            // start.
            float until = start + Mathf.Max(1f, RavePlugin.TrackLengths[opener] - 3f - 0.2f);
            while (Time.time + Time.deltaTime < until) EngineHost.Frame();
            Assert.Equal(opener, Lab.Get<byte>(P, "_track"));
            Assert.Null(Lab.Get<Coroutine>(P, "_musicLoad"));
            Assert.False(b.isPlaying);
            Assert.Equal(System.IO.Path.GetFileNameWithoutExtension(RavePlugin.TrackFiles[opener]), a.clip.name);
            Assert.InRange(a.clip.length - a.time, 3.1f, 3.5f); // 3.2 s, less the load's frames, give or take float drift

            // Planting the peeked track as current means the plug-in's next draw equals the
            // current track, so a different result shows the repeat rule acted.
            int current = Peek(11, 7);
            Set(P, "_track", (byte)current);
            EngineHost.Frame();
            byte next = Lab.Get<byte>(P, "_track");
            Assert.NotEqual(current, next);
            Assert.NotNull(Lab.Get<Coroutine>(P, "_musicLoad"));
            // One second into the 3 s fade, B should be at about a third of full level and A at
            // about two thirds; the ranges allow for frame timing.
            EngineHost.Run(1f);
            Assert.True(b.isPlaying);
            Assert.Equal(System.IO.Path.GetFileNameWithoutExtension(RavePlugin.TrackFiles[next]), b.clip.name);
            float full = Level(-6f);
            Assert.InRange(b.volume, 0.2f * full, 0.4f * full);
            Assert.InRange(a.volume, 0.6f * full, 0.8f * full);
            // 1 s plus 2.5 s passes the 3 s fade, so A has stopped and B holds the full level
            // exactly.
            EngineHost.Run(2.5f);
            Assert.False(a.isPlaying);
            Assert.Equal(full, b.volume, 4);
        }
        finally
        {
            // Puts back the values the other facts expect.
            duration.Value = 40f;
            bubbles.Value = true;
        }
    }

    [Fact]
    public void TablePoints_FillFromEachOther_StaggerTheOverflow_FallBackToTheRing()
    {
        Lab.Fresh();
        var count = Lab.Setting<int>("_stickCount");
        try
        {
            // No pizza points: the sticks take the hat points.
            count.Value = 2;
            var party = Lab.One<PizzaPartyEvent>();
            // Sticks sit 0.06 above each spawn transform, so the expected spots include the same
            // lift.
            Vector3[] hatSpots = Lab.Get<Transform[]>(party, "hatPoints").Select(t => t.position + Vector3.up * 0.06f).ToArray();
            Set(party, "pizzaPoints", new PizzaPartyEvent.PizzaPlace[0]);
            Lab.Run("console DANCEBREAK");
            var sticks = Lab.Get<List<GameObject>>(P, "_sticks");
            Assert.Equal(2, sticks.Count);
            // Two sticks on two hat points: each point must be taken by exactly one stick.
            foreach (Vector3 spot in hatSpots) Assert.Single(sticks, s => (s.transform.position - spot).magnitude < 1e-3f);

            // 13 sticks on 6 spots: passes 1 and 2 shift along world x by 0.16 and 0.32. No hat
            // points (and no spawn markers on the cloned rave table): the necklaces take the pizza points.
            count.Value = 13;
            // Rebuilds the scene so the new stick count and a clean party event are in use.
            Lab.Fresh();
            party = Lab.One<PizzaPartyEvent>();
            PizzaPartyEvent.PizzaPlace[] places = Lab.Get<PizzaPartyEvent.PizzaPlace[]>(party, "pizzaPoints");
            foreach (var place in places) place.point.name = "Spot";
            Set(party, "hatPoints", new Transform[0]);
            Vector3[] spots = places.Select(p => p.point.position + Vector3.up * 0.06f).ToArray();
            Lab.Run("console DANCEBREAK");
            sticks = Lab.Get<List<GameObject>>(P, "_sticks");
            Assert.Equal(13, sticks.Count);
            // The first six sticks must land on six distinct pizza spots, one each.
            Assert.Equal(6, sticks.Take(6).Select(s => spots.Single(p => (p - s.transform.position).magnitude < 1e-3f)).Distinct().Count());
            for (int i = 6; i < 13; i++)
                Near(sticks[i % 6].transform.position + new Vector3(0.16f * (i / 6), 0f, 0f), sticks[i].transform.position);
            var hats = Lab.Get<List<HatItem>>(P, "_hats");
            // Necklaces also fall back to the pizza points, one per spot.
            Assert.Equal(6, hats.Take(6).Select(h => spots.Single(p => (p - h.transform.position).magnitude < 1e-3f)).Distinct().Count());

            // No points at all: a ring of radius 1.15 around the player, dropped onto the floor.
            count.Value = 5;
            Lab.Fresh();
            party = Lab.One<PizzaPartyEvent>();
            Set(party, "pizzaPoints", new PizzaPartyEvent.PizzaPlace[0]);
            Set(party, "hatPoints", new Transform[0]);
            string log = Lab.Run("console DANCEBREAK");
            Assert.Contains("glowsticks spawned around the player", log);
            Vector3 player = Lab.One<PlayerController>().transform.position;
            sticks = Lab.Get<List<GameObject>>(P, "_sticks");
            for (int i = 0; i < 5; i++)
            {
                // Sticks are spaced evenly by angle. For example, i = 1 is at 72°, about 0.355
                // along x and 1.094 along z from the player, at height 0.35.
                float angle = 2f * Mathf.PI * i / 5;
                Near(new Vector3(player.x + Mathf.Cos(angle) * 1.15f, 0.35f, player.z + Mathf.Sin(angle) * 1.15f), sticks[i].transform.position);
            }
        }
        finally
        {
            // Five is the count the other facts expect.
            count.Value = 5;
        }
    }

    [Fact]
    public void MusicLevel_UsesTheSavedLevelWhileMuted_TakesSliderMoves_RestoresTheSavedLevel()
    {
        Lab.Fresh();
        var duration = Lab.Setting<float>("_duration");
        try
        {
            duration.Value = 3f;
            AudioMixer mixer = Lab.Get<AudioMixer>(Lab.One<SettingsManager>(), "mixer");
            // Master at -4 dB must carry into the rave sources, since the music group itself is
            // muted.
            mixer.SetFloat("MasterVolume", -4f);
            Lab.Run("console DANCEBREAK", "wait 0.5");
            AudioSource a = Lab.Music("RaveMusicA");
            // During the rave the mixer's music group is held at -79.5 dB. The saved -6 dB level
            // plus the -4 dB master is applied on the source instead.
            Assert.Equal(-79.5f, Lab.MixerDb("MusicVolume"));
            Assert.Equal(Level(-6f - 4f), a.volume, 4);

            // A slider move during the rave changes only the source volume, to -12 + -4 dB; the
            // mixer stays muted.
            Assert.Contains("music volume changed", Lab.Run("slider -12", "wait 0.5"));
            Assert.Equal(-79.5f, Lab.MixerDb("MusicVolume"));
            Assert.Equal(Level(-12f - 4f), a.volume, 4);
            Lab.Run("wait 3");
            Assert.False(Lab.Raving);
            // Once the 3 s rave is over, the mixer takes the level last set by the slider, not the
            // one in force at the start.
            Assert.Equal(-12f, Lab.MixerDb("MusicVolume"));
        }
        finally
        {
            duration.Value = 40f;
        }
    }

    [Fact]
    public void RaveEvent_RegisteredOnce_NotPast32_BlockedWhileRaving_EndsAfterTheRave()
    {
        Lab.Fresh();
        var duration = Lab.Setting<float>("_duration");
        try
        {
            duration.Value = 2f;
            EventDirector director = EventDirector.instance;
            // Running Awake a second time must not register a second RaveEvent; Single fails on
            // zero or two.
            AccessTools.Method(typeof(EventDirector), "Awake").Invoke(director, null);
            RaveEvent rave = Assert.Single(Lab.Get<WorldEvent[]>(director, "events").OfType<RaveEvent>());

            Lab.Run("console DANCEBREAK");
            // A second start through the event path is refused while the console rave runs.
            Assert.Contains("event Rave cannot run now", Lab.Run("event Rave"));
            // 2.5 s outlasts the 2 s rave, so the event is free again.
            Lab.Run("wait 2.5");
            Assert.False(Lab.Raving);

            Assert.Contains("event Rave started", Lab.Run("event Rave"));
            Assert.True(Lab.Raving);
            Lab.Run("wait 2.5");
            Assert.False(Lab.Raving);
            Assert.False(rave.IsRunning);
            // After the rave, the event must be neither running nor left in the director's running
            // list.
            Assert.DoesNotContain(rave, director.Running);

            var fullObject = new GameObject("FullDirector");
            // Kept inactive so that Awake runs only on activation, after the 32 events below are
            // in place.
            fullObject.SetActive(false);
            EventDirector full = fullObject.AddComponent<EventDirector>();
            // Alternates the same two event instances to fill the list to 32 without creating new
            // events.
            WorldEvent[] others = Enumerable.Range(0, 32).Select(i => (WorldEvent)(i % 2 == 0 ? Lab.One<TentacleEvent>() : Lab.One<PizzaPartyEvent>())).ToArray();
            Set(full, "events", others);
            string log = Lab.Capture(() => fullObject.SetActive(true));
            Assert.Same(full, EventDirector.instance);
            Assert.Contains("event list is full", log);
            Assert.Equal(32, Lab.Get<WorldEvent[]>(full, "events").Length);
            // A full list must be logged and left at 32 entries rather than grown to hold the
            // rave.
            Assert.DoesNotContain(Lab.Get<WorldEvent[]>(full, "events"), e => e is RaveEvent);
        }
        finally
        {
            duration.Value = 40f;
        }
    }

    [Fact]
    public void DanceBreak_MatchesTheTrimmedCommandInAnyCaseOnly()
    {
        Lab.Fresh();
        ConsoleApp console = Lab.One<ConsoleApp>();
        // A null command prints an empty echo and an empty unknown-command line instead of
        // throwing.
        console.ServerRun(null);
        // A longer word that starts with the command is rejected, so matching is on the whole
        // command.
        console.ServerRun("DANCEBREAKS");
        Assert.False(Lab.Raving);
        Assert.Equal(new[] { "FACS> ", "Unknown command: ", "FACS> DANCEBREAKS", "Unknown command: DANCEBREAKS" }, console.Lines);
        // Spaces around the word and lower case still match.
        console.ServerRun(" dancebreak ");
        Assert.True(Lab.Raving);
        Assert.Equal(new[] { "FACS>  dancebreak ", "DANCE BREAK AUTHORIZED. Lights down, glowsticks out." }, console.Lines.Skip(4));
        EngineHost.Frame(); // the start message is read in this lab, not the next test's
    }

    [Fact]
    public void Messages_DropUnknownVisuals_State2Crossfades_OtherStatesEndTheClientSide()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        int sticks = Lab.All<GlowstickVisual>().Length, necklaces = Lab.All<NecklaceVisual>().Length;
        string log = Lab.Capture(() =>
        {
            // Unknown net ids must be dropped without an error log and without new glowstick or
            // necklace visuals.
            NetworkServer.SendToAll(new RaveVisualMessage { netId = 4242, color = 1, kind = 0 });
            NetworkServer.SendToAll(new RaveVisualMessage { netId = 4243, color = 2, kind = 1 });
            EngineHost.Frame();
        });
        Assert.DoesNotContain("Error", log);
        Assert.Equal(sticks, Lab.All<GlowstickVisual>().Length);
        Assert.Equal(necklaces, Lab.All<NecklaceVisual>().Length);

        AudioSource a = Lab.Music("RaveMusicA"), b = Lab.Music("RaveMusicB");
        // Adding one modulo the track count always gives a track other than the current one; from
        // the last track it wraps to 0.
        byte next = (byte)((Lab.Get<byte>(P, "_track") + 1) % RavePlugin.TrackFiles.Length);
        // State 2 makes the client crossfade to the given track, so B rises while A fades.
        NetworkServer.SendToAll(new RaveStateMessage { state = 2, track = next });
        Lab.Run("wait 0.5");
        Assert.True(b.isPlaying);
        Assert.Equal(System.IO.Path.GetFileNameWithoutExtension(RavePlugin.TrackFiles[next]), b.clip.name);
        Assert.True(a.volume > b.volume && b.volume > 0f);
        Lab.Run("wait 3");
        Assert.False(a.isPlaying);

        Assert.NotEmpty(Lab.All<RaveSignShow>());
        Assert.NotEmpty(Lab.All<CartPoliceBar>());
        Assert.NotEmpty(Lab.All<TipGlow>());
        // Any state other than 2 (here 7) ends the client side: sign shows, police bars and tip
        // glows are gone within one frame.
        NetworkServer.SendToAll(new RaveStateMessage { state = 7, track = next });
        EngineHost.Frame();
        Assert.Empty(Lab.All<RaveSignShow>());
        Assert.Empty(Lab.All<CartPoliceBar>());
        Assert.Empty(Lab.All<TipGlow>());
        float before = b.volume;
        Lab.Run("wait 1");
        // The music fades rather than stopping. After 1 s it is below its earlier level but still
        // audible, and it has stopped 3.1 s after state 7.
        Assert.InRange(b.volume, 0.01f, before - 0.01f);
        Lab.Run("wait 2.1");
        Assert.False(b.isPlaying);
    }

    [Fact]
    public void RaveStation_PlayheadFollowsGameTime_StationCountAndClampWidened_ButtonsWrap()
    {
        double origin = GameTime.Start;
        try
        {
            Lab.Fresh();
            Lab.Run("wait 1");
            List<AudioClip> clips = StationClips();
            Assert.Equal(RavePlugin.TrackFiles.Length, clips.Count);
            Radio radio = Lab.Radio;
            Assert.Contains("radio: station 4 RAVE", Lab.Run("radio set 4"));

            // The playhead is GameTime.Start plus Time.time, wrapped by the summed clip lengths.
            // Here that gives -10, which wraps into the last clip.
            GameTime.Start = -10.0 - Time.time;
            Assert.Equal(clips[^1].length - 10.0, radio.Playhead, 3); // total - 10 lands 10 s before the loop's end
            Assert.Same(clips[^1], radio.Current.clip);
            // This sum is clips[0].length + 5, which lands 5 s into the second clip.
            GameTime.Start = clips[0].length + 5.0 - Time.time;
            Assert.Equal(5.0, radio.Playhead, 3);
            Assert.Same(clips[1], radio.Current.clip);

            GameObject[] buttons = Lab.Get<GameObject[]>(radio, "buttons");
            Assert.Equal(new[] { true, false, false, false }, buttons.Select(x => x.activeSelf));

            // Station 5 is out of range, so the radio stays on the top station, 4.
            Lab.Run("radio set 5");
            Assert.Equal(4, radio.Station);
            // Starting on 4, each use steps up by one and wraps from 4 to 0, so five stations are
            // reachable by the button.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, 0 }, Enumerable.Range(0, 6).Select(_ => { Lab.Run("radio use"); return radio.Station; }));
            // From station 0, loading 9 clamps to the top station 4.
            Lab.Run("radio load 9");
            Assert.Equal(4, radio.Station);
        }
        finally
        {
            GameTime.Start = origin;
        }
    }

    [Fact]
    public void Bubbles_RateClampedTo80_ZeroDisables()
    {
        Lab.Fresh();
        var rate = Lab.Setting<int>("_bubbleRate");
        try
        {
            // A rate of 200 is clamped to 80 on entry.
            RaveBubbles.Begin(200);
            Assert.Equal(80f, RaveBubbles.Rate);
            Assert.Equal(2000, Lab.All<ParticleSystem>().Single(p => p.name == "RaveBubbles").main.maxParticles);
            RaveBubbles.End();
            // One frame lets the destroyed bubble system go before the search.
            EngineHost.Frame();
            Assert.DoesNotContain(Lab.All<ParticleSystem>(), p => p.name == "RaveBubbles");

            rate.Value = 0;
            // A zero rate lets the rave start but logs that bubbles are off.
            Assert.Contains("bubbles disabled by BubbleRate", Lab.Run("console DANCEBREAK"));
        }
        finally
        {
            // Twenty is the rate the other facts expect.
            rate.Value = 20;
        }
    }

    [Fact]
    public void PoliceBar_CyclesRedDarkBlueDark_RestoresTheOriginal_SignsGroupByHalfMetre()
    {
        Lab.Fresh();
        MeshRenderer roof = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "GolfCart").GetComponentInChildren<MeshRenderer>(true);
        MeshRenderer ghost = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "GolfCartPreview").GetComponentInChildren<MeshRenderer>(true);
        // Slot 1 of the cart roof holds the bar's material, which the rave swaps for its own copy.
        Material original = roof.sharedMaterials[1];
        Lab.Run("event Rave", "wait 1");
        Material copy = roof.sharedMaterials[1];
        Assert.NotSame(original, copy);
        // Red and blue are scaled into HDR intensities, while dark is left unscaled.
        Color red = new Color(1f, 0.02f, 0.02f) * 20f, blue = new Color(0.03f, 0.12f, 1f) * 36f, dark = new Color(0.02f, 0.02f, 0.02f);
        for (int i = 0; i < 20; i++)
        {
            EngineHost.Frame();
            // The bar cycles once per second. For example, Time.time 3.45 gives t = 0.45, which
            // falls in the dark gap between red and blue.
            float t = Mathf.Repeat(Time.time, 1f);
            Assert.Equal(t < 0.42f ? red : t < 0.5f ? dark : t < 0.92f ? blue : dark, copy.GetColor("_OnColor"));
            // The preview cart must keep the shared original material throughout.
            Assert.Same(original, ghost.sharedMaterials[1]);
        }

        var groups = (System.Collections.IList)AccessTools.Field(typeof(RaveSignShow), "_groups").GetValue(Lab.One<RaveSignShow>());
        var centres = groups.Cast<object>().Select(g => Lab.Get<Vector3>(g, "Center")).ToArray();
        // Signs are grouped when they lie within half a metre of each other, so the scene's signs
        // fall into three groups with these centres.
        Assert.Equal(3, centres.Length);
        Near(new Vector3(-5.95f, 4f, 24.8f), centres[0]);
        Near(new Vector3(0f, 4f, 24.8f), centres[1]);
        Near(new Vector3(6.1f, 4f, 24.8f), centres[2]);

        // F9 ends the rave; 0.05 s lets the copied material be destroyed.
        Lab.Run("key F9", "wait 0.05");
        Assert.False(Lab.Raving);
        Assert.Same(original, roof.sharedMaterials[1]);
        Assert.Same(original, ghost.sharedMaterials[1]);
        // A destroyed Unity object compares false, so this checks the copy was destroyed, not just
        // detached.
        Assert.False(copy);
    }

    [Fact]
    public void TestHotkeys_F10OffTheServerOnlyWarns()
    {
        try
        {
            Lab.Fresh();
            // Stopping the host leaves this process without a server, which F10 needs.
            NetworkServer.StopHost();
            EngineHost.Frame();
            string log = Lab.Run("key F10");
            Assert.Contains("F10 only works on the host/server.", log);
            Assert.False(Lab.Raving);
        }
        finally
        {
            // Restarts the host and rebuilds the lab so later facts run with a server again.
            NetworkServer.StartHost();
            Lab.Fresh();
        }
    }
}
