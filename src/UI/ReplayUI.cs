/*
 * Draws the mod's whole on-screen interface and turns key presses and clicks into replay and
 * recording actions. Update reads the keyboard and flips the browser, the hidden HUD and some
 * playback options. LateUpdate then redraws everything through one UiKit between Begin and End.
 * What is drawn depends on state: a full-screen curtain while the theater shows one, the playback
 * bar and nameplates while a session plays, the replay browser when open, or a menu button on the
 * main menu. The two per-frame methods share _browserOpen, _hideHud, _hiddenAt and _wasPlaying, so
 * a flag set in Update is drawn in the same frame's LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using LethalReplay.Format;
using LethalReplay.Playback;
using LethalReplay.Recording;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LethalReplay.UI
{
    /// <summary>
    /// Everything the player sees and presses: the replay browser, the recording indicator
    /// and the playback controls.
    ///
    /// It runs after every gameplay Update (default execution order 32100) so the cursor
    /// choices it makes stick instead of being overwritten.
    /// </summary>
    [DefaultExecutionOrder(32100)]
    internal sealed class ReplayUI : MonoBehaviour
    {
        // ---- state ----
        private readonly UiKit _ui = new UiKit();

        /// <summary>
        /// Changed only through SetBrowser, so that look input and the cursor are restored along
        /// with it.
        /// </summary>
        private bool _browserOpen;
        private bool _hideHud;
        /// <summary>
        /// Starts far in the past so that Time.unscaledTime - _hiddenAt is at least 100, well over
        /// the 3-second hint window, and the "interface hidden" hint never shows at startup.
        /// </summary>
        private float _hiddenAt = -100f;
        /// <summary>
        /// Whether a session was playing in the previous Draw; a false here with a live session
        /// marks the first frame of playback.
        /// </summary>
        private bool _wasPlaying;
        private bool _showHelp = true;

        /// <summary>
        /// Rebuilt by Refresh; each entry holds the file path, its parsed metadata and the file
        /// size in bytes.
        /// </summary>
        private List<(string path, ReplayMeta meta, long bytes)> _replays = new();
        /// <summary>
        /// Index of the first visible browser row, clamped every browser frame to the range 0 to
        /// maxScroll.
        /// </summary>
        private int _scrollIndex;
        /// <summary>
        /// Path armed for deletion by a first click; a second click on the same row before
        /// _confirmUntil deletes it.
        /// </summary>
        private string _confirmDelete;
        private float _confirmUntil;

        /// <summary>
        /// True only when this class disabled the player's look input itself, so closing the
        /// browser never re-enables a freeze that something else set.
        /// </summary>
        private bool _frozeLook;
        /// <summary>
        /// Passed by ref to the timeline slider, so a drag carries on across frames.
        /// </summary>
        private bool _draggingTimeline;

        /// <summary>
        /// Both singletons may be null, which is why every use below checks first or uses ?.
        /// operators.
        /// </summary>
        private ReplayTheater Theater => ReplayTheater.Instance;
        private ReplayRecorder Recorder => ReplayRecorder.Instance;

        /// <summary>
        /// Gives "#RRGGBB" with no alpha, for use inside TextMeshPro &lt;color&gt; rich-text tags.
        /// </summary>
        private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        // ------------------------------------------------------------------ input

        private void Update()
        {
            var keyboard = Keyboard.current;
            // With no keyboard device nothing is handled, including the Escape and menu keys.
            if (keyboard == null)
            {
                return;
            }

            // The menu key has two meanings. During playback it hides or shows the HUD. Otherwise
            // it toggles the browser, but it opens the browser only on the main menu or while a
            // round exists, and it can always close one that is open.
            if (keyboard[Plugin.MenuKey.Value].wasPressedThisFrame)
            {
                if (Theater != null && Theater.Playing)
                {
                    SetHidden(!_hideHud);
                }
                else if (_browserOpen || AtMainMenu || StartOfRound.Instance != null)
                {
                    SetBrowser(!_browserOpen);
                }
            }

            if (Theater != null && Theater.Playing)
            {
                // Playback and the browser never show together, so an open browser is shut on
                // every playing frame.
                if (_browserOpen)
                {
                    SetBrowser(false);
                }

                // H does the same as the menu key does during playback; both call SetHidden, so
                // the hint timer restarts on each hide.
                if (keyboard.hKey.wasPressedThisFrame)
                {
                    SetHidden(!_hideHud);
                }

                if (keyboard.f1Key.wasPressedThisFrame)
                {
                    _showHelp = !_showHelp;
                }

                // Writes the config value directly; the NAMES toggle in DrawPlayback reads and
                // writes the same setting.
                if (keyboard.tKey.wasPressedThisFrame)
                {
                    Plugin.ShowNames.Value = !Plugin.ShowNames.Value;
                }
            }

            if (_browserOpen)
            {
                // Held every frame, because the game takes the cursor back whenever it can.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                // Escape closes the browser whether or not playback is running.
                if (keyboard.escapeKey.wasPressedThisFrame)
                {
                    SetBrowser(false);
                }
            }
        }

        private void SetHidden(bool hidden)
        {
            _hideHud = hidden;
            // The time is stamped only when hiding, so the hint fade in Draw counts from the
            // moment the HUD went away.
            if (hidden)
            {
                _hiddenAt = Time.unscaledTime;
            }
        }

        private void SetBrowser(bool open)
        {
            _browserOpen = open;
            // No local player exists on the main menu, so there the look and cursor handling below
            // is skipped.
            var player = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;

            if (open)
            {
                // Opening always rescans the folder and jumps back to the top of the list.
                Refresh();
                _scrollIndex = 0;
                // Look input is frozen only if it was not already disabled, and _frozeLook records
                // that this class owns the freeze.
                if (player != null && !player.disableLookInput)
                {
                    player.disableLookInput = true;
                    _frozeLook = true;
                }
            }
            else
            {
                // Look stays frozen while a replay plays, even if this class froze it. The flag is
                // cleared either way.
                if (player != null && _frozeLook && !(Theater?.Playing ?? false))
                {
                    player.disableLookInput = false;
                }
                _frozeLook = false;
                // The cursor is relocked only in a live round with no playback and no quick menu
                // open. This hands control back to gameplay without fighting the pause menu.
                if (player != null && !(Theater?.Playing ?? false) && !player.quickMenuManager.isMenuOpen)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
            }
        }

        private void Refresh()
        {
            _replays.Clear();
            try
            {
                // Only files whose ReadMetaOrHeader result is non-null make it into the list; the
                // others are skipped without a message.
                foreach (var path in Directory.GetFiles(Plugin.ReplayDirectory, "*.lcreplay"))
                {
                    var meta = ReplayData.ReadMetaOrHeader(path);
                    if (meta != null)
                    {
                        _replays.Add((path, meta, new FileInfo(path).Length));
                    }
                }
                // Newest first by creation ticks. If an exception is thrown earlier, this sort is
                // skipped and the entries added before the failure stay in file order.
                _replays = _replays.OrderByDescending(r => r.meta.createdUtcTicks).ToList();
            }
            catch (Exception ex)
            {
                // Errors such as a missing replay directory are only logged; the browser then
                // shows whatever was listed.
                Plugin.Log.LogWarning("Could not list replays: " + ex.Message);
            }
        }

        /// <summary>True only on the real menu screen, never while a round or a replay is loading.</summary>
        private bool AtMainMenu
        {
            get
            {
                // A live round or a busy theater rules out the menu at once, before any scene
                // search.
                if (StartOfRound.Instance != null || (Theater != null && Theater.Busy))
                {
                    return false;
                }
                // FindObjectOfType runs at most once per second of unscaled time while no menu is
                // cached. Once found, the reference is kept until Unity reports the object
                // destroyed, which makes it compare equal to null.
                if (_menu == null && Time.unscaledTime >= _menuCheckAt)
                {
                    _menuCheckAt = Time.unscaledTime + 1f;
                    _menu = FindObjectOfType<MenuManager>();
                }
                // The menu must be active, outside the init scene, and not showing its loading
                // screen.
                return _menu != null && _menu.isActiveAndEnabled && !_menu.isInitScene &&
                       (_menu.loadingScreen == null || !_menu.loadingScreen.activeSelf);
            }
        }

        private MenuManager _menu;
        private float _menuCheckAt;

        // ------------------------------------------------------------------ drawing

        private void LateUpdate()
        {
            try
            {
                // If any drawing throws, the error is logged and _ui.Hide is called; the next
                // LateUpdate tries a full Draw again.
                Draw();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("UI error: " + ex);
                _ui.Hide();
            }
        }

        private void Draw()
        {
            // A session counts only while the theater reports Playing, so loading and curtain
            // states draw no playback controls.
            var session = Theater != null && Theater.Playing ? Theater.Session : null;
            // A 3D playback camera must be free to look at the notes and the buttons.
            _ui.Interactive = session == null || session.CursorFree;
            _ui.Begin(transform);

            float w = _ui.W;
            float h = _ui.H;

            // The curtain replaces every other element and returns early, so _wasPlaying keeps its
            // previous value through curtain frames.
            if (Theater != null && Theater.Curtain)
            {
                DrawCurtain(w, h);
                _ui.End();
                return;
            }

            // The recording indicator is suppressed only when a session plays with the HUD hidden;
            // the browser and menu still show it.
            DrawRecIndicator(w, hidden: session != null && _hideHud);

            if (Theater != null && Theater.State == TheaterState.Loading)
            {
                // A 640-wide box centred at 14% of the screen height, drawn on top of whatever
                // else shows while a replay loads.
                var rect = new Rect(w / 2f - 320f, h * 0.14f, 640f, 64f);
                _ui.Box(rect, UiKit.Panel, UiKit.Orange);
                _ui.Text(rect, Theater.Status, 22f, UiKit.Orange, TextAlignmentOptions.Center);
            }

            if (session != null)
            {
                // Nameplates are drawn before the HUD check; DrawNameplates itself returns early
                // when the HUD is hidden.
                DrawNameplates(session);
                if (!_wasPlaying)
                {
                    // Honor the config from the first frame, and each time playback starts.
                    SetHidden(Plugin.HideUiOnStart.Value);
                }
                if (!_hideHud)
                {
                    DrawPlayback(session, w, h);
                }
                else if (Time.unscaledTime - _hiddenAt < 3f)
                {
                    // Tell the user how to get it back, but don't cover the shot while they watch.
                    float fade = Mathf.Clamp01(3f - (Time.unscaledTime - _hiddenAt));
                    // The fade stays at 1 for the first two seconds and drops to 0 over the third.
                    // For example, 2.5 s after hiding it gives 3 - 2.5 = 0.5, which halves the
                    // hint's alpha.
                    var hint = UiKit.OrangeDim;
                    hint.a *= fade;
                    _ui.Text(new Rect(0f, h - 60f, w, 34f), "INTERFACE HIDDEN  -  PRESS [H] TO SHOW",
                        18f, hint, TextAlignmentOptions.Center);
                }
                // Only a free camera steers with the mouse, so only then may a click pass through.
                session.UiCapturesMouse = session.CursorFree && _ui.MouseOverUi;
            }
            else if (_browserOpen)
            {
                // The browser is reached only with no session, since Update shuts it on every
                // playing frame.
                DrawBrowser(w, h);
            }
            else if (AtMainMenu)
            {
                // Top right of the screen.
                if (_ui.Button(new Rect(w - 264f, 28f, 236f, 52f), "> REPLAYS  [" + Plugin.MenuKey.Value + "]", size: 22f))
                {
                    // Same path as the menu key, so the list is refreshed on opening.
                    SetBrowser(true);
                }
            }

            // Recorded after drawing, so the HideUiOnStart check above fires again each time a new
            // session begins.
            _wasPlaying = session != null;
            _ui.End();
        }

        private void DrawCurtain(float w, float h)
        {
            // Overdrawn by 10 units on each side so no screen edge peeks through.
            _ui.Box(new Rect(-10f, -10f, w + 20f, h + 20f), UiKit.Black);
            // The alpha swings between 0.55 and 1.0; |sin(2.2t)| repeats every pi/2.2, about 1.43
            // s.
            float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.2f));
            _ui.Text(new Rect(0f, h / 2f - 70f, w, 60f), "LETHAL REPLAY", 46f, UiKit.Orange, TextAlignmentOptions.Center);
            _ui.Rect(new Rect(w / 2f - 220f, h / 2f - 4f, 440f, 2f), UiKit.OrangeDim);
            _ui.Text(new Rect(0f, h / 2f + 10f, w, 40f), Theater.Status.ToUpperInvariant(), 22f,
                new Color(UiKit.Orange.r, UiKit.Orange.g, UiKit.Orange.b, pulse), TextAlignmentOptions.Center);
        }

        private void DrawRecIndicator(float w, bool hidden)
        {
            var rec = Recorder;
            if (rec == null)
            {
                return;
            }

            // The dot is lit for 0.8 s of every 1.2 s cycle of unscaled time, so it keeps blinking
            // while the game is paused.
            if (rec.IsRecording && Plugin.ShowRecordingIndicator.Value && !hidden)
            {
                // A dot that blinks, and the clock.
                if (Time.unscaledTime % 1.2f < 0.8f)
                {
                    _ui.Rect(new Rect(w - 214f, 22f, 14f, 14f), UiKit.Red);
                }
                _ui.Text(new Rect(w - 192f, 12f, 180f, 34f), "REC " + ReplayRecorder.FormatTime(rec.Elapsed),
                    22f, UiKit.Red, TextAlignmentOptions.MidlineLeft);
            }

            // The recorder's last message shows for six seconds after LastMessageTime and is not
            // gated by the hidden flag. Its box passes clicks through.
            if (!string.IsNullOrEmpty(rec.LastMessage) && Time.unscaledTime - rec.LastMessageTime < 6f)
            {
                var rect = new Rect(w - 640f, 52f, 626f, 58f);
                _ui.Box(rect, UiKit.Panel, UiKit.OrangeDim, blocksClicks: false);
                _ui.Text(new Rect(rect.x + 12f, rect.y + 4f, rect.width - 24f, rect.height - 8f),
                    rec.LastMessage, 18f, UiKit.Orange, TextAlignmentOptions.MidlineLeft, wrap: true);
            }
        }

        private void DrawBrowser(float w, float h)
        {
            // Fixed 1120 wide and centred, with 70 units of margin above and below. The y below is
            // a running cursor that each block moves down.
            var box = new Rect(w / 2f - 560f, 70f, 1120f, h - 140f);
            _ui.Box(box, UiKit.Panel, UiKit.Orange);

            float x = box.x + 28f;
            float right = box.xMax - 28f;
            float y = box.y + 20f;

            _ui.Text(new Rect(x, y, 600f, 50f), "LETHAL REPLAY", 40f, null, TextAlignmentOptions.MidlineLeft);

            if (_ui.Button(new Rect(right - 110f, y + 6f, 110f, 38f), "CLOSE", size: 20f)) SetBrowser(false);
            if (_ui.Button(new Rect(right - 240f, y + 6f, 120f, 38f), "REFRESH", size: 20f)) Refresh();
            if (_ui.Button(new Rect(right - 410f, y + 6f, 160f, 38f), "OPEN FOLDER", size: 20f))
            {
                Application.OpenURL("file:///" + Plugin.ReplayDirectory.Replace('\\', '/'));
            }
            y += 58f;

            _ui.Rect(new Rect(x, y, right - x, 2f), UiKit.OrangeDim);
            y += 12f;

            var rec = Recorder;
            // There are three cases: a recording in progress shows a stop button; a live round
            // offers manual recording; elsewhere only the auto-record setting is described.
            if (rec != null && rec.IsRecording)
            {
                _ui.Rect(new Rect(x, y + 12f, 12f, 12f), UiKit.Red);
                _ui.Text(new Rect(x + 22f, y, 500f, 36f), "RECORDING  " + ReplayRecorder.FormatTime(rec.Elapsed),
                    22f, UiKit.Red);
                if (_ui.Button(new Rect(right - 220f, y, 220f, 36f), "STOP RECORDING", size: 20f))
                {
                    rec.StopRecording("stopped manually");
                }
            }
            else if (StartOfRound.Instance != null)
            {
                _ui.Text(new Rect(x, y, 600f, 36f), Plugin.AutoRecord.Value
                        ? "Auto-record is on: every landing is recorded."
                        : "Auto-record is off.", 20f);
                // CanRecordNow fills why with the refusal reason; the button is drawn disabled
                // when it returns false.
                bool ready = ReplayRecorder.CanRecordNow(out var why);
                if (_ui.Button(new Rect(right - 220f, y, 220f, 36f), "RECORD NOW", enabled: ready, size: 20f))
                {
                    rec?.StartRecording();
                }
                if (!ready)
                {
                    // The reason sits between the status text and the button: right - x is 1064,
                    // so the width is 234, ending at x + 834, just left of the button at x + 844.
                    _ui.Text(new Rect(x + 600f, y, right - x - 830f, 36f), why, 16f, UiKit.OrangeDim,
                        TextAlignmentOptions.MidlineRight, wrap: true);
                }
            }
            else
            {
                _ui.Text(new Rect(x, y, right - x, 36f),
                    Plugin.AutoRecord.Value
                        ? "Every round you play is recorded automatically."
                        : "Auto-record is off (press " + Plugin.ToggleRecordKey.Value + " in a round to record).", 20f);
            }
            y += 42f;

            var theater = Theater;
            // The same check gates every WATCH button below; its reason replaces the privacy note
            // when opening is refused.
            bool canOpen = ReplayTheater.CanOpen(out var reasonNo);
            string reason = canOpen ? "Replays play in a private offline session: nobody can join, and none of your" +
                " saves are touched." : reasonNo;
            _ui.Text(new Rect(x, y, right - x, 30f), reason, 17f,
                canOpen ? UiKit.OrangeDim : UiKit.Yellow);
            y += 32f;

            // A status left over from a finished or failed theater run is shown only when the
            // theater is idle.
            if (theater != null && !theater.Busy && !string.IsNullOrEmpty(theater.Status))
            {
                _ui.Text(new Rect(x, y, right - x, 30f), theater.Status, 17f, UiKit.Yellow);
                y += 32f;
            }

            y += 6f;
            float listBottom = box.yMax - 20f;
            const float rowH = 106f;
            // Whole rows that fit below the header, never fewer than one. On a 1080-high screen
            // listBottom is 990 and y is about 240, so (990 - 240) / 106 gives 7 rows.
            int perPage = Mathf.Max(1, (int)((listBottom - y) / rowH));
            int maxScroll = Mathf.Max(0, _replays.Count - perPage);

            // The wheel scrolls only while the mouse is over the list area, one row per frame of
            // scroll input; scrolling up moves toward the newest entries.
            if (Mathf.Abs(_ui.Scroll) > 0.01f && new Rect(box.x, y, box.width, listBottom - y).Contains(_ui.Mouse))
            {
                _scrollIndex -= (int)Mathf.Sign(_ui.Scroll);
            }
            _scrollIndex = Mathf.Clamp(_scrollIndex, 0, maxScroll);

            if (_replays.Count == 0)
            {
                _ui.Text(new Rect(x, y + 20f, right - x, 40f), "NO REPLAYS YET. LAND ON A MOON TO RECORD ONE.",
                    22f, UiKit.OrangeDim, TextAlignmentOptions.Center);
            }

            string pendingDelete = null;
            for (int i = _scrollIndex; i < _replays.Count && i < _scrollIndex + perPage; i++)
            {
                var (path, meta, bytes) = _replays[i];
                // Rows shrink by 18 units when a scrollbar is needed, leaving room for its track.
                var row = new Rect(x, y, right - x - (maxScroll > 0 ? 18 : 0), rowH - 10f);
                bool hover = _ui.Hover(row);
                _ui.Box(row, hover ? UiKit.OrangeFaint : new Color(0f, 0f, 0f, 0.35f),
                    hover ? UiKit.Orange : UiKit.OrangeDim);

                // Creation ticks are stored as UTC and shown in local time.
                var when = new DateTime(meta.createdUtcTicks, DateTimeKind.Utc).ToLocalTime();
                string who = meta.players != null && meta.players.Length > 0
                    ? string.Join(", ", meta.players)
                    : "-";
                // A negative stored duration is shown as "?".
                string duration = meta.duration >= 0f ? ReplayRecorder.FormatTime(meta.duration) : "?";
                string unfinished = meta.finished ? "" : "   <color=" + Hex(UiKit.Yellow) + ">UNFINISHED</color>";

                _ui.Text(new Rect(row.x + 18f, row.y + 8f, row.width - 300f, 32f),
                    (meta.planet ?? "?").ToUpperInvariant() +
                    "   <size=17><color=" + Hex(UiKit.OrangeDim) + ">" + meta.weather + "  " + meta.interior + "</color></size>",
                    26f, null, TextAlignmentOptions.MidlineLeft);
                // The size is divided by 1048576, so the MB figure is binary megabytes, for
                // example 5242880 bytes shows as 5.0.
                _ui.Text(new Rect(row.x + 18f, row.y + 40f, row.width - 300f, 26f),
                    $"{when:yyyy-MM-dd HH:mm}   {duration}   {bytes / 1048576f:0.0} MB   DEATHS: {meta.deaths}" + unfinished,
                    18f, null, TextAlignmentOptions.MidlineLeft);
                _ui.Text(new Rect(row.x + 18f, row.y + 64f, row.width - 300f, 24f), who, 16f, UiKit.OrangeDim, TextAlignmentOptions.MidlineLeft);

                // Watching also waits for an idle theater, so a second open cannot start while one
                // is loading.
                bool canWatch = canOpen && !(Theater?.Busy ?? false);
                if (_ui.Button(new Rect(row.xMax - 270f, row.y + 22f, 140f, 52f), "WATCH", enabled: canWatch, size: 24f))
                {
                    Theater.Open(path);
                    SetBrowser(false);
                }

                // The file currently being written by the recorder cannot be deleted.
                bool recording = Recorder != null && Recorder.IsRecording && Recorder.CurrentPath == path;
                // The armed state lapses three seconds after the first click, and the button then
                // reads DELETE again.
                bool confirming = _confirmDelete == path && Time.unscaledTime < _confirmUntil;
                var deleteRect = new Rect(row.xMax - 120f, row.y + 22f, 104f, 52f);
                if (confirming) _ui.Box(deleteRect, UiKit.Red, blocksClicks: false);
                if (_ui.Button(deleteRect, confirming ? "SURE?" : "DELETE", enabled: !recording, size: 20f))
                {
                    if (confirming)
                    {
                        // The delete is deferred until after the loop so the list is not changed
                        // while rows are still being drawn from it.
                        pendingDelete = path;
                    }
                    else
                    {
                        _confirmDelete = path;
                        _confirmUntil = Time.unscaledTime + 3f;
                    }
                }

                y += rowH;
            }

            if (maxScroll > 0)
            {
                var track = new Rect(right - 8f, box.y + 200f, 6f, listBottom - box.y - 200f);
                _ui.Rect(track, UiKit.OrangeFaint);
                // The thumb's height is the visible fraction of the list, at least 30 units. With
                // 20 replays and 7 per page, it covers 7/20 of the track and travels across 13
                // scroll steps.
                float thumb = Mathf.Max(30f, track.height * perPage / _replays.Count);
                _ui.Rect(new Rect(track.x, track.y + (track.height - thumb) * (_scrollIndex / (float)maxScroll), track.width, thumb), UiKit.Orange);
            }

            if (pendingDelete != null)
            {
                try
                {
                    File.Delete(pendingDelete);
                    // A JSON file with the same base name is removed too, if present.
                    string sidecar = Path.ChangeExtension(pendingDelete, ".json");
                    if (File.Exists(sidecar))
                    {
                        File.Delete(sidecar);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Delete failed: " + ex.Message);
                }
                // The confirm state is reset and the list rescanned even when the delete failed.
                _confirmDelete = null;
                Refresh();
            }
        }

        private void DrawPlayback(ReplaySession s, float w, float h)
        {
            var data = s.Data;
            const float barH = 168f;
            // A 168-high bar at the bottom, widened by 4 units past each edge so no border shows
            // at the screen sides.
            var bar = new Rect(-4f, h - barH, w + 8f, barH + 4f);
            _ui.Box(bar, UiKit.Panel, UiKit.OrangeDim);

            // When the cursor is not free, Draw has already made the UI non-interactive, so the
            // controls below are drawn but cannot be used.
            if (!s.CursorFree)
            {
                // Nothing is clickable in this mode, so say how to change that instead of
                // drawing a panel full of controls that do not respond.
                var hint = new Rect(w / 2f - 280f, h - barH - 40f, 560f, 32f);
                _ui.Box(hint, UiKit.Panel, blocksClicks: false);
                _ui.Text(hint, $"PRESS [{Plugin.CursorKey.Value}] OR [ESC] TO USE THE CONTROLS", 17f, UiKit.OrangeDim, TextAlignmentOptions.Center);
            }

            float top = h - barH + 20f;

            // Timeline and its decorations.
            var rail = new Rect(150f, top, w - 300f, 20f);
            // The timeline runs from x = 150 to w - 150; the current time sits left of it and the
            // total duration right of it.
            _ui.Text(new Rect(18f, top - 8f, 128f, 36f), ReplayRecorder.FormatTime(s.Clock.Time), 24f, null, TextAlignmentOptions.MidlineLeft);
            _ui.Text(new Rect(w - 142f, top - 8f, 128f, 36f), ReplayRecorder.FormatTime(data.Duration), 24f, UiKit.OrangeDim, TextAlignmentOptions.MidlineRight);

            // The 0.01 floor keeps marker and keyframe positions from dividing by zero when a
            // replay has no length.
            float total = Mathf.Max(0.01f, data.Duration);
            float scrubbed = _ui.Slider(rail, s.Clock.Time, 0f, total, ref _draggingTimeline);
            // Seeks are issued only during a drag and only for changes over a millisecond, so the
            // slider simply following the clock causes no seek.
            if (_draggingTimeline && Mathf.Abs(scrubbed - s.Clock.Time) > 0.001f)
            {
                s.Seek(scrubbed);
            }

            string noteAtCursor = null;
            foreach (var marker in data.Markers)
            {
                float x = rail.x + rail.width * (marker.Time / total);
                _ui.Rect(new Rect(x - 2f, rail.y - 10f, 4f, 10f), UiKit.Red);
                // The hover area is 14 by 18, wider than the 4-unit tick. When markers overlap,
                // the last one in the list supplies the note.
                if (new Rect(x - 7f, rail.y - 14f, 14f, 18f).Contains(_ui.Mouse))
                {
                    noteAtCursor = ReplayRecorder.FormatTime(marker.Time) + "  " + marker.Text;
                }
            }
            foreach (var key in s.PathKeys)
            {
                // Camera-path keyframes are marked in yellow below the rail, markers in red above
                // it.
                float x = rail.x + rail.width * (key.Time / total);
                _ui.Rect(new Rect(x - 2f, rail.yMax, 4f, 10f), UiKit.Yellow);
            }
            if (noteAtCursor != null)
            {
                // The 400-wide tip is centred on the mouse but clamped to stay at least 8 units
                // inside both screen edges.
                var tip = new Rect(Mathf.Clamp(_ui.Mouse.x - 200f, 8f, w - 408f), rail.y - 50f, 400f, 34f);
                _ui.Box(tip, UiKit.Panel, UiKit.Red, blocksClicks: false);
                _ui.Text(tip, noteAtCursor, 17f, UiKit.Orange, TextAlignmentOptions.Center);
            }

            // ---- transport row ----
            float row2 = h - barH + 58f;
            // Next lays controls out left to right: each call returns a 40-high rect at x0 and
            // advances x0 by its width plus a 6-unit gap. It reads row2 when called, which is why
            // row2 is reassigned for the cast row.
            float x0 = 18f;
            Rect Next(float width)
            {
                var r = new Rect(x0, row2, width, 40f);
                x0 += width + 6f;
                return r;
            }
            if (_ui.Button(Next(48f), "|<", size: 20f)) s.Seek(0f);
            if (_ui.Button(Next(60f), "-5S", size: 20f)) s.Seek(s.Clock.Time - 5f);
            if (_ui.Button(Next(100f), s.Clock.Playing ? "PAUSE" : "PLAY", size: 20f, selected: !s.Clock.Playing))
            {
                // Pressing play within 10 ms of the end first rewinds to the start, so play after
                // a finished replay starts over.
                if (!s.Clock.Playing && s.Clock.Time >= data.Duration - 0.01f)
                {
                    s.Seek(0f);
                }
                s.Clock.Playing = !s.Clock.Playing;
            }
            if (_ui.Button(Next(60f), "+5S", size: 20f)) s.Seek(s.Clock.Time + 5f);
            // NextMarker is asked for the previous (-1) or next (1) marker from the current time,
            // and the session seeks to its result.
            if (_ui.Button(Next(48f), "<!", size: 20f)) s.Seek(s.NextMarker(s.Clock.Time, -1));
            if (_ui.Button(Next(48f), "!>", size: 20f)) s.Seek(s.NextMarker(s.Clock.Time, 1));

            x0 += 8f;
            if (_ui.Button(Next(40f), "-", size: 20f)) s.StepSpeed(-1);
            _ui.Text(Next(70f), $"{s.Clock.Speed:0.##}X", 22f, UiKit.Orange, TextAlignmentOptions.Center);
            if (_ui.Button(Next(40f), "+", size: 20f)) s.StepSpeed(1);

            x0 += 18f;
            // In follow modes the label is the target player's name at the current time, or "?" if
            // the target index is outside the player list.
            string camera = s.Mode == CamMode.Free ? "FREE CAM" :
                s.Mode == CamMode.Path ? "CAMERA PATH" :
                (s.Target >= 0 && s.Target < data.Players.Count ? data.Players[s.Target].NameAt(s.Clock.Time) : "?") +
                (s.Mode == CamMode.FirstPerson ? " (1ST)" : " (3RD)");
            _ui.Text(Next(250f), "CAM: " + camera, 20f, null, TextAlignmentOptions.MidlineLeft);
            if (_ui.Button(Next(100f), "FREE [F]", selected: s.Mode == CamMode.Free, size: 20f)) s.FreeCam();
            if (_ui.Button(Next(140f), "KEYFRAME [K]", size: 20f)) s.AddKeyframe();
            // Path mode needs at least two keyframes; the same button switches back to free cam.
            if (_ui.Button(Next(110f), s.Mode == CamMode.Path ? "PATH: ON" : "PATH [P]", enabled: s.PathKeys.Count >= 2,
                selected: s.Mode == CamMode.Path, size: 20f))
            {
                s.Mode = s.Mode == CamMode.Path ? CamMode.Free : CamMode.Path;
            }
            if (_ui.Button(Next(80f), "CLEAR", enabled: s.PathKeys.Count > 0, size: 20f))
            {
                // Clearing the keys also leaves path mode, so path playback never runs with no
                // keys.
                s.PathKeys.Clear();
                if (s.Mode == CamMode.Path) s.Mode = CamMode.Free;
            }

            // Pinned to the right edge so a wide list of camera buttons can never cover them.
            if (_ui.Button(new Rect(w - 198f, row2, 180f, 40f), "BACK TO MENU", size: 20f)) Theater.Exit();
            // The two right-hand buttons take the last 346 units of the row.
            if (_ui.Button(new Rect(w - 346f, row2, 140f, 40f), "HIDE UI [H]", size: 20f)) SetHidden(true);

            // ---- cast row ----
            float row3 = h - barH + 112f;
            // Redirects Next to the cast row, 54 units below the transport row.
            row2 = row3;
            x0 = 18f;
            _ui.Text(Next(100f), "PLAYERS:", 20f, null, TextAlignmentOptions.MidlineLeft);
            // Player buttons must end 10 units before w - 850, and the toggles and night-vision
            // controls start there; on a 1920-wide screen that is x = 1070.
            float reserved = w - 850f;
            for (int i = 0; i < data.Players.Count; i++)
            {
                var timeline = data.Players[i];
                string name = timeline.NameAt(s.Clock.Time);
                // Players with no name at the current time get no button.
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                bool alive = timeline.PresentAt(s.Clock.Time);
                // About 12 units per character plus 40, kept between 90 and 220; a five-letter
                // name gives 100. The first name that does not fit ends the loop, so all later
                // players are left out.
                float rw = Mathf.Clamp(name.Length * 12 + 40, 90, 220);
                if (x0 + rw > reserved - 10f)
                {
                    break;
                }
                // A player is highlighted only while followed in first or third person, not after
                // switching to free cam or path.
                bool chosen = s.Target == i && (s.Mode == CamMode.FirstPerson || s.Mode == CamMode.ThirdPerson);
                // Players not present at the current time are struck through with TextMeshPro's
                // <s> tag but can still be followed.
                string label = alive ? name : "<s>" + name + "</s>";
                if (_ui.Button(Next(rw), label, size: 19f, selected: chosen))
                {
                    // Shift-click follows in third person; a plain click uses first person.
                    bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
                    s.FollowPlayer(i, firstPerson: !shift);
                }
            }

            float toggleX = reserved;
            // Each toggle writes its config entry only when the clicked value differs, so
            // unchanged settings are not rewritten every frame.
            bool names = _ui.Toggle(new Rect(toggleX, row3 + 4f, 120f, 32f), Plugin.ShowNames.Value, "NAMES", 19f);
            if (names != Plugin.ShowNames.Value) Plugin.ShowNames.Value = names;
            bool hearDead = _ui.Toggle(new Rect(toggleX + 130f, row3 + 4f, 190f, 32f), Plugin.HearDeadPlayers.Value, "HEAR THE DEAD", 19f);
            if (hearDead != Plugin.HearDeadPlayers.Value) Plugin.HearDeadPlayers.Value = hearDead;

            // Lighting.
            float nightVision = Plugin.NightVision.Value;
            // The strength steps by 0.25 through the session, and the readout shows OFF at 0.001
            // or below.
            float nx = toggleX + 336f;
            _ui.Text(new Rect(nx, row3, 140f, 40f), "NIGHT VISION", 19f, null, TextAlignmentOptions.MidlineLeft);
            if (_ui.Button(new Rect(nx + 140f, row3, 40f, 40f), "-", size: 20f)) s.StepNightVision(-0.25f);
            _ui.Text(new Rect(nx + 182f, row3, 66f, 40f), nightVision > 0.001f ? $"{nightVision:0.##}X" : "OFF",
                20f, UiKit.Orange, TextAlignmentOptions.Center);
            if (_ui.Button(new Rect(nx + 250f, row3, 40f, 40f), "+", size: 20f)) s.StepNightVision(0.25f);
            bool outside = _ui.Toggle(new Rect(nx + 302f, row3 + 4f, 200f, 32f), Plugin.NightVisionOutside.Value, "ALSO OUTSIDE", 19f);
            if (outside != Plugin.NightVisionOutside.Value) Plugin.NightVisionOutside.Value = outside;

            // Theater warnings take a wrapped yellow panel at the top centre that passes clicks
            // through.
            if (!string.IsNullOrEmpty(Theater.Warning))
            {
                var warn = new Rect(w / 2f - 470f, 14f, 940f, 58f);
                _ui.Box(warn, UiKit.Panel, UiKit.Yellow, blocksClicks: false);
                _ui.Text(new Rect(warn.x + 14f, warn.y + 4f, warn.width - 28f, warn.height - 8f), Theater.Warning,
                    17f, UiKit.Yellow, TextAlignmentOptions.MidlineLeft, wrap: true);
            }

            if (_showHelp)
            {
                // The panel height fits all 13 rows: the last starts at 66 + 12 * 27 = 390 and
                // ends at 416.
                var panel = new Rect(14f, 14f, 520f, 419f);
                _ui.Box(panel, UiKit.Panel, UiKit.OrangeDim);
                _ui.Text(new Rect(30f, 22f, 480f, 32f), "REPLAY CONTROLS", 26f, null, TextAlignmentOptions.MidlineLeft);
                _ui.Text(new Rect(30f, 26f, 488f, 26f), "[F1] HIDE", 15f, UiKit.OrangeDim, TextAlignmentOptions.MidlineRight);
                _ui.Rect(new Rect(30f, 58f, 488f, 2f), UiKit.OrangeDim);

                // The cursor and menu key labels come from the live config values, so the help
                // follows rebinds.
                string[,] rows =
                {
                    { "MOUSE", "look" },
                    { Plugin.CursorKey.Value + " / ESC", "show cursor" },
                    { "W A S D  /  E Q", "move  /  up, down" },
                    { "SHIFT / CTRL", "fast / slow" },
                    { "WHEEL", "zoom (3rd person: distance)" },
                    { "SPACE", "play / pause" },
                    { "LEFT / RIGHT", "-5s / +5s" },
                    { "UP / DOWN", "playback speed" },
                    { "TAB  /  V", "next player  /  1st, 3rd person" },
                    { "N  /  [ ]", "night vision  /  strength" },
                    { "T", "player names on / off" },
                    { "K  /  P", "keyframe  /  play camera path" },
                    { "H / " + Plugin.MenuKey.Value, "hide interface" },
                };
                for (int i = 0; i < rows.GetLength(0); i++)
                {
                    float ry = 66f + i * 27f;
                    _ui.Text(new Rect(30f, ry, 200f, 26f), rows[i, 0], 17f, UiKit.Orange, TextAlignmentOptions.MidlineLeft);
                    _ui.Text(new Rect(232f, ry, 290f, 26f), rows[i, 1], 17f, UiKit.OrangeDim, TextAlignmentOptions.MidlineLeft);
                }
            }
        }

        /// <summary>A name tag over each visible player's head, except the one watched in first person.</summary>
        private void DrawNameplates(ReplaySession s)
        {
            // Nameplates follow the same hidden state as the HUD and the names setting toggled by
            // T or the NAMES button.
            if (s.Camera == null || _hideHud || !Plugin.ShowNames.Value)
            {
                return;
            }

            var cam = s.Camera;
            // Converts screen pixels to UiKit units, in which the screen is RefHeight tall; pixel
            // positions are divided by this.
            float scale = Screen.height / UiKit.RefHeight;
            foreach (var timeline in s.Data.Players)
            {
                // Players absent at the current time are skipped, and so is the one being watched
                // in first person, whose tag would sit in front of the camera.
                if (!timeline.PresentAt(s.Clock.Time) || (s.Mode == CamMode.FirstPerson && s.Target >= 0 && s.Data.Players[s.Target] == timeline))
                {
                    continue;
                }
                var puppet = s.PuppetFor(timeline);
                // Players whose puppet is missing or inactive in the scene get no tag.
                if (puppet == null || !puppet.Go.activeInHierarchy)
                {
                    continue;
                }

                var viewport = cam.WorldToViewportPoint(puppet.HeadPosition);
                // viewport.z is the distance in front of the camera, so heads behind it or more
                // than 60 units away get no tag.
                if (viewport.z <= 0f || viewport.z > 60f)
                {
                    continue;
                }
                float x = viewport.x * Screen.width / scale;
                // Viewport y counts up from the bottom while UI rects count down from the top,
                // hence the 1 - y flip.
                float y = (1f - viewport.y) * Screen.height / scale;
                string name = timeline.NameAt(s.Clock.Time);
                // About 11 units per character plus 20, kept between 60 and 260; the tag is
                // centred on the head and drawn 30 units above it.
                float width = Mathf.Clamp(name.Length * 11f + 20f, 60f, 260f);
                var rect = new Rect(x - width / 2f, y - 30f, width, 26f);
                _ui.Box(rect, new Color(0f, 0f, 0f, 0.55f), blocksClicks: false);
                _ui.Text(rect, name, 18f, Color.white, TextAlignmentOptions.Center);
            }
        }
    }
}
