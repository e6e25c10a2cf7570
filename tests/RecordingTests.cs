/*
 * Drives a scripted game session through Play with text commands, key presses and clicks, then
 * checks the screen text, the log and the saved recordings. Each test creates its own Play in a
 * using block, so that session is disposed before the next one starts. Optional constructor
 * arguments include config lines: a section header followed by key = value settings. Recordings
 * are read back in two ways: as file paths whose .json sibling holds the metadata, or through
 * Load, which returns the parsed data and the metadata together.
 */
using System;
using System.IO;
using System.Linq;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

namespace Tests;

public class RecordingTests
{
    [Fact]
    public void LandingStartsRecordingUnlessAutoRecordIsOff()
    {
        using (var play = new Play())
        {
            play.Land();
            // The expected screen line names the moon and seed that this landing uses, and the
            // metadata check below must match them.
            Assert.Contains(play.Screen(), l => l.EndsWith("Recording started on 41 Experimentation (seed 1234)."));
            // Assert.Single checks that exactly one recording exists and returns its path; the
            // metadata sits beside it under the same name with a .json extension.
            var json = Path.ChangeExtension(Assert.Single(play.Recordings()), ".json");
            var meta = JsonUtility.FromJson<LethalReplay.Format.ReplayMeta>(File.ReadAllText(json));
            // The recording has not been stopped yet, so finished is still false; the tuple
            // compares all four fields in one assertion.
            Assert.Equal(("41 Experimentation", 1234, "Host", false), (meta.planet, meta.seed, meta.recordedBy, meta.finished));
        }
        // With AutoRecord set to false, the same host and land steps that start a recording above
        // must leave no file at all.
        using (var off = new Play(false, "[Recording]", "AutoRecord = false"))
        {
            off.Run("host", "wait 0.5", "land Exper", "wait 2.5");
            Assert.Empty(off.Recordings());
        }
    }

    [Fact]
    public void ManualRecordingAndItsRefusals()
    {
        using var play = new Play(false, "[Recording]", "AutoRecord = false");
        // The refusals are checked in the order the game progresses: no game yet, a game that has
        // not landed, then landed with auto-record off.
        play.Run("press F9");
        Assert.Contains(play.Screen(), l => l.EndsWith("Join a game first."));
        play.Run("host", "wait 0.5", "press F9");
        Assert.Contains(play.Screen(), l => l.EndsWith("Recording starts once the ship has landed on a moon."));
        // F8 opens the panel whose status line reports that auto-record is off; its RECORD NOW
        // button starts the recording here instead of F9.
        play.Run("land Exper", "wait 2.5", "press F8");
        Assert.Contains(play.Screen(), l => l.EndsWith("Auto-record is off."));
        play.Click("RECORD NOW");
        // While a recording runs, the button reads STOP RECORDING, and the next click depends on
        // that label.
        Assert.Contains(play.Screen(), l => l.Contains("STOP RECORDING"));
        play.Run("wait 0.5");
        play.Click("STOP RECORDING");
        Assert.True(play.Logged("- stopped manually"));
        // Escape closes the panel, then two F9 presses start and stop a second recording, giving
        // two files. Both were stopped, so both must carry finished true.
        play.Run("press Escape", "wait 1", "press F9", "wait 0.5", "press F9");
        Assert.Equal(2, play.Recordings().Length);
        Assert.All(play.Recordings(), r => Assert.Contains("\"finished\": true", File.ReadAllText(Path.ChangeExtension(r, ".json"))));
    }

    [Fact]
    public void PlayersThingsAndDeathsAreRecorded()
    {
        using var play = new Play();
        play.Land("Ann");
        // Every step runs after landing, so all of it falls inside the recording. The final leave
        // plus the 7.5 s wait lets the ship depart, which ends the recording with the ship-left
        // reason checked next.
        play.Run("move Ann 5 0 5 0.5", "hurt Ann 30", "suit Ann Green suit", "grab Host axle", "spawn Cruiser 10 0 10",
            "talk Ann 0.5 walkie", "wait 1", "kill Ann", "wait 1", "leave", "wait 7.5");
        Assert.True(play.Logged("- ship left"));
        var (data, meta) = play.Load();

        // Names are timeline values, so each player is found by the name it carries at the
        // recording's end.
        var ann = data.Players.Single(p => p.NameAt(data.Duration) == "Ann");
        var keys = ann.Meta.V;
        // One keyframe must hold three changes at once: health after the 30 damage, the new suit,
        // and the controlled flag.
        Assert.Contains(keys, k => k.Health == 70 && k.Suit == "Green suit" && k.Controlled);
        Assert.Contains(keys, k => k.Walkie);
        Assert.Contains(keys, k => k.Dead);
        // The root position must come within 0.1 units of the move target, that is, a squared
        // distance under 0.01.
        Assert.Contains(ann.RootPos.V, at => (at - new Vector3(5, 0, 5)).sqrMagnitude < 0.01f);
        Assert.NotEmpty(ann.CamPos.V);
        Assert.Equal("Ann died (Unknown)", Assert.Single(data.Markers).Text);
        Assert.Equal(1, meta.deaths);
        Assert.Equal(new[] { "Ann", "Host" }, meta.players.OrderBy(n => n));

        var kinds = data.Entities.Values.Select(e => e.Kind).ToHashSet();
        // Every EntityKind value must appear, so adding a kind to the enum fails this test until
        // the session records one of that kind.
        foreach (var kind in Enum.GetValues<EntityKind>()) Assert.Contains(kind, kinds);
        var axle = data.Entities.Values.Single(e => e.Kind == EntityKind.Item && e.DisplayName.Contains("axle"));
        var host = data.Players.Single(p => p.NameAt(1f) == "Host");
        // Five seconds before the end falls inside the final wait after leave. Within 2 units
        // (squared distance under 4) counts as the axle staying with the host who grabbed it.
        Assert.True(axle.RootPos.Sample(data.Duration - 5f, out var axleAt));
        Assert.True(host.RootPos.Sample(data.Duration - 5f, out var hostAt));
        Assert.True((axleAt - hostAt).sqrMagnitude < 4f);
        // At least one enemy must despawn before the recording ends.
        Assert.Contains(data.Entities.Values, e => e.Kind == EntityKind.Enemy && e.DespawnTime < data.Duration);
    }

