// Stand-in for Unity's audio types: nothing is heard. Clips carry the sample count, rate and
// channels of their decoded data (Ogg Vorbis through NVorbis); sources keep their settings and a
// play position that advances with simulated time; the mixer keeps its exposed parameters.
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>A clip of silence with the given size.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs a positive length, channel count and frequency.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        /// <summary>Null, with the reason in error, when the bytes are not an Ogg Vorbis stream.</summary>
        internal static AudioClip DecodeOggVorbis(byte[] data, out string error)
        {
            error = null;
            try
            {
                using var reader = new VorbisReader(new MemoryStream(data, false), true);
                if (reader.Channels <= 0 || reader.SampleRate <= 0)
                {
                    error = "Not an Ogg Vorbis stream.";
                    return null;
                }
                var firstBlock = new float[reader.Channels * 1024];
                reader.ReadSamples(firstBlock, 0, firstBlock.Length);
                return new AudioClip { samples = (int)reader.TotalSamples, frequency = reader.SampleRate, channels = reader.Channels };
            }
            catch (Exception e)
            {
                error = "Ogg Vorbis decoding failed: " + e.Message;
                return null;
            }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _volume = 1f;
        private float _spatialBlend;

        /// <summary>Changing the clip stops playback, as in Unity.</summary>
        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (value != _clip) Stop();
                _clip = value;
            }
        }

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>Play position in seconds.</summary>
        public float time { get; set; }

        public void Play()
        {
            if (_clip == null || !enabled) return;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        protected internal override void EngineUpdate()
        {
            if (!isPlaying) return;
            if (_clip == null || !enabled)
            {
                Stop();
                return;
            }
            time += Time.deltaTime;
            if (time < _clip.length) return;
            if (loop && _clip.length > 0f) time %= _clip.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _exposed = new Dictionary<string, float>();

        internal AudioMixer() { }

        public bool SetFloat(string name, float value)
        {
            _exposed[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _exposed.TryGetValue(name, out value);
    }
}
