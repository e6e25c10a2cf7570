using System.Collections.Generic;
using LethalReplay.Format;
using LethalReplay.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalReplay.Playback;

// One puppet per recorded entity: a clone of the body GameObject graph (or a
// live scene object, when attached) whose visibility and poses are driven
// entirely from the timeline + clock.
internal sealed class Puppet
{
    public readonly EntityTimeline E;
    public readonly GameObject Go;
    public readonly bool IsFallback; // unknown prefab: box stand-in, no sampled poses

    /// <summary>
    /// When true, Go is a live scene object, and Destroy() restores its saved state instead of
    /// destroying it.
    /// </summary>
    public readonly bool IsAttached;

    public Vector3 Position => Go.transform.position;

    // A touch above the head bone, or a fixed height over the root when the
    // body has none.
    public Vector3 HeadPosition
    {
        get
        {
            if (!_headSearched)
            {
                _headSearched = true;
                _head = Hierarchy.FindDeep(Go.transform, "spine.004");
            }

            // The head bone is looked up once, and the result is kept whether it was found or not.
            return _head != null ? _head.position + Vector3.up * 0.35f : Go.transform.position + Vector3.up * 2.25f;
        }
    }

    readonly Transform[] _bones;
    readonly Renderer[] _renderers;
    readonly Light[] _lights;
    readonly ParticleSystem[] _particles;
    readonly Dictionary<string, Transform> _map;
    readonly Renderer[] _suitRenderers;
    readonly Transform _headCostume, _lowerTorsoCostume;
    readonly List<(ParticleSystem ps, float speed)> _attachedParticleSpeeds = new();
    readonly Dictionary<int, string> _appliedMaterial = new();
    readonly List<(Behaviour b, bool was)> _paused = new();
    readonly List<(Transform t, Vector3 pos, Quaternion rot, Vector3 scale, bool active)> _attachedPose = new();
    readonly List<(Renderer renderer, bool active)> _attachedRenderers = new();
    readonly List<(Light light, bool active)> _attachedLights = new();
    string _appliedSuit;
    string _appliedCosmetics;
    /// <summary>
    /// These sentinels make the first Apply see a change and write state instead of matching the
    /// cache.
    /// </summary>
    int _particleIdx = -2;
    float _particleSpeed = -1f;
    int _activeIdx = -2, _rendIdx = -2, _lightIdx = -2;
    ReplayAudioSource _audio;
    bool _firstPerson;
    readonly Dictionary<Renderer, ShadowCastingMode> _shadowBefore = new();
    GameObject[] _bodyChildren; // every non-audio child the recording hides and restores
    Transform _head;
    bool _headSearched;

    // Instantiate the body model from the prefab bundle.
    public Puppet(EntityTimeline e) : this(e, null, null)
    {
    }

