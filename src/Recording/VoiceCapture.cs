using System.Collections.Concurrent;
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using LethalReplay.Util;
using NAudio.Wave;
using UnityEngine;

namespace LethalReplay.Recording;

// Streams Dissonance voice into the recording as per-player sample clips: one
// hook on `SamplePlaybackComponent.OnAudioFilterRead` for remote voices plus
// one subscriber to the recorded mic feed for the local mic. A dictionary
// lookup keyed on the component maps each source to its player.
internal static class VoiceCapture
{
    /// <summary>
    /// Filled from audio callbacks and drained elsewhere through TryDequeue, so it has to accept
    /// concurrent producers and a consumer.
    /// </summary>
    static readonly ConcurrentQueue<RawAudio> Queue = new();

    /// <summary>
    /// RefreshMappings replaces this map as a whole and never edits it after publishing, so
    /// OnAudioFilterRead sees either the old map or the new one.
    /// </summary>
    static volatile Dictionary<SamplePlaybackComponent, int> _playbackToPlayer =
        new(RefComparer<SamplePlaybackComponent>.Instance);

    /// <summary>
    /// Stays -1 while the local player isn't found, and the mic subscriber drops every block then.
    /// </summary>
    static volatile int _localPlayerIndex = -1;

    static volatile bool _capturing;
    static volatile bool _localTransmitting;
    static MicSubscriber _mic;
    static DissonanceComms _micComms;

    public static bool Capturing => _capturing;

    public static void Enqueue(RawAudio a)
    {
        // Clips offered while not capturing are discarded.
        if (_capturing) Queue.Enqueue(a);
    }

    public static bool TryDequeue(out RawAudio a) => Queue.TryDequeue(out a);

    public static void Start()
    {
        while (Queue.TryDequeue(out _)) { // drop stragglers from a previous capture
        }

        _capturing = true;
    }

    public static void Stop()
    {
        // Cleared before the drain so the callbacks stop adding clips while it runs.
        _capturing = false;
        _localTransmitting = false;
        UnsubscribeMic();
        while (Queue.TryDequeue(out _)) { // and from a closing one
        }
    }

    // Rebuild the playback-component -> player map; a stale map just misses a
    // voice until the next refresh, it never captures with the wrong player.
    public static void RefreshMappings()
    {
        var start = StartOfRound.Instance;
        if (start == null) return;

        var map = new Dictionary<SamplePlaybackComponent, int>(RefComparer<SamplePlaybackComponent>.Instance);
        var players = start.allPlayerScripts;
        for (int i = 0; i < players.Length; i++)
        {
            var p = players[i];
            if (p == null || p.currentVoiceChatAudioSource == null) continue;
            var sp = p.currentVoiceChatAudioSource.GetComponent<SamplePlaybackComponent>();
            if (sp != null) map[sp] = i;
        }
        _playbackToPlayer = map;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        // IndexOf gives -1 when the local controller isn't in allPlayerScripts, which turns mic
        // capture off.
        _localPlayerIndex = local != null ? System.Array.IndexOf(players, local) : -1;

        RefreshLocalTransmitting();
    }

    // Re-derive whether our mic is being recorded — subscribed to the *current*
    // Dissonance instance and re-checking that we're not muted.
    public static void RefreshLocalTransmitting()
    {
        var start = StartOfRound.Instance;
        var comms = start != null ? start.voiceChatModule : null;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        if (_capturing && Plugin.RecordVoice.Value && Plugin.RecordOwnMic.Value && comms != null)
        {
            // Subscribes only when the Dissonance instance has changed. SubscribeMic drops the old
            // subscription first, so at most one is registered.
            if (_micComms != comms) SubscribeMic(comms);
            _localTransmitting = IsLocalTransmitting(comms, local);
        }
        else
        {
            // The mic subscription is left in place, but with this flag false every block it
            // delivers is dropped.
            _localTransmitting = false;
        }
    }

    // The local player must not be muted; with push-to-talk on that is enough,
    // otherwise the local voice state has to report speaking (or be unknown).
    static bool IsLocalTransmitting(DissonanceComms comms, PlayerControllerB local)
    {
        if (local == null || comms.IsMuted) return false;

        try
        {
            var settings = IngamePlayerSettings.Instance != null ? IngamePlayerSettings.Instance.settings : null;
            if (settings != null && settings.pushToTalk) return true;
            var state = comms.FindPlayer(comms.LocalPlayerName);
            // An unknown voice state counts as speaking.
            return state == null || state.IsSpeaking;
        }
        catch
        {
            return true; // if we can't tell, err on recording
        }
    }

