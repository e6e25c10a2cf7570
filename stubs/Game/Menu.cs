// Stand-in for the game's main menu and session classes (MenuManager, GameNetworkManager, IngamePlayerSettings,
// QuickMenuManager), the scenes it registers with the engine stand-in, and Easy Save 3's file calls (ES3).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Steamworks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>Every visible change the game stand-in makes is told through here, as one `[game]` line.</summary>
public static class GameLog
{
    public static void Write(string message) => Engine.Log?.Invoke("[game] " + message);
}

/// <summary>The game's scenes, registered with the engine stand-in.</summary>
public static class GameScenes
{
    public static void Register()
    {
        GameAssets.Ensure();
        Engine.RegisterScene("MainMenu", BuildMainMenu);
        Engine.RegisterScene(ShipScene.Name, ShipScene.Build);
    }

    private static void BuildMainMenu()
    {
        // The managers and settings live on across scene loads, so only the first menu creates them.
        if (NetworkManager.Singleton == null)
        {
            var net = new GameObject("NetworkManager");
            net.AddComponent<UnityTransport>();
            net.AddComponent<NetworkManager>();
            Object.DontDestroyOnLoad(net);
        }
        if (GameNetworkManager.Instance == null)
        {
            var game = new GameObject("GameNetworkManager");
            game.AddComponent<GameNetworkManager>();
            Object.DontDestroyOnLoad(game);
        }

        if (IngamePlayerSettings.Instance == null)
        {
            var settings = new GameObject("IngamePlayerSettings");
            settings.AddComponent<IngamePlayerSettings>();
            Object.DontDestroyOnLoad(settings);
        }

        var menuObject = new GameObject("MenuManager");
        var loading = new GameObject("LoadingScreen");
        loading.transform.SetParent(menuObject.transform, false);
        loading.SetActive(false);
        var menu = menuObject.AddComponent<MenuManager>();
        menu.loadingScreen = loading;
        menu.isInitScene = false;
    }
}

public class MenuManager : MonoBehaviour
{
    public GameObject loadingScreen;
    public bool isInitScene;
    /// <summary>The message the menu shows after a failed start or join; empty when none.</summary>
    public string menuNotification = "";

    private void Start()
    {
        // Reaching the menu ends a disconnect.
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.isDisconnecting = false;
        GameLog.Write("main menu");
    }

    public void SetLoadingScreen(bool isLoading, RoomEnter result = RoomEnter.Error, string overrideMessage = "")
    {
        if (loadingScreen != null && loadingScreen.activeSelf != isLoading)
        {
            loadingScreen.SetActive(isLoading);
            GameLog.Write(isLoading ? "loading screen shown" : "loading screen hidden");
        }
        if (!isLoading && !string.IsNullOrEmpty(overrideMessage) && overrideMessage != menuNotification)
        {
            menuNotification = overrideMessage;
            GameLog.Write($"menu message ({result}): {overrideMessage}");
        }
    }

    public void StartHosting()
    {
        var game = GameNetworkManager.Instance;
        var net = NetworkManager.Singleton;
        if (game == null || net == null)
        {
            GameLog.Write("hosting failed: no network manager");
            return;
        }

        // The game answers joins itself unless someone else (the replay theater) already set the callback.
        if (net.ConnectionApprovalCallback == null) net.ConnectionApprovalCallback = game.ConnectionApproval;
        if (!net.StartHost())
        {
            SetLoadingScreen(false, RoomEnter.Error, "Could not start hosting.");
            return;
        }

        game.SubscribeToConnectionCallbacks();
        game.isHostingGame = true;
        game.connectedPlayers = 1;
        SceneManager.LoadScene(ShipScene.Name);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;
    public Steamworks.Data.Lobby? currentLobby;
    /// <summary>No Steam here: sessions are LAN ones.</summary>
    public bool disableSteam = true;
    public bool disallowConnection;
    public bool isDisconnecting;
    public bool isHostingGame;
    public int connectedPlayers;
    public int maxAllowedPlayers = 4;
    public int gameVersionNum = 1;
    public string username = "Host";
    public string currentSaveFileName = "SaveFile1";
    public const string GeneralSaveFile = "GeneralSaveData";

    private bool _subscribed;

    private void Awake()
    {
        Instance = this;
    }

    public void SubscribeToConnectionCallbacks()
    {
        var net = NetworkManager.Singleton;
        if (_subscribed || net == null) return;
        _subscribed = true;
        net.OnClientConnectedCallback += id =>
        {
            if (id != net.LocalClientId) connectedPlayers++;
        };
        net.OnClientDisconnectCallback += id =>
        {
            if (id != net.LocalClientId && connectedPlayers > 1) connectedPlayers--;
        };
    }

    /// <summary>The host's answer to a client asking to join: yes while a slot is free and joining is open.</summary>
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request,
                                   NetworkManager.ConnectionApprovalResponse response)
    {
        var net = NetworkManager.Singleton;
        string reason = null;
        // The host's own client always gets in.
        if (net == null || request.ClientNetworkId != net.LocalClientId)
        {
            int slots = StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null
                ? StartOfRound.Instance.allPlayerScripts.Length : maxAllowedPlayers;
            if (disallowConnection || isDisconnecting) reason = "The host is not accepting connections.";
            else if (connectedPlayers >= Math.Min(slots, maxAllowedPlayers)) reason = "Lobby is full!";
            else if (StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase) reason = "Game has already started!";
        }

        response.Approved = reason == null;
        response.CreatePlayerObject = false;
        response.Pending = false;
        response.Reason = reason ?? "";
    }