    [Fact]
    public void WorldChangesAreRecorded()
    {
        using var play = new Play();
        play.Land();
        // Each world change is followed by a short wait so the changes are spread over time. F9
        // then stops the recording before Load reads it.
        play.Run("door 1 open", "wait 0.2", "bigdoor 1 open", "wait 0.2", "power off", "wait 0.2", "power on", "flicker", "wait 1.5", "press F9");
        var data = play.Load().Data;
        Assert.True(data.World.V.Last().GlobalTime > data.World.V.First().GlobalTime);
        // Distinct keeps first-seen order, so the doors must start closed and open later.
        Assert.Equal(new[] { true, false }, data.World.V.Select(k => k.DoorsClosed).Distinct());
        Assert.Contains(data.World.V, k => k.Lights);
        Assert.Contains(data.Triggers.Values, t => t.V.Contains(false) && t.V.Contains(true));
        Assert.Contains(data.BigDoors.Values, t => t.V.Contains(false) && t.V.Contains(true));
        // Exact equality means Power holds only the off then on changes, with no extra entry for
        // the state at landing.
        Assert.Equal(new[] { false, true }, data.Power.V);
        Assert.NotEmpty(data.Flickers);
    }

    [Fact]
    public void SoundsAreRecordedOnEntitiesAndInTheWorld()
    {
        using var play = new Play();
        play.Land("Ann");
        // The leading stop comes before anything plays, and the music check below expects it to
        // leave no event. The second bell passes a 0.5 volume scale.
        play.Run("sound WindAmbience RecordPlayerMusic stop", "sound Ann BellDing oneshot", "sound Ann BellDing oneshot 0.5", "spawn Airhorn 3 0 3", "sound Airhorn AirhornBlast",
            "sound WindAmbience RecordPlayerMusic play", "wait 0.5", "sound WindAmbience RecordPlayerMusic stop", "wait 0.2", "press F9");
        var data = play.Load().Data;
        // Local helper that resolves an event's source definition through its SourceId.
        SoundSourceDef Source(SoundEvent e) => data.SoundSources[e.SourceId];

        var bells = data.Sounds.Where(e => e.Clip == "BellDing").ToList();
        var bell = bells[0];
        Assert.Equal(SoundAction.OneShot, bell.Action);
        Assert.Equal("Ann", data.Entities[Source(bell).EntityId].NameAt(bell.Time));
        // The one-shot's volume scale goes into the recorded volume.
        Assert.True(bell.Volume > 0f);
        // Comparing to 4 decimal places absorbs float rounding in the scaled volume.
        Assert.Equal(bell.Volume * 0.5f, bells[1].Volume, 4);
        var horn = data.Sounds.Single(e => e.Clip == "AirhornBlast");
        Assert.Equal(EntityKind.Item, data.Entities[Source(horn).EntityId].Kind);

        // Stops are matched by world source (EntityId below zero) as well as by clip, so the stop
        // is found whatever clip name it carries.
        var music = data.Sounds.Where(e => e.Clip == "RecordPlayerMusic" || (e.Action == SoundAction.Stop && Source(e).EntityId < 0)).ToList();
        Assert.Equal(new[] { SoundAction.Play, SoundAction.Stop }, music.Select(e => e.Action));
        Assert.True(music[0].Loop);
        // An EntityId of -1 marks a source that is not attached to any entity.
        Assert.Equal(-1, Source(music[0]).EntityId);
    }

