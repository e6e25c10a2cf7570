/*
 * Records a round through the host with Play, opens it in the replay theater and checks what
 * playback shows. That covers puppets, world state, transport controls, cameras, night vision,
 * sound and voice, the interface and cosmetics. The Watch helper records many kinds of events,
 * watches the first listed replay, presses LeftAlt and pauses with Space. Each test therefore
 * starts paused with a free cursor. SeekTo moves the session clock and runs a short frame, so the
 * scene has caught up before anything is asserted.
 */
using System.Linq;
using LethalReplay;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

namespace Tests;

public class PlaybackTests
{
    /// <summary>Records a round with something of every kind going on, then watches it, paused, with a free cursor.</summary>
    static ReplaySession Watch(Play play, params string[] extra)
    {
        play.Land("Ann");
        // Events of each kind the theater plays back: a suit change, movement, a one-shot sound,
        // record player music, a walkie voice, a vehicle spawn, doors, power off and on, and a
        // light flicker.
        play.Run("suit Ann Green suit", "move Ann 5 0 5 1", "sound Ann BellDing", "sound WindAmbience RecordPlayerMusic play",
            "talk Ann 1 walkie", "spawn Cruiser 10 0 10", "door 1 open", "bigdoor 1 open", "power off", "wait 0.6", "power on", "flicker");
        play.Run(extra);
        // Ann talks again after being killed, which gives the dead voice used by
        // SoundsAndVoicesPlayAtTheClock.
        play.Run("wait 1", "kill Ann", "talk Ann 1", "wait 1.5", "disconnect", "wait 0.5");
        play.Watch();
        play.Run("press LeftAlt", "press Space");
        Assert.False(play.Theater.Session.Clock.Playing);
        return play.Theater.Session;
    }

    static void SeekTo(Play play, ReplaySession s, float t)
    {
        s.Seek(t);
        // The 0.1 s frame lets the theater apply the new time before anything is asserted.
        play.Run("wait 0.1");
    }

    /// <summary>
    /// Ann is picked by her name at 0.5 s, while she is alive.
    /// </summary>
    static EntityTimeline Ann(ReplaySession s) => s.Data.Players.Single(p => p.NameAt(0.5f) == "Ann");

    /// <summary>
    /// The timeline rail runs 1620 px from x 150 and maps time linearly, so half the duration sits
    /// at x 960.
    /// </summary>
    static float RailX(ReplaySession s, float t) => 150f + 1620f * t / s.Data.Duration;

    [Fact]
    public void PuppetsWorldAndClockFollowTheRecording()
    {
        using var play = new Play();
        var s = Watch(play);
        var data = s.Data;
        // Near the start, at 2 s and just before the end, every entity present has an active
        // puppet, and the world clock matches its track to two decimals.
        foreach (var t in new[] { 0.2f, 2f, data.Duration - 0.1f })
        {
            SeekTo(play, s, t);
            foreach (var e in data.Entities.Values.Where(e => e.PresentAt(t)))
                Assert.True(s.PuppetFor(e) != null && s.PuppetFor(e).Go.activeInHierarchy, $"{e.Kind} {e.DisplayName} at {t}");
            Assert.True(data.World.Sample(t, out var world));
            Assert.Equal(world.GlobalTime, TimeOfDay.Instance.globalTime, 2);
        }
        // 0.3 s before the first marker, Ann's death, her puppet stands within 0.1 m of her
        // recorded root position.
        SeekTo(play, s, data.Markers[0].Time - 0.3f);
        Ann(s).RootPos.Sample(s.Clock.Time, out var annAt);
        Assert.True((s.PuppetFor(Ann(s)).Position - annAt).sqrMagnitude < 0.01f);
        Assert.Contains(s.PuppetFor(Ann(s)).Go.GetComponentsInChildren<Renderer>(true),
            r => r.sharedMaterial == LethalReplay.Compat.Suits.MaterialForName("Green suit"));
        Assert.Contains(s.Puppets, p => p.E.Kind == EntityKind.Ship && p.Go.activeInHierarchy);
        Assert.Contains(s.Puppets, p => p.E.Kind == EntityKind.Vehicle && p.Go.activeInHierarchy);

        // Picks a door whose trigger track, keyed by its position, is open at some point, and a
        // big door chosen the same way.
        var door = Object.FindObjectsOfType<AnimatedObjectTrigger>()
            .First(d => data.Triggers.TryGetValue(IO.PositionKey(d.transform.position), out var k) && k.V.Contains(true));
        var big = Object.FindObjectsOfType<TerminalAccessibleObject>()
            .First(d => d.isBigDoor && data.BigDoors.TryGetValue(IO.PositionKey(d.transform.position), out var k) && k.V.Contains(true));
        SeekTo(play, s, 0f);
        Assert.False(door.boolValue || AccessField(big, "isDoorOpen"));
        // A rise in "level power off" log lines after seeking just past the first power key shows
        // that the seek applied the outage.
        int powerOffs = play.Host.Log.Count(l => l.Contains("level power off"));
        SeekTo(play, s, data.Power.T[0] + 0.05f);
        Assert.True(play.Host.Log.Count(l => l.Contains("level power off")) > powerOffs);
        SeekTo(play, s, data.Duration);
        // Both doors are closed at 0 and open at the end, so seeking sets door states in both
        // directions.
        Assert.True(door.boolValue && AccessField(big, "isDoorOpen"));
    }

