/*
 * Checks playback rules that need no running game. These are sampling of Vec3Track and StepTrack,
 * ReplaySession's speed steps and marker jumps, and the joining of adjacent audio blocks when a
 * file is loaded. Sessions are built over ReplayData made in memory or read from a hand-written
 * file.
 */
using System;
using System.IO;
using System.Linq;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

namespace Tests;

public class PlaybackRuleTests
{
    [Fact]
    public void TracksInterpolateHoldAndStep()
    {
        var track = new Vec3Track();
        track.Add(0f, Vector3.zero, 0f);
        // The value changed at 2 s; the frame before was at 1 s, so it holds until then.
        track.Add(2f, new Vector3(4, 0, 0), 1f);
        // The hold key at 1 s makes three keys. At 1.5 s the value lies halfway from (0,0,0) at 1
        // s to (4,0,0) at 2 s, so x is 2.
        Assert.Equal(3, track.T.Count);
        Assert.True(track.Sample(0.5f, out var v) && v == Vector3.zero);
        Assert.True(track.Sample(1.5f, out v) && Mathf.Approximately(v.x, 2f));
        // Outside its keys the track clamps to its first or last value.
        Assert.True(track.Sample(-1f, out v) && v == Vector3.zero);
        Assert.True(track.Sample(9f, out v) && v.x == 4f);

        var steps = new StepTrack<bool>();
        // An empty step track, or a time before the first key, gives no value.
        Assert.False(steps.Sample(0f, out _));
        steps.Add(1f, true);
        steps.Add(2f, false);
        Assert.False(steps.Sample(0.5f, out _));
        Assert.True(steps.Sample(1.9f, out var on) && on);
        // At a key's own time the new value already applies.
        Assert.True(steps.Sample(2f, out on) && !on);
    }

    [Fact]
    public void SpeedStepsThroughTheListAndStopsAtItsEnds()
    {
        var s = new ReplaySession(new ReplayData());
        // From 1× one step up gives 2×; stepping stops at 8× going up and at 0.1× going down.
        s.StepSpeed(1);
        Assert.Equal(2f, s.Clock.Speed);
        for (int i = 0; i < 9; i++) s.StepSpeed(1);
        Assert.Equal(8f, s.Clock.Speed);
        for (int i = 0; i < 9; i++) s.StepSpeed(-1);
        Assert.Equal(0.1f, s.Clock.Speed);
        // A speed set outside the list, here 3×, steps down to 0.5×.
        s.Clock.Speed = 3f;
        s.StepSpeed(-1);
        Assert.Equal(0.5f, s.Clock.Speed);
    }

    [Fact]
    public void MarkerButtonsLandTwoSecondsBeforeEachMarkerInTurn()
    {
        var data = new ReplayData { Duration = 60f };
        data.Markers.Add(new Marker { Time = 10f, Text = "a" });
        data.Markers.Add(new Marker { Time = 30f, Text = "b" });
        var s = new ReplaySession(data);
        // Each jump lands 2 s before a marker, so 10 s gives 8 s and 30 s gives 28 s. From 28 s,
        // with no later marker, forward stays put; from 8 s, with no earlier marker, backward goes
        // to 0.
        Assert.Equal(8f, s.NextMarker(0f, 1));
        Assert.Equal(28f, s.NextMarker(8f, 1));
        Assert.Equal(28f, s.NextMarker(28f, 1));
        Assert.Equal(8f, s.NextMarker(28f, -1));
        Assert.Equal(0f, s.NextMarker(8f, -1));
    }

    [Fact]
    public void AdjacentAudioJoinsIntoOneSegment()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lcreplay");
        try
        {
            using (var w = new BinaryWriter(new System.IO.Compression.GZipStream(File.Create(path), System.IO.Compression.CompressionLevel.Fastest)))
            {
                new ReplayHeader().Write(w);
                w.Write((byte)Rec.Frame); w.Write(1f);
                // A player spawn with entity id 1, so its audio is found under Entities[1].
                w.Write((byte)Rec.Spawn); w.Write(1); w.Write((byte)EntityKind.Player); w.Write("player"); w.Write("Ann"); w.Write(0); w.Write(0L);
                for (int i = 0; i < 4; i++) w.Write(0);
                // Two blocks 0.1 s long, the second 10 ms late, then one a second later.
                foreach (var start in new[] { 1.0, 1.11, 2.5 })
                {
                    // Each block is for entity 1 and holds a double start time, a 16000 Hz rate
                    // and 1600 samples of 16-bit PCM, so it lasts 0.1 s. The second block starts
                    // 10 ms after the first one ends, and the third starts well apart.
                    w.Write((byte)Rec.Audio); w.Write(1); w.Write((byte)0); w.Write(start); w.Write(16000); w.Write(1600);
                    w.Write(Enumerable.Range(0, 1600).SelectMany(k => BitConverter.GetBytes((short)(k % 100))).ToArray());
                }
                w.Write((byte)Rec.End);
            }
            var audio = ReplayData.Load(path).Entities[1].Audio;
            Assert.Equal(new[] { 1.0, 2.5 }, audio.Select(a => a.Start));
            // The first two blocks join into one segment of 3200 samples, with nothing filled in
            // for the 10 ms gap; the third stays separate.
            Assert.Equal(new[] { 3200, 1600 }, audio.Select(a => a.Samples.Length));
            // Sample 1699 is sample 99 of the second block, stored as 99 and scaled by 1/32768.
            Assert.Equal(99 / 32768f, audio[0].Samples[1699]);
        }
        finally { File.Delete(path); }
    }
}
