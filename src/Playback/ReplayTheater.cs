using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalReplay.Format;
using Steamworks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalReplay.Playback
{
    /// <summary>
    /// Runs a replay end to end. The feature's entry point - everything lives under
    /// this object so the menu button needs exactly one thing to call.
    ///
    /// Pipeline:
    ///  1. Boot a private listen server over the main menu - no Steam lobby, nobody else can join.
    ///  2. Let the game do its own load: ChangeLevelServerRpc, interior generation, and the ship.
    ///  3. Pull the ship's lever to land on the recorded moon, and pin the dungeon seed and weather
    ///     while it generates so the layout matches the recording.
    ///  4. Once the level is ready, remove the enemies, hide the items and freeze the local player.
    ///  5. The recording drives everything from then on.
    ///  6. Closing restores the seed, the items and the local player, then leaves the session and
    ///     returns to the main menu.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class ReplayTheater : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken theater is the one the menu reaches.
        /// </summary>
        public static ReplayTheater Instance { get; private set; }

        public TheaterState State { get; private set; } = TheaterState.Idle;
        public string Status { get; private set; } = "";
        public string Warning { get; private set; } = "";

        public bool Busy => State != TheaterState.Idle;

        /// <summary>True while the game world behind the theater should stay invisible and silent.</summary>
        public bool SuppressWorld => State == TheaterState.Landing || State == TheaterState.Playing;

        /// <summary>True whenever the screen should show the curtain instead of whatever the game is drawing.</summary>
        public bool Curtain => State == TheaterState.Booting || State == TheaterState.Traveling
            || State == TheaterState.Landing || State == TheaterState.Leaving;

        /// <summary>
        /// Session exists only from the end of Landing until Exit, so checking State alone is not
        /// enough before calling into it.
        /// </summary>
        public bool Playing => State == TheaterState.Playing && Session != null;
        public ReplaySession Session { get; private set; }

        /// <summary>
        /// Runs on the thread pool and is polled each frame by UpdateLoading; a load error surfaces
        /// there through IsFaulted rather than being thrown here.
        /// </summary>
        private Task<ReplayData> _loading;
        private ReplayData _data;
        /// <summary>
        /// Index into StartOfRound.levels; -1 until FindLevel has matched the recording's moon.
        /// </summary>
        private int _targetLevel = -1;

        private bool _levelReady;
        /// <summary>
        /// Set by OnLevelReady to 1.5 s after generation finished; Landing waits for it.
        /// </summary>
        private float _readyAt;
        /// <summary>
        /// Reset by SetState and ForceLeave; every timeout (2, 60, 90, 120 and 20 s) is measured
        /// from it.
        /// </summary>
        private float _stateSince;

        /// <summary>
        /// Snapshot taken just before the seed is pinned; restored after generation, or by Exit if
        /// the replay closes while Traveling or Landing.
        /// </summary>
        private bool _prevOverrideSeed;
        private int _prevSeedNumber;

        /// <summary>The marker set while the session is up (true) for the menu hooks.</summary>
        public static bool ViewerSession;

        /// <summary>
        /// Save slot used during the session, so the player's real save is never touched. It is
        /// deleted before the session starts and again once it ends.
        /// </summary>
        public const string ViewerSaveFile = "LethalReplayViewer";
        /// <summary>
        /// Null outside a session; an empty value is never written back.
        /// </summary>
        private string _savedSaveFileName;

        private string _exitMessage;

        private readonly List<GrabbableObject> _hiddenItems = new List<GrabbableObject>();
        private bool _forcedLeave;

        // Player freezing ---------------------------------------------------

        private bool _frozen;
        private bool _hudHidden;
        private Transform _savedParent;
        private Vector3 _savedLocalPos;
        private Quaternion _savedLocalRot;
        private bool _savedScriptEnabled;
        private bool _savedControllerEnabled;
        private bool _savedDisableMove;
        private bool _savedDisableLook;
        private readonly List<(SkinnedMeshRenderer Renderer, bool Enabled)> _localRenderers
            = new List<(SkinnedMeshRenderer, bool)>();
        private readonly List<InputAction> _disabledActions = new List<InputAction>();

        // the actions that were enabled when the freeze began
        private readonly HashSet<InputAction> _knownActions = new HashSet<InputAction>();
        /// <summary>
        /// Reused each frame so the per-frame freeze doesn't allocate a new list.
        /// </summary>
        private readonly List<InputAction> _scratchActions = new List<InputAction>();

        /// <summary>
        /// Falls back to full volume when the settings aren't loaded yet.
        /// </summary>
        private static float MasterVolume =>
            IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.settings != null
                ? IngamePlayerSettings.Instance.settings.masterVolume : 1f;

        // Lifecycle ---------------------------------------------------------

        private void Awake()
        {
            Instance = this;
            // Re-applies the replay camera just before it renders, after anything else has moved
            // it; OnDestroy unsubscribes so a destroyed theater is never called.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        }

        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
        }

        private void SetState(TheaterState s, string status)
        {
            State = s;
            Status = status;
            // Unscaled time, so the timeouts keep counting even if the game's time scale is 0.
            _stateSince = Time.unscaledTime;
            Plugin.Log.LogInfo($"[Theater] {s}: {status}");
        }

        /// <summary>
        /// Checks whether a replay can start right now: no theater may already be busy, and the game
        /// must be back at the out-of-game main menu (not in-game, and not still mid-start).
        /// The caller shows the returned reason to the player, so every caller refuses in exactly
        /// the same cases.
        /// </summary>
        public static bool CanOpen(out string reason, bool ignoreBusy = false)
        {
            reason = null;
            // UpdateLoading passes ignoreBusy because the theater is itself Busy while loading.
            if (!ignoreBusy && Instance != null && Instance.Busy) { reason = "A replay is already open."; return false; }

            bool inGame = StartOfRound.Instance != null
                          || (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening);
            if (inGame) { reason = "Leave your game: replays are watched from the main menu."; return false; }

            MenuManager menu = FindObjectOfType<MenuManager>();
            GameNetworkManager net = GameNetworkManager.Instance;
            if (net == null || menu == null || menu.isInitScene)
            { reason = "Replays are watched from the main menu."; return false; }

            // still hosting, in a lobby or behind a loading screen: the private session must start
            // on a clean network manager
            if (net.isHostingGame || net.currentLobby != null
                || (menu.loadingScreen != null && menu.loadingScreen.activeSelf))
            { reason = "A game is starting."; return false; }

            return true;
        }

        // Opening -----------------------------------------------------------

        public void Open(string path)
        {
            // A refusal only sets the status; the state stays Idle.
            if (!CanOpen(out string reason)) { Status = reason; return; }

            Warning = "";
            _exitMessage = null;
            _data = null;
            _loading = Task.Run(() => ReplayData.Load(path));
            SetState(TheaterState.Loading, "Loading " + System.IO.Path.GetFileName(path) + "...");
        }

        /// <summary>
        /// Starts a listen server entirely on this machine. The save slot is swapped to a fresh one
        /// for the session so the player's real save isn't loaded into or written by the session.
        /// </summary>
        private void StartPrivateSession()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            MenuManager menu = FindObjectOfType<MenuManager>();
            NetworkManager nm = NetworkManager.Singleton;

            if (net.currentLobby != null) net.LeaveCurrentSteamLobby();
            ResetMoreCompanyPlayerCount();

            // must be set before any network callbacks can run
            ViewerSession = true;
            _savedSaveFileName = net.currentSaveFileName;
            net.currentSaveFileName = ViewerSaveFile;
            // Any failure is ignored; the slot only has to be empty before the session writes to
            // it.
            try { ES3.DeleteFile(ViewerSaveFile); } catch { }

            // Without Steam the transport is bound to loopback, so only this machine can connect.
            if (net.disableSteam)
            {
                var transport = nm.GetComponent<UnityTransport>();
                if (transport != null) transport.ConnectionData.ServerListenAddress = "127.0.0.1";
            }

            // refuse outside connections; the approval callback is bound to the game's own
            // handler through reflection
            net.disallowConnection = true;
            // The handler is non-public; the delegate is bound to this GameNetworkManager
            // instance. If the method isn't found, CreateDelegate throws and Update's handler ends
            // the replay.
            var approval = AccessTools.Method(typeof(GameNetworkManager), "ConnectionApproval");
            nm.ConnectionApprovalCallback = (Action<NetworkManager.ConnectionApprovalRequest,
                NetworkManager.ConnectionApprovalResponse>)Delegate.CreateDelegate(
                typeof(Action<NetworkManager.ConnectionApprovalRequest,
                    NetworkManager.ConnectionApprovalResponse>), net, approval);
            menu.StartHosting();

            // Hosting failed: the callback is detached and the throw reaches Update, whose Exit
            // sees ViewerSession set and goes through Leaving.
            if (!nm.IsListening)
            {
                nm.ConnectionApprovalCallback = null;
                throw new InvalidOperationException(
                    "Couldn't start the replay session (is Steam running?).");
            }

            // With these set, the game treats this as a hosted game with just the local player.
            net.SubscribeToConnectionCallbacks();
            net.isHostingGame = true;
            net.connectedPlayers = 1;
        }

        /// <summary>
        /// Sets MoreCompany's player count back to its configured value (never below its minimum),
        /// in case an earlier lobby changed it.
        /// Reflection because the plugin and its config keys can't be referenced at compile time.
        /// </summary>
        private static void ResetMoreCompanyPlayerCount()
        {
            try
            {
                Type main = AccessTools.TypeByName("MoreCompany.MainClass");
                if (main == null) return;
                var newCount = AccessTools.Field(main, "newPlayerCount");
                var minCount = AccessTools.Field(main, "minPlayerCount");
                ConfigEntry<int> configCount = AccessTools.Field(main, "playerCount")
                    ?.GetValue(null) as ConfigEntry<int>;
                if (newCount == null || configCount == null) return;
                // Falls back to 4 when there is no minimum field; with a configured count of 2 and
                // a floor of 4, the count becomes 4.
                int floor = minCount != null ? (int)minCount.GetValue(null) : 4;
                newCount.SetValue(null, Math.Max(floor, configCount.Value));
            }
            catch (Exception e) { Plugin.Log.LogDebug("MoreCompany player count not reset: " + e.Message); }
        }

        /// <summary>
        /// Three passes, from strictest to loosest: scene and planet name, then planet only, then
        /// scene only. The lowest matching index wins.
        /// </summary>
        private static int FindLevel(ReplayHeader h)
        {
            SelectableLevel[] levels = StartOfRound.Instance.levels;
            for (int i = 0; i < levels.Length; i++)
                if (levels[i] != null && levels[i].sceneName == h.SceneName && levels[i].PlanetName == h.PlanetName) return i;
            for (int i = 0; i < levels.Length; i++)
                if (levels[i] != null && levels[i].PlanetName == h.PlanetName) return i;
            for (int i = 0; i < levels.Length; i++)
                if (levels[i] != null && levels[i].sceneName == h.SceneName) return i;
            return -1;
        }

        // Main loop ---------------------------------------------------------

        private void Update()
        {
            try
            {
                switch (State)
                {
                    case TheaterState.Loading:   UpdateLoading(); break;
                    case TheaterState.Booting:   UpdateBooting(); break;
                    case TheaterState.Traveling: UpdateTraveling(); break;
                    case TheaterState.Landing:   UpdateLanding(); break;
                    case TheaterState.Playing:   UpdatePlaying(); break;
                    case TheaterState.Leaving:   UpdateLeaving(); break;
                }

                // Muted every frame the curtain is up; volume comes back at the start of Playing
                // and in FinishLeaving.
                if (Curtain) AudioListener.volume = 0f;
                // Re-asserted every frame for the whole session, in case something turns it off.
                if (ViewerSession && GameNetworkManager.Instance != null)
                    GameNetworkManager.Instance.disallowConnection = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Replay theater error: " + e);
                _exitMessage = "Error: " + e.Message;
                Status = _exitMessage;
                Exit();
            }
        }

        private void UpdateLoading()
        {
            if (!_loading.IsCompleted) return;

            if (_loading.IsFaulted)
            {
                Exception e = _loading.Exception?.GetBaseException();
                Plugin.Log.LogError("Could not load replay: " + e);
                SetState(TheaterState.Idle, "Could not load replay: " + (e != null ? e.Message : null));
                return;
            }

            _data = _loading.Result;
            _loading = null;

            // The player may have left the menu or started a game while the file was loading.
            if (!CanOpen(out string reason, ignoreBusy: true))
            {
                SetState(TheaterState.Idle, reason);
                return;
            }

            if (_data.Truncated)
                Warning = "The recording was cut off (game closed?); showing what was saved.";

            SetState(TheaterState.Booting, "Starting replay...");
            // The state moves to Booting first, so if hosting throws, Exit doesn't take its early
            // return for Idle.
            StartPrivateSession();
        }

        private void UpdateBooting()
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The ship must be fully loaded with at least the local player, and not mid-route.
            bool ready = round != null && me != null && round.inShipPhase && !round.travellingToNewLevel
                         && round.fullyLoadedPlayers.Count >= 1;

            // Stays at least 2 s in Booting even once ready; after 90 s without readiness the
            // replay fails.
            if (!ready || Time.unscaledTime - _stateSince < 2f)
            {
                if (Time.unscaledTime - _stateSince > 90f)
                    Fail("The replay session didn't start in time.");
                return;
            }

            // The player is frozen as soon as it exists, so it never moves before the recording
            // starts.
            FreezeLocalPlayer(true);

            _targetLevel = FindLevel(_data.Header);
            if (_targetLevel < 0)
            { Fail("This replay is on '" + _data.Header.PlanetName + "', which isn't installed."); return; }

            // Only routes when the ship is elsewhere; either way Traveling goes on to pull the
            // lever. The credits are passed through unchanged, or 0 with no terminal.
            if (round.currentLevelID != _targetLevel)
            {
                Terminal terminal = FindObjectOfType<Terminal>();
                round.ChangeLevelServerRpc(_targetLevel, terminal != null ? terminal.groupCredits : 0);
                SetState(TheaterState.Traveling, "Flying to " + _data.Header.PlanetName + "...");
            }
            else
            {
                SetState(TheaterState.Traveling, "Landing on " + _data.Header.PlanetName + "...");
            }
        }

        private void Fail(string message)
        {
            Plugin.Log.LogWarning("[Theater] " + message);
            _exitMessage = message;
            Exit();
        }

        private void UpdateTraveling()
        {
            StartOfRound round = StartOfRound.Instance;
            // Waits for arrival on the target moon; routing gets 60 s from entering Traveling.
            if (round.travellingToNewLevel || round.currentLevelID != _targetLevel)
            {
                if (Time.unscaledTime - _stateSince > 60f) Fail("Routing timed out.");
                return;
            }

            FreezeLocalPlayer(true);

            // wait a moment after arriving before pinning the recording's values
            if (Time.unscaledTime - _stateSince < 1f) return;

            // Pin weather and dungeon seed while the dungeon generates, and remember how to restore them.
            SelectableLevel level = round.levels[_targetLevel];
            // Values below -1 leave the level's current weather in place.
            if (_data.Header.Weather >= -1) level.currentWeather = (LevelWeatherType)_data.Header.Weather;

            _prevOverrideSeed = round.overrideRandomSeed;
            _prevSeedNumber = round.overrideSeedNumber;
            round.overrideRandomSeed = true;
            round.overrideSeedNumber = _data.Header.Seed;

            _levelReady = false;
            StartMatchLever lever = FindObjectOfType<StartMatchLever>();
            // A Fail here or below runs while still in Traveling, so Exit restores the seed that
            // was just pinned.
            if (lever == null)
            { Fail("Couldn't find the ship lever."); return; }

            // The animation is what sets leverHasBeenPulled; if it stays unset the landing can't
            // start.
            lever.LeverAnimation();
            if (!lever.leverHasBeenPulled)
            { Fail("The ship couldn't land."); return; }
            lever.PullLever();
            SetState(TheaterState.Landing, "Landing on " + _data.Header.PlanetName + "...");
        }

        /// <summary>Called once the dungeon has been generated.</summary>
        public void OnLevelReady()
        {
            // Only the first call during Landing counts; later or stray calls are ignored.
            if (State != TheaterState.Landing || _levelReady) return;
            _levelReady = true;
            _readyAt = Time.unscaledTime + 1.5f;
        }

        private void UpdateLanding()
        {
            StartOfRound round = StartOfRound.Instance;

            // The player is kept frozen while waiting; Landing gets 120 s from the lever pull.
            if (!_levelReady || Time.unscaledTime < _readyAt)
            {
                if (Time.unscaledTime - _stateSince > 120f) { Fail("Landing timed out."); return; }
                FreezeLocalPlayer(true);
                return;
            }

            // generation is done; let the world go back to normal
            round.overrideRandomSeed = _prevOverrideSeed;
            round.overrideSeedNumber = _prevSeedNumber;

            string generatedInterior = "";
            try
            {
                // Any break in this chain leaves the name empty; the mismatch warning only applies
                // when the recording names an interior.
                generatedInterior = RoundManager.Instance.dungeonGenerator?.Generator?.DungeonFlow?.name ?? "";
            }
            catch { }
            if (!string.IsNullOrEmpty(_data.Header.InteriorName) && generatedInterior != _data.Header.InteriorName)
                Warning = "Interior is '" + generatedInterior + "' but the replay was recorded in '"
                          + _data.Header.InteriorName + "'. A mod probably changes interior selection - indoor footage won't line up.";

            // Enemies and items are cleared before the session begins, so only the recording
            // populates the level.
            ClearWorld();
            FreezeLocalPlayer(true);

            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.HideHUD(true);
                _hudHidden = true;
            }

            Session = new ReplaySession(_data);
            Session.Begin();
            // Only shown when no earlier warning is set, so the interior mismatch message takes
            // priority.
            if (Session.MatchedDoors == 0 && _data.Triggers.Count > 0 && string.IsNullOrEmpty(Warning))
                Warning = "No doors matched the recording - the interior may differ.";
            if (round.speakerAudioSource != null) round.speakerAudioSource.Stop();
            AudioListener.volume = MasterVolume;
            SetState(TheaterState.Playing, "Watching " + System.IO.Path.GetFileName(_data.FilePath));
        }

        private void UpdatePlaying()
        {
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Leaving the moon or losing the local player ends the replay.
            if (StartOfRound.Instance == null || me == null || StartOfRound.Instance.inShipPhase)
            { Exit(); return; }

            // re-assert the freeze before the session updates this frame
            FreezeLocalPlayer(true);
            Session.Update();
        }

        /// <summary>Last in the frame: the game's own camera LateUpdate has run by now, so overriding it is safe.</summary>
        private void LateUpdate()
        {
            if (!Playing) return;
            Session.LateUpdate();
            Session.ApplyCamera();

            bool cursorFree = Session.CursorFree;
            Cursor.lockState = cursorFree ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = cursorFree;
        }

        private void OnBeginCameraRendering(ScriptableRenderContext ctx, Camera cam)
        {
            // Only the session's own camera is overridden; other cameras render as usual.
            if (Playing && cam == Session.Camera) Session.ApplyCamera();
        }

        // World management --------------------------------------------------

        /// <summary>
        /// Removes every enemy from the level, then hides every grabbable item. The hidden items
        /// are shown again when the replay closes.
        /// </summary>
        private void ClearWorld()
        {
            foreach (EnemyAI e in Object.FindObjectsOfType<EnemyAI>())
            {
                try
                {
                    NetworkObject no = e.GetComponent<NetworkObject>();
                    // Spawned enemies go through Netcode despawn; anything unspawned is destroyed
                    // directly. A failure on one enemy doesn't stop the rest.
                    if (no != null && no.IsSpawned) no.Despawn();
                    else Object.Destroy(e.gameObject);
                }
                catch { }
            }

            _hiddenItems.Clear();
            foreach (GrabbableObject g in Object.FindObjectsOfType<GrabbableObject>())
            {
                // Only items whose meshes were actually hidden are recorded to be shown again.
                try { g.EnableItemMeshes(false); _hiddenItems.Add(g); }
                catch { }
            }
        }

        /// <summary>
        /// Called every frame while frozen. The first call takes a snapshot, later calls only
        /// re-apply it, and unfreezing restores the snapshot once.
        /// </summary>
        private void FreezeLocalPlayer(bool frozen)
        {
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

            if (frozen)
            {
                if (me == null) return;

                // The snapshot is taken once per freeze, so later frames can't overwrite the
                // values to restore with frozen ones.
                if (!_frozen)
                {
                    _frozen = true;
                    Transform t = me.transform;
                    _savedParent = t.parent;
                    _savedLocalPos = t.localPosition;
                    _savedLocalRot = t.localRotation;
                    _savedScriptEnabled = me.enabled;
                    _savedControllerEnabled = me.thisController != null && me.thisController.enabled;
                    _savedDisableMove = me.disableMoveInput;
                    _savedDisableLook = me.disableLookInput;

                    // only the actions that are listening right now are enabled again on exit
                    _disabledActions.Clear();
                    _knownActions.Clear();
                    _scratchActions.Clear();
                    InputSystem.ListEnabledActions(_scratchActions);
                    _disabledActions.AddRange(_scratchActions);
                    foreach (InputAction a in _scratchActions) _knownActions.Add(a);

                    // hide the local body; the player object itself stays where it is for the session
                    _localRenderers.Clear();
                    foreach (SkinnedMeshRenderer smr in me.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        _localRenderers.Add((smr, smr.enabled));
                        smr.enabled = false;
                    }

                    me.disableMoveInput = true;
                    me.disableLookInput = true;
                    if (me.thisController != null) me.thisController.enabled = false;
                    me.enabled = false;
                }

                if (me.cursorTip != null && me.cursorTip.text.Length > 0) me.cursorTip.text = "";
                if (me.cursorIcon != null && me.cursorIcon.enabled) me.cursorIcon.enabled = false;
                if (HUDManager.Instance != null && HUDManager.Instance.holdInteractionCanvasGroup != null)
                    HUDManager.Instance.holdInteractionCanvasGroup.alpha = 0f;

                _scratchActions.Clear();
                InputSystem.ListEnabledActions(_scratchActions);
                // Actions enabled after the snapshot are disabled again every frame, but they
                // aren't added to _disabledActions, so unfreezing doesn't re-enable them.
                foreach (InputAction a in _scratchActions) a.Disable();

                // belt and braces: even with the script disabled, something else may move the player; snap it back
                Transform tf = me.transform;
                // A squared distance of 0.0001 is 1 cm of drift; a rotation change alone doesn't
                // trigger the snap.
                if (tf.parent != _savedParent || (tf.localPosition - _savedLocalPos).sqrMagnitude > 0.0001f)
                {
                    tf.SetParent(_savedParent, false);
                    tf.localPosition = _savedLocalPos;
                    tf.localRotation = _savedLocalRot;
                }
            }
            else
            {
                // A no-op when not frozen, so Exit can call this unconditionally.
                if (!_frozen) return;
                _frozen = false;

                foreach (InputAction a in _disabledActions)
                {
                    // One action that fails to enable doesn't stop the others.
                    try { a.Enable(); } catch { }
                }
                _disabledActions.Clear();

                if (me != null)
                {
                    Transform tf = me.transform;
                    tf.SetParent(_savedParent, false);
                    tf.localPosition = _savedLocalPos;
                    tf.localRotation = _savedLocalRot;
                    if (me.thisController != null) me.thisController.enabled = _savedControllerEnabled;
                    me.enabled = _savedScriptEnabled;
                    me.disableMoveInput = _savedDisableMove;
                    me.disableLookInput = _savedDisableLook;
                }

                foreach (var entry in _localRenderers)
                {
                    SkinnedMeshRenderer smr = entry.Renderer;
                    // Renderers destroyed during the session compare equal to null and are
                    // skipped.
                    if (smr != null) smr.enabled = entry.Enabled;
                }
                _localRenderers.Clear();
            }
        }

        // Exiting -----------------------------------------------------------

        public void Exit()
        {
            // Exit can be reached from several places in one frame; once Idle or Leaving, further
            // calls do nothing.
            if (State == TheaterState.Idle || State == TheaterState.Leaving) return;

            // the state has to move on even if part of the local cleanup throws
            try
            {
                try { Session?.End(); }
                catch (Exception e) { Plugin.Log.LogWarning("Error closing replay: " + e.Message); }
                Session = null;

                StartOfRound round = StartOfRound.Instance;
                if (round != null)
                {
                    // The seed is only overridden from the end of Traveling through the end of
                    // Landing.
                    if (State == TheaterState.Landing || State == TheaterState.Traveling)
                    {
                        round.overrideRandomSeed = _prevOverrideSeed;
                        round.overrideSeedNumber = _prevSeedNumber;
                    }
                }

                foreach (GrabbableObject g in _hiddenItems)
                {
                    // Items destroyed during the session are skipped.
                    if (g == null) continue;
                    try { g.EnableItemMeshes(true); } catch { }
                }
                _hiddenItems.Clear();

                FreezeLocalPlayer(false);
                if (_hudHidden && HUDManager.Instance != null) HUDManager.Instance.HideHUD(false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Error cleaning up replay: " + e);
            }
            finally
            {
                _hudHidden = false;
                _data = null;
                _loading = null;
                // Without a session there is nothing to tear down, so the state goes straight to
                // Idle.
                if (!ViewerSession) SetState(TheaterState.Idle, _exitMessage ?? Status);
                else
                {
                    // through the main menu, which owns disconnecting and unloading the ship scene
                    SetState(TheaterState.Leaving, "Returning to the main menu...");
                    _forcedLeave = false;
                    LeaveSession();
                }
            }
        }

        /// <summary>
        /// Leaves the session through GameNetworkManager.Disconnect, like the game's own
        /// 'Leave Game' button, so the game tears down the ship scene itself. Without a ship scene
        /// the menu's loading screen is cleared and the network manager shut down directly.
        /// </summary>
        private void LeaveSession()
        {
            try
            {
                // With the ship scene up, the game's own Disconnect unloads it; otherwise the
                // menu's loading screen is cleared and the network manager stopped by hand.
                if (StartOfRound.Instance != null && GameNetworkManager.Instance != null)
                {
                    GameNetworkManager.Instance.Disconnect();
                }
                else
                {
                    MenuManager menu = FindObjectOfType<MenuManager>();
                    if (menu != null) { menu.StopAllCoroutines(); menu.SetLoadingScreen(false, RoomEnter.Error, ""); }
                    NetworkManager nm = NetworkManager.Singleton;
                    if (nm != null && nm.IsListening) nm.Shutdown();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Disconnect failed, forcing it: " + e.Message);
                ForceLeave();
            }
        }

        /// <summary>
        /// Escape hatch for when Disconnect doesn't land the menu: stop the network manager, clear
        /// the disconnecting flag and load the main menu scene straight through.
        /// </summary>
        private void ForceLeave()
        {
            _forcedLeave = true;
            // Restarts the Leaving timeout, so a forced leave that still doesn't land is retried
            // 20 s later.
            _stateSince = Time.unscaledTime;
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm != null) { if (nm.IsListening || nm.IsServer) nm.Shutdown(); }
            }
            catch { }
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.isDisconnecting = false;
            // The main menu is only loaded when the ship scene is still present.
            if (StartOfRound.Instance != null) SceneManager.LoadScene("MainMenu");
        }

        /// <summary>
        /// Finishing needs both the ship scene gone with the main menu back AND the network manager
        /// shut down. If that doesn't happen in time, leaving is forced.
        /// </summary>
        private void UpdateLeaving()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // A missing network manager counts as shut down.
            bool netReady = nm == null || (!nm.IsListening && !nm.ShutdownInProgress);
            bool menuBack = StartOfRound.Instance == null && FindObjectOfType<MenuManager>() != null;
            if (menuBack && netReady) { FinishLeaving(); return; }

            // Twenty seconds after entering Leaving, or after the last forced attempt, leaving is
            // forced again.
            if (Time.unscaledTime - _stateSince > 20f) ForceLeave();
        }

        /// <summary>
        /// Restores the save file name and the network flags the session changed, deletes the
        /// session's save and hands volume and cursor back to the menu.
        /// </summary>
        private void FinishLeaving()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            if (net != null)
            {
                // Only written back when a name was saved when the session started.
                if (!string.IsNullOrEmpty(_savedSaveFileName)) net.currentSaveFileName = _savedSaveFileName;
                net.disallowConnection = false;
                net.isHostingGame = false;
            }

            // The session's save is deleted again, so nothing from the replay is kept.
            try { ES3.DeleteFile(ViewerSaveFile); } catch { }

            // Cleared only after the network flags are restored, so Update stops re-asserting
            // disallowConnection from this frame on.
            ViewerSession = false;
            _savedSaveFileName = null;
            AudioListener.volume = MasterVolume;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The exit message becomes the final status and is then cleared for the next replay.
            SetState(TheaterState.Idle, _exitMessage ?? "");
            _exitMessage = null;
        }
    }
}
