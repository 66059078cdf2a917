// Stand-in for the game's boombox radio: four stations, a source, four station buttons; it
// (re)starts the station when the station or its clip changes. The
// station count 4 and the highest index 3 stand as literals where the plug-in's transpilers
// expect them.
using System;
using System.Globalization;
using UnityEngine;

[Serializable]
public class RadioStation
{
    public string nameKey;
    public float volume;
    public AudioClip clip;
}

public class Radio : MonoBehaviour
{
    [SerializeField] private RadioStation[] stations = new RadioStation[0];
    [SerializeField] private GameObject[] buttons = new GameObject[0];
    [SerializeField] private float volume = 0.8f;
    private AudioSource source;
    private int station;
    private int playing = -1;

    public int Station => station;
    public AudioSource Source => source;
    public RadioStation Current => stations[station];

    internal void Setup(RadioStation[] stations, GameObject[] buttons)
    {
        this.stations = stations;
        this.buttons = buttons;
    }

    private void Awake()
    {
        source = GetComponent<AudioSource>();
    }

    private void Update()
    {
        if (station == playing && source.clip == stations[station].clip) return;
        playing = station;
        source.clip = stations[station].clip;
        source.time = (float)StationPlayhead(station);
        source.Play();
        ApplyVolume();
        AnimateButtons(station);
    }

    private void ApplyVolume()
    {
        source.volume = volume;
    }

    private double StationPlayhead(int index)
    {
        AudioClip clip = stations[index].clip;
        return clip == null || clip.length <= 0f ? 0d : GameTime.Now % clip.length;
    }

    private void AnimateButtons(int index)
    {
        for (int i = 0; i < buttons.Length; i++) buttons[i].SetActive(false);
        buttons[index].SetActive(true);
    }

    public void OnUseStart()
    {
        UserCode_CmdSetStation__Int32((station + 1) % 4);
    }

    public void UserCode_CmdSetStation__Int32(int value)
    {
        if (value < 0 || value >= 4) return;
        station = value;
    }

    public void ApplyState(int savedStation)
    {
        station = Mathf.Clamp(savedStation, 0, 3);
    }

    public void ApplyItemSaveData(string data)
    {
        station = Mathf.Clamp(int.Parse(data, CultureInfo.InvariantCulture), 0, 3);
    }

    /// <summary>For the host: the playhead the radio would play this station from now.</summary>
    public double Playhead => StationPlayhead(station);
}
