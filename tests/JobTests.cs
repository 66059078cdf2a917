/*
 * Checks the rave mod end to end by driving the game through text commands and then inspecting
 * both the returned output and the objects left in the scene. Most tests call Lab.Fresh first,
 * then issue commands with Lab.Run, whose output string carries the log and console lines. Some
 * tests read private fields by name through Lab.Get. Lab.Host is used instead when a test needs
 * different options or config text, and its script is a newline-separated list of the same
 * commands. The checks lean on fixed counts that come from that setup: 5 glowsticks from the
 * edited config, 8 necklaces, 4 tentacles and 5 exit signs.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mirror;
using UnityEngine;
using WelvoLix;
using Xunit;

/// <summary>One short test a job of ../shared/JOBS.md, through the start program's commands.</summary>
public class JobTests
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, which lets tests find the PartyTable
    /// after it has been switched off. Single throws on no match and on duplicate names, so each
    /// name used here must be unique in the scene.
    /// </summary>
    private static GameObject Named(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == name);

    /// <summary>
    /// The true argument also searches inactive children, and the first MeshRenderer found is taken
    /// as the cart's roof bar, whose material slot 1 the tests treat as the bulb.
    /// </summary>
    private static MeshRenderer RoofBar(string cart) => Named(cart).GetComponentInChildren<MeshRenderer>(true);

    [Fact]
    public void J1_LoadBindsTheSettingsAppliesThePatchesAndHooksTheRadio()
    {
        Lab.Fresh();
        Assert.Contains("Rave loaded.", Lab.LoadLog);
        Assert.Contains("radio station hook installed (standalone)", Lab.LoadLog);
        string cfg = File.ReadAllText(Lab.ConfigPath);
        foreach (string key in new[] { "DurationSeconds", "Glowsticks", "Blackout", "MusicVolume", "ThrowMultiplier", "GlowTrails", "TrailThickness", "SignLightShow", "CartPoliceLights", "Bubbles", "BubbleRate", "VerboseLogging", "EnableTestHotkeys", "RaveStation" })
            Assert.Contains(key + " = ", cfg);
        // The patch owners on ServerRun must include the plugin's Guid, which proves the Harmony
        // patches were applied under the plugin's own id.
        Assert.Contains(RavePlugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(ConsoleApp), "ServerRun")).Owners);
        Lab.Run("console DANCEBREAK");
        Assert.Equal(5, Lab.All<GlowstickVisual>().Length); // the edited Glowsticks = 5
        // A second host that only turns RaveStation off still loads the mod, but installs no radio
        // hook, so setting station 4 leaves the radio on station 0.
        string without = Lab.Host("", "[Radio]\nRaveStation = false\n", "radio set 4\n");
        Assert.Contains("Rave loaded.", without);
        Assert.DoesNotContain("radio station hook", without);
        Assert.Contains("radio: station 0 RADIO_1", without); // no fifth station to set
    }

    [Fact]
    public void J2_DanceBreakStartsTheRaveOnceAndLeavesOtherCommandsToTheGame()
    {
        Lab.Fresh();
        // The command is typed in lower case and still matches, and the echo keeps the typed case.
        string first = Lab.Run("console dancebreak");
        Assert.Contains("console: FACS> dancebreak", first);
        Assert.Contains("console: DANCE BREAK AUTHORIZED. Lights down, glowsticks out.", first);
        Assert.True(Lab.Raving);
        Assert.Contains("[Rave] dance break already active.", Lab.Run("console DANCEBREAK"));
        // An unknown command such as STATUS must still reach the game's own handler and produce
        // its usual error.
        Assert.Contains("console: Unknown command: STATUS", Lab.Run("console STATUS"));
    }

    [Fact]
    public void J3_HelpListsDanceBreakAfterTheGamesOwnHelp()
    {
        Lab.Fresh();
        string help = Lab.Run("console HELP");
        Assert.Contains("console: HELP  List the commands.", help);
        // EndsWith after Trim requires the DANCEBREAK entry to be the last line, so it comes after
        // every line of the game's own help.
        Assert.EndsWith("console: DANCEBREAK  Start a dance break.", help.Trim());
    }

    [Fact]
    public void J4_TheRotationRunsTheRaveEventAndTheDirectorEndsIt()
    {
        Lab.Fresh();
        // Exactly one RaveEvent must be registered among the director's events, which rules out a
        // duplicate registration.
        RaveEvent rave = Assert.Single(Lab.Get<WorldEvent[]>(EventDirector.instance, "events").OfType<RaveEvent>());
        Assert.Equal("Rave", rave.Id);
        Assert.Equal(3, Lab.Get<int>(rave, "cooldownDays"));
        Assert.Contains("event Rave started", Lab.Run("event Rave"));
        Assert.True(Lab.Raving);
        EventDirector.instance.ServerEnd(rave);
        Assert.False(Lab.Raving);
    }

    [Fact]
    public void J5_F10RunsTheRaveThroughTheDirectorAndF9EndsIt()
    {
        Lab.Fresh();
        Assert.Contains("F10 test path: event=True director=True", Lab.Run("key F10"));
        Assert.True(Lab.Raving);
        Assert.Contains(EventDirector.instance.Running, e => e is RaveEvent);
        Assert.Contains("already running; F9 ends it.", Lab.Run("key F10"));
        Lab.Run("key F9");
        Assert.False(Lab.Raving);
        // F9 must also end a rave that was started from the console, not only one that F10
        // started.
        Lab.Run("console DANCEBREAK", "wait 2", "key F9");
        Assert.False(Lab.Raving);
    }

    [Fact]
    public void J6_TheRaveDressesTheLabAndEndsAfterItsDuration()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        Assert.Contains(PowerCutReason.ScriptedEvent, Lab.One<PowerCutController>().Reasons);
        Transform table = Named("PartyTable").transform;
        Assert.True(table.gameObject.activeSelf);
        // The glow table must sit exactly 2.15 × 2 = 4.3 units in front of the PartyTable along
        // its forward axis.
        Assert.True(table.position + table.forward * (2.15f * 2f) == Named("Rave Glow Table").transform.position);
        // Each stick should rest 0.06 above one of the table's PizzaSpawn points; those lifted
        // positions are collected so that every stick can be matched to one.
        Vector3[] spots = table.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("PizzaSpawn")).Select(t => t.position + Vector3.up * 0.06f).ToArray();
        GlowstickVisual[] sticks = Lab.All<GlowstickVisual>();
        Assert.Equal(5, sticks.Select(s => s.DisplayName).Distinct().Count());
        Assert.All(sticks, s => Assert.Contains(spots, p => p == s.transform.position));
        // A netId of 0 would mean the stick was never spawned over the network, so every glowstick
        // and necklace must have a non-zero id.
        Assert.All(sticks, s => Assert.NotEqual(0u, s.GetComponent<NetworkIdentity>().netId));
        Assert.Equal(8, Lab.All<NecklaceVisual>().Count(n => n.GetComponent<NetworkIdentity>().netId != 0));
        TentacleEvent tentacles = Lab.One<TentacleEvent>();
        Assert.True(tentacles.IsRunning && !tentacles.Aggressive && !tentacles.GrabEnabled);
        Assert.True(ScannerRig.instance.Azimuth > 0f);
        Assert.True(Lab.One<ParticleSystem>().particleCount > 0);
        Lab.Run("wait 40");
        Assert.False(Lab.Raving);
    }

    [Fact]
    public void J7_MusicPlaysAtTheGamesLevelFollowsTheSliderAndFadesOut()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        AudioSource music = Lab.Music("RaveMusicA");
        Assert.True(music.isPlaying);
        Assert.Contains(music.clip.name + ".ogg", RavePlugin.TrackFiles);
        // The volume scales 0.65 by the game's music level turned from dB to linear. At −6 dB that
        // is 0.65 × 10^(−6/20) ≈ 0.65 × 0.501 ≈ 0.326, and at −12 dB below it comes to about
        // 0.163.
        Assert.Equal(0.65f * Mathf.Pow(10f, -6f / 20f), music.volume, 3);
        // While the rave plays, the mixer's MusicVolume is pulled down to −79.5 dB. After the fade
        // it must return to whatever the slider was last set to, which is −12 here, not the
        // starting −6.
        Assert.Equal(-79.5f, Lab.MixerDb("MusicVolume"));
        Lab.Run("slider -12", "wait 1");
        Assert.Equal(0.65f * Mathf.Pow(10f, -12f / 20f), music.volume, 3);
        Lab.Run("wait 40");
        Assert.False(Lab.Raving);
        Assert.True(music.isPlaying); // fading
        Lab.Run("wait 4");
        Assert.False(music.isPlaying);
        Assert.Equal(-12f, Lab.MixerDb("MusicVolume"));
    }

    [Fact]
    public void J8_TheEndClearsEverythingTheRavePutOut()
    {
        Lab.Fresh();
        Lab.Run("key F10", "wait 1", "wear");
        PlayerHatWearer wearer = Lab.One<PlayerHatWearer>();
        HatItem worn = wearer.ServerWornHat;
        Assert.NotNull(worn);
        Material bulb = RoofBar("GolfCartPreview").sharedMaterials[1];
        Lab.Run("key F9", "wait 4");
        Assert.False(Lab.Raving);
        Assert.Empty(Lab.All<GlowstickVisual>());
        Assert.Empty(Lab.All<HatItem>());
        // `worn == null` uses Unity's Object equality, which reports a destroyed object as null,
        // so this proves the worn hat itself was destroyed and not just taken off.
        Assert.True(worn == null && wearer.ServerWornHat == null);
        Assert.Empty(Lab.One<PowerCutController>().Reasons);
        Assert.False(Named("PartyTable").activeSelf);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "Rave Glow Table");
        // After the end, the real cart must again share the exact bulb material that the untouched
        // preview cart kept, so the copy made for the light show is gone.
        Assert.Same(bulb, RoofBar("GolfCart").sharedMaterials[1]);
        Assert.Empty(Lab.All<TipGlow>());
        Assert.Equal(0.8f, Lab.Radio.Source.volume);
        Assert.Equal(-6f, Lab.MixerDb("MusicVolume"));
        Assert.False(Lab.Music("RaveMusicA").isPlaying || Lab.Music("RaveMusicB").isPlaying);
    }

    [Fact]
    public void J9_ASceneLoadAbortsWithoutNetworkDestroysAndTheNextRaveStartsClean()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        uint[] ids = Lab.All<GlowstickVisual>().Select(s => s.GetComponent<NetworkIdentity>().netId).ToArray();
        Assert.Contains("[Rave] aborted (scene Other).", Lab.Run("scene Other"));
        Assert.False(Lab.Raving);
        // The glowstick ids stay in NetworkClient.spawned, which shows that an abort on scene
        // change leaves network objects alone and does not destroy them.
        Assert.All(ids, id => Assert.True(NetworkClient.spawned.ContainsKey(id)));
        Assert.False(Lab.Music("RaveMusicA").isPlaying);
        Lab.Fresh();
        // Once the lab is reset, a new rave must again put out the full 5 glowsticks and 8
        // necklaces, with nothing left over from the aborted one.
        Assert.Contains("[Rave] started: 5 glowstick(s), 8 necklace(s)", Lab.Run("console DANCEBREAK"));
        Assert.Contains("[Rave] aborted (return to menu).", Lab.Run("menu"));
        Assert.False(Lab.Raving);
    }

    [Fact]
    public void J10_MessagesRoundTripByteForByteAndReachTheClientHandlers()
    {
        Lab.Fresh();
        var writer = new NetworkWriter();
        Writer<RaveStateMessage>.write(writer, new RaveStateMessage { state = 2, track = 5 });
        Writer<RaveVisualMessage>.write(writer, new RaveVisualMessage { netId = 0x01020304, color = 6, kind = 1 });
        // The expected bytes show the wire layout. state, track, color and kind take one byte
        // each, and netId takes four bytes low byte first. So 0x01020304 is written as 4, 3, 2, 1,
        // giving 2, 5 | 4, 3, 2, 1 | 6, 1.
        Assert.Equal(new byte[] { 2, 5, 4, 3, 2, 1, 6, 1 }, writer.ToArray());
        var reader = new NetworkReader(writer.ToArray());
        Assert.Equal(new RaveStateMessage { state = 2, track = 5 }, Reader<RaveStateMessage>.read(reader));
        Assert.Equal(new RaveVisualMessage { netId = 0x01020304, color = 6, kind = 1 }, Reader<RaveVisualMessage>.read(reader));

        GameObject flashlight = Lab.One<Flashlight>().gameObject;
        NetworkServer.Spawn(flashlight);
        NetworkServer.SendToAll(new RaveVisualMessage { netId = flashlight.GetComponent<NetworkIdentity>().netId, color = 2, kind = 0 });
        // The message is only handled on a later frame. The component must be absent straight
        // after sending and present after the 0.05 s wait.
        Assert.Null(flashlight.GetComponent<GlowstickVisual>());
        Lab.Run("wait 0.05");
        Assert.Equal("Lime Glowstick", flashlight.GetComponent<GlowstickVisual>().DisplayName);
        // A colour past the palette shows its last colour, on a stick and on a necklace.
        GameObject[] far = { new GameObject("Stick"), new GameObject("Necklace") };
        for (byte kind = 0; kind < 2; kind++)
        {
            NetworkServer.Spawn(far[kind].AddComponent<NetworkIdentity>().gameObject);
            // Colour 200 lies past the end of the palette. Kind 0 asks for a stick and kind 1 for
            // a necklace, and both must fall back to the last palette colour.
            NetworkServer.SendToAll(new RaveVisualMessage { netId = far[kind].GetComponent<NetworkIdentity>().netId, color = 200, kind = kind });
        }
        Lab.Run("wait 0.05");
        Assert.Equal("Violet Glowstick", far[0].GetComponent<GlowstickVisual>().DisplayName);
        Assert.Equal(RavePalette.Colors[^1], far[1].GetComponentInChildren<Light>(true).color);
    }

    [Fact]
    public void J11_RadiosStaySilentWhileRavingAndComeBackAfter()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        Assert.Equal(0f, Lab.Radio.Source.volume);
        // A station change makes the game apply its radio volume again, so this checks that the
        // silence survives that second write.
        Lab.Run("radio use"); // the game re-applies its volume on a station change
        Assert.Equal(0f, Lab.Radio.Source.volume);
        Lab.Run("wait 40");
        Assert.Equal(0.8f, Lab.Radio.Source.volume);
    }

    [Fact]
    public void J12_GlowsticksAreNamedIconedThrownHardAndNotUsable()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        string items = Lab.Run("items");
        // The \1 backreference ties the icon suffix to the colour word, so each glowstick's icon
        // must be named after its own colour. The drop value of 3.00, against the flashlight's
        // 1.00, is the harder throw.
        Assert.Matches(@"item: (\w+) Glowstick \| icon GlowstickIcon_\1 \| drop \(3\.00, 0\.00, 0\.00\) \| prompts \[\]", items);
        Assert.Contains("item: Flashlight | icon Icon_PF_Item_Flashlight | drop (1.00, 0.00, 0.00) | prompts [[E] Toggle light]", items);
        string use = Lab.Run("use");
        Assert.Contains("use: Flashlight | 1 light(s) changed", use);
        // All five glowsticks must report 0 lights changed when used, while the flashlight changes
        // 1, so the sticks cannot be switched like a torch.
        Assert.Equal(5, use.Split('\n').Count(l => l.Contains(" Glowstick | 0 light(s) changed")));
        GlowstickVisual stick = Lab.All<GlowstickVisual>()[0];
        Assert.Equal(64, stick.Icon.texture.width);
        string[] parts = stick.GetComponentsInChildren<Transform>(true).Select(t => t.name).ToArray();
        // Only the named parts are kept, in hierarchy order, so the check fixes both how many
        // there are and their order: a tube, two caps, a loop and the light.
        Assert.Equal(new[] { "Tube", "Cap", "Cap", "Loop", "GlowLight" }, parts.Where(n => n is "Tube" or "Cap" or "Loop" or "GlowLight"));
        TrailRenderer[] trails = stick.GetComponentsInChildren<TrailRenderer>(true);
        Assert.Equal(7, trails.Length);
        Assert.All(trails, t => Assert.Equal(0.09f, t.startWidth));
    }

    [Fact]
    public void J13_EachNecklaceGlowsInItsPaletteColour()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        var colours = Lab.All<NecklaceVisual>().Select(n =>
        {
            Light light = n.GetComponentsInChildren<Light>(true).Single(l => l.enabled);
            MeshRenderer ring = n.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.enabled);
            Assert.Equal("RaveTorus", ring.GetComponent<MeshFilter>().sharedMesh.name);
            // The ring's emission colour must be exactly three times its light colour.
            Assert.Equal(light.color * 3f, ring.sharedMaterial.GetColor("_EmissionColor"));
            return light.color;
        });
        // Both lists are sorted by their text form so they can be compared as sets. Every palette
        // colour must appear on exactly one of the 8 necklaces, so the palette itself has 8
        // colours.
        Assert.Equal(RavePalette.Colors.OrderBy(c => c.ToString()), colours.OrderBy(c => c.ToString()));
        // The ring's triangles face the way its normals point, outwards.
        Mesh mesh = Lab.All<MeshFilter>().First(f => f.sharedMesh != null && f.sharedMesh.name == "RaveTorus").sharedMesh;
        Vector3[] v = mesh.vertices, n = mesh.normals;
        int[] t = mesh.triangles;
        for (int i = 0; i < t.Length; i += 3)
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]]) > 0f);
    }

    [Fact]
    public void J14_SignsChaseInGroupsAndGetTheirOwnEmissionBack()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        Assert.Equal(3, Lab.Get<IList>(Lab.One<RaveSignShow>(), "_groups").Count);
        MeshRenderer[] signs = Lab.All<MeshRenderer>().Where(r => r.sharedMaterial != null && r.sharedMaterial.name == "EmissiveSign_Exit").ToArray();
        Assert.Equal(5, signs.Length);
        Assert.All(signs, r => Assert.True(r.HasPropertyBlock()));
        Lab.Run("wait 40");
        Assert.All(signs, r => Assert.False(r.HasPropertyBlock()));
    }

    [Fact]
    public void J15_TheCartsFlashPoliceLightsOnCopiesOfTheirBulbs()
    {
        Lab.Fresh();
        Material bulb = RoofBar("GolfCart").sharedMaterials[1];
        Lab.Run("console DANCEBREAK", "wait 1");
        Material copy = RoofBar("GolfCart").sharedMaterials[1];
        Assert.Equal("FlashBulb (RavePolice)", copy.name);
        Assert.Same(bulb, RoofBar("GolfCartPreview").sharedMaterials[1]);
        // The light is sampled 20 times, 0.05 s apart, and exactly three distinct _OnColor values
        // must be seen across that stretch.
        var seen = Enumerable.Range(0, 20).Select(_ => { Lab.Run("wait 0.05"); return copy.GetColor("_OnColor"); }).Distinct().ToArray();
        Assert.Equal(3, seen.Length);
        RaveLightShow.Begin(true, true); // a second start replaces the running show
        Lab.Run("wait 0.05");
        // After the restart, the bulb on slot 1 must still carry the single RavePolice suffix.
        Assert.Equal("FlashBulb (RavePolice)", RoofBar("GolfCart").sharedMaterials[1].name);
        Lab.Run("wait 40");
        Assert.Same(bulb, RoofBar("GolfCart").sharedMaterials[1]);
    }

    [Fact]
    public void J16_EachTentacleTipGetsOneGlowInTurn()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 1");
        Tentacle[] tentacles = Lab.All<Tentacle>();
        Assert.Equal(4, tentacles.Length);
        var colours = tentacles.Select(t =>
        {
            TipGlow glow = Assert.Single(t.Tip.GetComponentsInChildren<TipGlow>(true));
            Assert.Equal(new[] { "GlowRod", "TipTrails", "TipLight" }, glow.GetComponentsInChildren<Transform>(true).Select(c => c.name).Where(n => n.StartsWith("GlowRod") || n.StartsWith("Tip")));
            return glow.GetComponentInChildren<Light>(true).color;
        });
        // The four tentacle tips take the first four palette colours, one each, in whichever order
        // the tentacles are found.
        Assert.Equal(RavePalette.Colors.Take(4).OrderBy(c => c.ToString()), colours.OrderBy(c => c.ToString()));
    }

    [Fact]
    public void J17_TheScannerTurnsFansLasersAndHushesItsMotors()
    {
        Lab.Fresh();
        Lab.Run("console DANCEBREAK", "wait 2");
        // Two seconds into the rave, the scanner must have turned to an azimuth between 40 and 56
        // degrees.
        Assert.InRange(ScannerRig.instance.Azimuth, 40f, 56f);
        Assert.Equal(11, Lab.All<LineRenderer>().Count(l => l.enabled));
        Assert.Single(Lab.All<Transform>(), t => t.name == "LensOrb");
        BotMotorLoop[] motors = Lab.All<BotMotorLoop>();
        Assert.All(motors, m => Assert.True(m.VolumeRange == new Vector2(0.02f, 0.08f)));
        RaveScannerShow.End(); // an end and a start in one frame
        // End is followed by BeginLocal in the same frame. After the long wait, the motors must be
        // back at their normal range and no LensGlow light may be left, so cleanup from the end
        // must not be undone or duplicated by the restart.
        RaveScannerShow.BeginLocal();
        Lab.Run("wait 40");
        Assert.All(motors, m => Assert.Equal(new Vector2(0.2f, 0.8f), m.VolumeRange));
        Assert.DoesNotContain(Lab.All<Light>(), l => l.name == "LensGlow");
    }

    [Fact]
    public void J18_BubblesFillTheMeasuredRoomAtTheirRate()
    {
        Lab.Fresh();
        string log = Lab.Run("console DANCEBREAK", "wait 2");
        Assert.Contains("[Rave] bubbles started: 48.0 x 48.0 m ring, heights 3.5-26.0, egg radius 6.0, egg top 12.0, rate 20/s.", log);
        // A rate of 20 per second over about 2 s comes to roughly 40 bubbles, and the 30–42 range
        // leaves slack around that figure.
        Assert.InRange(Lab.One<ParticleSystem>().particleCount, 30, 42);
    }

    [Fact]
    public void J19_TheRadioGetsARaveStationKeptBySaves()
    {
        Lab.Fresh();
        // Four presses step from station 0 through 1, 2 and 3 to station 4, the rave station, and
        // the fifth press, below, wraps around to station 0.
        string radio = Lab.Run("radio use", "radio use", "radio use", "radio use");
        Assert.Contains("radio: station 4 RAVE | clip ", radio);
        Assert.Contains(Lab.Radio.Source.clip.name + ".ogg", RavePlugin.TrackFiles);
        Assert.Equal(new[] { true, false, false, false }, Lab.Get<GameObject[]>(Lab.Radio, "buttons").Select(b => b.activeSelf));
        Assert.Contains("radio: station 0 RADIO_1", Lab.Run("radio use"));
        // Loading a saved station index of 4 must land on the rave station again, so the extra
        // station survives a save.
        Assert.Contains("radio: station 4 RAVE", Lab.Run("radio load 4"));
    }

    [Fact]
    public void J19_WithCustomRadioTheStationJoinsItsList()
    {
        string output = Lab.Host("--custom-radio", "", "wait 5\nradio set 4\nradio use\nradio use\nstatus\n");
        Assert.Contains("radio station hook installed (Custom Radio compatibility mode)", output);
        Assert.Contains("custom radio stations: RADIO_1, RADIO_2, RADIO_3, RADIO_4, CUSTOM, RAVE (Count 6)", output);
        // In the custom radio mode, the rave station follows the CUSTOM station as index 5, and
        // pressing use again wraps around to station 0.
        Match rave = Regex.Match(output, @"radio: station 4 CUSTOM .*\nradio: station 5 RAVE \| clip (\S+) .*\nradio: station 0 RADIO_1 ");
        Assert.Contains(rave.Groups[1].Value + ".ogg", RavePlugin.TrackFiles);
    }

}