    /// <summary>
    /// Reads a bool field by reflection, whether it is public or not.
    /// </summary>
    static bool AccessField(TerminalAccessibleObject door, string name) =>
        (bool)typeof(TerminalAccessibleObject).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(door);

    [Fact]
    public void PuppetsAreBuiltWhenFirstNeededAndKept()
    {
        using var play = new Play();
        var s = Watch(play);
        var cruiser = s.Data.Entities.Values.Single(e => e.Kind == EntityKind.Vehicle);
        SeekTo(play, s, 0f);
        // The vehicle has no puppet before it spawns. Once built, its puppet is kept and only
        // deactivated when the clock goes back before the spawn.
        Assert.Null(s.PuppetFor(cruiser));
        SeekTo(play, s, cruiser.SpawnTime + 0.2f);
        var puppet = s.PuppetFor(cruiser);
        Assert.True(puppet.Go.activeInHierarchy);
        SeekTo(play, s, 0f);
        Assert.Same(puppet, s.PuppetFor(cruiser));
        Assert.False(puppet.Go.activeInHierarchy);
    }

    [Fact]
    public void TransportKeysButtonsTimelineAndMarkers()
    {
        using var play = new Play();
        var s = Watch(play);
        float end = s.Data.Duration;
        // Space toggles play; Home goes to 0, and the arrows step 5 s, clamped to the recording.
        play.Run("press Space");
        Assert.True(s.Clock.Playing);
        play.Run("press Space", "press Home");
        Assert.Equal(0f, s.Clock.Time);
        play.Run("press RightArrow");
        Assert.Equal(System.Math.Min(5f, end), s.Clock.Time);
        // Shift with RightArrow goes straight to the end.
        play.Run("press Home", "down LeftShift", "press RightArrow", "up LeftShift");
        Assert.Equal(end, s.Clock.Time);
        play.Run("press LeftArrow");
        Assert.Equal(System.Math.Max(0f, end - 5f), s.Clock.Time);
        // From 1×, two steps up give 4× and one step down gives 2×.
        play.Run("press UpArrow", "press UpArrow", "press DownArrow");
        Assert.Equal(2f, s.Clock.Speed);

        play.Click("|<");
        Assert.Equal(0f, s.Clock.Time);
        play.Click("+5S");
        Assert.Equal(System.Math.Min(5f, end), s.Clock.Time);
        play.Click("-5S");
        Assert.Equal(0f, s.Clock.Time);
        play.Click("PLAY");
        Assert.True(s.Clock.Playing);
        play.Click("PAUSE");
        Assert.False(s.Clock.Playing);

        // Pressing on the rail at half the duration and dragging to a quarter seeks the clock to
        // within 0.1 s of the quarter.
        play.Run($"mouse {RailX(s, end / 2)} 942", "down LeftButton", "wait 0.05", $"mouse {RailX(s, end / 4)} 942", "wait 0.05", "up LeftButton");
        Assert.InRange(s.Clock.Time, end / 4 - 0.1f, end / 4 + 0.1f);

        var death = Assert.Single(s.Data.Markers);
        play.Click("|<");
        // !> lands 2 s before the only marker, but not before 0.
        play.Click("!>");
        Assert.Equal(System.Math.Max(0f, death.Time - 2f), s.Clock.Time);
        // Hovering the rail just above the marker shows the marker's text.
        play.Run($"mouse {RailX(s, death.Time)} 927", "wait 0.05");
        Assert.Contains(play.Screen(), l => l.EndsWith("  Ann died (Unknown)"));
    }