    [Fact]
    public void VoicesAreRecordedAtTheConfiguredRate()
    {
        foreach (var recordVoice in new[] { true, false })
        {
            // Both runs set a 16000 rate; RecordVoice is true in the first run and false in the
            // second.
            using var play = new Play(true, "[Recording]", "VoiceSampleRate = 16000", $"RecordVoice = {recordVoice}");
            play.Land("Ann");
            // Ann, the host and the Masked each produce one second of voice.
            play.Run("spawn Masked 4 0 4", "wait 0.6", "talk Ann 1", "talk Host 1", "mimic Masked 1", "wait 1.5", "press F9");
            var data = play.Load().Data;
            // With RecordVoice off only the Mirage voice goes in.
            foreach (var (who, recorded) in new (Func<EntityTimeline, bool>, bool)[]
                     {
                         (e => e.Kind == EntityKind.Player && e.NameAt(1f) == "Ann", recordVoice),
                         (e => e.Kind == EntityKind.Player && e.NameAt(1f) == "Host", recordVoice),
                         (e => e.Kind == EntityKind.Enemy && e.DisplayName.Contains("Masked"), true),
                     })
            {
                var audio = data.Entities.Values.Single(who).Audio;
                if (!recorded)
                {
                    Assert.Empty(audio);
                    continue;
                }
                Assert.All(audio, a => Assert.Equal(16000, a.Rate));
                // Seconds are the total sample count divided by the rate, so 16000 samples give
                // 1.0. The 0.8 to 1.3 range allows for timing at either end.
                var seconds = audio.Sum(a => a.Samples.Length) / 16000.0;
                Assert.InRange(seconds, 0.8, 1.3);
            }
        }
    }

    [Fact]
    public void OwnMicIsRecordedOnlyWhileTransmitting()
    {
        foreach (var pushToTalk in new[] { false, true })
        {
            using var play = new Play(false, "[Recording]", "RecordVoice = true");
            // Push-to-talk is set on the live settings object before landing, so it is already in
            // place when the recording starts.
            IngamePlayerSettings.Instance.settings.pushToTalk = pushToTalk;
            play.Land();
            var comms = StartOfRound.Instance.voiceChatModule;
            // A mic block while the player is not speaking: only push-to-talk lets it through.
            comms.DeliverMicrophoneData(new ArraySegment<float>(new float[4800]), new NAudio.Wave.WaveFormat(48000, 1));
            play.Run("wait 0.2", "press F9");
            var host = play.Load().Data.Players.Single(p => p.NameAt(1f) == "Host");
            // The host has audio exactly when push-to-talk is on.
            Assert.Equal(pushToTalk, host.Audio.Count > 0);
        }
    }

    [Fact]
    public void RecordingStopsWhenTheGameGoesAway()
    {
        using var play = new Play();
        play.Land();
        // Disconnecting must stop the recording on its own, log the reason and write finished
        // metadata.
        play.Run("disconnect", "wait 0.5");
        Assert.True(play.Logged("- disconnected"));
        var meta = play.Load().Meta;
        // No one died, so deaths is zero and the host is the only player listed.
        Assert.True(meta.finished && meta.duration > 0f && meta.deaths == 0);
        Assert.Equal(new[] { "Host" }, meta.players);

        // A second landing in the same session covers the quit path.
        play.Land();
        play.Run("quit");
        Assert.True(play.Logged("- game closed"));
        Assert.True(play.Load().Meta.finished);
    }

    [Fact]
    public void RecIndicatorBlinksAndMessagesFade()
    {
        using (var play = new Play())
        {
            play.Land();
            // Eight samples 0.15 s apart span 1.2 seconds, long enough to catch the dot both drawn
            // and not drawn.
            var dots = Enumerable.Range(0, 8).Select(_ =>
            {
                play.Run("wait 0.15");
                var screen = play.Screen();
                // The REC label must be present in every sample, whether or not the dot is
                // showing.
                Assert.Contains(screen, l => l.Contains(" REC 0:0"));
                // A sample counts as lit when this exact screen entry is present.
                return screen.Contains("1706 22 14 14 #F2291A");
            }).ToList();
            Assert.Contains(true, dots);
            Assert.Contains(false, dots);
            // After five more seconds, the start message must have faded from the screen.
            play.Run("wait 5");
            Assert.DoesNotContain(play.Screen(), l => l.Contains("Recording started"));
        }
        using (var hidden = new Play(false, "[Recording]", "ShowRecordingIndicator = false"))
        {
            hidden.Land();
            Assert.DoesNotContain(hidden.Screen(), l => l.Contains(" REC "));
            // Hiding the indicator must not hide the start message.
            Assert.Contains(hidden.Screen(), l => l.Contains("Recording started"));
        }
    }

    [Fact]
    public void CosmeticsAndSuitsAreRecordedByName()
    {
        using var play = new Play(true);
        // The cosmetic and the suit are set before land, so the recording has to pick them up from
        // the state already present when it starts.
        play.Run("host", "wait 0.5", "cosmetic Host hat", "suit Host Hazard suit", "land Exper", "wait 3", "press F9");
        var host = play.Load().Data.Players.Single(p => p.NameAt(1f) == "Host");
        Assert.Contains(host.Cosmetics.V, c => c.Contains("hat"));
        Assert.Equal("Hazard suit", host.Meta.V.Last().Suit);
        // The suit's name must also appear in the material timelines.
        Assert.Contains(host.Materials.Values, m => m.V.Contains("Hazard suit"));
    }
}
