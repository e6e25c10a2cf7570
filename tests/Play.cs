using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Host;
using LethalReplay.Format;
using LethalReplay.Playback;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A started game in its own folder, driven through the host as a player would.</summary>
internal sealed class Play : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "lr-" + Guid.NewGuid().ToString("N"));
    public readonly GameHost Host;
    public string Replays => Path.Combine(Folder, "data", "Replays");

    /// <summary>Config lines (<c>Key = value</c> under their section) are written before the start.</summary>
    public Play(bool mods = false, params string[] config)
    {
        if (config.Length > 0)
        {
            var cfg = Path.Combine(Folder, "BepInEx", "config", "lethalreplay.replaymod.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllLines(cfg, config);
        }
        // A game process starts the plug-in once; tests start many games in one process, so what
        // it keeps for the whole process (mod detection, a viewer session left open) starts afresh.
        foreach (var compat in new[] { typeof(LethalReplay.Compat.MirageCompat), typeof(LethalReplay.Compat.MoreCompanyCompat) })
            compat.GetField("_init", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        ReplayTheater.ViewerSession = false;
        Host = new GameHost(Folder, mods) { Output = Environment.GetEnvironmentVariable("PLAY_LOG") != null ? Console.WriteLine : null };
        Host.Start();
    }

    public void Run(params string[] lines)
    {
        foreach (var line in lines) Assert.True(Host.Run(line), line);
    }

    public string[] Screen() => GameHost.Screen().ToArray();

    /// <summary>Clicks the middle of the nth element whose text is the label, else holds it.</summary>
    public void Click(string label, int nth = 0)
    {
        var texts = Screen().Select(l => (Line: l, Text: l.Split(' ', 5)[4])).ToList();
        var line = (texts.Any(t => t.Text == label) ? texts.Where(t => t.Text == label) : texts.Where(t => t.Text.Contains(label))).ElementAt(nth).Line;
        var p = line.Split(' ').Take(4).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        Run(FormattableString.Invariant($"click {p[0] + p[2] / 2} {p[1] + p[3] / 2}"));
    }

    public bool Logged(string text) => Host.Log.Any(l => l.Contains(text));

    public string[] Recordings() =>
        Directory.Exists(Replays) ? Directory.GetFiles(Replays, "*.lcreplay").OrderBy(f => f).ToArray() : new string[0];

    /// <summary>The newest recording read back, with its info file.</summary>
    public (ReplayData Data, ReplayMeta Meta) Load()
    {
        var path = Recordings().Last();
        return (ReplayData.Load(path), JsonUtility.FromJson<ReplayMeta>(File.ReadAllText(Path.ChangeExtension(path, ".json"))));
    }

    /// <summary>Hosts, lets others join, lands on Experimentation and waits until the recording runs.</summary>
    public void Land(params string[] joining)
    {
        Run("host", "wait 0.5");
        foreach (var name in joining) Run("join " + name);
        Run("land Exper 1234", "wait 2.5");
        Assert.True(Logged("Recording started on 41 Experimentation (seed 1234)."));
    }

    /// <summary>Records a short round with Ann walking and dying, then leaves to the main menu.</summary>
    public string Record()
    {
        Land("Ann");
        Run("move Ann 5 0 5 0.5", "door 1 open", "wait 0.6", "kill Ann", "wait 0.5", "disconnect", "wait 0.5");
        return Recordings().Last();
    }

    public LethalReplay.Playback.ReplayTheater Theater => LethalReplay.Playback.ReplayTheater.Instance;

    /// <summary>Runs frames until the theater is in the state, or fails after the time given.</summary>
    public void WaitFor(TheaterState state, float seconds = 15f)
    {
        for (float t = 0; Theater.State != state; t += 0.25f)
        {
            Assert.True(t < seconds, $"still {Theater.State}: {Theater.Status}");
            Run("wait 0.25");
        }
    }

    /// <summary>Opens the browser at the main menu and watches the first replay listed.</summary>
    public void Watch(TheaterState until = TheaterState.Playing)
    {
        Run("press F8");
        Click("WATCH");
        WaitFor(until);
    }

    /// <summary>A replay file written with the plug-in's own format code, with its info file unless json is null.</summary>
    public string AddReplay(string name, string planet, DateTime created, string json = "", string interior = "Level1Flow",
        int seed = 0, Action<BinaryWriter> records = null, bool end = true)
    {
        Directory.CreateDirectory(Replays);
        var path = Path.Combine(Replays, name + ".lcreplay");
        using (var w = new BinaryWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest)))
        {
            new ReplayHeader { PlanetName = planet, InteriorName = interior, Seed = seed, CreatedUtcTicks = created.Ticks, RecordedBy = "Host" }.Write(w);
            w.Write((byte)Rec.Frame); w.Write(65f);
            records?.Invoke(w);
            if (end) w.Write((byte)Rec.End);
        }
        if (json == "")
            json = JsonUtility.ToJson(new ReplayMeta
            {
                planet = planet, interior = interior, weather = "Rainy", seed = 5, duration = 65f,
                createdUtcTicks = created.Ticks, recordedBy = "Host", players = new[] { "Host", "Ann" }, deaths = 2, finished = true,
            }, true);
        if (json != null) File.WriteAllText(Path.ChangeExtension(path, ".json"), json);
        return path;
    }

    public void Dispose()
    {
        Host.Run("quit");
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
