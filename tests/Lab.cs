using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WelvoLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, as the start program does, with a config file whose edited values are
/// used; each test then gets the lab scene afresh with the host started, and drives it through the
/// start program's commands.
/// </summary>
internal static class Lab
{
    public const string ConfigPath = "BepInEx/config/Solrilix.WelvoLix.cfg";
    public static string LoadLog;

    public static void Fresh()
    {
        if (LoadLog == null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Rave]\nGlowsticks = 5\nDurationSeconds = 40\n\n[Debug]\nEnableTestHotkeys = true\n");
            LoadLog = Capture(() => Program.Start(false));
            return;
        }
        Capture(Program.LoadLab);
    }

    /// <summary>Runs start-program commands; returns what they printed and logged.</summary>
    public static string Run(params string[] lines) => Capture(() =>
    {
        foreach (string line in lines) Program.Run(line);
    });

    public static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(old);
        }
        return writer.ToString();
    }

    /// <summary>Starts the start program in its own process and folder, with a config file and input.</summary>
    public static string Host(string args, string config, string input)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, ConfigPath), config);
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll") + " " + args)
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var host = System.Diagnostics.Process.Start(start);
        host.StandardInput.Write(input);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    public static bool Raving => RavePlugin.IsRaving;

    public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    public static T One<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();

    public static T Get<T>(object target, string field) => (T)AccessTools.Field(target.GetType(), field).GetValue(target);

    /// <summary>A setting of the loaded plug-in, changed for the rest of the run or set back by the test.</summary>
    public static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string field) => Get<BepInEx.Configuration.ConfigEntry<T>>(RavePlugin.Instance, field);

    public static Radio Radio => One<Radio>();

    public static float MixerDb(string name)
    {
        var mixer = Get<UnityEngine.Audio.AudioMixer>(One<SettingsManager>(), "mixer");
        Assert.True(mixer.GetFloat(name, out float value));
        return value;
    }

    public static AudioSource Music(string name) => Resources.FindObjectsOfTypeAll<AudioSource>().Single(s => s.name == name);
}
