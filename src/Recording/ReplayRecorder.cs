/*
 * Records a running game round into a gzip-compressed binary stream of tagged records, with a JSON
 * info file written beside it. A recording begins through StartRecording, which is reached from
 * OnLevelReady or the toggle key, and it ends on the toggle key, the ship leaving, the session
 * ending, the game quitting or an error. While recording, Update runs Tick at the configured rate:
 * Scan assigns entity ids and writes Spawn and Despawn records, and the entities, world state and
 * door state are then written as records. Update also drains queued voice chunks and, every five
 * seconds, flushes the streams and rewrites the info file. Sound and audio records refer to entity
 * ids, so an entity's Spawn record is written before any record that names it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Bootstrap;
using Dissonance.Audio.Playback;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using LethalReplay.Format;
using LethalReplay.Playback;
using LethalReplay.Util;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalReplay.Recording;

internal sealed class ReplayRecorder : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened recorder is the one reached through Instance.
    /// </summary>
    public static ReplayRecorder? Instance { get; private set; }

    /// <summary>
    /// The writer sits on a 64 KB BufferedStream over the gzip stream over the file. IsRecording
    /// tests only _writer, so CloseStreams must null it.
    /// </summary>
    private FileStream? _file;
    private GZipStream? _gzip;
    private BinaryWriter? _writer;
    private string? _path;
    private ReplayMeta? _meta;

    /// <summary>
    /// Keyed by the component that was tracked. _byRoot maps each entity's root transform, which
    /// lets OwnerOf find the entity for any child transform.
    /// </summary>
    private readonly Dictionary<Component, TrackedEntity> _entities = new();
    private readonly Dictionary<Transform, TrackedEntity> _byRoot = new();
    /// <summary>
    /// Keyed by object identity. An id of 0 marks a source that is ignored, and it is cached so
    /// later calls skip it without deciding again.
    /// </summary>
    private readonly Dictionary<AudioSource, int> _soundIds = new(RefComparer<AudioSource>.Instance);
    /// <summary>
    /// Lets DrainAudio resolve voice chunks that carry only a player index and no entity id.
    /// </summary>
    private readonly Dictionary<int, int>         _playerIndexToEntity = new();
    private int _nextSoundId = 1;

    /// <summary>
    /// Keyed by the entity id shifted left 8 bits and combined with the channel byte.
    /// </summary>
    private readonly Dictionary<long, AudioSourceState> _audioStates = new();
    private readonly HashSet<string> _playerNames = new();
    private int _nextId = 1;
    private int _deaths;
    /// <summary>
    /// These are deadlines on the AudioClock timeline, in seconds. StartRecording zeroes them so
    /// the first Update ticks, scans and slow-captures at once, while the first flush waits until 5
    /// seconds.
    /// </summary>
    private float _nextTick, _nextScan, _nextSlow, _nextFlush;
    /// <summary>
    /// Holds -1 while no stop is pending, otherwise the unscaled time at which Update stops the
    /// recording.
    /// </summary>
    private float _stopAt = -1f;
    /// <summary>
    /// Holds the signature of the last World record, so unchanged world state is not written again.
    /// </summary>
    private string? _lastWorld;

    /// <summary>
    /// Reads the door's private isDoorOpen field through a Harmony field reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> BigDoorOpen = AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isDoorOpen");

    /// <summary>
    /// Triggers and big doors are stored with a key taken from their position. The last-value maps
    /// use that key, so a record is written only when a state changes.
    /// </summary>
    private readonly List<(AnimatedObjectTrigger Trigger, long Key)> _triggers = new();
    private readonly Dictionary<long, bool> _lastTrigger = new();
    private readonly List<(TerminalAccessibleObject Door, long Key)> _bigDoors = new();
    private readonly Dictionary<long, bool> _lastBigDoor = new();
    private float _nextDoorRefresh;

    public bool IsRecording => _writer != null;
    public string? CurrentPath => _path;
    public float Elapsed => IsRecording ? (float)AudioClock.Now : 0f;

    public string? LastMessage { get; private set; }
    public float LastMessageTime { get; private set; }

    private void Awake() => Instance = this;

    private void OnApplicationQuit() => StopRecording("game closed");

    private void Notify(string msg)
    {
        LastMessage = msg; LastMessageTime = Time.unscaledTime;
        Plugin.Log.LogInfo(msg);
    }

    public void OnLevelReady()
    {
        // Automatic starts are skipped while a replay is being watched and when AutoRecord is off.
        if (ReplayTheater.Instance != null && ReplayTheater.Instance.Busy)
            return;
        if (!Plugin.AutoRecord.Value || IsRecording) return;
        StartRecording();
    }

    public void OnShipLeft()
    {
        // Only the first call schedules the stop, 4 unscaled seconds later. Later calls do not
        // push it back.
        if (IsRecording && _stopAt < 0f)
            _stopAt = Time.unscaledTime + 4f;
    }

    public static bool CanRecordNow(out string reason)
    {
        reason = null!;
        var round = StartOfRound.Instance;
        if (round == null || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
        {
            reason = "Join a game first.";
            return false;
        }

        var rm = RoundManager.Instance;
        // The level counts as loaded if any of the two dungeon flags or shipHasLanded is set.
        var levelLoaded = rm != null && (rm.dungeonCompletedGenerating || rm.dungeonFinishedGeneratingForAllPlayers || round.shipHasLanded);
        if (round.inShipPhase || !levelLoaded)
        {
            reason = "Recording starts once the ship has landed on a moon.";
            return false;
        }
        if (ReplayTheater.Instance != null && ReplayTheater.Instance.Busy)
        {
            reason = "Can't record while watching a replay.";
            return false;
        }
        return true;
    }

    public void StartRecording()
    {
        if (IsRecording) return;
        if (!CanRecordNow(out var why))
        {
            Notify(why);
            return;
        }

        try
        {
            var round = StartOfRound.Instance!;
            var rm = RoundManager.Instance;
            var level = round.currentLevel;
            var player = GameNetworkManager.Instance.localPlayerController;

            // TickRate is clamped to 5–60, so a configured 120 gives 60. The mod list is sorted so
            // the same set of plugins always gives the same order.
            var header = new ReplayHeader
            {
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                TickRate = Mathf.Clamp(Plugin.TickRate.Value, 5, 60),
                GameVersion = GameNetworkManager.Instance.gameVersionNum.ToString(),
                LevelId = round.currentLevelID,
                PlanetName = level != null ? level.PlanetName : "",
                SceneName = level != null ? level.sceneName : "",
                Seed = round.randomMapSeed,
                Weather = level != null ? (int)level.currentWeather : -1,
                InteriorName = InteriorName(),
                DungeonType = rm.currentDungeonType,
                RecordedBy = player.playerUsername,
                RecordedAsHost = NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost,
                Mods = Chainloader.PluginInfos.Values.Select(p => p.Metadata.GUID + "@" + p.Metadata.Version).OrderBy(s => s).ToList()
            };

            var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // Keeps only letters, digits, '-' and '_'. For example, "41 Experimentation" becomes
            // "41Experimentation". A name with none of these leaves the file name as the stamp
            // followed by an underscore.
            var safePlanet = new string((header.PlanetName ?? "moon").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            _path = Path.Combine(Plugin.ReplayDirectory, $"{stamp}_{safePlanet}.lcreplay");

            // FileMode.Create replaces a file with the same name from the same second.
            // FileShare.Read lets other readers open the file while it is being written.
            _file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _gzip = new GZipStream(_file, CompressionLevel.Fastest);
            // leaveOpen is false, so disposing the writer also closes the BufferedStream, gzip and
            // file beneath it.
            _writer = new BinaryWriter(new BufferedStream(_gzip, 1 << 16), Encoding.UTF8, leaveOpen: false);
            // The header is the first thing in the stream, ahead of every record.
            header.Write(_writer);

            _meta = new ReplayMeta
            {
                file = Path.GetFileName(_path), planet = header.PlanetName, interior = header.InteriorName,
                weather = level != null ? level.currentWeather.ToString() : "", seed = header.Seed,
                createdUtcTicks = header.CreatedUtcTicks, recordedBy = header.RecordedBy
            };
            // Write an incomplete info file straight away so even a crash leaves something
            WriteMeta(final: false);

            // Resets all per-recording state, so entity and sound ids restart at 1 in each file.
            // This must happen before any Tick, because Track writes Spawn records straight to
            // _writer.
            _entities.Clear(); _byRoot.Clear(); _soundIds.Clear(); _nextSoundId = 1; _playerIndexToEntity.Clear(); _audioStates.Clear(); _playerNames.Clear();
            _triggers.Clear(); _lastTrigger.Clear(); _bigDoors.Clear(); _lastBigDoor.Clear(); _lastWorld = null;
            _nextId = 1; _deaths = 0; _stopAt = -1f; _nextTick = _nextScan = _nextSlow = _nextDoorRefresh = 0f; _nextFlush = 5f;
            // Record times are taken from AudioClock.Now, so the clock is reset here before the
            // first frame.
            AudioClock.Reset();
            VoiceCapture.OutputSampleRate = AudioSettings.outputSampleRate;
            if (Plugin.RecordVoice.Value || Plugin.RecordMirage.Value)
                VoiceCapture.Start();
            SoundCapture.Active = Plugin.RecordSounds.Value;

            Notify($"Recording started on {header.PlanetName} (seed {header.Seed}).");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not start recording: " + e);
            // CloseStreams clears _writer, so IsRecording becomes false and a later start can try
            // again.
            CloseStreams();
            Notify("Could not start recording: " + e.Message);
        }
    }

    public void StopRecording(string? why = null)
    {
        if (!IsRecording) return;
        // Capture is switched off before the closing records are written, so no sound or voice
        // record follows End.
        VoiceCapture.Stop();
        SoundCapture.Active = false;
        var end = (float)AudioClock.Now;

        try
        {
            // Writes a final Frame at the end time and then the End record. Errors here are only
            // logged, so the streams are still closed and the info file still written.
            _writer!.Write((byte)Rec.Frame);
            _writer.Write(end);
            _writer.Write((byte)Rec.End);
            _writer.Flush();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Error finishing replay: " + e.Message);
        }

        // Entities are disposed without Despawn records, since End closes the stream.
        foreach (var ent in _entities.Values)
            ent.Dispose();
        _entities.Clear(); _byRoot.Clear(); _soundIds.Clear();
        CloseStreams();

        // _meta is set on every successful start, because a failure before it is assigned closes
        // the streams and leaves IsRecording false.
        _meta!.duration = end;
        _meta.players = _playerNames.ToArray();
        _meta.deaths = _deaths;
        _meta.finished = true;
        WriteMeta(final: true);

        Notify($"Replay saved ({FormatTime(end)})" + (why != null ? $" - {why}" : "") + $": {Path.GetFileName(_path)}");
    }

    private void CloseStreams()
    {
        try { _writer?.Dispose(); } catch { }
        try { _gzip?.Dispose(); } catch { }
        try { _file?.Dispose(); } catch { }
        _writer = null; _gzip = null; _file = null;
    }

    private void WriteMeta(bool final)
    {
        try
        {
            // The info file has the replay's name with a .json extension. Periodic writes fail
            // silently, and only the final write logs a warning.
            File.WriteAllText(Path.ChangeExtension(_path!, ".json"), JsonUtility.ToJson(_meta, true));
        }
        catch (Exception e)
        {
            if (final) Plugin.Log.LogWarning("Could not write replay info file: " + e.Message);
        }
    }

    public static string FormatTime(float s)
    {
        // Negative values show as zero. For example, 125.34 gives m = 2 and a remainder of 5.34,
        // which prints as "2:05.3".
        if (s < 0) s = 0;
        int m = (int)(s / 60f);
        return $"{m}:{s - m * 60:00.0}";
    }

    private static string InteriorName()
    {
        try
        {
            var flow = RoundManager.Instance.dungeonGenerator?.Generator?.DungeonFlow;
            // The Unity object conversion treats a missing or destroyed flow as false. Any
            // exception also yields an empty name.
            return flow ? flow.name : "";
        }
        catch { return ""; }
    }

    private void Update()
    {
        var kb = Keyboard.current;
        if (kb != null && kb[Plugin.ToggleRecordKey.Value].wasPressedThisFrame)
        {
            // The hotkey does nothing while a replay is being watched.
            if (!(ReplayTheater.Instance?.Busy ?? false))
            {
                if (IsRecording) StopRecording("stopped manually");
                else StartRecording();
            }
        }

        if (!IsRecording) return;

        // If the session objects are gone, the player has left the game, so the recording is
        // closed.
        if (StartOfRound.Instance == null || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
        {
            StopRecording("left the game");
            return;
        }
        if (_stopAt > 0f && Time.unscaledTime >= _stopAt)
        {
            StopRecording("ship left");
            return;
        }

        try
        {
            VoiceCapture.RefreshLocalTransmitting();
            var now = (float)AudioClock.Now;
            if (now >= _nextTick)
            {
                // The next tick is set from now rather than from the previous deadline, so a slow
                // frame delays later ticks instead of making them catch up in a burst. At rate 20
                // the interval is 0.05 s.
                _nextTick = now + 1f / Mathf.Clamp(Plugin.TickRate.Value, 5, 60);
                Tick(now);
            }
            // Voice chunks are drained on every Update, whether or not a tick ran.
            DrainAudio();
            if (now >= _nextFlush)
            {
                _nextFlush = now + 5f;
                // The writer is flushed before the gzip stream so buffered bytes reach the
                // compressor. The info file is then rewritten with the running totals and finished
                // still false.
                _writer!.Flush();
                _gzip!.Flush();
                _meta!.duration = now;
                _meta.players = _playerNames.ToArray();
                _meta.deaths = _deaths;
                WriteMeta(false);
            }
        }
        catch (Exception e)
        {
            // Any exception while recording ends the recording instead of leaving a half-written
            // stream running.
            Plugin.Log.LogError("Recording error, stopping: " + e);
            StopRecording("error");
        }
    }

    private void Tick(float t)
    {
        var w = _writer!;
        w.Write((byte)Rec.Frame);
        w.Write(t);

        // The scan runs before states are captured, so Spawn records for new entities come ahead
        // of their state within the same frame.
        if (t >= _nextScan)
        {
            _nextScan = t + 0.5f;
            Scan();
            VoiceCapture.RefreshMappings();
        }
        bool slow = t >= _nextSlow;
        if (slow) _nextSlow = t + 0.5f;

        foreach (var e in _entities.Values)
        {
            // Entities that are no longer alive are skipped here and removed with a Despawn record
            // at the next Scan.
            if (!e.IsAlive)
                continue;
            e.CaptureState(w);
            if (e.Kind == EntityKind.Player)
            {
                e.CapturePlayer(w);
                var p = (PlayerControllerB)e.Source;
                // A death is counted on the change from alive to dead. WasDead is updated every
                // tick so each death is marked once.
                if (p.isPlayerDead && !e.WasDead)
                {
                    _deaths++;
                    w.Write((byte)Rec.Marker); w.Write($"{p.playerUsername} died ({p.causeOfDeath})");
                }
                e.WasDead = p.isPlayerDead;
                // Players are named only once they are controlled or dead. The set removes
                // repeated names.
                if (!string.IsNullOrEmpty(p.playerUsername) && (p.isPlayerControlled || p.isPlayerDead))
                    _playerNames.Add(p.playerUsername);
            }
            if (slow)
                e.CaptureSlow(w, t);
        }

        // World state is written on every tick, but only when it has changed. Door state is
        // checked only on slow ticks.
        WriteWorld(w);
        if (slow)
        {
            WriteDoors(w, t);
        }
    }

    private void Track(Component c, Func<int, TrackedEntity>? factory = null)
    {
        // Null and already tracked components are ignored. A null result from the factory or from
        // Create leaves the component untracked and uses up no id.
        if (c == null || _entities.ContainsKey(c)) return;
        var te = factory != null ? factory(_nextId) : TrackedEntity.Create(_nextId, c);
        if (te == null) return;
        _nextId++;
        _entities[c] = te;
        if (te.Root != null)
            _byRoot[te.Root] = te;
        if (te.Kind == EntityKind.Player && te.PlayerIndex >= 0)
            _playerIndexToEntity[te.PlayerIndex] = te.Id;
        // The Spawn record is written at once, so it precedes any state or sound record that uses
        // this id.
        te.WriteSpawn(_writer!);
    }


    private void Scan()
    {
        List<Component>? gone = null;
        foreach (var kv in _entities)
        {
            // The null test also catches destroyed Unity objects. Keys are gathered first because
            // the dictionary cannot be changed while it is being enumerated.
            if (kv.Key == null || !kv.Value.IsAlive)
                (gone ??= new List<Component>()).Add(kv.Key);
        }
        if (gone != null)
            foreach (var k in gone)
            {
                var te = _entities[k];
                te.Dispose();
                _writer!.Write((byte)Rec.Despawn); _writer.Write(te.Id);
                _entities.Remove(k);
                if (te.Root != null)
                    _byRoot.Remove(te.Root);
            }

        var round = StartOfRound.Instance;
        foreach (var p in round.allPlayerScripts)
        {
            if (p == null)
                continue;
            // Player slots count only when they are controlled or dead.
            if (p.isPlayerControlled || p.isPlayerDead)
                Track(p);
        }

        if (RoundManager.Instance != null)
        {
            // Enemies are read both from this list and from the scene search. Track's ContainsKey
            // check drops the repeats.
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e != null)
                    Track(e);
            }
        }
        foreach (var e in Object.FindObjectsOfType<EnemyAI>())
            Track(e);
        foreach (var g in Object.FindObjectsOfType<GrabbableObject>())
            Track(g);
        foreach (var b in Object.FindObjectsOfType<DeadBodyInfo>())
            Track(b);
        foreach (var v in Object.FindObjectsOfType<VehicleController>())
            Track(v);
        foreach (var a in Object.FindObjectsOfType<AutoParentToShip>())
            Track(a);

        // The ship is tracked by its transform, using the animator's transform when one exists and
        // the elevator transform otherwise.
        var ship = round.shipAnimator != null ? round.shipAnimator.transform : round.elevatorTransform;
        if (ship != null)
            Track(ship, id => TrackedEntity.CreateShip(id, ship));

        foreach (var prop in SceneProps.FindAll())
            Track(prop.Source, id => TrackedEntity.CreateScene(id, prop.Source, prop.Root, IO.PositionKey(prop.Source.transform.position)));
    }

    public void OnPower(bool on)
    {
        if (!IsRecording) return;
        _writer!.Write((byte)Rec.Power); _writer.Write(on);
    }

    public void OnFlicker()
    {
        if (!IsRecording) return;
        _writer!.Write((byte)Rec.Flicker);
    }

    public void OnSound(AudioSource src, AudioClip? clip, SoundAction action, float volumeScale)
    {
        if (!IsRecording || src == null) return;
        try
        {
            // A Stop for a source that was never defined is dropped, so no definition is written
            // just to stop it.
            if (!_soundIds.TryGetValue(src, out int id))
            {
                if (action == SoundAction.Stop) return;
                id = DefineSoundSource(src);
                _soundIds[src] = id;
            }
            // An id of 0 means DefineSoundSource rejected the source.
            if (id == 0) return;

            if (action != SoundAction.Stop)
            {
                // Play actions need a named clip. Clips named "AudioReceiver" are not recorded.
                if (clip == null || string.IsNullOrEmpty(clip.name) || clip.name == "AudioReceiver")
                    return;
            }
            var name = action != SoundAction.Stop ? clip!.name : null;
            // A one-shot scales by the per-call volume, e.g. 0.5 × source volume 0.8 gives 0.4. Other
            // actions record the source volume alone.
            var volume = action == SoundAction.OneShot ? volumeScale * src.volume : src.volume;
            var pitch = src.pitch;
            var loop = src.loop;

            _writer!.Write((byte)Rec.Sound);
            _writer.Write(id);
            _writer.Write((byte)action);
            if (action != SoundAction.Stop)
            {
                _writer.Write(name!);
                _writer.Write(volume);
                _writer.Write(pitch);
                _writer.Write(loop);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Sound capture skipped: " + e.Message);
        }
    }

    private TrackedEntity? OwnerOf(Transform t)
    {
        // Walks up the parents, so the nearest tracked ancestor is returned.
        for (Transform cur = t; cur != null; cur = cur.parent)
            if (_byRoot.TryGetValue(cur, out var te))
                return te;
        return null;
    }

    private int DefineSoundSource(AudioSource src)
    {
        // Sources with Dissonance's SamplePlaybackComponent get id 0 and are never recorded as
        // sounds.
        if (src.GetComponent<SamplePlaybackComponent>() != null)
            return 0;

        var owner = OwnerOf(src.transform);
        if (owner == null)
        {
            // When no tracked ancestor exists, the first matching host found in the parents, in
            // this order, is tracked. OwnerOf is then run again, and it finds an owner only if the
            // new entity's root is an ancestor of the source.
            var host = src.GetComponentInParent<EnemyAI>() as Component
                       ?? src.GetComponentInParent<GrabbableObject>()
                       ?? src.GetComponentInParent<PlayerControllerB>()
                       ?? src.GetComponentInParent<DeadBodyInfo>()
                       ?? src.GetComponentInParent<VehicleController>() as Component;
            if (host != null)
            {
                Track(host);
                owner = OwnerOf(src.transform);
            }
        }

        if (owner == null)
        {
            // Unowned sources that are mostly 2D, or that sit under an AnimatedObjectTrigger, are
            // rejected. Other unowned sources are recorded with owner -1 and their world position.
            if (src.spatialBlend < 0.5f)
                return 0;
            if (src.GetComponentInParent<AnimatedObjectTrigger>() != null)
                return 0;
        }

        // The path is relative to the owner's root. The index tells apart several AudioSources on
        // one GameObject; a lookup that fails counts as 0, and the value is capped at 255 to fit a
        // byte.
        var path = owner == null ? "" : Hierarchy.PathOf(owner.Root, src.transform) ?? "";
        var siblings = src.GetComponents<AudioSource>();
        var index = Math.Max(0, Array.IndexOf(siblings, src));
        var pos = src.transform.position;
        var spatial = src.spatialBlend;
        var min = src.minDistance;
        var max = src.maxDistance;
        byte rolloff = (byte)src.rolloffMode;
        var mixer = src.outputAudioMixerGroup ? src.outputAudioMixerGroup.name : "";

        // Ids start at 1, which keeps 0 free to mean an ignored source.
        int id = _nextSoundId++;
        _writer!.Write((byte)Rec.SoundSource);
        _writer.Write(id);
        _writer.Write(owner != null ? owner.Id : -1);
        _writer.Write(path);
        _writer.Write((byte)Math.Min(index, 255));
        IO.Write(_writer, pos);
        _writer.Write(spatial);
        _writer.Write(min);
        _writer.Write(max);
        _writer.Write(rolloff);
        _writer.Write(mixer);
        return id;
    }

    private void WriteWorld(BinaryWriter w)
    {
        var round = StartOfRound.Instance;
        var tod = TimeOfDay.Instance;
        var ship = round.shipAnimator != null ? round.shipAnimator.transform : round.elevatorTransform;
        bool closed = round.shipDoorsAnimator != null && round.shipDoorsAnimator.GetBool("Closed");
        bool lights = round.shipRoomLights != null && round.shipRoomLights.areLightsOn;
        float time = tod != null ? tod.globalTime : 0f;
        float norm = tod != null ? tod.normalizedTimeOfDay : 0f;
        var pos = ship != null ? ship.position : Vector3.zero;
        var rot = ship != null ? ship.rotation : Quaternion.identity;

        // Values are rounded before they are compared: time to 2 decimals, position to 3 and
        // rotation to 4. A clock moving from 100.001 to 100.004 gives the same signature, so no
        // record is written.
        var signature = $"{time:F2}|{pos.x:F3},{pos.y:F3},{pos.z:F3}|{rot.x:F4},{rot.y:F4},{rot.z:F4},{rot.w:F4}|{closed}|{lights}";
        if (signature == _lastWorld)
            return;
        _lastWorld = signature;

        w.Write((byte)Rec.World);
        w.Write(time);
        w.Write(norm);
        IO.Write(w, pos);
        IO.Write(w, rot);
        w.Write(closed);
        w.Write(lights);
    }

    private void WriteDoors(BinaryWriter w, float t)
    {
        if (t >= _nextDoorRefresh)
        {
            // New triggers and big doors are looked for every 10 seconds. Triggers inside the ship
            // and triggers on big doors are left out, because big doors are followed through their
            // own list.
            _nextDoorRefresh = t + 10f;
            var knownTriggers = new HashSet<AnimatedObjectTrigger>(_triggers.Select(x => x.Trigger));
            var shipRoot = StartOfRound.Instance.shipAnimator != null ? StartOfRound.Instance.shipAnimator.transform : null;
            foreach (var trigger in Object.FindObjectsOfType<AnimatedObjectTrigger>())
            {
                if (shipRoot != null && trigger.transform.IsChildOf(shipRoot))
                    continue;
                if (knownTriggers.Contains(trigger))
                    continue;
                if (trigger.TryGetComponent<TerminalAccessibleObject>(out var big) && big.isBigDoor)
                    continue;

                _triggers.Add((trigger, IO.PositionKey(trigger.transform.position)));
            }

            var knownBig = new HashSet<TerminalAccessibleObject>(_bigDoors.Select(x => x.Door));
            foreach (var big in Object.FindObjectsOfType<TerminalAccessibleObject>())
            {
                if (!big.isBigDoor)
                    continue;
                if (knownBig.Contains(big))
                    continue;
                _bigDoors.Add((big, IO.PositionKey(big.transform.position)));
            }
        }

        foreach (var (trigger, key) in _triggers)
        {
            // Destroyed triggers are skipped but stay in the list.
            if (trigger == null)
                continue;
            var value = trigger.boolValue;
            // The first sighting of a key writes its current state. After that, a record is
            // written only when the state changes.
            if (!_lastTrigger.TryGetValue(key, out var old) || old != value)
            {
                _lastTrigger[key] = value;
                w.Write((byte)Rec.Trigger); w.Write(key); w.Write(value);
            }
        }


        foreach (var (door, key) in _bigDoors)
        {
            if (door == null)
                continue;
            // The open state comes from the private field, read through the field reference.
            var open = BigDoorOpen(door);
            if (!_lastBigDoor.TryGetValue(key, out var old) || old != open)
            {
                _lastBigDoor[key] = open;
                w.Write((byte)Rec.BigDoor); w.Write(key); w.Write(open);
            }
        }
    }

    private sealed class AudioSourceState
    {
        public double LastEnd = double.NegativeInfinity;  // timeline second where the previous sample ended
    }

    private void DrainAudio()
    {
        int rate = Plugin.VoiceSampleRate.Value;
        // At most 512 chunks are handled per Update. The budget is checked before dequeuing, so
        // the 513th chunk stays queued instead of being lost.
        for (int budget = 512; budget-- > 0 && VoiceCapture.TryDequeue(out var a);)
        {
            int entityId = a.EntityId;
            if (entityId < 0)
            {
                // Chunks with no entity id are resolved through the player index. Chunks that
                // cannot be resolved, and empty or rateless chunks, are dropped.
                if (a.PlayerIndex < 0) continue;
                if (!_playerIndexToEntity.TryGetValue(a.PlayerIndex, out entityId))
                    continue;
            }
            if (a.Samples == null || a.Samples.Length == 0 || a.Rate <= 0)
                continue;

            // Keep each playback chain as its own stream with its own clock, so that
            // nearby chunks within a chain join back up.
            long key = ((long)entityId << 8) | (byte)a.Channel;
            if (!_audioStates.TryGetValue(key, out var st))
                _audioStates[key] = st = new AudioSourceState();

            double start = a.Time;
            // For example, with LastEnd at 10.000, a chunk stamped 10.030 starts at 10.000, while
            // one stamped 10.200 keeps its own time. LastEnd starts at negative infinity, so the
            // first chunk is never snapped.
            if (Math.Abs(start - st.LastEnd) < 0.080) // contiguous playout, just smooths arrival jitter
                start = st.LastEnd;

            short[] ss = Resample(a.Samples, a.Rate, rate);
            // The end time follows from the resampled length: 960 samples at 48000 Hz last 0.02 s.
            st.LastEnd = start + ss.Length / (double)rate;

            _writer!.Write((byte)Rec.Audio);
            _writer.Write(entityId);
            _writer.Write((byte)a.Channel);
            _writer.Write(start);
            _writer.Write(rate);
            _writer.Write(ss.Length);
            // Each sample becomes 2 raw bytes in machine byte order. The sample count is written
            // before them.
            var bytes = new byte[ss.Length * 2];
            Buffer.BlockCopy(ss, 0, bytes, 0, bytes.Length);
            _writer.Write(bytes);
        }
    }

    private static short[] Resample(float[] src, int srcRate, int dstRate)
    {
        // Uses linear interpolation. The source must be non-empty and both rates positive. For
        // example, 480 samples resampled from 48000 to 16000 give 160 outputs, with ratio 3, so
        // output i reads src[3i].
        int dstLen = srcRate == dstRate ? src.Length : Math.Max(1, (int)Math.Round(src.Length * (double)dstRate / srcRate));
        var dst = new short[dstLen];
        double ratio = srcRate / (double)dstRate;
        for (int i = 0; i < dstLen; i++)
        {
            double p = i * ratio;
            int i0 = (int)p;
            float frac = (float)(p - i0);
            // Indices are clamped so the last output samples repeat the final input sample instead
            // of reading past the end.
            float a = src[Math.Min(i0, src.Length - 1)];
            float b = src[Math.Min(i0 + 1, src.Length - 1)];
            float v = a + (b - a) * frac;
            // Scales by 32767 and clamps the result. For example, 1.2 gives 39320, which saturates
            // to 32767.
            dst[i] = (short)Mathf.Clamp(Mathf.RoundToInt(v * short.MaxValue), short.MinValue, short.MaxValue);
        }
        return dst;
    }
}
