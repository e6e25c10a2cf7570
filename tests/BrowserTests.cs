/*
 * Drives the replay browser through a started game built by Play and reads the screen back. Each
 * screen line gives an element's x, y, width and height in pixels, followed by its text. Replay
 * files are written straight into the replay folder with AddReplay. The tests then check the
 * browser's listing, its folder, refresh and close buttons, scrolling, and the two-step delete
 * through clicks, key presses and waits. Each test owns a Play in a fresh folder and disposes it,
 * and tests in the assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

public class BrowserTests
{
    /// <summary>
    /// Base time for every replay made here; each replay is created some hours or days after it, so
    /// the newest-first order is known in advance.
    /// </summary>
    static readonly DateTime Day = new(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void BrowserListsReplaysNewestFirst()
    {
        using var play = new Play();
        play.AddReplay("old", "41 Experimentation", Day);
        // With json: null no info file is written, and the next replay gets an unreadable one, so
        // only "old" has real info.
        play.AddReplay("new", "8 Titan", Day.AddDays(2), json: null);
        play.AddReplay("mid", "20 Adamance", Day.AddDays(1), json: "{ not json");
        play.Run("wait 0.1");
        // Screen lines read "x y width height text" in pixels from the top-left, so the REPLAYS
        // button sits at 1656, 28 and measures 236 by 52.
        Assert.Contains(play.Screen(), l => l.StartsWith("1656 28 236 52 > REPLAYS  [F8]"));

        play.Click("> REPLAYS");
        var rows = play.Screen().Where(l => l.Contains("EXPERIMENTATION") || l.Contains("TITAN") || l.Contains("ADAMANCE")).ToList();
        Assert.Equal(3, rows.Count);
        // Rows follow creation time: new (two days on), then mid (one day on), then old.
        Assert.Contains("8 TITAN", rows[0]);
        Assert.Contains("20 ADAMANCE", rows[1]);
        Assert.Contains("41 EXPERIMENTATION", rows[2]);
        // The one replay with info shows its 65 s duration as 1:05 and its two deaths, without
        // UNFINISHED; the two without readable info show zero deaths and UNFINISHED.
        Assert.Contains(play.Screen(), l => l.Contains("1:05") && l.Contains("DEATHS: 2") && !l.Contains("UNFINISHED"));
        Assert.Equal(2, play.Screen().Count(l => l.Contains("DEATHS: 0") && l.Contains("UNFINISHED")));
        // The player names from the info file are shown joined with a comma.
        Assert.Contains(play.Screen(), l => l.EndsWith(" Host, Ann"));

        play.Click("OPEN FOLDER");
        // The folder is opened as a file URL, with backslashes turned into forward slashes.
        Assert.Contains(play.Host.Log, l => l.Contains("OpenURL file:///" + play.Replays.Replace('\\', '/')));

        play.AddReplay("newest", "85 Rend", Day.AddDays(3));
        play.Click("REFRESH");
        // A replay added after the list was built appears after REFRESH, ahead of TITAN as the
        // newest.
        Assert.Contains("85 REND", play.Screen().First(l => l.Contains("REND") || l.Contains("TITAN")));

        // Escape closes the browser, and F8 opens it again; its CLOSE button also closes it and
        // leaves the REPLAYS button showing.
        play.Run("press Escape");
        Assert.DoesNotContain(play.Screen(), l => l.Contains("REFRESH"));
        play.Run("press F8");
        play.Click("CLOSE");
        Assert.Contains(play.Screen(), l => l.Contains("> REPLAYS"));

        // A canvas destroyed from outside is built again with fresh elements.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>().Single(c => c.name == "LethalReplay UI").gameObject);
        play.Run("wait 0.1");
        Assert.Contains(play.Screen(), l => l.Contains("> REPLAYS"));
    }

    [Fact]
    public void EmptyFolderSaysSoAndLongListsScroll()
    {
        using var play = new Play();
        play.Run("press F8");
        // With no replay folder at all, the list shows this message instead of rows.
        Assert.Contains(play.Screen(), l => l.Contains("NO REPLAYS YET"));

        // Nine replays an hour apart, so MOON 8 is the newest and is listed first, and MOON 0 is
        // listed last.
        for (int i = 0; i < 9; i++) play.AddReplay("r" + i, "Moon " + i, Day.AddHours(i));
        play.Click("REFRESH");
        var first = play.Screen().Count(l => l.Contains("MOON "));
        // Fewer rows fit than there are replays, so the list is clipped.
        Assert.True(first < 9);
        Assert.Contains(play.Screen(), l => l.Contains("MOON 8"));
        // With the mouse over the list, eight downward scrolls push the newest row out and bring
        // the oldest into view.
        play.Run("mouse 960 700", "scroll -1", "scroll -1", "scroll -1", "scroll -1", "scroll -1", "scroll -1", "scroll -1", "scroll -1");
        Assert.DoesNotContain(play.Screen(), l => l.Contains("MOON 8"));
        Assert.Contains(play.Screen(), l => l.Contains("MOON 0"));
        play.Run("scroll 1");
        // One scroll back up shows as many rows as at first.
        Assert.Equal(first, play.Screen().Count(l => l.Contains("MOON ")));
    }

    [Fact]
    public void DeleteAsksOnceThenRemovesBothFiles()
    {
        using var play = new Play();
        var keep = play.AddReplay("keep", "41 Experimentation", Day);
        var gone = play.AddReplay("gone", "8 Titan", Day.AddDays(1));
        play.Run("press F8");
        // The first DELETE belongs to the newest replay, "gone"; clicking it only turns the button
        // into SURE?.
        play.Click("DELETE");
        Assert.Contains(play.Screen(), l => l.EndsWith(" SURE?"));
        play.Click("SURE?");
        // Confirming removes both the replay and its .json info file, and leaves the other
        // replay's pair in place.
        Assert.False(File.Exists(gone) || File.Exists(Path.ChangeExtension(gone, ".json")));
        Assert.True(File.Exists(keep) && File.Exists(Path.ChangeExtension(keep, ".json")));
        Assert.DoesNotContain(play.Screen(), l => l.Contains("TITAN") || l.Contains("SURE?"));
    }

    [Fact]
    public void DeleteConfirmationRunsOutAfterThreeSeconds()
    {
        using var play = new Play();
        var path = play.AddReplay("r", "8 Titan", Day);
        play.Run("press F8");
        play.Click("DELETE");
        // After more than three seconds the confirmation runs out, so the next DELETE click only
        // asks again and the file stays.
        play.Run("wait 3.2");
        Assert.DoesNotContain(play.Screen(), l => l.Contains("SURE?"));
        play.Click("DELETE");
        Assert.True(File.Exists(path));
        Assert.Contains(play.Screen(), l => l.Contains("SURE?"));
    }
}
