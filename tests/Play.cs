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
        // A game process starts the plug-in once; tests start many games in one process, so the
        // mod detection it caches is started afresh.
        foreach (var compat in new[] { typeof(LethalReplay.Compat.MirageCompat), typeof(LethalReplay.Compat.MoreCompanyCompat) })
            compat.GetField("_init", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Host = new GameHost(Folder, mods) { Output = Environment.GetEnvironmentVariable("PLAY_LOG") != null ? Console.WriteLine : null };
        Host.Start();
    }

    public void Run(params string[] lines)
    {
        foreach (var line in lines) Assert.True(Host.Run(line), line);
    }

    public string[] Screen() => GameHost.Screen().ToArray();

    /// <summary>Clicks the middle of the nth element whose text holds the label.</summary>
    public void Click(string label, int nth = 0)
    {
        var line = Screen().Where(l => l.Split(' ', 5)[4].Contains(label)).ElementAt(nth);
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

    /// <summary>A replay file written with the plug-in's own format code, with its info file unless json is null.</summary>
    public string AddReplay(string name, string planet, DateTime created, string json = "")
    {
        Directory.CreateDirectory(Replays);
        var path = Path.Combine(Replays, name + ".lcreplay");
        using (var w = new BinaryWriter(new GZipStream(File.Create(path), CompressionLevel.Fastest)))
        {
            new ReplayHeader { PlanetName = planet, InteriorName = "Level1Flow", CreatedUtcTicks = created.Ticks, RecordedBy = "Host" }.Write(w);
            w.Write((byte)Rec.Frame); w.Write(65f);
            w.Write((byte)Rec.End);
        }
        if (json == "")
            json = JsonUtility.ToJson(new ReplayMeta
            {
                planet = planet, interior = "Level1Flow", weather = "Rainy", seed = 5, duration = 65f,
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
