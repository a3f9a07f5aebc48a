// Plain stand-in for the Unity engine (not the real thing): audio clips that keep their samples, and sources that keep their settings and a playing state; no sound is made.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>A mixer group (nothing in it: no mixing is done).</summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { MPEG = 13, WAV = 20 }

    /// <summary>Interleaved float samples with their channel count and rate.</summary>
    public class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples frames.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies data in from frame offsetSamples; what does not fit is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int n = Fit(data, offsetSamples, out int o);
            Array.Copy(data, 0, _data, o, n);
            return true;
        }

        /// <summary>Fills data from frame offsetSamples; what runs past the end is left as it was.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int n = Fit(data, offsetSamples, out int o);
            Array.Copy(_data, o, data, 0, n);
            return true;
        }

        /// <summary>How many of data's values fit from frame offsetSamples on, which starts at value o.</summary>
        int Fit(float[] data, int offsetSamples, out int o)
        {
            o = offsetSamples * channels;
            return Math.Max(0, Math.Min(data.Length, _data.Length - o));
        }
    }

    /// <summary>
    /// Holds its settings; Play runs the clip (isPlaying) until it ends unless it loops,
    /// PlayOneShot clips count as playing too. Time moves with the frame loop.
    /// </summary>
    public class AudioSource : Behaviour
    {
        float _t, _until;
        List<float> _shots = new List<float>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        public bool isPlaying => _until > _t || _shots.Count > 0;

        public void Play()
        {
            _t = 0f;
            _until = clip == null ? 0f : loop ? float.PositiveInfinity : clip.length;
        }

        public void Stop() { _until = _t = 0f; _shots = new List<float>(); }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            _shots = new List<float>(_shots) { clip.length };
        }

        /// <summary>Plays the clip on a new object at the point, which removes itself when the clip is done.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f;
            s.Play();
            Destroy(go, clip.length);
        }

        internal override void EngineUpdate(float dt)
        {
            if (!isPlaying) return;
            float step = dt * Mathf.Abs(pitch);
            _t += step;
            if (_shots.Count > 0)
            {
                var left = new List<float>();
                foreach (var s in _shots) if (s - step > 0f) left.Add(s - step);
                _shots = left;
            }
        }
    }

    /// <summary>An echo effect on a source; holds its settings.</summary>
    public class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float wetMix { get; set; } = 1f;
        public float dryMix { get; set; } = 1f;
    }
}
