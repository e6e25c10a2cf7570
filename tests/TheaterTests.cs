/*
 * Tests the replay theater. A replay is recorded or written by hand, opened, and followed through
 * the TheaterState stages from loading to playing, then left back to the menu. The tests wait on
 * state values between steps and read the theater's Status and Warning strings to see why each
 * outcome happened. TheaterRuleTests covers the refusals and failures of opening, plus the level
 * lookup, which is reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

namespace Tests;

public class TheaterTests
{
    /// <summary>
    /// Fixed UTC timestamp for hand-written replays, so they never depend on the current time.
    /// </summary>
    static readonly DateTime Day = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Read fresh on every use rather than cached.
    /// </summary>
    static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    [Fact]
    public void WatchBootsAPrivateSessionOnTheRecordedMoon()
    {
        using var play = new Play();
        // The header of the file just recorded is the reference that the booted session must
        // match.
        var header = ReplayData.Load(play.Record()).Header;
        play.Watch();
        // Each stage must appear in the log; the step name is the assertion message when one is
        // missing.
        foreach (var step in new[] { "Loading", "Booting", "Traveling", "Landing", "Playing" })
            Assert.True(play.Logged($"[Theater] {step}:"), step);
        Assert.Equal(header.PlanetName, StartOfRound.Instance.currentLevel.PlanetName);
        Assert.Equal(header.InteriorName, RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow.name);
        // Only enemies whose names start with Replay may exist, so the viewer session spawns none
        // of its own.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<EnemyAI>(), e => !e.name.StartsWith("Replay"));
        Assert.True(play.Logged("[game] HUD hidden"));
        // The local player is frozen: move input is disabled and the controller is turned off.
        Assert.True(Me.disableMoveInput && !Me.enabled);
        Assert.Equal("", play.Theater.Warning);
        Assert.Contains(play.Screen(), l => l.EndsWith(" BACK TO MENU"));
    }

    [Fact]
    public void CurtainShowsEachStepAndInRoundWatchIsRefused()
    {
        using var play = new Play();
        play.Record();
        play.Run("press F8");
        play.Click("WATCH");
        // The curtain text is checked during Booting, before playback replaces it.
        play.WaitFor(TheaterState.Booting);
        Assert.Contains(play.Screen(), l => l.EndsWith(" LETHAL REPLAY"));
        Assert.Contains(play.Screen(), l => l.EndsWith(" STARTING REPLAY..."));
        play.WaitFor(TheaterState.Playing);

        play.Run("press LeftAlt");
        play.Click("BACK TO MENU");
        play.WaitFor(TheaterState.Idle);
        // Back at the menu, landing in a live game makes the panel refuse to watch, and the WATCH
        // click leaves the state Idle.
        play.Land();
        play.Run("press F8");
        Assert.Contains(play.Screen(), l => l.EndsWith("Leave your game: replays are watched from the main menu."));
        play.Click("WATCH");
        Assert.Equal(TheaterState.Idle, play.Theater.State);
    }

    [Fact]
    public void MissingMoonAndBrokenFilesEndAtTheMenuWithTheirMessage()
    {
        using var play = new Play();
        // No installed moon is named 99 Nowhere, so the boot must fail and return to the menu with
        // that message.
        play.AddReplay("nowhere", "99 Nowhere", Day);
        play.Watch(TheaterState.Booting);
        play.WaitFor(TheaterState.Idle);
        Assert.True(play.Logged("[Theater] Leaving:"));
        Assert.Equal("This replay is on '99 Nowhere', which isn't installed.", play.Theater.Status);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<MenuManager>());
        play.Run("press F8");
        Assert.Contains(play.Screen(), l => l.EndsWith("which isn't installed."));

        // AddReplay returns the file path, and the file is then overwritten with text that cannot
        // be parsed.
        File.WriteAllText(play.AddReplay("broken", "8 Titan", Day.AddDays(1)), "not a replay");
        play.Click("REFRESH");
        play.Click("WATCH");
        // Only the first replay may log a Booting line, which shows that the broken file fails
        // before booting.
        play.WaitFor(TheaterState.Idle, 2f);
        Assert.Equal(1, play.Host.Log.Count(l => l.Contains("[Theater] Booting:")));
        Assert.StartsWith("Could not load replay: ", play.Theater.Status);
        play.Run("press F8");
        Assert.Contains(play.Screen(), l => l.Contains("Could not load replay: "));
    }

    [Fact]
    public void PlaybackWarnsAboutCutFilesOtherInteriorsAndUnmatchedDoors()
    {
        using var play = new Play();
        // Each case writes a replay meant to trigger one warning: a file without its end record,
        // an interior other than the booted one, and a trigger record whose id matches no door.
        var cases = new (string Name, string Interior, Action<BinaryWriter> Records, bool End, string Warning)[]
        {
            ("cut", "Level2Flow", null, false, "The recording was cut off"),
            ("interior", "Level9Flow", null, true, "Interior is 'Level2Flow' but the replay was recorded in 'Level9Flow'"),
            ("doors", "Level2Flow", w => { w.Write((byte)Rec.Trigger); w.Write(12345L); w.Write(true); }, true, "No doors matched"),
        };
        foreach (var c in cases)
        {
            // The folder is emptied first so that only this case's file is present.
            foreach (var f in Directory.GetFiles(play.Replays)) File.Delete(f);
            play.AddReplay(c.Name, "41 Experimentation", Day, interior: c.Interior, seed: 1234, records: c.Records, end: c.End);
            play.Watch();
            // StartsWith lets the warning carry more text after the expected prefix.
            Assert.StartsWith(c.Warning, play.Theater.Warning);
            Assert.Contains(play.Screen(), l => l.Contains(c.Warning));
            play.Run("press LeftAlt");
            play.Click("BACK TO MENU");
            play.WaitFor(TheaterState.Idle);
        }
    }

    [Fact]
    public void LeavingRestoresTheMenuAndTheGame()
    {
        using var play = new Play();
        play.Record();
        var net = GameNetworkManager.Instance;
        // Both ways out, the menu button and a network disconnect, must restore the same state.
        foreach (var leave in new[] { "BACK TO MENU", "disconnect" })
        {
            play.Watch(TheaterState.Booting);
            play.Run("spawn Airhorn 1 0 1");
            play.WaitFor(TheaterState.Playing);
            // The airhorn spawned during boot is hidden while the replay plays and must be shown
            // again on leaving.
            Assert.True(play.Logged("Airhorn(Clone) hidden"));
            // During playback the game uses the viewer's own save file and does not override the
            // seed.
            Assert.Equal(ReplayTheater.ViewerSaveFile, net.currentSaveFileName);
            Assert.False(StartOfRound.Instance.overrideRandomSeed);
            var viewerSave = Path.Combine(play.Folder, "data", ReplayTheater.ViewerSaveFile);
            // A file written to the viewer save during the session must be deleted on leaving.
            File.WriteAllText(viewerSave, "written during the session");
            var me = Me;
            if (leave == "disconnect") play.Run("disconnect");
            else
            {
                play.Run("press LeftAlt");
                play.Click(leave);
            }
            play.WaitFor(TheaterState.Idle);
            // The ship scene is gone with the player in it; what was restored on it before still reads.
            Assert.True(me.enabled && !me.disableMoveInput && !me.disableLookInput);
            Assert.True(play.Logged("[game] HUD shown"));
            Assert.True(play.Logged("Airhorn(Clone) shown"));
            Assert.False(File.Exists(viewerSave));
            // Save file name, connection permission and hosting flag must all return to their menu
            // values.
            Assert.Equal(("SaveFile1", false, false), (net.currentSaveFileName, net.disallowConnection, net.isHostingGame));
            Assert.Equal(1f, AudioListener.volume);
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<MenuManager>());
            Assert.Contains(play.Screen(), l => l.Contains("> REPLAYS"));
        }
    }

    [Fact]
    public void TheViewerSessionIsLeftAlone()
    {
        using var play = new Play();
        play.Record();
        play.Watch();
        // Only log lines written after this point are inspected.
        int logFrom = play.Host.Log.Count;
        float clock = TimeOfDay.Instance.globalTime;
        // Joining, damage, death, jumping and moving are each tried against the viewer session.
        play.Run("join Bob", "hurt Host 50", "kill Host", "press Space", "move Host 2 0 2", "wait 2");
        var during = play.Host.Log.Skip(logFrom).ToList();
        Assert.Contains(during, l => l.Contains("This player is watching a replay."));
        // None of these may produce its usual game effect in the log.
        Assert.DoesNotContain(during, l => l.Contains("save written") || l.Contains("spawned") || l.Contains("damage")
            || l.Contains("died") || l.Contains("the ship leaves") || l.Contains("jumps") || l.Contains("sees tip"));
        // The game clock must not advance, and the host keeps full health and stays alive.
        Assert.Equal(clock, TimeOfDay.Instance.globalTime);
        Assert.Equal(100, Me.health);
        Assert.False(Me.isPlayerDead);
        Assert.Equal(TheaterState.Playing, play.Theater.State);
    }
}

public class TheaterRuleTests
{
    static readonly DateTime Day = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void EachRefusalOfOpenSaysWhy()
    {
        using var play = new Play();
        var path = play.AddReplay("r", "41 Experimentation", Day, interior: "Level2Flow", seed: 1234);
        var menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
        // The menu starts in a state that allows opening, so no reason is needed and out _
        // discards it.
        Assert.True(ReplayTheater.CanOpen(out _));

        // Each blocking condition is set and then undone, so each check sees only its own cause.
        menu.isInitScene = true;
        Assert.False(ReplayTheater.CanOpen(out var why));
        Assert.Equal("Replays are watched from the main menu.", why);
        menu.isInitScene = false;
        menu.SetLoadingScreen(true, Steamworks.RoomEnter.Error, "");
        Assert.False(ReplayTheater.CanOpen(out why));
        Assert.Equal("A game is starting.", why);
        menu.SetLoadingScreen(false, Steamworks.RoomEnter.Error, "");

        play.Theater.Open(path);
        play.WaitFor(TheaterState.Booting);
        // A second Open while booting is refused and leaves the running boot untouched.
        play.Theater.Open(path);
        Assert.Equal("A replay is already open.", play.Theater.Status);
        Assert.Equal(TheaterState.Booting, play.Theater.State);
        play.WaitFor(TheaterState.Playing);
    }

    [Fact]
    public void AGameStartedWhileLoadingEndsIdle()
    {
        using var play = new Play();
        var path = play.AddReplay("r", "41 Experimentation", Day);
        play.Theater.Open(path);
        // Hosting a game right after Open, before booting starts, must cancel the replay without
        // it ever booting.
        play.Run("host");
        play.WaitFor(TheaterState.Idle, 5f);
        Assert.Equal("Leave your game: replays are watched from the main menu.", play.Theater.Status);
        Assert.False(play.Logged("[Theater] Booting:"));
    }

    [Fact]
    public void AFailureWhileTravelingLeavesThroughTheMenu()
    {
        using var play = new Play();
        play.AddReplay("r", "8 Titan", Day);
        play.Watch(TheaterState.Traveling);
        // Destroying the ship lever during Traveling causes the failure this test expects.
        UnityEngine.Object.DestroyImmediate(UnityEngine.Object.FindObjectOfType<StartMatchLever>().gameObject);
        play.WaitFor(TheaterState.Idle);
        Assert.True(play.Logged("[Theater] Leaving:"));
        Assert.Equal("Couldn't find the ship lever.", play.Theater.Status);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<MenuManager>());
    }

    [Fact]
    public void LevelsMatchOnSceneAndPlanetThenPlanetThenScene()
    {
        using var play = new Play();
        play.Run("host", "wait 0.5");
        var round = StartOfRound.Instance;
        var twin = ScriptableObject.CreateInstance<SelectableLevel>();
        twin.PlanetName = "8 Titan";
        twin.sceneName = "Level8TitanTwin";
        // A twin level for 8 Titan is placed first in the list, so it is found before the real one
        // whenever only the planet is compared.
        round.levels = new[] { twin }.Concat(round.levels).ToArray();
        // FindLevel is private and static, so it is called by reflection with a header that holds
        // only a planet and a scene.
        int Find(string planet, string scene) => (int)typeof(ReplayTheater).GetMethod("FindLevel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Invoke(null, new object[] { new ReplayHeader { PlanetName = planet, SceneName = scene } });
        // A negative index means no level matched, and it maps to null.
        string Name(int i) => i < 0 ? null : round.levels[i].sceneName;

        // Matching both scene and planet wins over the twin listed earlier.
        Assert.Equal("Level8Titan", Name(Find("8 Titan", "Level8Titan")));
        // The scene matches nothing here, so the planet name alone picks the first level carrying
        // it, which is the twin.
        Assert.Equal("Level8TitanTwin", Name(Find("8 Titan", "Level1Experimentation")));
        // The planet is unknown here, so the scene name alone finds the level.
        Assert.Equal("Level2Assurance", Name(Find("220 Elsewhere", "Level2Assurance")));
        Assert.Null(Name(Find("99 Nowhere", "Nowhere")));
    }
}
