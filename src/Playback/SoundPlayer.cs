/*
 * Plays recorded sound events against the replay clock, firing each event once the clock passes
 * its time. On backward moves, jumps, the first update or scrubbing while paused, Seek rebuilds
 * state instead: it replays the event list to find which sounds should be mid-play and restarts
 * them at the right offset. Each recorded source id resolves, in order of preference, to a
 * borrowed AudioSource on a preserved puppet part, to a new source on the puppet, or to a
 * free-standing source under a private root. Clips and mixers are found by asset name through
 * static caches. Dispose restores borrowed sources and destroys everything created.
 */
using System.Collections.Generic;
using LethalReplay.Format;
using UnityEngine;
using UnityEngine.Audio;

namespace LethalReplay.Playback;

/// <summary>Plays back the AudioSource events captured while recording.</summary>
internal sealed class SoundPlayer
{
    private readonly ReplayData _data;
    private readonly System.Func<int, Puppet> _puppetFor;
    private readonly Transform _root;
    /// <summary>
    /// Resolved sources by recorded source id; an entry is reused only while its AudioSource is
    /// active and enabled, and is otherwise resolved again.
    /// </summary>
    private readonly Dictionary<int, AudioSource> _sources = new();
    /// <summary>
    /// Last recorded pitch per source id, kept so that a change of playback speed can rescale pitch
    /// from the recorded value.
    /// </summary>
    private readonly Dictionary<int, float> _basePitch = new();
    private readonly List<GameObject> _created = new();
    /// <summary>
    /// Original settings of AudioSources taken over from puppets, restored in Dispose.
    /// </summary>
    private readonly Dictionary<AudioSource, (float volume, float pitch, AudioClip clip, bool loop, float spatial)> _borrowed = new();
    /// <summary>
    /// Index of the next sound event not yet fired; together with _lastTime it marks how far
    /// playback has advanced.
    /// </summary>
    private int _next;
    private float _lastTime = -1f;
    private float _speed = 1f;
    private bool _paused;
    /// <summary>
    /// Static, so the clip and mixer caches are shared by all players; each new SoundPlayer clears
    /// them.
    /// </summary>
    private static float _clipsBuiltAt = -100f;
    private static Dictionary<string, AudioClip> _clips;
    private static Dictionary<string, AudioMixerGroup> _mixers;

    public SoundPlayer(ReplayData data, System.Func<int, Puppet> puppetFor)
    {
        _data = data;
        _puppetFor = puppetFor;
        _root = new GameObject("LethalReplay Sounds").transform;
        Object.DontDestroyOnLoad(_root.gameObject);
        _clips = null;   // a new scene's worth of assets may have loaded since
        _mixers = null;
    }

    private static AudioClip Clip(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (_clips == null || !_clips.TryGetValue(name, out var c) || c == null)
        {
            // Rebuild no more than once per ten seconds, so a missing sound does not
            // sweep the entire asset list on every lookup.
            if (_clips == null || Time.unscaledTime - _clipsBuiltAt > 10f)
            {
                _clipsBuiltAt = Time.unscaledTime;
                _clips = new Dictionary<string, AudioClip>();
                foreach (var a in Resources.FindObjectsOfTypeAll<AudioClip>())
                    if (a != null && !_clips.ContainsKey(a.name))
                        _clips[a.name] = a;
            }
        }
        // After a rebuild the name may still be absent, which returns null. When several clips
        // share a name, the first one found wins.
        return _clips.TryGetValue(name, out var c2) && c2 != null ? c2 : null;
    }

