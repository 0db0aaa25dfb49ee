// Stand-in for the Unity engine: sound (AudioClip, AudioSource, AudioListener, filters, reverb
// zones, UnityEngine.Audio's mixer groups). Nothing is heard: a clip keeps its samples or only its
// length, and a playing source counts as playing until its clip's length has passed, by Time.
// The clips started lately, and where, are kept (AudioSource.Started).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
        }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; }

        public int channels { get; }

        public int frequency { get; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        /// <summary>A clip decoded from a file: its length is known, its samples are silence.</summary>
        internal static AudioClip FromLength(string name, int lengthSamples, int channels, int frequency) =>
            new AudioClip(name, lengthSamples, channels, frequency);

        /// <summary>Writes interleaved samples from a sample frame offset on (wrapping round).</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int total = samples * channels;
            this.data ??= new float[total];
            for (int i = 0; i < data.Length && i < total; i++) this.data[(offsetSamples * channels + i) % total] = data[i];
            return true;
        }

        /// <summary>Reads interleaved samples from a sample frame offset on (wrapping round).</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            int total = samples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = this.data == null || i >= total ? 0f : this.data[(offsetSamples * channels + i) % total];
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff
    }

    public class AudioSource : Behaviour
    {
        private AudioClip playing;
        private float startedAt, pausedAt, oneShotsUntil;
        private bool paused;
        private AnimationCurve rolloffCurve = new AnimationCurve();

        /// <summary>The clips started lately and where, oldest first (at most 256): what a listener could hear.</summary>
        public static readonly List<(string Clip, Vector3 At)> Started = new List<(string Clip, Vector3 At)>();

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get; set; }

        public float spread { get; set; }

        public float dopplerLevel { get; set; } = 1f;

        public int priority { get; set; } = 128;

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public AudioRolloffMode rolloffMode { get; set; }

        public bool bypassReverbZones { get; set; }

        public bool ignoreListenerPause { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            type == AudioSourceCurveType.CustomRolloff ? rolloffCurve : new AnimationCurve();

        /// <summary>Seconds played since Play, or 0 when stopped.</summary>
        private float Elapsed => playing == null ? 0f : (paused ? pausedAt : Time.time) - startedAt;

        private float Duration => playing == null ? 0f : playing.length / Mathf.Max(Mathf.Abs(pitch), 0.0001f);

        private bool Running => playing != null && (loop || Elapsed < Duration);

        public bool isPlaying => (Running && !paused) || Time.time < oneShotsUntil;

        /// <summary>The position in the clip, in seconds.</summary>
        public float time
        {
            get
            {
                if (!Running) return 0f;
                float at = Elapsed * Mathf.Abs(pitch);
                return loop && playing.length > 0f ? at % playing.length : at;
            }
            set
            {
                if (clip == null) return;
                if (playing == null)
                {
                    // Seeking a stopped source: the position is where Play will start from.
                    playing = clip;
                    paused = true;
                    pausedAt = startedAt = Time.time;
                }
                startedAt = (paused ? pausedAt : Time.time) - value / Mathf.Max(Mathf.Abs(pitch), 0.0001f);
            }
        }

        /// <summary>The position in the clip, in sample frames.</summary>
        public int timeSamples
        {
            get => clip == null ? 0 : Mathf.Min((int)(time * clip.frequency), Mathf.Max(clip.samples - 1, 0));
            set
            {
                if (clip != null) time = (float)value / clip.frequency;
            }
        }

        public void Play()
        {
            float offset = playing == clip && paused ? pausedAt - startedAt : 0f;
            playing = clip;
            paused = false;
            startedAt = Time.time - offset;
            Heard(clip);
        }

        private void Heard(AudioClip started)
        {
            if (started == null) return;
            Started.Add((started.name, transform.position));
            if (Started.Count > 256) Started.RemoveAt(0);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float until = Time.time + clip.length / Mathf.Max(Mathf.Abs(pitch), 0.0001f);
            if (until > oneShotsUntil) oneShotsUntil = until;
            Heard(clip);
        }

        public void Stop()
        {
            playing = null;
            paused = false;
            oneShotsUntil = 0f;
        }

        public void Pause()
        {
            if (playing == null || paused) return;
            paused = true;
            pausedAt = Time.time;
        }

        public void UnPause()
        {
            if (!paused) return;
            startedAt += Time.time - pausedAt;
            paused = false;
        }
    }

    public class AudioListener : Behaviour
    {
        /// <summary>Pauses the game's sound as a whole; kept as a value.</summary>
        public static bool pause { get; set; }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;

        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public enum AudioReverbPreset
    {
        Generic = 1,
        Room = 3,
        Bathroom = 4,
        Livingroom = 5,
        User = 27
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;

        public float dryLevel { get; set; }
    }

    public class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.Generic;

        public float minDistance { get; set; } = 10f;

        public float maxDistance { get; set; } = 15f;
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        MPEG = 13
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
