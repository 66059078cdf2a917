// The host's part, on the stand-ins in stubs/: BepInEx's Chainloader loads the plug-ins, the lab
// scene loads, the host starts, and the game runs frames; then one command a line from standard
// input (see README), printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public static class Program
{
    /// <summary>
    /// Reads standard input a line at a time until input ends or Run returns false; each line is
    /// trimmed first. The custom radio plug-in is loaded only when --custom-radio appears among the
    /// arguments, in any position.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args.Contains("--custom-radio"));
        string line;
        while ((line = Console.ReadLine()) != null && Run(line.Trim())) { }
    }

    /// <summary>Starts as the game does: plug-ins, then the lab, then the host, then a first frame.</summary>
    public static void Start(bool customRadio)
    {
        // Invariant culture makes every float, vector and colour printed below use a dot for
        // decimals, whatever the machine's regional settings.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var plugins = new List<Type>();
        // The list keeps this order, with custom radio first when asked for and the rave plug-in
        // last, and goes to Chainloader.LoadPlugins as one array.
        if (customRadio) plugins.Add(typeof(CustomRadio.CustomRadioPlugin));
        plugins.Add(typeof(WelvoLix.RavePlugin));
        Chainloader.LoadPlugins(plugins.ToArray());
        LabScene.Register();
        LoadLab();
    }

    /// <summary>The lab scene loads, the host starts, and the game runs a frame.</summary>
    public static void LoadLab()
    {
        SceneManager.LoadScene(LabScene.Name);
        NetworkServer.StartHost();
        // Each command in Run that changes the world is likewise followed by one frame, so its
        // effects are stepped once before the next line is read.
        EngineHost.Frame();
    }

    /// <summary>Runs one command; false on quit.</summary>
    public static bool Run(string line)
    {
        // Splits at most once: the first word is the command and the remainder its argument, e.g.
        // "radio set 2" gives "radio" and "set 2". The remainder is trimmed below in case it still
        // begins with spaces. An empty line gives no words and is skipped.
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        string rest = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0].ToLowerInvariant())
        {
            case "console":
                ConsoleApp console = UnityEngine.Object.FindFirstObjectByType<ConsoleApp>();
                // The count is taken before the command runs, so only lines added by it or by the
                // frame after it are echoed; with 10 lines before and 12 after, the last two
                // print.
                int shown = console.Lines.Count;
                console.ServerRun(rest);
                EngineHost.Frame();
                foreach (string text in console.Lines.Skip(shown)) Console.WriteLine("console: " + text);
                break;
            case "key":
                // Only F9, in any letter case, selects the F9 key; any other argument, an empty
                // one included, presses F10.
                KeyControl key = rest.ToUpperInvariant() == "F9" ? Keyboard.current.f9Key : Keyboard.current.f10Key;
                key.Press();
                EngineHost.Frame();
                break;
            case "wait":
                // The seconds are parsed with the invariant culture, so 2.5 is two and a half; a
                // missing or malformed number makes float.Parse throw.
                EngineHost.Run(float.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "event":
                // Prints the rotation's reply, such as "event TentacleEvent started", before the
                // frame runs.
                Console.WriteLine(EventDirector.instance.ServerRunFromRotation(rest));
                EngineHost.Frame();
                break;
            case "slider":
                UnityEngine.Object.FindFirstObjectByType<SettingsManager>().SetMusicVolume(float.Parse(rest, CultureInfo.InvariantCulture));
                EngineHost.Frame();
                break;
            case "wear":
                Wear();
                EngineHost.Frame();
                break;
            case "items":
                Items();
                break;
            case "use":
                Use();
                break;
            case "radio":
                RadioCommand(rest);
                break;
            case "scene":
                // Any scene registered by name can be loaded, e.g. Menu, which the lab's
                // registration makes as an empty scene.
                SceneManager.LoadScene(rest);
                EngineHost.Frame();
                break;
            case "menu":
                UnityEngine.Object.FindFirstObjectByType<MyNetworkManager>().ReturnToMenu();
                EngineHost.Frame();
                break;
            case "status":
                Status();
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
        return true;
    }

    /// <summary>
    /// Gives the first PlayerHatWearer the HatItem nearest to it that it is not already wearing;
    /// when there is no other hat, it prints a message and changes nothing.
    /// </summary>
    private static void Wear()
    {
        PlayerHatWearer wearer = UnityEngine.Object.FindFirstObjectByType<PlayerHatWearer>();
        // Distance is between transform positions: a necklace at (3, 0, -12) is 3 m from a player
        // at (0, 0, -12) and wins over one 5 m away.
        HatItem nearest = UnityEngine.Object.FindObjectsByType<HatItem>(FindObjectsSortMode.None)
            .Where(h => wearer.ServerWornHat != h)
            .OrderBy(h => Vector3.Distance(h.transform.position, wearer.transform.position))
            .FirstOrDefault();
        if (nearest == null)
        {
            Console.WriteLine("no necklace to wear");
            return;
        }
        wearer.ServerWear(nearest);
        Console.WriteLine("wearing " + nearest.GetDisplayName());
    }

    /// <summary>
    /// Prints each active HeldItem's name, icon sprite name, the velocity ModifyDropVelocity
    /// returns for a push of 1 along x, and its action prompts. Only flashlights fill the prompts,
    /// so other items show empty brackets.
    /// </summary>
    private static void Items()
    {
        foreach (HeldItem item in UnityEngine.Object.FindObjectsByType<HeldItem>(FindObjectsSortMode.None))
        {
            var prompts = new List<string>();
            (item as Flashlight)?.GetActionPrompts(prompts);
            Sprite icon = ItemIcons.For(item);
            Console.WriteLine($"item: {item.GetDisplayName()} | icon {(icon != null ? icon.name : "none")} | drop {item.ModifyDropVelocity(new Vector3(1f, 0f, 0f))} | prompts [{string.Join(", ", prompts)}]");
        }
    }

    private static void Use()
    {
        foreach (Flashlight item in UnityEngine.Object.FindObjectsByType<Flashlight>(FindObjectsSortMode.None))
        {
            // Lights are gathered including inactive ones, and their enabled flags are saved
            // first. After OnUseStart the count is of lights whose flag flipped either way, so a
            // beam switched on counts as one.
            Light[] lights = item.GetComponentsInChildren<Light>(true);
            bool[] before = lights.Select(l => l.enabled).ToArray();
            item.OnUseStart();
            int changed = lights.Where((l, i) => l.enabled != before[i]).Count();
            Console.WriteLine($"use: {item.GetDisplayName()} | {changed} light(s) changed");
        }
    }

    /// <summary>
    /// use presses the radio; set N runs the station command body with N; load hands the single
    /// word after it to ApplyItemSaveData; anything else does nothing. In every case one frame runs
    /// and the radio state is printed.
    /// </summary>
    private static void RadioCommand(string rest)
    {
        Radio radio = UnityEngine.Object.FindFirstObjectByType<Radio>();
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && words[0] == "use") radio.OnUseStart();
        else if (words.Length > 1 && words[0] == "set") radio.UserCode_CmdSetStation__Int32(int.Parse(words[1], CultureInfo.InvariantCulture));
        else if (words.Length > 1 && words[0] == "load") radio.ApplyItemSaveData(words[1]);
        EngineHost.Frame();
        PrintRadio(radio);
    }

    private static void PrintRadio(Radio radio)
    {
        AudioSource source = radio.Source;
        // The private buttons field is read through AccessTools; the index printed is that of the
        // first active button, or -1 when none is active.
        int lit = Array.FindIndex((GameObject[])AccessTools.Field(typeof(Radio), "buttons").GetValue(radio), b => b.activeSelf);
        Console.WriteLine($"radio: station {radio.Station} {radio.Current.nameKey} | clip {(source.clip != null ? source.clip.name : "none")} | playhead {radio.Playhead:0.0} | volume {source.volume:0.00} | button {lit} lit");
    }

    /// <summary>
    /// Prints a snapshot of the world. Each part is skipped when its object is absent, except the
    /// rave flag and the bubble count, which always print.
    /// </summary>
    private static void Status()
    {
        Console.WriteLine("rave running: " + WelvoLix.RavePlugin.IsRaving);
        PowerCutController power = UnityEngine.Object.FindFirstObjectByType<PowerCutController>();
        if (power != null)
        {
            // Only enabled lights whose object name starts with RoomLight count; the lab builds
            // four of them.
            int on = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l => l.name.StartsWith("RoomLight") && l.enabled);
            Console.WriteLine($"room lights on: {on} | power cut: [{string.Join(", ", power.Reasons)}]");
        }
        foreach (WelvoLix.GlowstickVisual stick in UnityEngine.Object.FindObjectsByType<WelvoLix.GlowstickVisual>(FindObjectsSortMode.None))
            Console.WriteLine($"glowstick: {stick.DisplayName} at {stick.transform.position}");
        PlayerHatWearer wearer = UnityEngine.Object.FindFirstObjectByType<PlayerHatWearer>();
        foreach (WelvoLix.NecklaceVisual necklace in UnityEngine.Object.FindObjectsByType<WelvoLix.NecklaceVisual>(FindObjectsSortMode.None))
        {
            Light glow = necklace.GetComponentsInChildren<Light>(true).FirstOrDefault(l => l.enabled);
            // A necklace counts as worn when its GameObject is the one behind the wearer's
            // ServerWornHat; otherwise its position prints.
            bool worn = wearer != null && wearer.ServerWornHat != null && wearer.ServerWornHat.gameObject == necklace.gameObject;
            Console.WriteLine($"necklace: {(glow != null ? glow.color.ToString() : "no glow")} {(worn ? "worn" : "at " + necklace.transform.position)}");
        }
        // Resources.FindObjectsOfTypeAll also returns inactive objects, so a root table hidden
        // with SetActive(false), as the lab's party table starts, still prints with active False.
        foreach (GameObject table in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name.Contains("Table") && g.transform.parent == null))
            Console.WriteLine($"table: {table.name} active {table.activeSelf} at {table.transform.position}");
        Signs();
        foreach (WelvoLix.CartPoliceBar bar in UnityEngine.Object.FindObjectsByType<WelvoLix.CartPoliceBar>(FindObjectsSortMode.None))
        {
            // Material index 1 of the bar's renderer is read as the bulb; the lab's roof bar holds
            // its paint at 0 and the flash bulb at 1.
            Material bulb = bar.GetComponent<MeshRenderer>().sharedMaterials[1];
            Console.WriteLine($"police bar: {bar.transform.parent.name} {bulb.name} _OnColor {bulb.GetColor("_OnColor")}");
        }
        foreach (Tentacle tentacle in UnityEngine.Object.FindObjectsByType<Tentacle>(FindObjectsSortMode.None))
            Console.WriteLine($"tentacle: {tentacle.name} tip glows {tentacle.GetComponentsInChildren<WelvoLix.TipGlow>(true).Length}");
        foreach (TentacleEvent tentacles in UnityEngine.Object.FindObjectsByType<TentacleEvent>(FindObjectsSortMode.None))
            Console.WriteLine($"tentacle event: running {tentacles.IsRunning} aggressive {tentacles.Aggressive} grab {tentacles.GrabEnabled}");
        if (ScannerRig.instance != null)
        {
            int beams = UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Count(l => l.enabled);
            string motors = string.Join(" ", UnityEngine.Object.FindObjectsByType<BotMotorLoop>(FindObjectsSortMode.None).Select(m => m.VolumeRange.ToString()));
            Console.WriteLine($"scanner: az {ScannerRig.instance.Azimuth:0} lat {ScannerRig.instance.Latitude:0.00} | beams drawn {beams} | motors {motors}");
        }
        int bubbles = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Sum(p => p.particleCount);
        Console.WriteLine("bubbles alive: " + bubbles);
        foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.name.StartsWith("RaveMusic")))
            Console.WriteLine($"music {source.name}: clip {(source.clip != null ? source.clip.name : "none")} volume {source.volume:0.000} playing {source.isPlaying}");
        SettingsManager settings = UnityEngine.Object.FindFirstObjectByType<SettingsManager>();
        if (settings != null)
        {
            // The mixer comes from SettingsManager's private mixer field. Its values are decibels,
            // and the lab sets MusicVolume to -6 and MasterVolume to 0 before any slider command.
            var mixer = (AudioMixer)AccessTools.Field(typeof(SettingsManager), "mixer").GetValue(settings);
            mixer.GetFloat("MusicVolume", out float music);
            mixer.GetFloat("MasterVolume", out float master);
            Console.WriteLine($"mixer: MusicVolume {music:0.0} dB MasterVolume {master:0.0} dB");
        }
        foreach (Radio radio in UnityEngine.Object.FindObjectsByType<Radio>(FindObjectsSortMode.None))
            PrintRadio(radio);
        // Prints only when the loader holds the custom radio plug-in's id, which Start loads only
        // for --custom-radio.
        if (Chainloader.PluginInfos.ContainsKey("dordator.radio"))
            Console.WriteLine($"custom radio stations: {string.Join(", ", CustomRadio.Stations.Build().Select(s => s.nameKey))} (Count {CustomRadio.Stations.Count})");
        if (EventDirector.instance != null)
            Console.WriteLine("running events: " + string.Join(", ", EventDirector.instance.Running.Select(e => e.Id)));
    }

    /// <summary>
    /// Reads the private _groups list of RaveSignShow by reflection. It prints the group count and,
    /// if there is a group, the emission colour in the property block of that group's first
    /// renderer.
    /// </summary>
    private static void Signs()
    {
        var signs = UnityEngine.Object.FindObjectsByType<WelvoLix.RaveSignShow>(FindObjectsSortMode.None).FirstOrDefault();
        if (signs == null) return;
        var groups = (System.Collections.IList)AccessTools.Field(typeof(WelvoLix.RaveSignShow), "_groups").GetValue(signs);
        Console.WriteLine("sign groups: " + groups.Count);
        if (groups.Count == 0) return;
        // The list's element type is not named here, so its Renderers field is looked up on the
        // runtime type of the first group.
        var renderers = (List<Renderer>)AccessTools.Field(groups[0].GetType(), "Renderers").GetValue(groups[0]);
        var block = new MaterialPropertyBlock();
        // The block receives the renderer's per-renderer overrides, so the colour shown is the one
        // set on the renderer, not the shared material's.
        renderers[0].GetPropertyBlock(block);
        Console.WriteLine("sign group 0 emission: " + block.GetColor("_EmissionColor"));
    }
}