    [Fact]
    public void CameraFlysFollowsAndRunsAPath()
    {
        using var play = new Play();
        var s = Watch(play);
        Assert.Equal(CamMode.Free, s.Mode);
        var start = s.CameraPosition;
        // W moves the free camera; with Shift held it moves more than twice as far in the same
        // time, and E raises it.
        play.Run("down W", "wait 0.3", "up W");
        float slow = (s.CameraPosition - start).magnitude;
        Assert.True(slow > 0.5f);
        start = s.CameraPosition;
        play.Run("down LeftShift", "down W", "wait 0.3", "up W", "up LeftShift");
        Assert.True((s.CameraPosition - start).magnitude > slow * 2f);
        start = s.CameraPosition;
        play.Run("down E", "wait 0.2", "up E");
        Assert.True(s.CameraPosition.y > start.y);

        // LeftAlt captures the cursor, so mouse look and scroll act on the camera: scroll lowers
        // the field of view by 3, and with Shift it sets the speed multiplier to 1.25.
        play.Run("press LeftAlt");
        Assert.False(s.CursorFree);
        var (rot, fov) = (s.Camera.transform.rotation, s.Fov);
        play.Run("look 200 0", "scroll 1");
        Assert.True(Quaternion.Dot(rot, s.Camera.transform.rotation) < 0.99f);
        Assert.Equal(fov - 3f, s.Fov);
        play.Run("down LeftShift", "scroll 1", "up LeftShift");
        Assert.Equal(1.25f, s.CamSpeedMultiplier);

        // Tab follows the first player in first person. Another Tab and V end in third person on
        // the second player, where scroll sets the orbit distance to 3.5.
        play.Run("press Tab");
        Assert.Equal((CamMode.FirstPerson, 0), (s.Mode, s.Target));
        play.Run("press Tab", "press V");
        Assert.Equal((CamMode.ThirdPerson, 1), (s.Mode, s.Target));
        play.Run("scroll 1");
        Assert.Equal(3.5f, s.OrbitDistance);
        // Escape and then T free the cursor, so names in the player list can be clicked; a click
        // with Shift held follows in third person.
        play.Run("press Escape", "press T");
        Assert.True(s.CursorFree);
        play.Click("Host");
        Assert.Equal((CamMode.FirstPerson, 0), (s.Mode, s.Target));
        play.Run("down LeftShift");
        play.Click("Ann");
        play.Run("up LeftShift");
        Assert.Equal((CamMode.ThirdPerson, 1), (s.Mode, s.Target));
        // Dead, Ann has no puppet to orbit: the camera stays where it is.
        var now = s.Clock.Time;
        SeekTo(play, s, s.Data.Markers.Single(m => m.Text.StartsWith("Ann died")).Time + 0.5f);
        var orbit = s.CameraPosition;
        play.Run("wait 0.3");
        Assert.True((s.CameraPosition - orbit).sqrMagnitude < 0.01f);
        SeekTo(play, s, now);

        // F returns to the free camera and K keys its pose. After moving right at 2 s, a second K
        // and then P play the two keys as a path.
        play.Run("press F", "press K");
        var first = s.CameraPosition;
        SeekTo(play, s, 2f);
        play.Run("down D", "wait 0.3", "up D", "press K", "press P");
        Assert.Equal((CamMode.Path, 2), (s.Mode, s.PathKeys.Count));
        var second = s.PathKeys[1].Pos;
        SeekTo(play, s, 0f);
        // The path follows the clock: at 0 s the camera is at the first key, at 2 s at the second,
        // and at 1 s between them.
        Assert.True((s.CameraPosition - first).sqrMagnitude < 0.01f);
        SeekTo(play, s, 2f);
        Assert.True((s.CameraPosition - second).sqrMagnitude < 0.01f);
        SeekTo(play, s, 1f);
        Assert.True((s.CameraPosition - first).sqrMagnitude > 0.01f && (s.CameraPosition - second).sqrMagnitude > 0.01f);
        // CLEAR drops the keys, and a frame later the camera is free again.
        play.Click("CLEAR");
        Assert.Empty(s.PathKeys);
        play.Run("wait 0.1");
        Assert.Equal(CamMode.Free, s.Mode);
    }

