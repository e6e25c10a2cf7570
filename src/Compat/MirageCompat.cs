/*
 * Subscribes to Mirage's audio stream event through reflection and turns each received chunk of
 * mimic voice samples into a timed RawAudio entry for VoiceCapture. Init resolves the stream type,
 * its event and the nested properties of the event argument the first time Present is read. If any
 * lookup fails, Present stays false, and FindStream and Subscribe then return null. Subscribe
 * compiles a delegate of the event's own handler type that forwards to a per-entity Listener, and
 * returns an action that unhooks it.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using LethalReplay.Recording;
using UnityEngine;

namespace LethalReplay.Compat;

/// <summary>
/// Records the audio Mirage streams for a mimic voice. Everything is reflected:
/// without Mirage nothing here runs.
/// </summary>
internal static class MirageCompat
{
    /// <summary>
    /// Set before the lookups run, so a failed detection is logged once and never retried.
    /// </summary>
    private static bool _init;
    private static Type _streamType;
    private static EventInfo _event;
    private static PropertyInfo _tag, _startEvent, _receivedEvent, _startFrequency,
        _samples, _sampleIndex, _samplesData, _samplesLength;

    public static bool Present
    {
        get { Init(); return _event != null; }
    }

    private static void Init()
    {
        if (_init) return;
        _init = true;
        try
        {
            _streamType = AccessTools.TypeByName("Mirage.Unity.AudioStream+AudioStream");
            if (_streamType == null) return;
            _event = _streamType.GetEvent("OnAudioStream");
            // EventHandler<AudioStreamEvent>
            var arg = _event.EventHandlerType.GetGenericArguments()[0];
            _tag = arg.GetProperty("Tag");
            _startEvent = arg.GetProperty("audioStartEvent");
            _receivedEvent = arg.GetProperty("audioReceivedEvent");
            _startFrequency = _startEvent.PropertyType.GetProperty("frequency");
            _samples = _receivedEvent.PropertyType.GetProperty("samples");
            _sampleIndex = _receivedEvent.PropertyType.GetProperty("sampleIndex");
            _samplesData = _samples.PropertyType.GetProperty("data");
            _samplesLength = _samples.PropertyType.GetProperty("length");
            // A null from these three lookups would not throw by itself, so it is turned into an
            // exception here to reach the catch that disables recording.
            if (_tag == null || _samplesData == null || _sampleIndex == null)
                throw new MissingMemberException("Mirage AudioStreamEvent layout changed");
            Plugin.Log.LogInfo("Mirage detected: mimic voices will be recorded.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Mirage voice recording disabled (unsupported Mirage version?): {e.Message}");
            // Clearing the event is what makes Present report false after a partly successful
            // lookup.
            _event = null;
        }
    }

    /// <summary>The Mirage audio stream component on the object, or null.</summary>
    public static Component FindStream(GameObject go)
    {
        if (!Present || go == null) return null;
        return go.GetComponent(_streamType);
    }

    /// <summary>Subscribes; call the returned action when the entity is destroyed.</summary>
    public static Action Subscribe(Component stream, int entityId)
    {
        // Returns null both when Mirage is absent and when hooking fails, so in either case the
        // caller has no teardown action to call.
        if (!Present || stream == null) return null;
        try
        {
            var listener = new Listener(entityId);
            var handlerType = _event.EventHandlerType;
            var argType = handlerType.GetGenericArguments()[0];
            // Build (object sender, AudioStreamEvent e) => listener.On(sender, e)
            var sender = Expression.Parameter(typeof(object), "sender");
            var arg = Expression.Parameter(argType, "e");
            var call = Expression.Call(Expression.Constant(listener),
                typeof(Listener).GetMethod(nameof(Listener.On)),
                sender, Expression.Convert(arg, typeof(object)));
            // The handler type is known only at run time, so the lambda is built as an expression
            // tree and compiled to exactly that delegate type, which AddEventHandler requires.
            var del = Expression.Lambda(handlerType, call, sender, arg).Compile();
            _event.AddEventHandler(stream, del);
            return () =>
            {
                // Removes the same compiled delegate instance that was added; errors during
                // removal are swallowed.
                try { if (stream != null) _event.RemoveEventHandler(stream, del); }
                catch { }
            };
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Could not hook Mirage audio stream: {e.Message}");
            return null;
        }
    }

    private sealed class Listener
    {
        private readonly int _entityId;
        /// <summary>
        /// Used until a start event supplies the stream's real sample rate.
        /// </summary>
        private int _frequency = 48000;
        // AudioClock time corresponding to sample 0 of the current stream.
        private double _clipBase = double.NaN;

        public Listener(int entityId) => _entityId = entityId;

        public void On(object sender, object evt)
        {
            try
            {
                if (!Plugin.RecordMirage.Value) return;
                // A tag of 0 is handled as the start of a stream: it records the sample rate and
                // clears the clock base so the next chunk re-anchors timing.
                if ((int)_tag.GetValue(evt) == 0)
                {
                    var start = _startEvent.GetValue(evt);
                    _frequency = (int)_startFrequency.GetValue(start);
                    _clipBase = double.NaN;
                    return;
                }
                var received = _receivedEvent.GetValue(evt);
                var samples = _samples.GetValue(received);
                var data = (float[])_samplesData.GetValue(samples);
                int len = (int)_samplesLength.GetValue(samples);
                int idx = (int)_sampleIndex.GetValue(received);
                if (data == null || len <= 0) return;
                double now = AudioClock.Now;
                // The first chunk after a start fixes where sample 0 falls on the AudioClock, and
                // later chunks are placed by sample index, not by arrival time. At 48000 Hz, a
                // first chunk at index 96000 arriving at clock 10.0 gives a base of 8.0, and a
                // chunk at index 144000 is stamped 11.0 however late it arrives.
                if (double.IsNaN(_clipBase)) _clipBase = now - idx / (double)_frequency;
                var copy = new float[len];
                // The samples go into a new array of length len; if the event's buffer is shorter
                // than len, the tail stays zero.
                Array.Copy(data, copy, Math.Min(len, data.Length));
                VoiceCapture.Enqueue(new RawAudio
                {
                    EntityId = _entityId, PlayerIndex = -1,
                    Channel = AudioChannel.Mirage,
                    Time = _clipBase + idx / (double)_frequency,
                    Rate = _frequency, Samples = copy,
                });
            }
            catch { }
        }
    }
}