    // With `existing`, the puppet drives a live scene object from the
    // timeline; the behaviours that would move it are disabled until
    // Destroy() puts them back.
    public Puppet(EntityTimeline e, GameObject existing, Component source)
    {
        E = e;
        if (existing != null)
        {
            Go = existing;
            IsAttached = true;
            foreach (var b in SceneProps.DrivenBehaviours(source))
                if (b != null)
                {
                    // The prior enabled state is saved before disabling so Destroy() can restore
                    // it exactly.
                    _paused.Add((b, b.enabled));
                    b.enabled = false;
                }
        }
        else Go = PuppetFactory.Create(e, out IsFallback);

        _map = Hierarchy.BuildMap(Go.transform);

        // One transform reference per recorded bone (index 0 = root, skipped
        // — the puppet root is driven from rootPos/rootRot instead).
        _bones = new Transform[e.Paths.Length];
        if (!IsFallback)
            // A fallback stand-in has none of the recorded bones.
            for (var i = 1; i < e.Paths.Length; i++) _map.TryGetValue(e.Paths[i], out _bones[i]);

        if (IsAttached)
        {
            // Playback writes the live hierarchy; remember its pose so
            // Destroy() can put it back.
            _attachedPose.Add((Go.transform, Go.transform.position, Go.transform.rotation,
                Go.transform.localScale, Go.activeSelf));
            // Slot 0 is always null, so the root isn't recorded twice.
            foreach (var bone in _bones)
                if (bone != null)
                    _attachedPose.Add((bone, bone.localPosition, bone.localRotation, bone.localScale,
                        bone.gameObject.activeSelf));
        }

        _renderers = new Renderer[e.RendererPaths.Length];
        for (var i = 0; i < _renderers.Length; i++)
            if (!IsFallback && _map.TryGetValue(e.RendererPaths[i], out var rt))
                _renderers[i] = rt.GetComponent<Renderer>();

        _particles = new ParticleSystem[e.ParticlePaths.Length];
        for (var i = 0; i < _particles.Length; i++)
            if (!IsFallback && _map.TryGetValue(e.ParticlePaths[i], out var pt))
                _particles[i] = pt.GetComponent<ParticleSystem>();

        _lights = new Light[e.LightPaths.Length];
        for (var i = 0; i < _lights.Length; i++)
            if (!IsFallback && _map.TryGetValue(e.LightPaths[i], out var lt))
                _lights[i] = lt.GetComponent<Light>();

        if (IsAttached)
        {
            // Remember the live particle, renderer and light state for
            // Destroy() as well.
            foreach (var ps in _particles)
                if (ps != null) _attachedParticleSpeeds.Add((ps, ps.main.simulationSpeed));
            foreach (var r in _renderers)
                if (r != null) _attachedRenderers.Add((r, r.enabled));
            foreach (var l in _lights)
                if (l != null) _attachedLights.Add((l, l.enabled));
        }

        if (e.Kind == EntityKind.Player && !IsFallback)
        {
            // LOD + arms renderers that take the suit material, and the
            // costume slots.
            var suits = new List<Renderer>();
            // Unset paths are skipped.
            foreach (var path in new[]
                     { PuppetFactory.Lod0Path, PuppetFactory.Lod1Path, PuppetFactory.Lod2Path, PuppetFactory.ArmsPath })
                if (path != null && _map.TryGetValue(path, out var st) && st.TryGetComponent<Renderer>(out var sr))
                    suits.Add(sr);
            _suitRenderers = suits.ToArray();

            if (PuppetFactory.HeadCostumePath != null)
                _map.TryGetValue(PuppetFactory.HeadCostumePath, out _headCostume);
            if (PuppetFactory.LowerTorsoCostumePath != null)
                _map.TryGetValue(PuppetFactory.LowerTorsoCostumePath, out _lowerTorsoCostume);
        }

        if (e.Audio.Count > 0)
        {
            var src = new GameObject("Replay Voice");
            // worldPositionStays false makes the localPosition below relative to the body.
            src.transform.SetParent(Go.transform, false);
            // Roughly head height.
            src.transform.localPosition = new Vector3(0f, e.Kind == EntityKind.Player ? 1.6f : 1.2f, 0f);
            src.AddComponent<AudioSource>();
            _audio = src.AddComponent<ReplayAudioSource>();
            _audio.Init(e.Audio);
        }
    }

    // The lookup the attachments use: exact bone when the recording knows
    // that path, the root otherwise.
    public Transform Find(string path, out bool exact)
    {
        // exact also requires the mapped transform to be non-null; otherwise the root is returned.
        exact = !string.IsNullOrEmpty(path) && _map.TryGetValue(path, out var t) && t != null;
        return exact ? _map[path] : Go.transform;
    }

