/*
 * Recorded entity data is stored as parallel lists of key times and values. Keys.Find
 * binary-searches for the last key at or before a time. Vec3Track and QuatTrack then blend that
 * key with the next one, while StepTrack holds its value until the next key. EntityTimeline
 * gathers these tracks for one entity, and PresentAt and NameAt combine its spawn window with the
 * player meta track. Keys must be added in ascending time order, because every lookup assumes T is
 * sorted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LethalReplay.Playback
{
    /// <summary>Vector3 keyframes, linearly interpolated.</summary>
    internal sealed class Vec3Track
    {
        /// <summary>
        /// V[i] is the value at time T[i], so both lists must stay the same length and be appended
        /// together.
        /// </summary>
        public readonly List<float> T = new List<float>();
        public readonly List<Vector3> V = new List<Vector3>();

        public void Add(float t, Vector3 v, float prevFrame)
        {
            // The hold key is added only when the last key is more than 1e-4 before prevFrame and
            // prevFrame is before t. Example: keys at 0 and 1, prevFrame 2, t 2.1 adds a copy of
            // the value at 1 at time 2, so sampling at 1.5 still gives the old value.
            int n = T.Count;
            // Hold the old value up to the previous frame, then switch: without the extra key
            // the interpolator would glide there and arrive late (e.g. doors opening slowly).
            if (n > 0 && T[n - 1] < prevFrame - 1e-4f && prevFrame < t) { T.Add(prevFrame); V.Add(V[n - 1]); }
            T.Add(t); V.Add(v);
        }

        public bool Sample(float t, out Vector3 v)
        {
            int n = T.Count;
            if (n == 0) { v = default; return false; }
            // Outside the keyed range the value is clamped to the first or last key, so this
            // returns false only when the track is empty.
            int i = Keys.Find(T, t);
            if (i < 0) { v = V[0]; return true; }
            if (i >= n - 1) { v = V[n - 1]; return true; }
            // InverseLerp clamps k to 0..1, so the unclamped lerp never overshoots. Equal
            // neighbouring times give k = 0, which is the earlier value.
            float k = Mathf.InverseLerp(T[i], T[i + 1], t);
            v = Vector3.LerpUnclamped(V[i], V[i + 1], k);
            return true;
        }
    }

    internal sealed class QuatTrack
    {
        public readonly List<float> T = new List<float>();
        public readonly List<Quaternion> V = new List<Quaternion>();

        public void Add(float t, Quaternion q, float prevFrame)
        {
            int n = T.Count;
            // Adds the same hold key as Vec3Track.Add, for the same reason.
            if (n > 0 && T[n - 1] < prevFrame - 1e-4f && prevFrame < t) { T.Add(prevFrame); V.Add(V[n - 1]); }
            T.Add(t); V.Add(q);
        }

        public bool Sample(float t, out Quaternion q)
        {
            int n = T.Count;
            if (n == 0) { q = Quaternion.identity; return false; }
            int i = Keys.Find(T, t);
            if (i < 0) { q = V[0]; return true; }
            if (i >= n - 1) { q = V[n - 1]; return true; }
            float k = Mathf.InverseLerp(T[i], T[i + 1], t);
            q = Quaternion.SlerpUnclamped(V[i], V[i + 1], k);
            return true;
        }
    }

    /// <summary>Keyframes that hold their value until changed (booleans, indices, strings).</summary>
    internal sealed class StepTrack<TV>
    {
        public readonly List<float> T = new List<float>();
        public readonly List<TV> V = new List<TV>();

        public void Add(float t, TV v) { T.Add(t); V.Add(v); }

        /// <returns>False before the first key (entity hasn't been captured yet).</returns>
        public bool Sample(float t, out TV v)
        {
            int i = Keys.Find(T, t);
            // Unlike the interpolating tracks, a time before the first key yields default and
            // false rather than the first value.
            if (i < 0) { v = default; return false; }
            v = V[i];
            return true;
        }

        /// <summary>
        /// Returns the same index Sample reads, or -1 before the first key.
        /// </summary>
        public int IndexAt(float t) => Keys.Find(T, t);
    }

    internal static class Keys
    {
        /// <summary>Index of the last key at/before <paramref name="t"/>, or -1.</summary>
        public static int Find(List<float> times, float t)
        {
            // Example: times [0,1,2] and t = 1.5. m = 1 passes, so res = 1 and lo = 2; then m = 2
            // fails, so hi = 1 and the result is 1. With duplicate times the last equal key wins.
            int lo = 0, hi = times.Count - 1, res = -1;
            while (lo <= hi)
            {
                int m = (lo + hi) >> 1;
                if (times[m] <= t) { res = m; lo = m + 1; } else hi = m - 1;
            }
            return res;
        }
    }

    /// <summary>One animated bone: position, rotation and scale tracks.</summary>
    internal sealed class BoneTrack
    {
        public Vec3Track Pos;
        public QuatTrack Rot;
        public Vec3Track Scale;
    }

    /// <summary>Per-player state at one key.</summary>
    internal struct PlayerMetaKey
    {
        public string Name;
        public ulong SteamId;
        public bool Controlled, Dead, Inside, Walkie, InShip;
        public int Health;
        public string Suit;

        /// <summary>A player model that's controlled and alive - the only state in which it shows.</summary>
        public bool Visible => Controlled && !Dead;
    }

    /// <summary>A run of the entity's own sound.</summary>
    internal sealed class AudioSegment
    {
        public double Start;
        public int Rate;
        public float[] Samples;
        /// <summary>
        /// End is exclusive. Example: 48000 samples at Rate 48000 starting at 10 give End 11.
        /// </summary>
        public double End => Start + (double)Samples.Length / Rate;
    }

    internal sealed class SoundSourceDef
    {
        public int Id;
        public int EntityId;
        public string Path;
        public int Index;
        public Vector3 Position;
        public float SpatialBlend, MinDistance, MaxDistance;
        public AudioRolloffMode Rolloff;
        public string Mixer;
    }

    /// <summary>Everything recorded about one entity, as tracks.</summary>
    internal sealed class EntityTimeline
    {
        public int Id;
        public Format.EntityKind Kind;
        public string PrefabKey;
        public string DisplayName;
        public int PlayerIndex;              // -1 for non-players
        public long SceneKey;
        /// <summary>
        /// PresentAt treats SpawnTime as inclusive and DespawnTime as exclusive. The infinite
        /// default keeps an entity present for the rest of the replay.
        /// </summary>
        public float SpawnTime;
        /// <summary>Time this entity went away.</summary>
        public float DespawnTime = float.PositiveInfinity;
        public string[] Paths;               // for diagnostics
        public string[] RendererPaths;
        public string[] LightPaths;
        public string[] ParticlePaths = System.Array.Empty<string>();
        public BoneTrack[] Bones;

        public readonly Vec3Track RootPos = new Vec3Track();
        public readonly QuatTrack RootRot = new QuatTrack();
        public readonly StepTrack<bool[]> Active = new StepTrack<bool[]>();
        public readonly StepTrack<bool[]> Renderers = new StepTrack<bool[]>();
        public readonly StepTrack<bool[]> Lights = new StepTrack<bool[]>();
        public readonly StepTrack<bool[]> Particles = new StepTrack<bool[]>();
        public readonly Dictionary<int, StepTrack<string>> Materials = new Dictionary<int, StepTrack<string>>();
        public readonly StepTrack<string[]> Cosmetics = new StepTrack<string[]>();
        public readonly StepTrack<PlayerMetaKey> Meta = new StepTrack<PlayerMetaKey>();

        public readonly Vec3Track CamPos = new Vec3Track();
        public readonly QuatTrack CamRot = new QuatTrack();
        public readonly List<AudioSegment> Audio = new List<AudioSegment>();

        /// <summary>
        /// A player also needs a Meta key at or before t whose state is Visible, so a player is
        /// absent until its first meta key.
        /// </summary>
        public bool PresentAt(float t)
            => t >= SpawnTime && t < DespawnTime && (Kind != Format.EntityKind.Player || (Meta.Sample(t, out var m) && m.Visible));

        /// <summary>
        /// Uses DisplayName for non-players, before the first meta key, and whenever the recorded
        /// name is empty.
        /// </summary>
        public string NameAt(float t)
            => Kind == Format.EntityKind.Player && Meta.Sample(t, out var m) && !string.IsNullOrEmpty(m.Name)
                ? m.Name : DisplayName;
    }
}
