/*
 * Defines the replay file's binary header and the helpers the format uses to read and write values
 * through BinaryReader and BinaryWriter. ReplayHeader.Write and Read walk the fields in one fixed
 * order, so a field added to one must be added at the same place in the other. Each IO extension
 * writer has a reader of the same layout: plain and packed rotations, bit arrays and string lists.
 * IO also builds a quantised position key. ReplayMeta is a serializable record summarising one
 * replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LethalReplay.Format;

/// <summary>
/// Binary replay header (all little-endian):
///   uint magic  int version  string modVersion  string gameVersion
///   long created(ticks)  int tickRate  int levelId  string planet
///   string scene         int seed        int weather
///   string interior      int dungeonType string recordedBy
///   bool hostRecorded    int modCount  string[modCount]
/// </summary>
internal sealed class ReplayHeader
{
    /// <summary>
    /// The format number written into new files; Read accepts any number up to this one.
    /// </summary>
    public int Version = 3;
    public string ModVersion = Plugin.Version;
    public string GameVersion = "";
    public long CreatedUtcTicks;
    public int TickRate;
    public int LevelId;
    public string PlanetName = "";
    public string SceneName = "";
    public int Seed;
    public int Weather;
    public string InteriorName = "";
    public int DungeonType;
    public string RecordedBy = "";
    public bool RecordedAsHost;
    public List<string> Mods = new();

    public void Write(BinaryWriter w)
    {
        // The leading marker must equal the constant Read compares against, or the file is
        // rejected as foreign.
        w.Write(1347570764u);
        w.Write(Version);
        w.Write(ModVersion);
        w.Write(GameVersion);
        w.Write(CreatedUtcTicks);
        w.Write(TickRate);
        w.Write(LevelId);
        w.Write(PlanetName);
        w.Write(SceneName);
        w.Write(Seed);
        w.Write(Weather);
        w.Write(InteriorName);
        w.Write(DungeonType);
        w.Write(RecordedBy);
        w.Write(RecordedAsHost);
        w.Write(Mods.Count);
        foreach (var m in Mods) w.Write(m);
    }

    public static ReplayHeader Read(BinaryReader r)
    {
        if (r.ReadUInt32() != 1347570764u)
            throw new InvalidDataException("Not a LethalReplay file.");
        var h = new ReplayHeader { Version = r.ReadInt32() };
        // Formats 3 and lower are read with the same field sequence below; only newer formats are
        // refused.
        if (h.Version > 3)
            throw new InvalidDataException($"Replay was made by a newer LethalReplay (format {h.Version}).");
        h.ModVersion = r.ReadString();
        h.GameVersion = r.ReadString();
        h.CreatedUtcTicks = r.ReadInt64();
        h.TickRate = r.ReadInt32();
        h.LevelId = r.ReadInt32();
        h.PlanetName = r.ReadString();
        h.SceneName = r.ReadString();
        h.Seed = r.ReadInt32();
        h.Weather = r.ReadInt32();
        h.InteriorName = r.ReadString();
        h.DungeonType = r.ReadInt32();
        h.RecordedBy = r.ReadString();
        h.RecordedAsHost = r.ReadBoolean();
        // The mod count precedes the names, matching the order Write uses.
        int mods = r.ReadInt32();
        for (int i = 0; i < mods; i++) h.Mods.Add(r.ReadString());
        return h;
    }
}

[Serializable]
internal sealed class ReplayMeta
{
    public string file;
    public string planet;
    public string interior;
    public string weather;
    public int seed;
    public float duration;
    public long createdUtcTicks;
    public string recordedBy;
    public string[] players;
    public int deaths;
    public bool finished;
}

internal static class IO
{
    public static void Write(this BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    public static Vector3 ReadVector3(this BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    public static void Write(this BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
    public static Quaternion ReadQuaternion(this BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    // A rotation packed to a short per component.
    public static void WritePacked(this BinaryWriter w, Quaternion q)
    {
        if (q.w < 0f) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }   // w>=0 keeps the other 3 in range
        w.Write(PackUnit(q.x)); w.Write(PackUnit(q.y)); w.Write(PackUnit(q.z)); w.Write(PackUnit(q.w));
    }

    public static Quaternion ReadPackedQuaternion(this BinaryReader r)
    {
        var q = new Quaternion(UnpackUnit(r.ReadInt16()), UnpackUnit(r.ReadInt16()),
                               UnpackUnit(r.ReadInt16()), UnpackUnit(r.ReadInt16()));
        // Re-normalise after quantisation.
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        // A packed all-zero rotation cannot be normalised, so it comes back as identity.
        return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    /// <summary>
    /// Each component is scaled by 32767, rounded and clamped to ±32767. For example, 0.5 becomes
    /// 16384, which unpacks to about 0.50002 before renormalisation.
    /// </summary>
    private static short PackUnit(float f) => (short)Mathf.Clamp(Mathf.RoundToInt(f * short.MaxValue), -short.MaxValue, short.MaxValue);
    private static float UnpackUnit(short s) => s / (float)short.MaxValue;

    public static void WriteBits(this BinaryWriter w, bool[] bits)
    {
        // The bit count goes first as a ushort, then ceil(n/8) bytes, with bit k stored in byte
        // k/8 at position k%8, lowest bit first. For example, 10 bits take two bytes, and the top
        // six bits of the second byte are zero.
        w.Write((ushort)bits.Length);
        int bytes = (bits.Length + 7) / 8;
        for (int b = 0; b < bytes; b++)
        {
            byte v = 0;
            for (int i = 0; i < 8; i++)
            {
                int k = b * 8 + i;
                if (k < bits.Length && bits[k]) v |= (byte)(1 << i);
            }
            w.Write(v);
        }
    }

    public static bool[] ReadBits(this BinaryReader r)
    {
        int n = r.ReadUInt16();
        var bits = new bool[n];
        int bytes = (n + 7) / 8;
        for (int b = 0; b < bytes; b++)
        {
            byte v = r.ReadByte();
            for (int i = 0; i < 8; i++)
            {
                int k = b * 8 + i;
                // Padding bits past n in the last byte are ignored.
                if (k < n) bits[k] = (v & (1 << i)) != 0;
            }
        }
        return bits;
    }

    public static void WriteStrings(this BinaryWriter w, IList<string> list)
    {
        w.Write(list.Count);
        // Null entries are written as empty strings, so ReadStrings returns "" where the list held
        // null.
        for (int i = 0; i < list.Count; i++) w.Write(list[i] ?? "");
    }

    public static string[] ReadStrings(this BinaryReader r)
    {
        int n = r.ReadInt32();
        var list = new string[n];
        for (int i = 0; i < n; i++) list[i] = r.ReadString();
        return list;
    }

    /// <summary>A position quantized for use as a dictionary key.</summary>
    public static long PositionKey(Vector3 p)
    {
        // Each axis is rounded to tenths and masked to its low 21 bits, and the three axes are
        // packed side by side with x highest. Negative values keep their two's-complement low
        // bits. Points less than about 0.1 apart on every axis can share a key; for example, x =
        // 1.23 and x = 1.24 both become 12.
        long x = Mathf.RoundToInt(p.x * 10f) & 0x1FFFFF;
        long y = Mathf.RoundToInt(p.y * 10f) & 0x1FFFFF;
        long z = Mathf.RoundToInt(p.z * 10f) & 0x1FFFFF;
        return (x << 42) | (y << 21) | z;
    }
}