    /// <summary>
    /// Visibility and audio are settled first, then the root, and the rest only while the body is
    /// present.
    /// </summary>
    public void Apply(float t, ReplayClock clock)
    {
        // An attached body is always present.
        bool present = IsAttached || E.PresentAt(t);
        // A dead player stays active within their lifetime while their voice
        // can still be heard.
        bool deadAudible = false;
        // A player counts as dead-but-audible only with recorded voice, the setting on, t inside
        // the lifetime and meta marking them dead at t.
        if (!present && E.Kind == EntityKind.Player && _audio != null &&
            Plugin.HearDeadPlayers.Value && t >= E.SpawnTime && t < E.DespawnTime && E.Meta.Sample(t, out var m) && m.Dead)
            deadAudible = true;

        bool want = present || deadAudible;
        // An attached object's own active state is left alone.
        if (!IsAttached && Go.activeSelf != want) Go.SetActive(want);
        // Children are hidden when not present, so a dead-but-audible player keeps only its voice
        // source active.
        if (E.Kind == EntityKind.Player && !IsFallback) SetBodyVisible(present);

        // Audio is synced before the early return so an absent body's voice is still paused or
        // muted.
        if (_audio != null) SyncAudio(t, clock, present);

        // Nothing to show: leave the puppet where it was.
        if (!want) return;

        // Both samples are needed; otherwise the root keeps its last pose.
        if (E.RootPos.Sample(t, out var p) && E.RootRot.Sample(t, out var q))
            Go.transform.SetPositionAndRotation(p, q);

        // A dead-but-audible player only follows the root.
        if (!present) return;

        // Bones, then active flags, renderers, particles, lights and the
        // per-renderer material channels.
        for (var i = 1; i < _bones.Length; i++)
        {
            var bt = _bones[i];
            var b = E.Bones[i];
            if (bt == null || b == null) continue;
            if (b.Pos != null && b.Pos.Sample(t, out var bp)) bt.localPosition = bp;
            if (b.Rot != null && b.Rot.Sample(t, out var br)) bt.localRotation = br;
            if (b.Scale != null && b.Scale.Sample(t, out var bs)) bt.localScale = bs;
        }

        var ai = E.Active.IndexAt(t);
        // State is rewritten only when the sampled key changes, not on every call.
        if (ai != _activeIdx)
        {
            _activeIdx = ai;
            if (ai >= 0)
            {
                var v = E.Active.V[ai];
                // Index 0 is the root, whose active flag isn't driven here.
                for (var i = 1; i < v.Length && i < _bones.Length; i++)
                    if (_bones[i] != null && _bones[i].gameObject.activeSelf != v[i])
                        _bones[i].gameObject.SetActive(v[i]);
            }
        }

        var ri = E.Renderers.IndexAt(t);
        if (ri != _rendIdx)
        {
            _rendIdx = ri;
            if (ri >= 0)
            {
                var v = E.Renderers.V[ri];
                for (var i = 0; i < v.Length && i < _renderers.Length; i++)
                    if (_renderers[i] != null) _renderers[i].enabled = v[i];
            }
        }

        ApplyParticles(t, clock);

        var li = E.Lights.IndexAt(t);
        if (li != _lightIdx)
        {
            _lightIdx = li;
            if (li >= 0)
            {
                var v = E.Lights.V[li];
                for (var i = 0; i < v.Length && i < _lights.Length; i++)
                    if (_lights[i] != null) _lights[i].enabled = v[i];
            }
        }

        foreach (var kv in E.Materials)
            if (kv.Value.Sample(t, out var matName) && !string.IsNullOrEmpty(matName))
                if (!_appliedMaterial.TryGetValue(kv.Key, out var prev) || prev != matName)
                {
                    _appliedMaterial[kv.Key] = matName;
                    var mat = Compat.Suits.MaterialForName(matName);
                    if (mat != null && kv.Key < _renderers.Length && _renderers[kv.Key] != null)
                        _renderers[kv.Key].sharedMaterial = mat;
                }

        if (E.Kind == EntityKind.Player && E.Meta.Sample(t, out var pm) && pm.Suit != _appliedSuit)
        {
            _appliedSuit = pm.Suit;
            ApplySuit(pm.Suit);
        }

        // Cosmetics are re-applied only when the recorded set changes.
        if (E.Cosmetics.Sample(t, out var cos))
        {
            // ["a", "b"] becomes "a|b", and an equal key skips re-applying.
            var key = string.Join("|", cos);
            if (key != _appliedCosmetics)
            {
                _appliedCosmetics = key;
                Compat.MoreCompanyCompat.ApplyCosmetics(Go.transform, cos);
                // New cosmetics need the first-person shadow mode applied
                // again.
                if (_firstPerson)
                {
                    // Leaving first person restores the saved modes, so entering it again
                    // re-collects renderers including the new cosmetics.
                    SetFirstPerson(false);
                    SetFirstPerson(true);
                }
            }
        }
    }