    public void LeaveCurrentSteamLobby()
    {
        if (currentLobby == null) return;
        currentLobby = null;
        GameLog.Write("left the lobby");
    }

    /// <summary>The game's "Leave Game": saved, network shut down, back to the main menu.</summary>
    public void Disconnect()
    {
        if (isDisconnecting) return;
        isDisconnecting = true;
        SaveGame();
        LeaveCurrentSteamLobby();
        var net = NetworkManager.Singleton;
        if (net != null && net.IsListening) net.Shutdown();
        isHostingGame = false;
        connectedPlayers = 0;
        localPlayerController = null;
        GameLog.Write("disconnected");
        SceneManager.LoadScene("MainMenu");
    }

    public void SaveGame()
    {
        if (!isHostingGame || StartOfRound.Instance == null) return;
        SaveGameValues();
        SaveItemsInShip();
        SaveLocalPlayerValues();
        GameLog.Write("save written: " + currentSaveFileName);
    }

    public void SaveGameValues()
    {
        var round = StartOfRound.Instance;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, currentSaveFileName);
        if (round != null) ES3.Save("CurrentPlanetID", round.currentLevelID, currentSaveFileName);
    }

    public void SaveItemsInShip()
    {
        var names = FindObjectsOfType<GrabbableObject>()
            .Where(g => g.isInShipRoom && g.itemProperties != null)
            .Select(g => g.itemProperties.itemName).ToArray();
        ES3.Save("ShipItems", string.Join("|", names), currentSaveFileName);
    }

    public void SaveLocalPlayerValues()
    {
        if (localPlayerController == null) return;
        ES3.Save("PlayerName", localPlayerController.playerUsername, GeneralSaveFile);
        ES3.Save("PlayerSuit", localPlayerController.currentSuitID, GeneralSaveFile);
    }

    public void ResetSavedGameValues()
    {
        ES3.DeleteFile(currentSaveFileName);
    }

    /// <summary>Items that cannot be sold are taken away and their price is given back as credits.</summary>
    public void ConvertUnsellableItemsToCredits()
    {
        var terminal = FindObjectOfType<Terminal>();
        if (terminal == null) return;
        int credits = 0;
        foreach (var g in FindObjectsOfType<GrabbableObject>())
        {
            if (g.itemProperties == null || g.itemProperties.isScrap) continue;
            credits += g.itemProperties.creditsWorth;
            Destroy(g.gameObject);
        }
        if (credits == 0) return;
        terminal.groupCredits += credits;
        GameLog.Write($"unsellable items converted to {credits} credits");
    }
}

/// <summary>The player's settings and input actions; the actions fire on their keys while enabled.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    public Settings settings = new Settings();
    public InputAction jumpAction;
    public InputAction interactAction;
    public InputAction crouchAction;
    private readonly List<(InputAction Action, Key Key)> _bindings = new List<(InputAction, Key)>();

    [Serializable]
    public class Settings
    {
        public float masterVolume = 1f;
        public bool pushToTalk;
        public Key pushToTalkKey = Key.T;
    }

    private void Awake()
    {
        Instance = this;
        jumpAction = Bind("Jump", Key.Space);
        interactAction = Bind("Interact", Key.E);
        crouchAction = Bind("Crouch", Key.LeftCtrl);
    }

    private InputAction Bind(string name, Key key)
    {
        var action = new InputAction(name);
        action.Enable();
        _bindings.Add((action, key));
        return action;
    }

    private void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null) return;
        foreach (var (action, key) in _bindings)
            if (keyboard[key].wasPressedThisFrame) action.Perform();
    }

    private void OnDestroy()
    {
        foreach (var (action, _) in _bindings) action.Disable();
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

/// <summary>Easy Save 3's file calls: one key=value file per save name under Application.persistentDataPath.</summary>
public static class ES3
{
    private static string PathOf(string filePath) => Path.Combine(Application.persistentDataPath, filePath);

    /// <summary>
    /// Each call reads the whole file, sets one key and rewrites every line, with the key and value
    /// percent-escaped so an '=' or a line break inside them survives. The value is stored as its
    /// invariant-culture string, unlike Easy Save 3, which serializes values to JSON.
    /// </summary>
    public static void Save<T>(string key, T value, string filePath)
    {
        var data = Read(filePath);
        data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        string path = PathOf(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, data.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
    }

    /// <summary>
    /// A missing file or key gives defaultValue. Only types that Convert.ChangeType can build from
    /// a string come back, so loading a saved array or custom class throws here, while Easy Save 3
    /// reads such values back from its JSON.
    /// </summary>
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        if (!Read(filePath).TryGetValue(key, out string text)) return defaultValue;
        return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Besides deleting the file, this stub writes a game log line, which Easy Save 3 does not. A
    /// file that does not exist is left alone.
    /// </summary>
    public static void DeleteFile(string filePath)
    {
        string path = PathOf(filePath);
        if (!File.Exists(path)) return;
        File.Delete(path);
        GameLog.Write("save deleted: " + filePath);
    }

    private static Dictionary<string, string> Read(string filePath)
    {
        var data = new Dictionary<string, string>();
        string path = PathOf(filePath);
        if (!File.Exists(path)) return data;
        foreach (string line in File.ReadAllLines(path))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) data[Uri.UnescapeDataString(line.Substring(0, eq))] = Uri.UnescapeDataString(line.Substring(eq + 1));
        }
        return data;
    }
}
