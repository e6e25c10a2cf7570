/*
 * Checks the replay file format: a header round trip, refusal of newer or foreign files, loading a
 * gzip stream cut inside a record, and packed rotations. Streams are built by hand with
 * BinaryWriter, each record being a Rec byte followed by its fields. That fixes the byte layout
 * that ReplayHeader.Read and ReplayData.Load expect.
 */
using System;
using System.IO;
using System.IO.Compression;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

namespace Tests;

public class FormatTests
{
    /// <summary>
    /// Every field is set except Version and ModVersion, which still read back as 3 and "0.4.4".
    /// </summary>
    static ReplayHeader Header() => new()
    {
        GameVersion = "72", CreatedUtcTicks = 638000000000000000, TickRate = 20, LevelId = 3,
        PlanetName = "41 Experimentation", SceneName = "Level1Experimentation", Seed = 1234, Weather = 2,
        InteriorName = "Level1Flow", DungeonType = 1, RecordedBy = "Host", RecordedAsHost = true,
        Mods = { "a 1.0", "b 2.0" },
    };

    [Fact]
    public void HeaderReadsBackWhatWasWritten()
    {
        var ms = new MemoryStream();
        Header().Write(new BinaryWriter(ms));
        ms.Position = 0;
        var h = ReplayHeader.Read(new BinaryReader(ms));
        Assert.Equal((3, "0.4.4", "72", 638000000000000000L, 20, 3), (h.Version, h.ModVersion, h.GameVersion, h.CreatedUtcTicks, h.TickRate, h.LevelId));
        Assert.Equal(("41 Experimentation", "Level1Experimentation", 1234, 2), (h.PlanetName, h.SceneName, h.Seed, h.Weather));
        Assert.Equal(("Level1Flow", 1, "Host", true), (h.InteriorName, h.DungeonType, h.RecordedBy, h.RecordedAsHost));
        Assert.Equal(new[] { "a 1.0", "b 2.0" }, h.Mods);
        // Reading stops exactly where writing ended, so records can follow the header.
        Assert.Equal(ms.Length, ms.Position);
    }

    [Fact]
    public void NewerFormatAndForeignFilesAreRefused()
    {
        var ms = new MemoryStream();
        var h = Header();
        // One past version 3, the version the first test reads back, so Read refuses it with a
        // message saying the file is newer.
        h.Version = 4;
        h.Write(new BinaryWriter(ms));
        ms.Position = 0;
        var e = Assert.Throws<InvalidDataException>(() => ReplayHeader.Read(new BinaryReader(ms)));
        Assert.Contains("newer", e.Message);
        // A buffer of zero bytes that holds no header is refused as well.
        Assert.Throws<InvalidDataException>(() => ReplayHeader.Read(new BinaryReader(new MemoryStream(new byte[64]))));
    }

    [Fact]
    public void FileCutInsideARecordKeepsWhatCameBefore()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lcreplay");
        try
        {
            using (var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            using (var w = new BinaryWriter(gz))
            {
                Header().Write(w);
                // A Frame record carries its time in seconds as a float; a Marker record carries
                // its text as a string.
                w.Write((byte)Rec.Frame); w.Write(1f);
                w.Write((byte)Rec.Marker); w.Write("Host died (Mauling)");
                w.Write((byte)Rec.Frame); w.Write(2.5f);
                // The spawn record stops after its id and kind. Load flags the file as truncated,
                // keeps the marker and the last frame time of 2.5 s as the duration, and adds no
                // entity.
                w.Write((byte)Rec.Spawn); w.Write(7); w.Write((byte)EntityKind.Enemy);   // cut here
            }
            var data = ReplayData.Load(path);
            Assert.True(data.Truncated);
            Assert.Equal(2.5f, data.Duration);
            Assert.Equal("Host died (Mauling)", Assert.Single(data.Markers).Text);
            Assert.Empty(data.Entities);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void PackedRotationReadsBackNormalised()
    {
        var q = Quaternion.Euler(30f, 200f, -75f);
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The negated quaternion is the same rotation; it reads back at unit length, with w not
        // negative, and matches q up to sign.
        w.WritePacked(new Quaternion(-q.x, -q.y, -q.z, -q.w));
        // An all-zero quaternion, which is no rotation, reads back as the identity (0, 0, 0, 1).
        w.WritePacked(new Quaternion(0f, 0f, 0f, 0f));
        ms.Position = 0;
        var r = new BinaryReader(ms);
        var back = r.ReadPackedQuaternion();
        Assert.Equal(1f, back.x * back.x + back.y * back.y + back.z * back.z + back.w * back.w, 5);
        Assert.True(back.w >= 0f);
        Assert.True(Mathf.Abs(Quaternion.Dot(back, q)) > 0.99999f);
        var zero = r.ReadPackedQuaternion();
        Assert.Equal((0f, 0f, 0f, 1f), (zero.x, zero.y, zero.z, zero.w));
    }
}