    void ApplyParticles(float t, ReplayClock clock)
    {
        if (_particles.Length == 0) return;
        var idx = E.Particles.IndexAt(t);
        if (idx != _particleIdx)
        {
            _particleIdx = idx;
            var states = idx >= 0 ? E.Particles.V[idx] : null;
            for (var i = 0; i < _particles.Length; i++)
            {
                var ps = _particles[i];
                if (ps == null) continue;
                // Systems beyond the recorded state array, or with no state at t, are turned off.
                var on = states != null && i < states.Length && states[i];
                // StopEmitting lets live particles finish rather than clearing them, and false
                // leaves child systems to their own entries.
                if (on && !ps.isPlaying) ps.Play(false);
                else if (!on && ps.isPlaying) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        // Run particles at the replay speed, frozen while paused.
        var speed = clock.Playing ? clock.Speed : 0f;
        // Written only on a change, since the speed stays the same on most calls.
        if (!Mathf.Approximately(speed, _particleSpeed))
        {
            _particleSpeed = speed;
            foreach (var ps in _particles)
                if (ps != null)
                {
                    var main = ps.main;
                    main.simulationSpeed = speed;
                }
        }
    }

    // First person: every renderer casts shadows only, so nothing of the
    // body shows in the camera while it keeps animating. Fallback stand-ins
    // are left alone.
    public void SetFirstPerson(bool on)
    {
        // A repeated call with the same value does nothing, which keeps _shadowBefore holding the
        // original modes.
        if (on == _firstPerson || IsFallback) return;
        _firstPerson = on;
        if (on)
        {
            // Particle renderers are left as they are.
            _shadowBefore.Clear();
            foreach (var r in Go.GetComponentsInChildren<Renderer>(true))
                if (r is not ParticleSystemRenderer)
                {
                    _shadowBefore[r] = r.shadowCastingMode;
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
        }
        else
        {
            foreach (var kv in _shadowBefore)
                if (kv.Key != null) kv.Key.shadowCastingMode = kv.Value;
            _shadowBefore.Clear();
        }
    }

    // Hide or show every child of the body except the voice source.
    void SetBodyVisible(bool visible)
    {
        // Children are collected once, on the first call.
        if (_bodyChildren == null)
        {
            var list = new List<GameObject>();
            foreach (Transform child in Go.transform)
                if (_audio == null || child.gameObject != _audio.gameObject) list.Add(child.gameObject);
            _bodyChildren = list.ToArray();
        }

        foreach (var child in _bodyChildren)
            if (child != null && child.activeSelf != visible) child.SetActive(visible);
    }

    // Whole-suit presentation: the puppet's suit renderers take the recorded
    // suit's material, and its costume objects are re-picked from the same
    // suit.
    void ApplySuit(string suitName)
    {
        var item = Compat.Suits.ForName(suitName);
        // An unknown suit leaves the current look unchanged.
        if (item == null || _suitRenderers == null) return;

        foreach (var r in _suitRenderers)
            if (r != null) r.sharedMaterial = item.suitMaterial;

        try
        {
            if (_headCostume != null) UnlockableSuit.ChangePlayerCostumeElement(_headCostume, item.headCostumeObject);
            if (_lowerTorsoCostume != null)
                UnlockableSuit.ChangePlayerCostumeElement(_lowerTorsoCostume, item.lowerTorsoCostumeObject);
        }
        catch
        {
            // The costume swap is optional; the material is already applied.
        }
    }

    void SyncAudio(float t, ReplayClock clock, bool present)
    {
        // Non-player voices go silent while their body is absent; dead
        // players only when dead voices are turned off. Living players carry
        // their walkie flag along.
        bool muted = !present && E.Kind != EntityKind.Player;
        bool walkie = false;
        if (E.Kind == EntityKind.Player && E.Meta.Sample(t, out var m))
        {
            if (m.Dead && !Plugin.HearDeadPlayers.Value) muted = true;
            // The walkie flag applies only to a living player.
            walkie = m.Walkie && !m.Dead;
        }

        // A paused replay and a hidden voice both pass false for playing.
        _audio.Sync(clock.Time, clock.Speed, clock.Playing && !muted, Plugin.VoiceVolume.Value, walkie);
    }

    public void Destroy()
    {
        if (Go == null) return;
        if (IsAttached)
        {
            // The voice child was added to the live object, so it is removed.
            if (_audio != null)
                Object.Destroy(_audio.gameObject);
            foreach (var pose in _attachedPose)
            {
                if (pose.t == null) continue;
                if (pose.t == Go.transform)
                {
                    pose.t.SetPositionAndRotation(pose.pos, pose.rot);
                    pose.t.localScale = pose.scale;
                }
                else
                {
                    pose.t.localPosition = pose.pos;
                    pose.t.localRotation = pose.rot;
                    pose.t.localScale = pose.scale;
                }

                if (pose.t.gameObject.activeSelf != pose.active)
                    pose.t.gameObject.SetActive(pose.active);
            }

            foreach (var (renderer, active) in _attachedRenderers)
                if (renderer != null) renderer.enabled = active;
            foreach (var (light, active) in _attachedLights)
                if (light != null) light.enabled = active;
            foreach (var (ps, speed) in _attachedParticleSpeeds)
            {
                if (ps == null) continue;
                var main = ps.main;
                main.simulationSpeed = speed;
            }

            // Behaviours come back last, after pose, renderers, lights and particles are restored.
            foreach (var (b, was) in _paused)
                if (b != null)
                    b.enabled = was;
        }
        else Object.Destroy(Go);
    }
}
