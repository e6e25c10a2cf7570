using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LethalReplay.Playback
{
    /// <summary>
    /// Replays an entity's recorded sound as a timeline of sample segments, driven by the replay clock.
    /// </summary>
    internal sealed class ReplayAudioSource : MonoBehaviour
    {
        /// <summary>
        /// The segments must be sorted by time and must not overlap, because both the forward walk
        /// and FindSegment rely on that.
        /// </summary>
        private AudioSegment[] _segments;
        private AudioSource _source;
        private AudioHighPassFilter _walkieFilter;
        private int _outRate;

        // Written on the main thread, read on Unity's audio thread.
        private volatile bool _playing;
        /// <summary>
        /// The audio thread extrapolates from this pair: time plus the elapsed Stopwatch seconds
        /// times speed.
        /// </summary>
        private double _mainTime;        // recorded seconds
        private long _mainStamp;         // Stopwatch reading
        private float _speed = 1f, _gain = 1f;
        private readonly object _lock = new object();

        // Audio-thread state, resynchronised whenever the timeline jumps.
        private double _cursor = double.NaN;
        private int _segIndex;

        // A looping carrier clip of ones; OnAudioFilterRead scales it by the recorded samples.
        private static AudioClip _carrier;

        public void Init(List<AudioSegment> segments)
        {
            _segments = segments.ToArray();
            _outRate = AudioSettings.outputSampleRate;

            if (_carrier == null)
            {
                // The carrier is shared by all sources and is created at the first caller's output
                // rate. It is all ones, so scaling it by v outputs exactly v.
                _carrier = AudioClip.Create("LethalReplayCarrier", 4096, 1, _outRate, false);
                float[] ones = new float[4096];
                for (int i = 0; i < ones.Length; i++) ones[i] = 1f;
                _carrier.SetData(ones, 0);
            }

            _source = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            _source.clip = _carrier;
            _source.loop = true;
            // Starts the carrier whenever the puppet is activated.
            _source.playOnAwake = true;
            _source.spatialBlend = 1f;   // 3D
            _source.rolloffMode = AudioRolloffMode.Linear;
            _source.minDistance = 2f;
            _source.maxDistance = 45f;
            _source.dopplerLevel = 0f;
            // 0 is the highest priority, so voice limiting drops other sounds before this one.
            _source.priority = 0;
            _source.volume = 1f;

            // Walkies sound like a tin can.
            _walkieFilter = gameObject.AddComponent<AudioHighPassFilter>();
            _walkieFilter.cutoffFrequency = 1800f;
            _walkieFilter.enabled = false;
        }

        public void Sync(float time, float speed, bool playing, float gain, bool walkie)
        {
            lock (_lock)
            {
                _mainTime = time;
                _mainStamp = Stopwatch.GetTimestamp();
                _speed = speed;
                _gain = gain;
            }
            // Outside 0.2–4.1× speed the source is silenced instead of resampled. _playing is
            // volatile, so it is written outside the lock.
            _playing = playing && speed > 0.2f && speed < 4.1f;

            if (_source != null)
            {
                // A walkie voice is mostly 2D, so it stays audible at any distance from its owner.
                _source.spatialBlend = walkie ? 0.15f : 1f;
                _walkieFilter.enabled = walkie;
                // Only the carrier clip gives OnAudioFilterRead something to write into.
                if (!_source.isPlaying && isActiveAndEnabled) _source.Play();
            }
        }

        void OnEnable()
        {
            // Coming back to life restarts the carrier loop; the cursor resyncs itself on the next read.
            if (_source != null && !_source.isPlaying) _source.Play();
        }

        // ---- audio thread -------------------------------------------------

        /// <summary>
        /// Writes the entity's own sound, positioned from the recorded clock: a binary search for the
        /// segment and a linear interpolation between samples.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_segments == null || channels <= 0) { System.Array.Clear(data, 0, data.Length); return; }

            double mt; long tick; float speed, gain;
            lock (_lock) { mt = _mainTime; tick = _mainStamp; speed = _speed; gain = _gain; }
            int frames = data.Length / channels;

            if (!_playing)
            {
                System.Array.Clear(data, 0, data.Length);
                _cursor = double.NaN; // resync on resume
                return;
            }

            // Example: time 10 s, 0.05 s since Sync, speed 2 → 10.1 s.
            double wall = mt + (Stopwatch.GetTimestamp() - tick) / (double)Stopwatch.Frequency * speed;

            // Resync on any jump (open, scrub, seek); otherwise continue sample-by-sample.
            if (double.IsNaN(_cursor) || System.Math.Abs(_cursor - wall) > 0.12)
            {
                _cursor = wall;
                _segIndex = FindSegment(_cursor);
            }
            // Example: speed 1 at 48000 Hz gives about 20.8 µs of recorded time per output frame.
            double step = speed / _outRate;

            var segs = _segments;
            for (int f = 0; f < frames; f++)
            {
                float v = 0f;
                while (_segIndex < segs.Length && segs[_segIndex].End <= _cursor) _segIndex++;
                if (_segIndex < segs.Length)
                {
                    var s = segs[_segIndex];
                    // The cursor is in a gap before the next segment, so the output is silence.
                    if (_cursor >= s.Start)
                    {
                        // This resamples from the segment's rate. Example: 0.5 s into a 16000 Hz
                        // segment → p = 8000.
                        double p = (_cursor - s.Start) * s.Rate;
                        int i = (int)p;
                        var sm = s.Samples;
                        if (i < sm.Length)
                        {
                            // At the last sample the value is held, since there is nothing to
                            // interpolate toward.
                            float a = sm[i], b = i + 1 < sm.Length ? sm[i + 1] : a;
                            v = (a + (b - a) * (float)(p - i)) * gain;
                        }
                    }
                }
                int o = f * channels;
                for (int c = 0; c < channels; c++) data[o + c] *= v;
                _cursor += step;
            }
        }

        /// <summary>
        /// Returns the first segment whose End is after t, or Length if none. This needs End values
        /// in ascending order.
        /// </summary>
        private int FindSegment(double t)
        {
            int lo = 0, hi = _segments.Length - 1, found = _segments.Length;
            while (lo <= hi)
            {
                int m = (lo + hi) >> 1;
                if (_segments[m].End > t) { found = m; hi = m - 1; } else lo = m + 1;
            }
            return found;
        }
    }
}
