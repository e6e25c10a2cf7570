// Stand-in for UnityEngine's audio (AudioSource, AudioClip, AudioListener, AudioSettings, the filters and
// UnityEngine.Audio.AudioMixerGroup); the engine is not available here. No sound is played: each frame the engine
// mixes every playing source into a 48000 Hz stereo block, runs OnAudioFilterRead and the high-pass filter over it
// and keeps its peak.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        int _samples, _channels = 1, _frequency = 44100;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length of created clip, channels and frequency must be larger than 0.");
            return new AudioClip
            {
                name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public int samples => _samples;
        public int frequency => _frequency;
        public float length => _samples / (float)_frequency;

        /// <summary>Writes interleaved samples from the sample frame offsetSamples, wrapping at the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            var start = offsetSamples * _channels;
            for (var i = 0; i < data.Length; i++) _data[Wrap(start + i)] = data[i];
            return true;
        }

        int Wrap(long i) => (int)(((i % _data.Length) + _data.Length) % _data.Length);

        internal float Sample(long frame, int channel) => _data[frame * _channels + Math.Min(channel, _channels - 1)];
    }

    public class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> All = new();

        sealed class Shot { public AudioClip Clip; public float Scale; public double Pos; }

        [NoCopy] bool _playing, _paused;
        [NoCopy] double _pos;
        [NoCopy] readonly List<Shot> _shots = new();
        float _volume = 1f;

        public AudioSource() { All.Add(this); }

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Stand-in only: the absolute peak of the block this source produced in the last frame (after filters).</summary>
        [field: NoCopy] public float LastPeak { get; private set; }

        /// <summary>Stand-in only: what is heard from this source now, its clip and its one-shots.</summary>
        public IEnumerable<AudioClip> PlayingClips =>
            isPlaying ? (_playing && clip != null ? new[] { clip } : new AudioClip[0]).Concat(_shots.Select(s => s.Clip)) : new AudioClip[0];

        /// <summary>True while the clip or a one-shot plays (and not paused).</summary>
        public bool isPlaying => !_paused && (_playing || _shots.Count > 0);

        public float time
        {
            get => clip != null ? (float)(_pos / clip.frequency) : 0f;
            set => _pos = clip != null ? Mathf.Clamp(value, 0f, clip.length) * (double)clip.frequency : 0;
        }

        /// <summary>Plays the clip from the start. Without a clip the source still counts as playing, silently.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            _playing = true;
            _paused = false;
            _pos = 0;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            _shots.Add(new Shot { Clip = clip, Scale = volumeScale });
        }

        public void Stop()
        {
            _playing = _paused = false;
            _pos = 0;
            _shots.Clear();
        }

        public void Pause() => _paused = true;
        public void UnPause() => _paused = false;

        internal override void EngineEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        internal override void EngineDisable() => Stop();

        internal static void MixAll(int frames)
        {
            if (frames <= 0) return;
            foreach (var s in All.ToArray())
                if (!s._dead && s._onEnabled && s.isPlaying) s.Mix(frames);
        }

        void Mix(int frames)
        {
            var buf = new float[frames * 2];
            var gain = mute ? 0f : volume;
            if (_playing && clip != null) _playing = Read(clip, ref _pos, buf, frames, gain, loop);
            for (var i = _shots.Count - 1; i >= 0; i--)
                if (!Read(_shots[i].Clip, ref _shots[i].Pos, buf, frames, gain * _shots[i].Scale, false)) _shots.RemoveAt(i);
            foreach (var c in _go._components.ToArray())
            {
                // Built-in filters run in component order with the scripts' OnAudioFilterRead, as in Unity.
                if (c is AudioHighPassFilter hp && !hp._dead && hp._onEnabled) hp.Filter(buf);
                if (c is not MonoBehaviour mb || mb._dead || !mb._onEnabled) continue;
                var m = Engine.MsgsOf(mb.GetType()).OnAudioFilterRead;
                if (m != null) Engine.Send(mb, m, buf, 2);
            }
            var peak = 0f;
            foreach (var v in buf) peak = Math.Max(peak, Math.Abs(v));
            LastPeak = peak;
        }

        /// <summary>Adds frames of the clip (linear resampling by clip rate and pitch) into buf; false once a non-looping clip ended.</summary>
        bool Read(AudioClip c, ref double pos, float[] buf, int frames, float gain, bool looping)
        {
            var n = c.samples;
            var step = c.frequency * (double)Math.Max(0f, pitch) / AudioSettings.outputSampleRate;
            for (var f = 0; f < frames; f++)
            {
                if (pos >= n)
                {
                    if (!looping) { pos = 0; return false; }
                    pos %= n;
                }
                var i0 = (long)pos;
                var i1 = i0 + 1 < n ? i0 + 1 : looping ? 0 : i0;
                var frac = (float)(pos - i0);
                for (var ch = 0; ch < 2; ch++)
                {
                    float a = c.Sample(i0, ch), b = c.Sample(i1, ch);
                    buf[f * 2 + ch] += (a + (b - a) * frac) * gain;
                }
                pos += step;
            }
            if (!looping && pos >= n) { pos = 0; return false; }
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        [NoCopy] readonly float[] _lastIn = new float[2], _lastOut = new float[2];

        public float cutoffFrequency { get; set; } = 5000f;

        /// <summary>A one-pole (RC) high-pass over an interleaved stereo block, continuous across blocks.</summary>
        internal void Filter(float[] buf)
        {
            var rc = 1.0 / (2.0 * Math.PI * Math.Max(1f, cutoffFrequency));
            var a = (float)(rc / (rc + 1.0 / AudioSettings.outputSampleRate));
            for (var i = 0; i < buf.Length; i++)
            {
                var ch = i & 1;
                var y = a * (_lastOut[ch] + buf[i] - _lastIn[ch]);
                _lastIn[ch] = buf[i];
                buf[i] = _lastOut[ch] = y;
            }
        }
    }

    public class AudioLowPassFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