    static void SubscribeMic(DissonanceComms comms)
    {
        // Removing the old subscriber first keeps a single one registered.
        UnsubscribeMic();
        try
        {
            _mic = new MicSubscriber();
            comms.SubscribeToRecordedAudio(_mic);
            _micComms = comms;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"Could not subscribe to microphone audio: {e.Message}");
            _mic = null;
            _micComms = null;
        }
    }

    static void UnsubscribeMic()
    {
        try
        {
            // A failed unsubscribe is ignored so the fields below are cleared anyway.
            if (_micComms != null && _mic != null) _micComms.UnsubscribeFromRecordedAudio(_mic);
        }
        catch
        {
        }

        _mic = null;
        _micComms = null;
    }

    sealed class MicSubscriber : IMicrophoneSubscriber
    {
        public void ReceiveMicrophoneData(System.ArraySegment<float> buffer, WaveFormat format)
        {
            if (!_capturing || !_localTransmitting || _localPlayerIndex < 0) return;
            var data = buffer.Array;
            if (data == null) return;

            // Max(1, ...) keeps a zero channel count from dividing by zero.
            int channels = System.Math.Max(1, format.Channels);
            // The input is interleaved, so 960 floats in stereo make 480 frames.
            int frames = buffer.Count / channels;
            if (frames <= 0) return;

            // Take channel 0 into a clip at the mic's capture rate.
            var samples = new float[frames];
            for (int i = 0; i < frames; i++) samples[i] = data[buffer.Offset + i * channels];

            // For example, 480 frames at 48000 Hz are stamped 10 ms before AudioClock.Now.
            Queue.Enqueue(new RawAudio
            {
                EntityId = -1, // local mic, not sound-system audio
                PlayerIndex = _localPlayerIndex,
                Channel = AudioChannel.Voice,
                // Backdate to the block's *start* like the playback side: the
                // block is fully gathered by the time it's delivered.
                Time = AudioClock.Now - frames / (double)format.SampleRate,
                Rate = format.SampleRate,
                Samples = samples,
            });
        }

        public void Reset()
        {
        }
    }

    [HarmonyPatch(typeof(SamplePlaybackComponent), "OnAudioFilterRead")]
    static class PlaybackPatch
    {
        static void Postfix(SamplePlaybackComponent __instance, float[] data, int channels)
        {
            // A channel count of zero or less is rejected before the block length is divided by
            // it. Remote voices go in only with RecordVoice on; capture may run for Mirage alone.
            if (!_capturing || !Plugin.RecordVoice.Value || data == null || channels <= 0) return;
            if (!_playbackToPlayer.TryGetValue(__instance, out int playerIndex)) return;

            // A trailing partial frame is dropped.
            int frames = data.Length / channels;

            // Gate on actual signal: a silent source still fires this hook, so
            // don't drain silence into the queue. Checking the first channel
            // of each frame is plenty for a fully-silent block.
            bool silent = true;
            for (int i = 0; i < data.Length; i += channels)
            {
                float s = data[i];
                // Anything within plus or minus 1e-5 counts as silence.
                if (s > 1e-5f || s < -1e-5f) { silent = false; break; }
            }
            if (silent) return;

            var samples = new float[frames];
            for (int i = 0; i < frames; i++) samples[i] = data[i * channels]; // first channel

            // Backdate to the block's start.
            int rate = OutputSampleRate;
            // For example, 1024 frames at 48000 Hz date the clip about 21.3 ms before now.
            Queue.Enqueue(new RawAudio
            {
                EntityId = -1,
                PlayerIndex = playerIndex,
                Channel = AudioChannel.Voice,
                Time = AudioClock.Now - (double)frames / rate,
                Rate = rate,
                Samples = samples,
            });
        }
    }

    /// <summary>
    /// This is the assumed output rate for remote voices. It sets both the clip rate and the
    /// backdating above.
    /// </summary>
    internal static int OutputSampleRate = 48000;
}
