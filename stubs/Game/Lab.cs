// Stand-in for the game's lab machinery: the console, the power cut, the settings' mixer, the
// network manager, the scanner rig, the egg and the game clock. Plain, from what the plug-in
// expects of them.
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public class ConsoleApp : MonoBehaviour
{
    /// <summary>What the console shows, for the host to read.</summary>
    public readonly List<string> Lines = new List<string>();

    public void ServerRun(string command)
    {
        if (command != null && command.Trim().ToUpperInvariant() == "HELP")
        {
            ServerHelp();
            return;
        }
        Literal("FACS> " + command);
        Literal("Unknown command: " + command);
    }

    public void ServerHelp()
    {
        Literal("FACS> HELP");
        HelpItem("HELP", "List the commands.");
        HelpItem("STATUS", "Show the lab status.");
    }

    public void Literal(string text) => Lines.Add(text);

    public void HelpItem(string name, string text) => Literal(name + "  " + text);
}

public enum PowerCutReason { Breaker, ScriptedEvent }

public class PowerCutController : MonoBehaviour
{
    private readonly HashSet<PowerCutReason> _reasons = new HashSet<PowerCutReason>();
    [SerializeField] private Light[] roomLights = new Light[0];

    public IReadOnlyCollection<PowerCutReason> Reasons => _reasons;

    internal void SetLights(Light[] lights) => roomLights = lights;

    public void SetReason(PowerCutReason reason, bool on)
    {
        if (on) _reasons.Add(reason);
        else _reasons.Remove(reason);
        foreach (Light light in roomLights)
            if (light != null) light.enabled = _reasons.Count == 0;
    }
}

public class SettingsManager : MonoBehaviour
{
    [SerializeField] private AudioMixer mixer;

    internal void SetMixer(AudioMixer value) => mixer = value;

    /// <summary>The music volume slider, in dB.</summary>
    public void SetMusicVolume(float db) => mixer.SetFloat("MusicVolume", db);
}

public class MyNetworkManager : MonoBehaviour
{
    public void ReturnToMenu() => ReturnToMenu("player left");

    public void ReturnToMenu(string reason)
    {
        Debug.Log("Returning to menu: " + reason);
        NetworkServer.StopHost();
        SceneManager.LoadScene("Menu");
    }
}

public class ScannerRig : MonoBehaviour
{
    public static ScannerRig instance;

    public float Azimuth { get; private set; }
    public float Latitude { get; private set; }

    private void Awake() => instance = this;

    public void ServerDriveAim(float deltaAzimuth, float deltaLatitude, float deltaRoll, float deltaSpread, bool snap)
    {
        Azimuth = Mathf.Repeat(Azimuth + deltaAzimuth, 360f);
        Latitude = Mathf.Clamp(Latitude + deltaLatitude, -1f, 1f);
        transform.localRotation = Quaternion.Euler(Latitude * 90f, Azimuth, 0f);
    }
}

public class ScannerArm : MonoBehaviour
{
    [SerializeField] private Transform lens;
    [SerializeField] private BotMotorLoop rotateLoop, liftLoop;

    internal void Setup(Transform lens, BotMotorLoop rotateLoop, BotMotorLoop liftLoop)
    {
        this.lens = lens;
        this.rotateLoop = rotateLoop;
        this.liftLoop = liftLoop;
    }
}

public class BotMotorLoop : MonoBehaviour
{
    [SerializeField] private Vector2 volumeRange = new Vector2(0.2f, 0.8f);

    public Vector2 VolumeRange => volumeRange;
}

public class EggMeshGenerator : MonoBehaviour
{
    public float Radius = 6f;
    public float Height = 12f;
}

public static class GameTime
{
    /// <summary>Where the game clock stood when the engine's time was 0; the host may set it.</summary>
    public static double Start { get; set; }

    /// <summary>The game clock in seconds.</summary>
    public static double Now => Start + Time.time;
}