    private static AudioMixerGroup Mixer(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Unlike clips, mixers are collected once, and a missing name is not looked up again until
        // a new SoundPlayer clears the cache.
        if (_mixers == null)
        {
            _mixers = new Dictionary<string, AudioMixerGroup>();
            foreach (var m in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
                if (m != null && !_mixers.ContainsKey(m.name)) _mixers[m.name] = m;
        }
        return _mixers.TryGetValue(name, out var g) ? g : null;
    }

    /// <summary>The source to play back a sound on: a borrowed original, a puppet's
    /// tracked source, or one synthesised on the nearest preserved part.</summary>
    private AudioSource SourceFor(int id)
    {
        if (_sources.TryGetValue(id, out var existing) && existing != null && existing.isActiveAndEnabled)
            return existing;
        if (!_data.SoundSources.TryGetValue(id, out var def)) return null;

        // Sources tied to an entity (id 0 or more) need that entity's puppet; negative ids are
        // free-standing sounds at their recorded position.
        var puppet = def.EntityId >= 0 ? _puppetFor(def.EntityId) : null;
        if (puppet != null && puppet.Go != null)
        {
            var host = puppet.Find(def.Path, out var preserved);
            var borrowed = preserved ? host.GetComponents<AudioSource>() : null;
            if (borrowed != null && def.Index < borrowed.Length && borrowed[def.Index] != null
                && borrowed[def.Index].isActiveAndEnabled)
            {
                var s = borrowed[def.Index];
                // Saved only on the first borrow, so a later re-resolve does not record already
                // changed values as the originals.
                if (!_borrowed.ContainsKey(s))
                    _borrowed[s] = (s.volume, s.pitch, s.clip, s.loop, s.spatialBlend);
                // The puppet's own source may have been switched to 2D.
                if (puppet.E.Kind == EntityKind.Item) s.spatialBlend = 1f;
                s.volume = 1f;     // gain is applied per event below
                _sources[id] = s;
                return s;
            }
            // If the part the sound lived on is inactive, play at the puppet's root.
            if (!host.gameObject.activeInHierarchy) host = puppet.Go.transform;
            if (!host.gameObject.activeInHierarchy) return null;
            var onPuppet = Create(def, host, Vector3.zero, force3D: puppet.E.Kind == EntityKind.Player);
            _sources[id] = onPuppet;
            return onPuppet;
        }
        if (def.EntityId >= 0) return null;   // tracked, but not alive at this moment
        var freeStanding = Create(def, _root, def.Position, false);
        _sources[id] = freeStanding;
        return freeStanding;
    }

    private AudioSource Create(SoundSourceDef def, Transform parent, Vector3 worldPos, bool force3D)
    {
        var go = new GameObject("Replay Sound " + def.Id);
        go.transform.SetParent(parent, false);
        // A source under a puppet part sits at that part's origin; only free-standing sources are
        // moved to the recorded world position.
        if (parent == _root) go.transform.position = worldPos;
        var s = go.AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = force3D ? 1f : def.SpatialBlend;
        s.minDistance = def.MinDistance;
        // Kept at least 0.1 above the minimum distance; for example, a minimum of 5 with a maximum
        // of 2 gives 5.1.
        s.maxDistance = Mathf.Max(def.MaxDistance, def.MinDistance + 0.1f);
        // A custom rolloff curve is not recorded; fall back to logarithmic for it.
        s.rolloffMode = def.Rolloff == AudioRolloffMode.Custom ? AudioRolloffMode.Logarithmic : def.Rolloff;
        s.dopplerLevel = 0f;
        s.outputAudioMixerGroup = Mixer(def.Mixer);
        _created.Add(go);
        return s;
    }

    /// <summary>Sounds are played only within a limited range of playback speeds.</summary>
    private static bool Audible(ReplayClock clock)
        => clock.Speed >= 0.24f
        && clock.Speed <= 4.1f;

    public void Update(ReplayClock clock)
    {
        var t = clock.Time;
        var events = _data.Sounds;

        // Whenever the clock's playing flag flips, every resolved source is paused or resumed to
        // match.
        if (_paused != !clock.Playing)
        {
            _paused = !clock.Playing;
            foreach (var s in _sources.Values)
                if (s != null) { if (_paused) s.Pause(); else s.UnPause(); }
        }
        if (!Mathf.Approximately(_speed, clock.Speed))
        {
            _speed = clock.Speed;
            foreach (var kv in _sources)
                if (kv.Value != null) kv.Value.pitch = (_basePitch.TryGetValue(kv.Key, out var p) ? p : 1f) * _speed;
        }

        var dt = t - _lastTime;
        // The first update, a backward step or a jump of more than 0.75 seconds rebuilds state
        // through Seek instead of firing every skipped event.
        if (_lastTime < 0f || dt < 0f || dt > 0.75f) { Seek(t, clock); return; }
        // While paused, any forward move of the clock is treated as scrubbing and also goes
        // through Seek.
        if (!clock.Playing) { if (dt > 0f) Seek(t, clock); return; }
        if (dt == 0f) return;                                          // sub-tick frame, nothing new

        var audible = Audible(clock);
        // Stops at the first event later than t, so this relies on Sounds being ordered by time.
        while (_next < events.Count && events[_next].Time <= t)
        {
            // A Stop is replayed even when its partner Play was not.
            if (audible || events[_next].Action == SoundAction.Stop) Fire(events[_next], 0f);
            _next++;
        }
        _lastTime = t;
    }

    private void Fire(SoundEvent ev, float offset)
    {
        var src = SourceFor(ev.SourceId);
        if (src == null) return;
        // The event volume is scaled by the user's sound setting; OneShot passes it as the shot's
        // volume scale, while Play sets it as the source volume.
        var gain = ev.Volume * Plugin.SoundVolume.Value;
        switch (ev.Action)
        {
            case SoundAction.Stop:
                src.Stop();
                break;
            case SoundAction.OneShot:
            {
                var clip = Clip(ev.Clip);
                if (clip == null) return;
                _basePitch[ev.SourceId] = ev.Pitch;
                src.pitch = ev.Pitch * _speed;
                src.PlayOneShot(clip, gain);
                break;
            }
            case SoundAction.Play:
            {
                var clip = Clip(ev.Clip);
                if (clip == null) return;
                _basePitch[ev.SourceId] = ev.Pitch;
                src.clip = clip;
                src.loop = ev.Loop;
                src.volume = gain;
                src.pitch = ev.Pitch * _speed;
                if (offset > 0f && clip.length > 0f)
                    src.time = ev.Loop ? offset % clip.length : Mathf.Min(offset, clip.length - 0.01f);
                src.Play();
                break;
            }
        }
    }

    /// <summary>Silences everything, then brings the state to t: the sounds that
    /// were playing at t resume at the right point.</summary>
    private void Seek(float t, ReplayClock clock)
    {
        foreach (var s in _sources.Values) if (s != null) s.Stop();

        var events = _data.Sounds;
        var live = new Dictionary<int, SoundEvent>();   // latest Play per source at t
        int i = 0;
        for (; i < events.Count && events[i].Time <= t; i++)
        {
            var ev = events[i];
            // Only Play and Stop change the live set, so a OneShot is never resumed after a seek.
            if (ev.Action == SoundAction.Play) live[ev.SourceId] = ev;
            else if (ev.Action == SoundAction.Stop) live.Remove(ev.SourceId);
        }
        _next = i;
        _lastTime = t;
        if (!Audible(clock)) return;

        foreach (var ev in live.Values)
        {
            // A sound whose entity has despawned by t is not restarted.
            if (_data.SoundSources.TryGetValue(ev.SourceId, out var def) && def.EntityId >= 0
                && _data.Entities.TryGetValue(def.EntityId, out var e) && t >= e.DespawnTime)
                continue;
            var offset = t - ev.Time;
            var clip = Clip(ev.Clip);
            if (clip == null) continue;
            if (!ev.Loop && offset >= clip.length) continue;   // it finished on its own
            Fire(ev, offset);
            // When paused, the restarted sound is paused at once so it waits at its offset until
            // playback resumes.
            if (!clock.Playing && _sources.TryGetValue(ev.SourceId, out var s) && s != null)
                s.Pause();
        }
    }

    /// <summary>
    /// Stops every source, gives borrowed puppet sources back their saved volume, pitch, clip, loop
    /// and spatial blend, then destroys the sources created here and the root.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _sources.Values) if (s != null) s.Stop();
        // Hand back AudioSources borrowed from loaded puppets.
        foreach (var (s, o) in _borrowed)
        {
            if (s == null) continue;
            s.volume = o.volume;
            s.pitch = o.pitch;
            s.clip = o.clip;
            s.loop = o.loop;
            s.spatialBlend = o.spatial;
        }
        _borrowed.Clear();
        foreach (var g in _created) if (g != null) Object.Destroy(g);
        if (_root != null) Object.Destroy(_root.gameObject);
        _sources.Clear();
    }
}
