/*
 * Boots a GameHost in a temp folder whose config holds out-of-range values and a custom replay
 * folder. It then checks that the plugin loaded, created that folder, rewrote the config with
 * documented defaults and installed its Harmony patches. The finally block deletes the temp folder
 * even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Host;
using Xunit;

namespace Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsAndFixesItsConfig()
    {
        var game = Path.Combine(Path.GetTempPath(), "lr-start-" + Guid.NewGuid().ToString("N"));
        var other = Path.Combine(game, "elsewhere");
        var cfg = Path.Combine(game, "BepInEx", "config", "lethalreplay.replaymod.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        // TickRate 100 and VoiceSampleRate 12345 must come back as 60 and 24000, and all missing
        // settings must be added.
        File.WriteAllText(cfg, $"[Recording]\nTickRate = 100\nVoiceSampleRate = 12345\nReplayFolder = {other}\n");
        try
        {
            var host = new GameHost(game) { Output = null };
            host.Start();

            Assert.Contains(host.Log, l => l.EndsWith($"LethalReplay 0.4.4 loaded. Replays folder: {other}"));
            Assert.True(Directory.Exists(other));
            var text = File.ReadAllText(cfg);
            Assert.Contains("TickRate = 60", text);
            Assert.Contains("VoiceSampleRate = 24000", text);
            Assert.Contains("## Start recording automatically every time the ship lands on a moon.", text);
            Assert.Contains("# Default value: 0.12", text);
            // 21 is the count of non-comment setting lines, so adding or removing a config entry
            // changes this number.
            Assert.Equal(21, text.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.True(Chainloader.PluginInfos.ContainsKey("lethalreplay.replaymod"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "PlayOneShot");
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "ConnectionApproval");
            Assert.DoesNotContain(host.Log, l => l.Contains("Error"));
        }
        finally { Directory.Delete(game, true); }
    }
}
