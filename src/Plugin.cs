/*
 * Sets up the mod when BepInEx loads it. Awake binds every setting into a static ConfigEntry
 * field, applies all Harmony patches in the assembly, and puts the recorder, theater and UI
 * components on one persistent GameObject. Other classes read these static fields directly.
 * ReplayDirectory turns the folder setting into a real directory, creating it if needed, each time
 * it is read.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalReplay.Playback;
using LethalReplay.Recording;
using LethalReplay.UI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalReplay;

/// <summary>
/// Guid is both the BepInEx plugin id and the Harmony instance id. The two soft dependencies only
/// order loading after those mods when they are present; the plugin still loads without them.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lethalreplay.replaymod";
    public const string Name = "LethalReplay";
    public const string Version = "0.4.4";

    /// <summary>
    /// Both are null until Awake runs.
    /// </summary>
    internal static ManualLogSource Log;
    internal static Plugin Instance;

    // recording
    internal static ConfigEntry<bool> AutoRecord;
    /// <summary>
    /// The AcceptableValueRange on this entry limits it to 5 to 60 snapshots per second.
    /// </summary>
    internal static ConfigEntry<int> TickRate;
    internal static ConfigEntry<bool> RecordVoice;
    internal static ConfigEntry<bool> RecordOwnMic;
    internal static ConfigEntry<bool> RecordMirage;
    internal static ConfigEntry<bool> RecordSounds;
    /// <summary>
    /// The AcceptableValueList limits this entry to the four listed rates.
    /// </summary>
    internal static ConfigEntry<int> VoiceSampleRate;
    internal static ConfigEntry<string> ReplayFolder;
    internal static ConfigEntry<bool> ShowRecordingIndicator;

    // theater
    internal static ConfigEntry<bool> HearDeadPlayers;
    internal static ConfigEntry<float> NightVision;
    internal static ConfigEntry<bool> NightVisionOutside;
    internal static ConfigEntry<bool> ShowNames;
    internal static ConfigEntry<bool> HideUiOnStart;
    internal static ConfigEntry<float> VoiceVolume;
    internal static ConfigEntry<float> SoundVolume;
    internal static ConfigEntry<float> CameraSpeed;
    internal static ConfigEntry<float> MouseSensitivity;

    // keys
    internal static ConfigEntry<Key> MenuKey;
    internal static ConfigEntry<Key> ToggleRecordKey;
    internal static ConfigEntry<Key> CursorKey;

    /// <summary>
    /// The folder replays live in: the configured one, or <c>Application.persistentDataPath/Replays</c> when
    /// none is set. It is created if it does not exist yet.
    /// </summary>
    internal static string ReplayDirectory
    {
        get
        {
            // A null, empty or whitespace-only setting falls back to the default. For example, "
            // " resolves to persistentDataPath/Replays.
            string folder = ReplayFolder.Value;
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Application.persistentDataPath, "Replays");

            // CreateDirectory does nothing if the folder already exists, so calling it on every
            // read costs little and guarantees callers get a folder that exists.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    void Awake()
    {
        // These are set first, so they are in place before the patches and components below exist.
        Instance = this;
        Log = Logger;

        // Config.Bind returns the value already stored in the config file when there is one, and
        // the default shown here otherwise.
        AutoRecord = Config.Bind("Recording", "AutoRecord", true,
            "Start recording automatically every time the ship lands on a moon.");
        TickRate = Config.Bind("Recording", "TickRate", 20,
            new ConfigDescription("Snapshots per second. Higher = smoother replays and bigger files.",
                new AcceptableValueRange<int>(5, 60)));
        RecordVoice = Config.Bind("Recording", "RecordVoice", true,
            "Record other players' voice chat (positional, per player).");
        RecordOwnMic = Config.Bind("Recording", "RecordOwnMic", true,
            "Also record your own microphone while you are transmitting.");
        RecordMirage = Config.Bind("Recording", "RecordMirage", true,
            "Record voices played back by Mirage mimics (masked enemies etc.) when Mirage is installed.");
        RecordSounds = Config.Bind("Recording", "RecordSounds", true,
            "Record sound effects (footsteps, items, doors, enemies, the ship...).");
        VoiceSampleRate = Config.Bind("Recording", "VoiceSampleRate", 24000,
            new ConfigDescription("Sample rate voice is stored at. 16000 is phone quality, 48000 is full quality.",
                new AcceptableValueList<int>(16000, 24000, 32000, 48000)));
        ReplayFolder = Config.Bind("Recording", "ReplayFolder", "",
            "Folder replays are saved to. Empty = <game save folder>/Replays (shared by all mod profiles).");
        ShowRecordingIndicator =
            Config.Bind("Recording", "ShowRecordingIndicator", true, "Show a small REC indicator while recording.");

        // The range allows 0 to 10, where 0 turns night vision off.
        NightVision = Config.Bind("Theater", "NightVisionStrength", 1f,
            new ConfigDescription("Brightness of the replay camera's night vision. 0 = off, 1 = the game's own, " +
                                  "higher = brighter. Change it while watching with [ and ] (N toggles).",
                new AcceptableValueRange<float>(0f, 10f)));
        HideUiOnStart = Config.Bind("Theater", "HideUiOnStart", false,
            "Start every replay with the interface hidden (press H to show it).");
        ShowNames = Config.Bind("Theater", "ShowPlayerNames", true,
            "Show player names above their heads while watching (toggle with T).");
        NightVisionOutside = Config.Bind("Theater", "NightVisionOutside", false,
            "Also use night vision outside (the game only uses it indoors). Handy for night-time replays.");
        HearDeadPlayers = Config.Bind("Theater", "HearDeadPlayers", false,
            "Play the voices of dead (spectating) players during replays.");
        VoiceVolume = Config.Bind("Theater", "VoiceVolume", 1f, new ConfigDescription("Volume of recorded voices.",
            new AcceptableValueRange<float>(0f, 3f)));
        SoundVolume = Config.Bind("Theater", "SoundVolume", 1f,
            new ConfigDescription("Volume of recorded sound effects.", new AcceptableValueRange<float>(0f, 3f)));
        CameraSpeed = Config.Bind("Theater", "CameraSpeed", 8f,
            "Free camera speed in meters per second (hold Shift for x4, Ctrl for x0.25).");
        CursorKey = Config.Bind("Keys", "ShowCursor", Key.LeftAlt,
            "While watching: show the mouse cursor to use the controls (press again to go back to mouse-look).");
        // Unlike the volume settings, this entry has no range limit.
        MouseSensitivity = Config.Bind("Theater", "MouseSensitivity", 0.12f, "Free camera mouse sensitivity.");

        MenuKey = Config.Bind("Keys", "ReplayMenu", Key.F8,
            "Opens the replay browser (main menu) / hides the controls while watching.");
        ToggleRecordKey = Config.Bind("Keys", "ToggleRecording", Key.F9, "Start / stop recording manually.");

        // PatchAll applies every [HarmonyPatch] class in this assembly, including the nested
        // classes in Patches.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        // HideAndDontSave keeps the host out of the hierarchy and out of scene saves.
        // DontDestroyOnLoad keeps it alive across scene loads, so the recorder, theater and UI
        // outlive the menus and levels they work in. AddComponent runs each component's Awake
        // immediately, in the order listed.
        var host = new GameObject(Name) { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(host);
        host.AddComponent<ReplayRecorder>();
        host.AddComponent<ReplayTheater>();
        host.AddComponent<ReplayUI>();

        // Reading ReplayDirectory here also creates the replays folder at startup.
        Log.LogInfo($"{Name} {Version} loaded. Replays folder: {ReplayDirectory}");
    }
}
