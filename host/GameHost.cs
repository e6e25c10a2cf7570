/*
 * Drives the game from text. Start routes the engine's log to Print, boots the engine and loads
 * the main menu. It then points the config folder at the game folder and hands the replay plug-in
 * (and, with mods, the MoreCompany and Mirage assemblies) to the chainloader. Run takes one
 * command line at a time: it feeds input state and steps frames, prints what is drawn or which
 * objects match, or forwards to GameActions. Wait paces frames in real time, and Quit, set only by
 * the quit command, ends both Wait and RunAll. Every printed line is kept in Log and passed to
 * Output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host;

/// <summary>
/// Does the host's part: boots the engine stand-in, loads the main menu, loads the plug-ins
/// through the chainloader the way BepInEx does, then runs frames and the person's commands.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// Target length of one frame, about 0.0167 s, that Wait sleeps up to after each Engine.Frame.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;

    /// <summary>
    /// Chooses whether Start also loads the MoreCompany and Mirage assemblies.
    /// </summary>
    readonly bool _mods;
    readonly List<string> _log = new();
    public string DataPath { get; }
    public string ConfigPath { get; }
    public bool Quit { get; private set; }
    /// <summary>Every line printed so far (log and command output).</summary>
    public IReadOnlyList<string> Log => _log;
    /// <summary>
    /// Defaults to the console; because Print invokes it with ?., setting it to null keeps lines
    /// only in Log.
    /// </summary>
    public Action<string> Output = Console.WriteLine;

    public GameHost(string gameFolder = ".", bool mods = false)
    {
        _mods = mods;
        // Both paths are made absolute against the current directory at construction, so a later
        // change of directory does not move them.
        DataPath = Path.GetFullPath(Path.Combine(gameFolder, "data"));
        ConfigPath = Path.GetFullPath(Path.Combine(gameFolder, "BepInEx", "config"));
    }

    public void Print(string line)
    {
        // The lock keeps concurrent Print calls from corrupting the list; Output runs after the
        // lock is released.
        lock (_log) _log.Add(line);
        Output?.Invoke(line);
    }

    public void Start()
    {
        // A fresh game process has no patches; a second boot in the same process must not stack them.
        new Harmony("host").UnpatchAll();
        // Set before Boot so anything the engine logs from then on, plug-in log sources included,
        // goes through Print into Log.
        Engine.Log = Print;
        Engine.Boot(DataPath);
        GameScenes.Register();
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
        // Must come before LoadPlugins: each plug-in's base constructor creates its ConfigFile
        // under Paths.ConfigPath.
        Paths.ConfigPath = ConfigPath;
        var plugins = new List<Assembly> { typeof(LethalReplay.Plugin).Assembly };
        if (_mods)
        {
            // Loaded by name: naming their types here would load them into every game.
            plugins.Add(Assembly.Load("MoreCompany"));
            // Mirage has no plug-in class here; loading its assembly is what makes it findable.
            Assembly.Load("Mirage");
        }
        Chainloader.LoadPlugins(plugins.ToArray());
        Engine.Frame();
    }

    /// <summary>Runs frames at about 60 a second for the given real time.</summary>
    public void Wait(float seconds)
    {
        var clock = Stopwatch.StartNew();
        // A do-while, so even "wait 0" runs exactly one frame.
        do
        {
            // Pacing example: a frame that takes 0.005 s leaves a sleep of about 0.0117 s; one
            // slower than 1/60 s gets no sleep, so the count of frames drops rather than the loop
            // overrunning the time.
            var frameStart = clock.Elapsed.TotalSeconds;
            Engine.Frame();
            var left = FrameSeconds - (clock.Elapsed.TotalSeconds - frameStart);
            if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
        } while (clock.Elapsed.TotalSeconds < seconds && !Quit);
    }

    /// <summary>Runs one command line; returns false for an unknown or malformed one.</summary>
    public bool Run(string line)
    {
        // Text after '#' is a comment; a line holding only a comment or whitespace yields no words
        // and counts as success.
        var hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        // A null separator array splits on any whitespace, and empty entries are dropped, so
        // repeated spaces do not create empty words.
        var args = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return true;
        try
        {
            switch (args[0].ToLowerInvariant())
            {
                case "wait": Wait(Float(args, 1)); return true;
                // The key is held for one frame and released in the next, so the press and the
                // release land in separate frames.
                case "press": SetKey(args[1], true); Engine.Frame(); SetKey(args[1], false); Engine.Frame(); return true;
                case "down": SetKey(args[1], true); return true;
                case "up": SetKey(args[1], false); return true;
                case "mouse": Pointer(args); return true;
                // Moves the pointer first, then runs "press LeftButton" through Run, and returns
                // that command's result.
                case "click": Pointer(args); return Run("press LeftButton");
                case "look": InputState.AddDelta(new Vector2(Float(args, 1), Float(args, 2))); Engine.Frame(); return true;
                case "scroll": InputState.AddScroll(new Vector2(0f, Float(args, 1))); Engine.Frame(); return true;
                case "screen": foreach (var l in Screen()) Print(l); return true;
                // With no text the filter is "", which every name contains, so all active objects
                // are listed.
                case "scene": foreach (var l in Scene(args.Length > 1 ? string.Join(" ", args.Skip(1)) : "")) Print(l); return true;
                case "quit": Engine.Quit(); Quit = true; return true;
                case "host": GameActions.Host(); return true;
                case "join": GameActions.Join(Rest(args, 1)); return true;
                case "land": GameActions.Land(args[1], args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : null); return true;
                // Words 2 to 4 are the position and an optional sixth word the seconds, with 0 as
                // the default: "move Alice 1 0 2 3" goes to (1, 0, 2) over 3 s.
                case "move": GameActions.Move(args[1], Vector(args, 2), args.Length > 5 ? Float(args, 5) : 0f); return true;
                case "hurt": GameActions.Hurt(args[1], int.Parse(args[2], CultureInfo.InvariantCulture)); return true;
                case "kill": GameActions.Kill(args[1]); return true;
                case "suit": GameActions.Suit(args[1], Rest(args, 2)); return true;
                case "grab": GameActions.Grab(args[1], Rest(args, 2)); return true;
                // The walkie flag is set only when the fourth word is exactly "walkie", with the
                // case checked.
                case "talk": GameActions.Talk(args[1], Float(args, 2), args.Length > 3 && args[3] == "walkie"); return true;
                case "door": GameActions.Door(int.Parse(args[1], CultureInfo.InvariantCulture), OnOff(args[2], "open", "close")); return true;
                case "bigdoor": GameActions.BigDoor(int.Parse(args[1], CultureInfo.InvariantCulture), OnOff(args[2], "open", "close")); return true;
                case "power": GameActions.Power(OnOff(args[1], "on", "off")); return true;
                case "flicker": GameActions.Flicker(); return true;
                case "sound": GameActions.Sound(args[1], args[2], args.Length > 3 ? args[3] : "oneshot", args.Length > 4 ? Float(args, 4) : 1f); return true;
                // The last three words are the position and everything between is the name, so
                // names may hold spaces: "spawn Hoarding bug 1 2 3" has six words, giving the name
                // "Hoarding bug" and Vector(args, 3).
                case "spawn": GameActions.Spawn(string.Join(" ", args.Skip(1).Take(args.Length - 4)), Vector(args, args.Length - 3)); return true;
                case "cosmetic": GameActions.Cosmetic(args[1], Rest(args, 2)); return true;
                case "mimic": GameActions.Mimic(args[1], Float(args, 2)); return true;
                case "leave": GameActions.Leave(); return true;
                case "disconnect": GameActions.Disconnect(); return true;
                default: Print($"[host] unknown command: {args[0]}"); return false;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or InvalidOperationException)
        {
            Print($"[host] {line.Trim()}: {e.Message}");
            return false;
        }
    }

    public void RunAll(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            // Stops at the line after a quit; a line that returns false does not stop the run.
            if (Quit) break;
            Run(line);
        }
    }

    static void SetKey(string name, bool down)
    {
        // LeftButton is matched without regard to case; any other name is parsed as a Key, also
        // case-insensitively, and an unknown name throws an ArgumentException that Run reports.
        if (name.Equals("LeftButton", StringComparison.OrdinalIgnoreCase)) InputState.SetLeftButton(down);
        else InputState.SetKey(Enum.Parse<Key>(name, true), down);
    }

    /// <summary>Virtual pixels have a top-left origin; the Input System counts from the bottom left.</summary>
    static void Pointer(string[] args) =>
        InputState.SetPointer(new Vector2(Float(args, 1), UnityEngine.Screen.height - Float(args, 2)));

    /// <summary>Every UI element drawn this frame: its rect, then its text or its fill.</summary>
    public static List<string> Screen()
    {
        var lines = new List<string>();
        foreach (var g in Engine.DrawnGraphics())
        {
            // The colour is written as six hex digits without alpha. A non-text graphic therefore
            // never yields an empty string; only a text element with empty text is skipped.
            string what = g is TMPro.TextMeshProUGUI t ? t.text : "#" + ColorUtility.ToHtmlStringRGB(g.color);
            if (string.IsNullOrEmpty(what)) continue;
            var r = ((RectTransform)g.transform).ScreenRect;
            // Whole numbers in the invariant culture keep the output the same on every locale.
            lines.Add(FormattableString.Invariant($"{r.x:0} {r.y:0} {r.width:0} {r.height:0} {what}"));
        }
        return lines;
    }

    /// <summary>Each active object whose name holds the text: path, world position, playing sound.</summary>
    public static List<string> Scene(string text)
    {
        var lines = new List<string>();
        void Walk(Transform t, string path)
        {
            // An inactive object ends the descent, so its children are never listed even when
            // their names match.
            if (!t.gameObject.activeInHierarchy) return;
            // The path is built before the match test, so a match deep in the tree shows its full
            // path from the root, such as "Ship/Lever".
            path = path.Length == 0 ? t.name : path + "/" + t.name;
            if (t.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var p = t.position;
                var line = FormattableString.Invariant($"{path} ({p.x:0.##}, {p.y:0.##}, {p.z:0.##})");
                // Only playing sources add a bracket; one that is playing but reports no clips
                // shows "-".
                foreach (var a in t.GetComponents<AudioSource>())
                    if (a.isPlaying)
                        line += FormattableString.Invariant($" [{string.Join(" + ", a.PlayingClips.Select(c => c.name).DefaultIfEmpty("-"))} peak {a.LastPeak:0.###}]");
                lines.Add(line);
            }
            foreach (Transform child in t) Walk(child, path);
        }
        foreach (var root in Engine.RootObjects()) Walk(root.transform, "");
        return lines;
    }

    /// <summary>
    /// Missing words raise IndexOutOfRangeException, which Run catches, so a command without its
    /// name returns false.
    /// </summary>
    static string Rest(string[] args, int from) => from < args.Length ? string.Join(" ", args.Skip(from)) : throw new IndexOutOfRangeException("missing argument");
    static Vector3 Vector(string[] args, int i) => new(Float(args, i), Float(args, i + 1), Float(args, i + 2));

    /// <summary>
    /// Matches exactly, with the case checked: the on word gives true, the off word false, and any
    /// other word a FormatException.
    /// </summary>
    static bool OnOff(string word, string on, string off) =>
        word == on || (word == off ? false : throw new FormatException($"expected {on} or {off}"));

    /// <summary>
    /// Parses in the invariant culture, so "1.5" is read the same on every machine and "1,5" always
    /// fails.
    /// </summary>
    static float Float(string[] args, int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
}