    [Fact]
    public void NightVisionTogglesStepsAndReachesOutside()
    {
        using var play = new Play();
        var s = Watch(play);
        // The night vision light is a child of the replay camera, found by its name.
        var light = s.Camera.GetComponentsInChildren<Light>(true).Single(l => l.name == "Replay Night Vision");
        Assert.False(light.enabled);
        // ALSO OUTSIDE sets the config option, and the light comes on after one frame.
        play.Click("ALSO OUTSIDE");
        Assert.True(Plugin.NightVisionOutside.Value);
        play.Run("wait 0.05");
        Assert.True(light.enabled);
        // N sets the strength to 0 and turns the light off. The brackets and the second + and −
        // buttons change the strength in steps of 0.25, as the moves from 1.25 to 1.5 and back
        // down to 1 show.
        play.Run("press N");
        Assert.Equal(0f, Plugin.NightVision.Value);
        Assert.False(light.enabled);
        play.Run("press N", "press RightBracket", "press RightBracket", "press LeftBracket");
        Assert.Equal(1.25f, Plugin.NightVision.Value);
        play.Click("+", 1);
        Assert.Equal(1.5f, Plugin.NightVision.Value);
        play.Click("-", 1);
        play.Click("-", 1);
        Assert.Equal(1f, Plugin.NightVision.Value);
    }

    [Fact]
    public void SoundsAndVoicesPlayAtTheClock()
    {
        using var play = new Play();
        var s = Watch(play);
        // Text dump of the scene, searched for the names of clips that are playing.
        string Playing() => string.Join("\n", Host.GameHost.Scene(""));
        var bell = s.Data.Sounds.Single(e => e.Clip == "BellDing");
        SeekTo(play, s, bell.Time - 0.05f);
        // Playing across the bell's time for 0.15 s triggers it.
        play.Run("press Space", "wait 0.15");
        Assert.Contains("[BellDing", Playing());
        Assert.Contains("RecordPlayerMusic", Playing());
        var music = Object.FindObjectsOfType<AudioSource>().Single(a => a.isPlaying && a.clip != null && a.clip.name == "RecordPlayerMusic");
        play.Run("press Space");
        // At 2× speed the music plays at pitch 2, and pausing stops it; DownArrow then brings the
        // speed back to 1×.
        play.Run("press UpArrow", "press Space", "wait 0.1");
        Assert.Equal(2f, music.pitch);
        play.Run("press Space");
        Assert.DoesNotContain("RecordPlayerMusic", Playing());
        play.Run("press DownArrow");

        var ann = Ann(s);
        var source = s.PuppetFor(ann).Go.GetComponentInChildren<ReplayAudioSource>().GetComponent<AudioSource>();
        // Seeks, plays for 0.2 s, reads the loudest level on Ann's voice source, then pauses
        // again.
        float Heard(double at)
        {
            SeekTo(play, s, (float)at);
            play.Run("press Space", "wait 0.2");
            float peak = source.LastPeak;
            play.Run("press Space");
            return peak;
        }
        var (walkie, dead) = (ann.Audio.First(), ann.Audio.Last());
        // The walkie voice is heard with its high-pass filter on, and nothing is heard a second
        // before it. The dead voice stays silent until HEAR THE DEAD, and a voice volume of 0
        // silences it again.
        Assert.True(Heard(walkie.Start + 0.3) > 0.001f);
        Assert.True(source.GetComponent<AudioHighPassFilter>().enabled);
        Assert.True(Heard(walkie.Start - 1) < 0.001f);
        Assert.True(Heard(dead.Start + 0.3) < 0.001f);
        play.Click("HEAR THE DEAD");
        Assert.True(Heard(dead.Start + 0.3) > 0.01f);
        Plugin.VoiceVolume.Value = 0f;
        Assert.True(Heard(dead.Start + 0.3) < 0.001f);

        Plugin.SoundVolume.Value = 0.5f;
        var played = s.Data.Sounds.Single(e => e.Clip == "RecordPlayerMusic" && e.Action == SoundAction.Play);
        Heard(played.Time + 0.3f);
        // Sound volume scales each recorded volume, so at 0.5 the music plays at half its recorded
        // volume.
        Assert.Equal(played.Volume * 0.5f, music.volume, 3);
    }

