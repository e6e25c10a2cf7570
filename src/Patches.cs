using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalReplay.Playback;
using UnityEngine;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace LethalReplay;

/// <summary>
/// The replay theater is an ordinary LAN session hosting an empty level. These patches strip out
/// everything that would make it behave like a live game - nobody spawning, nobody ageing, nobody dying,
/// nobody starting a vote, nobody saving - while leaving the level, lighting, and the parts the recording
/// puts in motion alone.
///
/// Everything is gated on session state, so the mod does nothing at all during a normal game.
/// </summary>
static class Patches
{
    /// <summary>
    /// False whenever no theater exists, so the spawn, auto-leave, damage and death patches let a
    /// normal game run untouched.
    /// </summary>
    static bool TheaterSuppressing => ReplayTheater.Instance != null && ReplayTheater.Instance.SuppressWorld;

    /// <summary>
    /// False when there is no network manager, so the damage, death and input patches then never
    /// block anything.
    /// </summary>
    static bool IsLocal(PlayerControllerB p)
    {
        return GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
    }

    // ----------------------------------------------------------------------
    // world events worth recording
    // ----------------------------------------------------------------------

    // Tell the theater and the recorder once a level has finished generating. Postfixes only - we never
    // skip the game's own work.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    static class LevelReadyPatch
    {
        static void Postfix(RoundManager __instance) => __instance.StartCoroutine(Notify());

        // Wait until the ship is out of its ship phase, giving up after 15 seconds.
        static IEnumerator Notify()
        {
            // Real time, not game time, so the 15-second limit holds even while the game clock is
            // paused or scaled.
            float giveUp = Time.realtimeSinceStartup + 15f;
            yield return new WaitUntil(() =>
                StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase ||
                Time.realtimeSinceStartup > giveUp);

            var start = StartOfRound.Instance;
            // The wait timed out or the round went away, so neither listener is told the level is
            // ready.
            if (start == null || start.inShipPhase) yield break;

            ReplayTheater.Instance?.OnLevelReady();
            Recording.ReplayRecorder.Instance?.OnLevelReady();
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.TurnOnAllLights))]
    static class PowerPatch
    {
        /// <summary>
        /// Harmony fills `on` by name from the original method's argument.
        /// </summary>
        static void Postfix(bool on) => Recording.ReplayRecorder.Instance?.OnPower(on);
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FlickerLights))]
    static class FlickerPatch
    {
        static void Postfix() => Recording.ReplayRecorder.Instance?.OnFlicker();
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
    static class ShipLeftPatch
    {
        static void Postfix() => Recording.ReplayRecorder.Instance?.OnShipLeft();
    }

    // Disconnecting ends a recording in progress and leaves the theater.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
    static class DisconnectPatch
    {
        static void Prefix()
        {
            // A prefix, so the recording is closed while the session is still connected.
            Recording.ReplayRecorder.Instance?.StopRecording("disconnected");

            var theater = ReplayTheater.Instance;
            // Skipped when already leaving, so Exit is not entered a second time from inside its
            // own disconnect.
            if (theater != null && theater.Busy && theater.State != TheaterState.Leaving) theater.Exit();
        }
    }

    // ----------------------------------------------------------------------
    // viewer mode - no saving, no joining, no spawning
    // ----------------------------------------------------------------------

    [HarmonyPatch]
    static class NoSavingPatch
    {
        // A viewer session never saves, and skips the landing events.
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string m in new[] { "SaveGame", "SaveGameValues", "SaveItemsInShip",
                                         "SaveLocalPlayerValues", "ResetSavedGameValues",
                                         "ConvertUnsellableItemsToCredits" })
            {
                var method = AccessTools.Method(typeof(GameNetworkManager), m);
                // Methods this game build lacks are skipped, so patching does not fail as a whole.
                if (method != null) yield return method;
            }

            var opened = AccessTools.Method(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents));
            if (opened != null) yield return opened;
        }

        /// <summary>
        /// Returning false skips the original, so in a viewer session none of these methods run at
        /// all.
        /// </summary>
        static bool Prefix() => !ReplayTheater.ViewerSession;
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
    static class NoJoinPatch
    {
        /// <summary>
        /// Runs before other prefixes on this method, so the refusal is decided first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(NetworkManager.ConnectionApprovalRequest request,
                           NetworkManager.ConnectionApprovalResponse response)
        {
            if (!ReplayTheater.ViewerSession) return true;

            // Our own connection must get through.
            if (NetworkManager.Singleton != null && request.ClientNetworkId == NetworkManager.Singleton.LocalClientId)
                return true;

            // Pending false finishes the answer now instead of leaving the joining client waiting
            // on a deferred decision.
            response.Approved = false;
            response.Pending = false;
            response.Reason = "This player is watching a replay.";
            return false;
        }
    }

    // Nothing spawns: no scrap, no enemies, no hazards.
    [HarmonyPatch]
    static class NoSpawnsPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names =
            {
                "SpawnScrapInLevel", "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside",
                "SpawnEnemyFromVent", "PlotOutEnemiesForNextHour", "BeginEnemySpawning"
            };
            foreach (string n in names)
            {
                var m = AccessTools.Method(typeof(RoundManager), n);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Gated on SuppressWorld rather than Playing, so spawning stays off for the whole theater
        /// session, paused or not.
        /// </summary>
        static bool Prefix() => !TheaterSuppressing;
    }

    // The day clock stands still while a replay plays.
    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.MoveGlobalTime))]
    static class TimePatch
    {
        /// <summary>
        /// Gated on Playing, so the clock moves again as soon as playback stops.
        /// </summary>
        static bool Prefix() => ReplayTheater.Instance == null || !ReplayTheater.Instance.Playing;
    }

    // The ship does not leave on its own in the theater.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeaveAutomatically))]
    static class NoAutoLeavePatch
    {
        static bool Prefix() => !TheaterSuppressing;
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
    static class NoDamagePatch
    {
        /// <summary>
        /// Only the local viewer is shielded; every other player controller still takes damage as
        /// usual.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance) => !TheaterSuppressing || !IsLocal(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
    static class NoDeathPatch
    {
        static bool Prefix(PlayerControllerB __instance) => !TheaterSuppressing || !IsLocal(__instance);
    }

    // ----------------------------------------------------------------------
    // viewer mode - the local player plays back, no input
    // ----------------------------------------------------------------------

    /// <summary>
    /// While a replay is running, the viewer's own character takes no hold interactions and shows no
    /// interaction hover tips. Recorded players follow their file; only the viewer's own character needs this.
    /// </summary>
    [HarmonyPatch]
    static class NoHoldInteractPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "ClickHoldInteraction", "SetHoverTipAndCurrentInteractTrigger" })
            {
                var m = AccessTools.Method(typeof(PlayerControllerB), name);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Hover tips and hold interactions stay normal for every other controller and whenever no
        /// replay is playing.
        /// </summary>
        static bool Prefix(PlayerControllerB __instance)
        {
            return ReplayTheater.Instance == null || !ReplayTheater.Instance.Playing || !IsLocal(__instance);
        }
    }

    /// <summary>
    /// While a replay is running, your own character takes no button presses of its own.
    /// Every input-action handler ends in "_performed", so the prefix can stop any of them generically.
    /// </summary>
    [HarmonyPatch]
    static class NoPlayerInputPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // DeclaredOnly keeps inherited methods out, so only the player controller's own
            // handlers are patched.
            var declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (MethodInfo m in typeof(PlayerControllerB).GetMethods(declared))
            {
                // Void and non-generic, so the one prefix taking only the instance fits every
                // matched handler.
                if (m.Name.EndsWith("_performed") && m.ReturnType == typeof(void) && !m.IsGenericMethod)
                    yield return m;
            }
        }

        static bool Prefix(PlayerControllerB __instance)
        {
            return ReplayTheater.Instance == null || !ReplayTheater.Instance.Playing || !IsLocal(__instance);
        }
    }
}
