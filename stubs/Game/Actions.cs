// Stand-in for the person at the keyboard (and the other players on the network): what the host's commands make
// happen, through the game stand-in's own classes. Names are matched without regard to case.
using System;
using System.Collections;
using System.Linq;
using System.Text;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameActions
{
    const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

    static StartOfRound Round => StartOfRound.Instance != null ? StartOfRound.Instance : throw new InvalidOperationException("Not in a game (host first).");

    static RoundManager Level => Round != null && RoundManager.Instance.currentLevelRoot != null
        ? RoundManager.Instance : throw new InvalidOperationException("No level is loaded (land first).");

    static bool Holds(string text, string part) => text != null && text.IndexOf(part, IgnoreCase) >= 0;

    /// <summary>The main menu's Host button.</summary>
    public static void Host()
    {
        var menu = Object.FindObjectOfType<MenuManager>();
        if (menu == null) throw new InvalidOperationException("Not at the main menu.");
        if (NetworkManager.Singleton.IsListening) throw new InvalidOperationException("Already in a game.");
        menu.StartHosting();
    }

    /// <summary>Another player asks to join; the network manager logs a refusal, the ship the slot taken.</summary>
    public static void Join(string name)
    {
        var net = NetworkManager.Singleton;
        if (net == null || !net.IsServer || StartOfRound.Instance == null) throw new InvalidOperationException("Nobody is hosting.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A player needs a name.");
        if (!net.ConnectClient(Encoding.UTF8.GetBytes(name), out ulong id)) return;
        if (Round.OnClientConnect(id, name)) return;
        GameLog.Write($"no free slot for {name}");
        net.DisconnectClient(id);
    }

    /// <summary>Routes to the moon (when elsewhere), then pulls the lever; a seed pins this landing's level.</summary>
    public static void Land(string planet, int? seed)
    {
        var som = Round;
        if (!som.inShipPhase || som.travellingToNewLevel) throw new InvalidOperationException("The ship is not waiting in orbit.");
        int id = Array.FindIndex(som.levels, l => l != null && Holds(l.PlanetName, planet));
        if (id < 0) throw new ArgumentException($"No moon called '{planet}'.");
        som.StartCoroutine(Landing(som, id, seed));
    }

    static IEnumerator Landing(StartOfRound som, int id, int? seed)
    {
        if (som.currentLevelID != id)
        {
            var terminal = Object.FindObjectOfType<Terminal>();
            som.ChangeLevelServerRpc(id, terminal != null ? terminal.groupCredits : 0);
            yield return new WaitUntil(() => !som.travellingToNewLevel);
        }
        bool pinned = som.overrideRandomSeed;
        int pinnedSeed = som.overrideSeedNumber;
        if (seed.HasValue)
        {
            som.overrideRandomSeed = true;
            som.overrideSeedNumber = seed.Value;
        }
        var lever = Object.FindObjectOfType<StartMatchLever>();
        lever.LeverAnimation();
        lever.PullLever();
        som.overrideRandomSeed = pinned;
        som.overrideSeedNumber = pinnedSeed;
    }

    static PlayerControllerB FindPlayer(string who)
    {
        var all = Round.allPlayerScripts;
        if (int.TryParse(who, out int slot) && slot >= 0 && slot < all.Length) return all[slot];
        return all.FirstOrDefault(p => (p.isPlayerControlled || p.isPlayerDead) && string.Equals(p.playerUsername, who, IgnoreCase));
    }

    static PlayerControllerB Playing(string who)
    {
        var p = FindPlayer(who) ?? throw new ArgumentException($"No player called '{who}'.");
        if (!p.isPlayerControlled || p.isPlayerDead) throw new InvalidOperationException($"{p.playerUsername} is not playing (dead or an empty slot).");
        return p;
    }

    /// <summary>A player, else an enemy, item or vehicle by its game name or object name, else any object by name.</summary>
    static Transform Thing(string who, Func<Transform, bool> usable = null)
    {
        var player = FindPlayer(who);
        if (player != null) return player.transform;
        Component found = Object.FindObjectsOfType<EnemyAI>().FirstOrDefault(e => Holds(e.enemyType?.enemyName, who) || Holds(e.name, who))
            ?? (Component)Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => Holds(g.ItemName, who) || Holds(g.name, who))
            ?? (Component)Object.FindObjectsOfType<VehicleController>().FirstOrDefault(v => Holds("Cruiser", who) || Holds(v.name, who))
            ?? Object.FindObjectsOfType<Transform>().FirstOrDefault(t => Holds(t.name, who) && (usable == null || usable(t)));
        return found != null ? found.transform : throw new ArgumentException($"Nothing called '{who}' here.");
    }

    static string Label(Transform t) =>
        t.GetComponent<PlayerControllerB>()?.playerUsername ?? t.GetComponent<EnemyAI>()?.enemyType?.enemyName
        ?? t.GetComponent<GrabbableObject>()?.ItemName ?? (t.GetComponent<VehicleController>() != null ? "Cruiser" : t.name);

    /// <summary>Walks a player or carries an object to the place, gradually over the seconds (at once for 0).</summary>
    public static void Move(string who, Vector3 to, float seconds)
    {
        var som = Round;
        var t = Thing(who);
        var p = t.GetComponent<PlayerControllerB>();
        if (p != null && p.isPlayerDead) throw new InvalidOperationException($"{p.playerUsername} is dead.");
        GameLog.Write($"{Label(t)} moves to {to}" + (seconds > 0f ? $" over {seconds:0.##} s" : ""));
        som.StartCoroutine(Moving(t, to, seconds));
    }

    static IEnumerator Moving(Transform t, Vector3 to, float seconds)
    {
        var enemy = t.GetComponent<EnemyAI>();
        if (enemy != null) enemy.inSpecialAnimation = true;
        var from = t.position;
        var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
        if (flat.sqrMagnitude > 1e-4f && (enemy != null || t.GetComponent<PlayerControllerB>() != null)) t.rotation = Quaternion.LookRotation(flat);
        for (float time = 0f; time < seconds; time += Time.deltaTime)
        {
            t.position = Vector3.Lerp(from, to, time / seconds);
            yield return null;
            if (t == null) yield break;
        }
        t.position = to;
        if (enemy == null) yield break;
        enemy.inSpecialAnimation = false;
        enemy.SetHome(to);
    }

    public static void Hurt(string player, int damage)
    {
        if (damage <= 0) throw new ArgumentException("Damage must be positive.");
        Playing(player).DamagePlayer(damage, CauseOfDeath.Bludgeoning);
    }

    public static void Kill(string player) => Playing(player).KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown);

    public static void Suit(string player, string suitName)
    {
        var p = FindPlayer(player) ?? throw new ArgumentException($"No player called '{player}'.");
        var list = Round.unlockablesList.unlockables;
        int id = list.FindIndex(u => u.suitMaterial != null && string.Equals(u.unlockableName, suitName, IgnoreCase));
        if (id < 0) id = list.FindIndex(u => u.suitMaterial != null && Holds(u.unlockableName, suitName));
        if (id < 0) throw new ArgumentException($"No suit called '{suitName}'.");
        UnlockableSuit.SwitchSuitForPlayer(p, id);
    }

    /// <summary>The player picks up the nearest loose item whose name holds the text.</summary>
    public static void Grab(string player, string item)
    {
        var p = Playing(player);
        var found = Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => !g.isHeld && (Holds(g.ItemName, item) || Holds(g.name, item)))
            .OrderBy(g => (g.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
        p.GrabObject(found ?? throw new ArgumentException($"No loose item called '{item}'."));
    }

    /// <summary>The local player talks into the mic; a remote player's voice arrives at their playback component.</summary>
    public static void Talk(string player, float seconds, bool walkie)
    {
        // Dead players still talk: they spectate and stay on voice chat.
        var p = FindPlayer(player) ?? throw new ArgumentException($"No player called '{player}'.");
        if (!p.isPlayerControlled && !p.isPlayerDead) throw new InvalidOperationException($"{p.playerUsername} is not playing (an empty slot).");
        if (seconds <= 0f) throw new ArgumentException("Talk for some seconds.");
        var som = Round;
        bool local = p == GameNetworkManager.Instance.localPlayerController;
        GameLog.Write($"{p.playerUsername} talks for {seconds:0.##} s" + (walkie ? " into a walkie-talkie" : ""));
        if (local) som.voiceChatModule.Talk(seconds);
        else
        {
            var voice = new VoiceSynth(110f + 25f * Array.IndexOf(som.allPlayerScripts, p), 48000);
            p.currentVoiceChatAudioSource.GetComponent<SamplePlaybackComponent>().QueueVoice(voice.Next((int)(seconds * 48000)));
        }
        som.StartCoroutine(Talking(p, seconds, walkie, local));
    }

    static IEnumerator Talking(PlayerControllerB p, float seconds, bool walkie, bool local)
    {
        var state = local ? null : StartOfRound.Instance.voiceChatModule.FindPlayer(p.playerUsername);
        if (state != null) state.IsSpeaking = true;
        if (walkie) p.holdingWalkieTalkie = p.speakingToWalkieTalkie = true;
        yield return new WaitForSeconds(seconds);
        if (state != null) state.IsSpeaking = false;
        if (walkie) p.holdingWalkieTalkie = p.speakingToWalkieTalkie = false;
    }

    public static void Door(int n, bool open)
    {
        var doors = Level.currentLevelRoot.GetComponentsInChildren<AnimatedObjectTrigger>()
            .Where(t => !(t.TryGetComponent(out TerminalAccessibleObject big) && big.isBigDoor)).ToArray();
        if (n < 1 || n > doors.Length) throw new ArgumentException($"The level has doors 1 to {doors.Length}.");
        doors[n - 1].SetBoolOnClientOnly(open);
    }

    static TerminalAccessibleObject[] BigDoors() =>
        Level.currentLevelRoot.GetComponentsInChildren<TerminalAccessibleObject>().Where(d => d.isBigDoor).ToArray();

    public static void BigDoor(int n, bool open)
    {
        var doors = BigDoors();
        if (n < 1 || n > doors.Length) throw new ArgumentException($"The level has big doors 1 to {doors.Length}.");
        if (!doors[n - 1].isPoweredOn) throw new InvalidOperationException($"Big door {doors[n - 1].Code} has no power.");
        doors[n - 1].SetDoorOpen(open);
    }

    /// <summary>The breaker: the level's lights, and the big doors' power with them.</summary>
    public static void Power(bool on)
    {
        Level.TurnOnAllLights(on);
        foreach (var d in BigDoors()) d.SetPowered(on);
    }

    public static void Flicker() => Level.FlickerLights(false, false);

    /// <summary>An AudioSource on WHO plays the named clip once ("oneshot"), looping ("play"), or stops ("stop").</summary>
    public static void Sound(string who, string clip, string mode, float scale = 1f)
    {
        mode = string.IsNullOrEmpty(mode) ? "oneshot" : mode.ToLowerInvariant();
        if (mode != "oneshot" && mode != "play" && mode != "stop") throw new ArgumentException("The mode is oneshot, play or stop.");
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        var c = clips.FirstOrDefault(a => string.Equals(a.name, clip, IgnoreCase)) ?? clips.FirstOrDefault(a => Holds(a.name, clip));
        if (c == null && mode != "stop") throw new ArgumentException($"No sound called '{clip}'.");
        bool HasSource(Transform t) => t.GetComponentInChildren<AudioSource>() != null;
        var root = Thing(who, HasSource);
        var source = root.GetComponentsInChildren<AudioSource>().FirstOrDefault(a => a.GetComponent<SamplePlaybackComponent>() == null)
            ?? throw new ArgumentException($"{root.name} has no sound source.");
        if (mode == "oneshot") source.PlayOneShot(c, scale);
        else if (mode == "stop") source.Stop();
        else
        {
            source.clip = c;
            source.loop = true;
            source.Play();
        }
        GameLog.Write(mode == "stop" ? $"{Label(root)} falls silent" : $"{Label(root)} plays {c.name}" + (mode == "play" ? " (looping)" : ""));
    }

    /// <summary>An enemy (through the round manager), an item, or the buyable vehicle, at the place.</summary>
    public static void Spawn(string name, Vector3 at)
    {
        var som = Round;
        T Pick<T>(T[] all, Func<T, string[]> names) where T : class =>
            all.FirstOrDefault(x => names(x).Any(n => string.Equals(n, name, IgnoreCase))) ?? all.FirstOrDefault(x => names(x).Any(n => Holds(n, name)));
        var enemy = Pick(Resources.FindObjectsOfTypeAll<EnemyType>(), e => new[] { e.enemyName, e.name });
        if (enemy != null)
        {
            RoundManager.Instance.SpawnEnemyFromVent(enemy, at);
            return;
        }
        var item = Pick(som.allItemsList.itemsList.ToArray(), i => new[] { i.itemName, i.name });
        if (item != null)
        {
            var copy = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity);
            copy.GetComponent<GrabbableObject>().scrapValue = item.isScrap ? (item.minValue + item.maxValue) / 2 : 0;
            copy.GetComponent<NetworkObject>().Spawn();
            GameLog.Write($"{item.itemName} spawned at {at}");
            return;
        }
        var terminal = Object.FindObjectOfType<Terminal>();
        var vehicle = terminal != null ? Pick(terminal.buyableVehicles, v => new[] { v.vehicleDisplayName, v.vehiclePrefab.name }) : null;
        if (vehicle == null) throw new ArgumentException($"Nothing called '{name}' to spawn.");
        Object.Instantiate(vehicle.vehiclePrefab, at, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
        GameLog.Write($"{vehicle.vehicleDisplayName} delivered at {at}");
    }

    /// <summary>MoreCompany (with --mods): its cosmetics holder on the player's rig puts the cosmetic on.</summary>
    public static void Cosmetic(string player, string id)
    {
        var p = FindPlayer(player) ?? throw new ArgumentException($"No player called '{player}'.");
        var type = GameMods.Cosmetics ?? throw new InvalidOperationException("MoreCompany is not running (start with --mods).");
        var rig = p.transform.Find("ScavengerModel/metarig");
        var holder = rig.GetComponent(type) ?? rig.gameObject.AddComponent(type);
        type.GetMethod("ApplyCosmetic", new[] { typeof(string), typeof(bool) }).Invoke(holder, new object[] { id, true });
        GameLog.Write($"{p.playerUsername} wears cosmetic {id}");
    }

    /// <summary>Mirage (with --mods): the enemy's audio stream sends a voice, a start event then numbered sample blocks.</summary>
    public static void Mimic(string who, float seconds)
    {
        var type = GameMods.MirageStream ?? throw new InvalidOperationException("Mirage is not loaded (start with --mods).");
        _ = Round;
        var enemy = Object.FindObjectsOfType<EnemyAI>().FirstOrDefault(e => Holds(e.enemyType?.enemyName, who) || Holds(e.name, who))
            ?? throw new ArgumentException($"No enemy called '{who}'.");
        var stream = enemy.GetComponent(type) ?? enemy.gameObject.AddComponent(type);
        GameLog.Write($"{Label(enemy.transform)} mimics a voice for {seconds:0.##} s");
        enemy.StartCoroutine(Mimicking(stream, type, seconds));
    }

    static IEnumerator Mimicking(Component stream, Type type, float seconds)
    {
        const int rate = 24000;
        type.GetMethod("StartStream").Invoke(stream, new object[] { rate });
        var send = type.GetMethod("Send");
        var voice = new VoiceSynth(180f, rate);
        float start = Time.unscaledTime;
        long sent = 0;
        while (stream != null && sent < (long)(seconds * rate))
        {
            long due = Math.Min((long)((Time.unscaledTime - start) * rate), (long)(seconds * rate));
            if (due > sent) send.Invoke(stream, new object[] { voice.Next((int)(due - sent)) });
            sent = Math.Max(sent, due);
            yield return null;
        }
    }

    /// <summary>The lever on the moon: the ship takes off, then has left.</summary>
    public static void Leave()
    {
        if (!Round.shipHasLanded || Round.shipIsLeaving) throw new InvalidOperationException("The ship is not landed.");
        var lever = Object.FindObjectOfType<StartMatchLever>();
        lever.LeverAnimation();
        lever.PullLever();
    }

    /// <summary>The quick menu's Leave Game.</summary>
    public static void Disconnect()
    {
        var net = NetworkManager.Singleton;
        if (StartOfRound.Instance == null && (net == null || !net.IsListening)) throw new InvalidOperationException("Not in a game.");
        GameNetworkManager.Instance.Disconnect();
    }
}