    [Fact]
    public void InterfaceHidesShowsHelpAndNames()
    {
        // This config line hides the interface when a replay opens, leaving only the hint.
        using var play = new Play(false, "[Theater]", "HideUiOnStart = true");
        play.Land("Ann");
        play.Run("move Ann 5 0 5 0.5", "wait 1", "disconnect", "wait 0.5");
        play.Watch();
        Assert.DoesNotContain(play.Screen(), l => l.EndsWith("BACK TO MENU"));
        Assert.Contains(play.Screen(), l => l.Contains("INTERFACE HIDDEN  -  PRESS [H] TO SHOW"));
        // H shows the interface. F1 hides the controls help, and F8 hides BACK TO MENU until it is
        // pressed again.
        play.Run("press H");
        Assert.Contains(play.Screen(), l => l.EndsWith("BACK TO MENU"));
        Assert.Contains(play.Screen(), l => l.EndsWith("REPLAY CONTROLS"));
        play.Run("press F1");
        Assert.DoesNotContain(play.Screen(), l => l.EndsWith("REPLAY CONTROLS"));
        play.Run("press F8");
        Assert.DoesNotContain(play.Screen(), l => l.EndsWith("BACK TO MENU"));
        play.Run("press F8");

        var s = play.Theater.Session;
        // Following player 0 in third person with the cursor captured, Ann's nameplate shows as a
        // 26 px high line ending in her name. After T it is gone, and clicking NAMES sets
        // ShowNames and brings it back.
        s.FollowPlayer(0, firstPerson: false);
        play.Run("press LeftAlt", "wait 0.1");
        bool Nameplate() => play.Screen().Any(l => l.EndsWith(" 26 Ann"));
        Assert.True(Nameplate());
        play.Run("press T");
        Assert.False(Nameplate());
        play.Click("NAMES");
        Assert.True(Plugin.ShowNames.Value && Nameplate());
    }

    [Fact]
    public void CosmeticsShowOnPuppetsAndThePlayerCountIsReset()
    {
        using var play = new Play(true);
        // A player count left at 7 is set back to 32 once a replay is watched with the mods
        // present.
        MoreCompany.MainClass.newPlayerCount = 7;
        var s = Watch(play, "cosmetic Ann hat");
        Assert.Equal(32, MoreCompany.MainClass.newPlayerCount);
        SeekTo(play, s, Ann(s).Cosmetics.T[0] - 0.1f);
        // Two Tabs follow Ann in first person before her cosmetic appears, so the hat is put on
        // while in first person.
        play.Run("press Tab", "press Tab");
        SeekTo(play, s, Ann(s).Cosmetics.T[0] + 0.1f);
        Assert.Contains(s.PuppetFor(Ann(s)).Go.GetComponentsInChildren<MoreCompany.Cosmetics.CosmeticInstance>(), c => c.cosmeticId == "hat");
        // Cosmetics put on in first person leave the body visible once the view goes back to free.
        play.Run("press F", "wait 0.1");
        Assert.DoesNotContain(s.PuppetFor(Ann(s)).Go.GetComponentsInChildren<Renderer>(true), r => r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);
    }
}
