// Stand-in for the Dissonance voice chat package the game ships (comms, player voice states, the recorded-mic
// subscription and the per-player playback filter); no microphone or codec here: the local "mic" is a made-up
// voice while the local player talks, and remote voices are queued on their playback component.
using System;
using System.Collections.Generic;
using Dissonance.Audio.Capture;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public sealed class VoicePlayerState
    {
        public string Name { get; internal set; }
        public bool IsLocalPlayer { get; }
        public bool IsSpeaking { get; set; }

        public VoicePlayerState(string name, bool isLocal)
        {
            Name = name;
            IsLocalPlayer = isLocal;
        }
    }

    public class DissonanceComms : MonoBehaviour
    {
        /// <summary>Remote players by name; the local player is kept apart.</summary>
        private readonly Dictionary<string, VoicePlayerState> _remote = new Dictionary<string, VoicePlayerState>();
        private readonly List<IMicrophoneSubscriber> _micSubscribers = new List<IMicrophoneSubscriber>();
        private readonly VoicePlayerState _local = new VoicePlayerState("Player", true);
        private bool _muted;
        private float _talkUntil = -1f;
        private readonly VoiceSynth _mic = new VoiceSynth(140f, 48000);
        private static readonly WaveFormat MicFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

        /// <summary>The local player talks into the mic for the given seconds (with push-to-talk, only while its key is held).</summary>
        public void Talk(float seconds) => _talkUntil = Time.unscaledTime + seconds;

        private void Update()
        {
            var settings = IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.settings : null;
            bool keyHeld = settings == null || !settings.pushToTalk
                           || (UnityEngine.InputSystem.Keyboard.current?[settings.pushToTalkKey].isPressed ?? false);
            bool speaking = Time.unscaledTime < _talkUntil && !_muted && keyHeld;
            if (speaking != _local.IsSpeaking)
            {
                _local.IsSpeaking = speaking;
                GameLog.Write($"{_local.Name} {(speaking ? "is speaking" : "stopped speaking")}");
            }
            if (speaking) DeliverMicrophoneData(new ArraySegment<float>(_mic.Next(Mathf.RoundToInt(Time.unscaledDeltaTime * 48000))), MicFormat);
        }

        public string LocalPlayerName
        {
            get => _local.Name;
            set
            {
                if (!string.IsNullOrEmpty(value)) _local.Name = value;
            }
        }

        public bool IsMuted
        {
            get => _muted;
            set
            {
                if (_muted == value) return;
                _muted = value;
                GameLog.Write(value ? "microphone muted" : "microphone unmuted");
            }
        }

        public VoicePlayerState FindPlayer(string playerId)
        {
            if (playerId == null) return null;
            if (playerId == _local.Name) return _local;
            return _remote.TryGetValue(playerId, out var state) ? state : null;
        }

        /// <summary>A remote player's voice becomes known (or the existing state is returned).</summary>
        public VoicePlayerState AddRemotePlayer(string playerId)
        {
            if (FindPlayer(playerId) is { } known) return known;
            var state = new VoicePlayerState(playerId, false);
            _remote[playerId] = state;
            return state;
        }

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener)
        {
            if (listener == null) throw new ArgumentNullException(nameof(listener));
            lock (_micSubscribers)
                if (!_micSubscribers.Contains(listener)) _micSubscribers.Add(listener);
        }

        public void UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener)
        {
            lock (_micSubscribers) _micSubscribers.Remove(listener);
        }

        /// <summary>The local microphone delivers one captured block to every subscriber.</summary>
        public void DeliverMicrophoneData(ArraySegment<float> block, WaveFormat format)
        {
            IMicrophoneSubscriber[] subscribers;
            lock (_micSubscribers) subscribers = _micSubscribers.ToArray();
            foreach (var s in subscribers) s.ReceiveMicrophoneData(block, format);
        }

        private void OnDestroy()
        {
            IMicrophoneSubscriber[] subscribers;
            lock (_micSubscribers) subscribers = _micSubscribers.ToArray();
            foreach (var s in subscribers) s.Reset();
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace Dissonance.Audio.Playback
{
    /// <summary>Sits beside a player's voice AudioSource and writes that player's decoded voice into its output.</summary>
    public class SamplePlaybackComponent : MonoBehaviour
    {
        private readonly Queue<float> _pending = new Queue<float>();

        /// <summary>Mono voice samples at the output rate, played in order.</summary>
        public void QueueVoice(float[] samples)
        {
            lock (_pending)
                foreach (float s in samples) _pending.Enqueue(s);
        }

        public void OnAudioFilterRead(float[] data, int channels)
        {
            if (data == null || channels <= 0) return;
            lock (_pending)
            {
                for (int i = 0; i + channels <= data.Length; i += channels)
                {
                    float s = _pending.Count > 0 ? _pending.Dequeue() : 0f;
                    for (int c = 0; c < channels; c++) data[i + c] = s;
                }
            }
        }
    }
}

namespace DunGen.Graph
{
    /// <summary>The interior layout asset a dungeon is generated from; its name is the interior's name.</summary>
    public class DungeonFlow : ScriptableObject
    {
    }
}

namespace DunGen
{
    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
        public int Seed;
        public GameObject Root;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator { get; set; } = new DungeonGenerator();
    }
}
