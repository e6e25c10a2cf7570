/*
 * Loads a gzip-compressed binary replay into in-memory timelines for playback. Load reads the
 * header, then Parse walks one-byte record tags until an End record or the end of the stream. Each
 * Frame record sets the current time that later records are stamped with, and the previous frame
 * time is passed to the interpolating tracks as a hold point. Records for an entity look up the
 * timeline made by an earlier Spawn record, and their payload is still read when that id is
 * unknown so the stream stays aligned. FinishAudio then joins each entity's audio segments, and
 * ReadMetaOrHeader gives a cheaper summary from a sidecar JSON file or the header alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using LethalReplay.Format;

namespace LethalReplay.Playback
{
    /// <summary>
    /// The complete replay in memory. Timelines are built incrementally as records are parsed.
    /// </summary>
    internal sealed class ReplayData
    {
        public ReplayHeader Header;
        public string FilePath;
        /// <summary>
        /// Largest Frame time seen so far. The catch filters in Parse also use it to decide whether
        /// malformed data counts as a truncated file or is rethrown.
        /// </summary>
        public float Duration;
        public bool Truncated;

        /// <summary>
        /// Keyed by spawn id. A later Spawn with the same id replaces the earlier timeline here.
        /// </summary>
        public readonly Dictionary<int, EntityTimeline> Entities = new Dictionary<int, EntityTimeline>();
        /// <summary>
        /// Filled in spawn order. A repeated Spawn of the same player id adds a second entry, while
        /// Entities keeps only the newest one.
        /// </summary>
        public readonly List<EntityTimeline> Players = new List<EntityTimeline>();
        /// <summary>
        /// Each World record also feeds ShipPos and ShipRot, so these three tracks share the same
        /// keys.
        /// </summary>
        public readonly StepTrack<WorldKey> World = new StepTrack<WorldKey>();
        public readonly Vec3Track ShipPos = new Vec3Track();
        public readonly QuatTrack ShipRot = new QuatTrack();
        /// <summary>
        /// Keyed by the 64-bit uid from Trigger records. BigDoors uses the same layout for BigDoor
        /// records.
        /// </summary>
        public readonly Dictionary<long, StepTrack<bool>> Triggers = new Dictionary<long, StepTrack<bool>>();
        public readonly Dictionary<long, StepTrack<bool>> BigDoors = new Dictionary<long, StepTrack<bool>>();
        /// <summary>
        /// Set from the first Ship-kind spawn only. Later ship spawns are stored in Entities but do
        /// not change it.
        /// </summary>
        public EntityTimeline Ship;
        public readonly List<Marker> Markers = new List<Marker>();

        public readonly Dictionary<int, SoundSourceDef> SoundSources = new Dictionary<int, SoundSourceDef>();
        public readonly List<SoundEvent> Sounds = new List<SoundEvent>();
        public readonly StepTrack<bool> Power = new StepTrack<bool>();
        /// <summary>
        /// Bare timestamps, one per Flicker record. The record carries no payload.
        /// </summary>
        public readonly List<float> Flickers = new List<float>();

        /// <summary>Reads a replay file. A file whose writer is still going (or died mid-session) may end
        /// without the end marker; in that case we keep everything read so far and flag Truncated.</summary>
        public static ReplayData Load(string path)
        {
            var data = new ReplayData { FilePath = path };
            // FileShare.ReadWrite lets a replay be opened while its writer still holds the file
            // open.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var gz = new GZipStream(file, CompressionMode.Decompress))
            using (var r = new BinaryReader(new BufferedStream(gz, 64 * 1024)))
            {
                // The header must be read before Parse, because Parse chooses the Spawn layout
                // from Header.Version.
                data.Header = ReplayHeader.Read(r);
                data.Parse(r);
            }
            // Runs after the streams are closed and also for truncated files, so partial audio is
            // merged as well.
            data.FinishAudio();
            return data;
        }

        private void Parse(BinaryReader r)
        {
            // Records that come before the first Frame are stamped at time 0, and their hold time
            // is also 0.
            float now = 0f;
            float prev = 0f;
            // An EndOfStreamException always marks the data as truncated. InvalidDataException and
            // IOException do so only once Duration is above 0; before that they propagate out of
            // Load.
            try
            {
                for (;;)
                {
                    int b = r.BaseStream.ReadByte();
                    // ReadByte returns -1 at the end of the stream, which means the End record was
                    // never written.
                    if (b < 0) { Truncated = true; break; }
                    var rec = (Rec)b;
                    switch (rec)
                    {
                        // A proper End record returns without setting Truncated.
                        case Rec.End:
                            return;
                        case Rec.Frame:
                            // The old time becomes the hold point passed to the Vec3Track and
                            // QuatTrack Add calls for this frame.
                            prev = now;
                            now = r.ReadSingle();
                            // Taking the maximum keeps Duration from shrinking if a Frame time is
                            // lower than an earlier one.
                            Duration = Mathf.Max(Duration, now);
                            break;
                        case Rec.Spawn:
                        {
                            var tl = new EntityTimeline
                            {
                                Id = r.ReadInt32(),
                                Kind = (EntityKind)r.ReadByte(),
                                PrefabKey = r.ReadString(),
                                DisplayName = r.ReadString(),
                                PlayerIndex = r.ReadInt32(),
                                SpawnTime = now,
                            };
                            // Version 1 files have no scene key field, and particle paths below
                            // start at version 3. Reading a field the file lacks would shift every
                            // later record.
                            if (Header.Version >= 2) tl.SceneKey = r.ReadInt64();
                            tl.Paths = IO.ReadStrings(r);
                            tl.RendererPaths = IO.ReadStrings(r);
                            tl.LightPaths = IO.ReadStrings(r);
                            if (Header.Version >= 3) tl.ParticlePaths = IO.ReadStrings(r);
                            // One slot per transform path. ReadState fills a slot only when that
                            // bone first receives data.
                            tl.Bones = new BoneTrack[tl.Paths.Length];
                            Entities[tl.Id] = tl;
                            if (tl.Kind == EntityKind.Player) Players.Add(tl);
                            if (tl.Kind == EntityKind.Ship && Ship == null) Ship = tl;
                            break;
                        }
                        case Rec.Despawn:
                        {
                            int id = r.ReadInt32();
                            // A despawn for an unknown id is ignored.
                            if (Entities.TryGetValue(id, out var tl)) tl.DespawnTime = now;
                            break;
                        }
                        case Rec.State:
                            ReadState(r, now, prev);
                            break;
                        case Rec.PlayerMeta:
                        {
                            int id = r.ReadInt32();
                            var m = new PlayerMetaKey { Name = r.ReadString(), SteamId = r.ReadUInt64() };
                            byte f = r.ReadByte();
                            // The flag byte packs five bools, from bit 0 (Controlled) to bit 4
                            // (InShip). For example, f = 5 gives Controlled and Inside.
                            m.Controlled = (f & 1) != 0; m.Dead = (f & 2) != 0; m.Inside = (f & 4) != 0;
                            m.Walkie = (f & 8) != 0; m.InShip = (f & 16) != 0;
                            m.Health = r.ReadByte();
                            m.Suit = r.ReadString();
                            if (Entities.TryGetValue(id, out var tl)) tl.Meta.Add(now, m);
                            break;
                        }
                        case Rec.PlayerCamera:
                        {
                            int id = r.ReadInt32();
                            var pos = IO.ReadVector3(r);
                            var rot = IO.ReadQuaternion(r);
                            if (Entities.TryGetValue(id, out var tl))
                            {
                                tl.CamPos.Add(now, pos, prev);
                                tl.CamRot.Add(now, rot, prev);
                            }
                            break;
                        }
                        case Rec.Audio:
                        {
                            int id = r.ReadInt32();
                            // This byte is read and discarded, but it must still be consumed to
                            // keep the record aligned.
                            r.ReadByte();
                            double start = r.ReadDouble();
                            int rate = r.ReadInt32();
                            int count = r.ReadInt32();
                            // A negative count can't be sized. It throws, and the catch filters in
                            // Parse turn this into truncation only after some frame time exists.
                            if (count < 0) throw new InvalidDataException($"Bad audio sample count {count} at {now:F2}s");
                            var pcm = ReadPcm16(r, count);
                            // Null means the stream ended partway through the samples, so parsing
                            // stops with what was read before this record.
                            if (pcm == null) { Truncated = true; return; }
                            if (Entities.TryGetValue(id, out var tl))
                                tl.Audio.Add(new AudioSegment { Start = start, Rate = rate, Samples = pcm });
                            break;
                        }
                        case Rec.Material:
                        {
                            int id = r.ReadInt32();
                            // Each renderer index gets its own step track of material names,
                            // created the first time that index appears.
                            int renderer = r.ReadUInt16();
                            string suit = r.ReadString();
                            if (Entities.TryGetValue(id, out var tl))
                            {
                                if (!tl.Materials.TryGetValue(renderer, out var track))
                                {
                                    tl.Materials[renderer] = track = new StepTrack<string>();
                                }
                                track.Add(now, suit);
                            }
                            break;
                        }
                        case Rec.Cosmetics:
                        {
                            int id = r.ReadInt32();
                            var names = IO.ReadStrings(r);
                            if (Entities.TryGetValue(id, out var tl))
                                tl.Cosmetics.Add(now, names);
                            break;
                        }
                        case Rec.World:
                        {
                            // The fields are read in declaration order, which must match the order
                            // the writer used.
                            var key = new WorldKey
                            {
                                GlobalTime = r.ReadSingle(),
                                Normalized = r.ReadSingle(),
                                ShipPos = IO.ReadVector3(r),
                                ShipRot = IO.ReadQuaternion(r),
                                DoorsClosed = r.ReadBoolean(),
                                Lights = r.ReadBoolean(),
                            };
                            World.Add(now, key);
                            ShipPos.Add(now, key.ShipPos, prev);
                            ShipRot.Add(now, key.ShipRot, prev);
                            break;
                        }
                        case Rec.Trigger:
                        case Rec.BigDoor:
                        {
                            long uid = r.ReadInt64();
                            bool open = r.ReadBoolean();
                            // Trigger and BigDoor records share one layout and differ only in
                            // which dictionary stores the per-uid open/closed track.
                            var set = rec == Rec.Trigger ? Triggers : BigDoors;
                            if (!set.TryGetValue(uid, out var track)) set[uid] = track = new StepTrack<bool>();
                            track.Add(now, open);
                            break;
                        }
                        case Rec.SoundSource:
                        {
                            var s = new SoundSourceDef
                            {
                                Id = r.ReadInt32(), EntityId = r.ReadInt32(), Path = r.ReadString(),
                                Index = r.ReadByte(), Position = IO.ReadVector3(r),
                                SpatialBlend = r.ReadSingle(), MinDistance = r.ReadSingle(),
                                MaxDistance = r.ReadSingle(), Rolloff = (AudioRolloffMode)r.ReadByte(),
                                Mixer = r.ReadString(),
                            };
                            // A later definition with the same Id replaces the earlier one.
                            SoundSources[s.Id] = s;
                            break;
                        }
                        case Rec.Sound:
                        {
                            var ev = new SoundEvent { Time = now, SourceId = r.ReadInt32(), Action = (SoundAction)r.ReadByte() };
                            // Stop events carry only the source id and action. Every other action
                            // also carries the clip, volume, pitch and loop fields.
                            if (ev.Action != SoundAction.Stop)
                            {
                                ev.Clip = r.ReadString();
                                ev.Volume = r.ReadSingle();
                                ev.Pitch = r.ReadSingle();
                                ev.Loop = r.ReadBoolean();
                            }
                            Sounds.Add(ev);
                            break;
                        }
                        case Rec.Power:
                            Power.Add(now, r.ReadBoolean());
                            break;
                        case Rec.Flicker:
                            Flickers.Add(now);
                            break;
                        case Rec.Marker:
                            Markers.Add(new Marker { Time = now, Text = r.ReadString() });
                            break;
                        default:
                            // With no known length, an unknown tag can't be skipped, so parsing
                            // has to stop here.
                            throw new InvalidDataException($"Unknown record {b} at {now:F2}s");
                    }
                }
            }
            catch (EndOfStreamException) { Truncated = true; }
            catch (InvalidDataException) when (Duration > 0f) { Truncated = true; }
            catch (IOException) when (Duration > 0f) { Truncated = true; }
        }

        /// <summary>Reads `count` little-endian 16-bit samples in chunks, so memory grows only with the data
        /// actually present. Returns null when the stream ends before all samples are read.</summary>
        private static float[] ReadPcm16(BinaryReader r, int count)
        {
            // 32768 samples per chunk means reads of at most 64 KiB.
            const int Chunk = 32 * 1024;
            // The capacity is capped, so a huge claimed count does not allocate memory up front.
            var samples = new List<float>(Math.Min(count, Chunk));
            while (samples.Count < count)
            {
                int n = Math.Min(count - samples.Count, Chunk);
                // ReadBytes returns a shorter array at the end of the stream rather than throwing,
                // so the length check below is the only end test.
                byte[] raw = r.ReadBytes(n * 2);
                if (raw.Length < n * 2) return null;
                for (int i = 0; i < n; i++)
                    samples.Add((short)(raw[i * 2] | (raw[i * 2 + 1] << 8)) / 32768f);
            }
            return samples.ToArray();
        }

        /// <summary>
        /// t is the current frame time and hold is the previous one. Sections follow in a fixed
        /// order: root pose, transforms, active, renderers, lights, particles.
        /// </summary>
        private void ReadState(BinaryReader r, float t, float hold)
        {
            int id = r.ReadInt32();
            var flags = (StateFlags)r.ReadByte();
            // tl may be null. Every section is still read in full so the next record starts at the
            // right byte.
            Entities.TryGetValue(id, out var tl);
            if ((flags & StateFlags.RootPose) != 0)
            {
                var pos = IO.ReadVector3(r);
                var rot = IO.ReadQuaternion(r);
                if (tl != null)
                {
                    tl.RootPos.Add(t, pos, hold);
                    tl.RootRot.Add(t, rot, hold);
                }
            }
            if ((flags & StateFlags.Transforms) != 0)
            {
                // n counts the bone entries that follow, each made of an index, a mask byte and
                // the fields the mask selects.
                int n = r.ReadUInt16();
                for (int i = 0; i < n; i++)
                {
                    int idx = r.ReadUInt16();
                    byte mask = r.ReadByte();
                    BoneTrack track = null;
                    // An index past the spawn's path list is read but dropped.
                    if (tl != null && idx < tl.Bones.Length)
                    {
                        // Bone tracks and their position, rotation and scale subtracks are created
                        // only when data arrives, so untouched bones stay null.
                        track = tl.Bones[idx] ??= new BoneTrack();
                    }
                    // Mask bit 1 is position, 2 is rotation and 4 is scale. For example, mask 5
                    // carries position and scale but no rotation.
                    if ((mask & 1) != 0)
                    {
                        var pos = IO.ReadVector3(r);
                        if (track != null) (track.Pos ??= new Vec3Track()).Add(t, pos, hold);
                    }
                    if ((mask & 2) != 0)
                    {
                        // Bone rotations use the packed quaternion reader, while root rotations
                        // use the full one.
                        var rot = IO.ReadPackedQuaternion(r);
                        if (track != null) (track.Rot ??= new QuatTrack()).Add(t, rot, hold);
                    }
                    if ((mask & 4) != 0)
                    {
                        var scale = IO.ReadVector3(r);
                        if (track != null) (track.Scale ??= new Vec3Track()).Add(t, scale, hold);
                    }
                }
            }
            if ((flags & StateFlags.Active) != 0)
            {
                // Each bit set is stored as a step value for the entity's active, renderer, light
                // or particle list.
                var bits = IO.ReadBits(r);
                if (tl != null) tl.Active.Add(t, bits);
            }
            if ((flags & StateFlags.Renderers) != 0)
            {
                var bits = IO.ReadBits(r);
                if (tl != null) tl.Renderers.Add(t, bits);
            }
            if ((flags & StateFlags.Lights) != 0)
            {
                var bits = IO.ReadBits(r);
                if (tl != null) tl.Lights.Add(t, bits);
            }
            if ((flags & StateFlags.Particles) != 0)
            {
                var bits = IO.ReadBits(r);
                if (tl != null) tl.Particles.Add(t, bits);
            }
        }

        /// <summary>Joins audio segments: a segment that starts within `MaxGap` seconds of where the previous
        /// one ends (and has the same sample rate) is appended to it, so each burst becomes a single clip.</summary>
        private void FinishAudio()
        {
            // Gap tolerance in seconds. Small gaps or overlaps under this size are joined as-is,
            // without padding or trimming.
            const double MaxGap = 0.03;
            foreach (var tl in Entities.Values)
            {
                if (tl.Audio.Count == 0) continue;
                // Segments are sorted by start time so each one is compared with the clip that
                // precedes it in time.
                tl.Audio.Sort((a, b) => a.Start.CompareTo(b.Start));
                var merged = new List<AudioSegment>();
                var buf = new List<float>();
                AudioSegment cur = null;
                foreach (var s in tl.Audio)
                {
                    if (cur != null)
                    {
                        // Expected end of the clip built so far. For example, Start 10.0 with 2400
                        // samples at 48000 Hz ends at 10.05. A segment starting at 10.06 is
                        // appended, and one starting at 10.1 opens a new clip.
                        double expected = cur.Start + (double)buf.Count / cur.Rate;
                        // Segments with a different sample rate always start a new clip, even when
                        // they are adjacent in time.
                        if (s.Rate == cur.Rate && Math.Abs(s.Start - expected) < MaxGap)
                        {
                            buf.AddRange(s.Samples);
                            continue;
                        }
                        // The buffer is copied into the finished clip before it is reused.
                        cur.Samples = buf.ToArray();
                        merged.Add(cur);
                    }
                    // Merged clips are new objects, so the parsed segments are not changed.
                    cur = new AudioSegment { Start = s.Start, Rate = s.Rate };
                    buf.Clear();
                    buf.AddRange(s.Samples);
                }
                // Flushes the last clip, which the loop never closes.
                if (cur != null)
                {
                    cur.Samples = buf.ToArray();
                    merged.Add(cur);
                }
                // The merged clips replace the parsed segments in the same list instance.
                tl.Audio.Clear();
                tl.Audio.AddRange(merged);
            }
        }

        /// <summary>Prefer the sidecar metadata file; fall back to reading just the header record of the
        /// gzip stream. Returns null only when the file is not a readable LethalReplay file at all.</summary>
        public static ReplayMeta ReadMetaOrHeader(string replayPath)
        {
            // The sidecar has the replay's name with a .json extension.
            string json = Path.ChangeExtension(replayPath, ".json");
            try
            {
                if (File.Exists(json))
                {
                    var m = JsonUtility.FromJson<ReplayMeta>(File.ReadAllText(json));
                    // The sidecar's file field is replaced with the replay's own file name.
                    if (m != null) { m.file = Path.GetFileName(replayPath); return m; }
                }
            }
            catch
            {
                // fall through to the binary header
            }
            // Any failure to read the sidecar, or a null result, falls through to here.
            try
            {
                // Only the header is decoded, so no large read buffer is needed.
                using (var file = new FileStream(replayPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var gz = new GZipStream(file, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    var h = ReplayHeader.Read(r);
                    return new ReplayMeta
                    {
                        file = Path.GetFileName(replayPath),
                        planet = h.PlanetName,
                        interior = h.InteriorName,
                        seed = h.Seed,
                        createdUtcTicks = h.CreatedUtcTicks,
                        recordedBy = h.RecordedBy,
                        duration = -1f,
                        players = new string[0],
                    };
                }
            }
            catch
            {
                // Any failure to open, decompress or parse the header gives null.
                return null;
            }
        }
    }

    /// <summary>Playback clock: current time, speed and play state.</summary>
    internal sealed class ReplayClock
    {
        /// <summary>
        /// Current playback position, in the same units as Frame times and Duration.
        /// </summary>
        public float Time;
        /// <summary>
        /// Playback rate multiplier. It starts at normal speed.
        /// </summary>
        public float Speed = 1f;
        public bool Playing = true;
    }
}
