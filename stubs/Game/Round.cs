// Stand-in for the game's round classes: StartOfRound (the ship, its players, routing, landing and leaving),
// RoundManager (the level: seeded generation, scrap, enemies, lights), TimeOfDay, HUDManager, the ship's lever,
// terminal and lights, and the unlockables and items lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;

    public Animator shipAnimator;
    public Animator shipDoorsAnimator;
    public AudioSource shipDoorAudio;
    public Transform elevatorTransform;
    public ShipLights shipRoomLights;
    public AudioListener audioListener;
    public AudioSource speakerAudioSource;
    public DissonanceComms voiceChatModule;
    public GameObject suitPrefab;
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;
    public int randomMapSeed;
    /// <summary>Seconds a route to another moon takes.</summary>
    public float travelSeconds = 2f;
    /// <summary>Where rendering is culled from: the local camera, or what SetOcclusionCullerToPosition set.</summary>
    public Vector3 occlusionCullerPosition;
    /// <summary>How high above its resting place the ship flies while landing or taking off.</summary>
    private float _shipLift;

    private void Awake()
    {
        Instance = this;
    }

    public Vector3 SpawnPoint(int slot) => new Vector3(-3 + 2 * slot, 0, 1);

    /// <summary>Inside the ship's room: a box around the ship's floor.</summary>
    public bool IsInShip(Vector3 world)
    {
        var p = elevatorTransform.InverseTransformPoint(world);
        return Mathf.Abs(p.x) <= 7f && Mathf.Abs(p.z) <= 5f && p.y >= -1f && p.y <= 7f;
    }

    /// <summary>The ship scene is up: the moon from the save, and the local player takes the first slot.</summary>
    public void OnLocalClientLoaded(TMPro.TextMeshProUGUI cursorTip, UnityEngine.UI.Image cursorIcon)
    {
        var game = GameNetworkManager.Instance;
        currentLevelID = Mathf.Clamp(ES3.Load("CurrentPlanetID", game.currentSaveFileName, 0), 0, levels.Length - 1);
        currentLevel = levels[currentLevelID];
        GameLog.Write("ship loaded, in orbit of " + currentLevel.PlanetName);
        var me = allPlayerScripts[0];
        me.cursorTip = cursorTip;
        me.cursorIcon = cursorIcon;
        TakeSlot(me, NetworkManager.Singleton.LocalClientId, game.username, true);
        game.localPlayerController = me;
    }

    /// <summary>An approved client's player takes the next free slot; false when none is free.</summary>
    public bool OnClientConnect(ulong clientId, string username)
    {
        var slot = allPlayerScripts.FirstOrDefault(p => !p.isPlayerControlled && !p.isPlayerDead);
        if (slot == null) return false;
        TakeSlot(slot, clientId, username, false);
        return true;
    }

    private void TakeSlot(PlayerControllerB p, ulong clientId, string username, bool local)
    {
        p.playerClientId = clientId;
        p.playerUsername = username;
        p.playerSteamId = 76561197960265728UL + clientId;
        p.isPlayerControlled = true;
        p.isPlayerDead = false;
        p.health = 100;
        fullyLoadedPlayers.Add(clientId);
        if (local)
        {
            p.gameplayCamera.enabled = true;
            p.gameplayCamera.tag = "MainCamera";
            voiceChatModule.LocalPlayerName = username;
        }
        else
        {
            voiceChatModule.AddRemotePlayer(username);
            p.currentVoiceChatAudioSource.Play();
        }
        GameLog.Write($"{username} is on the ship (slot {Array.IndexOf(allPlayerScripts, p)})");
    }

    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || travellingToNewLevel || levels == null || levelID < 0 || levelID >= levels.Length) return;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        StartCoroutine(TravelTo(levelID));
    }

    private IEnumerator TravelTo(int levelID)
    {
        travellingToNewLevel = true;
        GameLog.Write("routing to " + levels[levelID].PlanetName);
        yield return new WaitForSeconds(travelSeconds);
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        travellingToNewLevel = false;
        GameLog.Write("in orbit of " + currentLevel.PlanetName);
    }

    /// <summary>The lever was pulled in orbit: the seed is fixed and the ship descends to the current moon.</summary>
    public void StartGame()
    {
        if (!inShipPhase || travellingToNewLevel || currentLevel == null) return;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : new System.Random().Next(1, 100000000);
        inShipPhase = false;
        GameLog.Write($"landing on {currentLevel.PlanetName} (seed {randomMapSeed})");
        StartCoroutine(LandShip());
    }

    private IEnumerator LandShip()
    {
        var rm = RoundManager.Instance;
        var riders = Riders();
        MoveShip(40f, riders);
        yield return new WaitForSeconds(0.5f);
        rm.GenerateNewLevel(currentLevel, randomMapSeed);
        rm.SpawnScrapInLevel();
        rm.FinishGeneratingNewLevelClientRpc();
        // The speaker greets the crew while the ship comes down.
        speakerAudioSource.Play();
        GameLog.Write("ship speaker: landing announcement");
        yield return Ride(0f, 1.2f, riders);
        shipHasLanded = true;
        SetShipDoors(false);
        GameLog.Write("landed on " + currentLevel.PlanetName);
        OnShipLandedMiscEvents();
        TimeOfDay.Instance.StartDay();
        rm.BeginEnemySpawning();
        rm.PlotOutEnemiesForNextHour();
        rm.SpawnDaytimeEnemiesOutside();
    }

    /// <summary>What flies with the ship: the players and loose items in its room (furniture follows by itself).</summary>
    private List<Transform> Riders()
    {
        var list = allPlayerScripts.Where(p => IsInShip(p.transform.position)).Select(p => p.transform).ToList();
        list.AddRange(FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld && IsInShip(g.transform.position)).Select(g => g.transform));
        return list;
    }

    private void MoveShip(float lift, List<Transform> riders)
    {
        var delta = Vector3.up * (lift - _shipLift);
        _shipLift = lift;
        elevatorTransform.position += delta;
        foreach (var t in riders)
            if (t != null) t.position += delta;
    }

    private IEnumerator Ride(float lift, float seconds, List<Transform> riders)
    {
        float speed = Mathf.Abs(lift - _shipLift) / seconds;
        while (!Mathf.Approximately(_shipLift, lift))
        {
            MoveShip(Mathf.MoveTowards(_shipLift, lift, speed * Time.deltaTime), riders);
            yield return null;
        }
    }

    private void SetShipDoors(bool closed)
    {
        if (shipDoorsAnimator.GetBool("Closed") == closed) return;
        shipDoorsAnimator.SetBool("Closed", closed);
        shipDoorAudio.PlayOneShot(GameAssets.Clips[closed ? "ShipDoorClose" : "ShipDoorOpen"], 1f);
        GameLog.Write(closed ? "ship doors closed" : "ship doors opened");
    }

    public void OnShipLandedMiscEvents()
    {
        if (currentLevel != null && currentLevel.currentWeather != LevelWeatherType.None)
            HUDManager.Instance.DisplayTip("Weather alert!", $"{currentLevel.currentWeather} on {currentLevel.PlanetName}");
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (!shipHasLanded || shipIsLeaving) return;
        GameLog.Write(leavingOnMidnight ? "it is midnight: the ship leaves" : "nobody is left alive: the ship leaves");
        ShipLeave();
    }

    /// <summary>The lever was pushed back on the moon: doors close and the ship takes off, then has left.</summary>
    public void ShipLeave()
    {
        if (!shipHasLanded || shipIsLeaving) return;
        StartCoroutine(TakeOff());
    }

    private IEnumerator TakeOff()
    {
        shipIsLeaving = true;
        shipHasLanded = false;
        SetShipDoors(true);
        GameLog.Write("the ship takes off from " + currentLevel.PlanetName);
        yield return Ride(40f, 2.5f, Riders());
        ShipHasLeft();
    }

    public void ShipHasLeft()
    {
        if (inShipPhase) return;
        var riders = Riders();
        inShipPhase = true;
        shipHasLanded = false;
        shipIsLeaving = false;
        var lever = FindObjectOfType<StartMatchLever>();
        if (lever != null) lever.leverHasBeenPulled = false;
        SetShipDoors(true);
        GameLog.Write("the ship has left " + (currentLevel != null ? currentLevel.PlanetName : "the moon"));
        TimeOfDay.Instance.EndDay();
        RoundManager.Instance.UnloadLevel();
        MoveShip(0f, riders);
        ReviveDeadPlayers();
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.SaveGame();
    }

    /// <summary>Back in orbit: the dead come back and everyone left outside is brought aboard.</summary>
    private void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var p = allPlayerScripts[i];
            if (!p.isPlayerControlled && !p.isPlayerDead) continue;
            bool outside = !IsInShip(p.transform.position);
            if (outside) p.transform.position = elevatorTransform.TransformPoint(SpawnPoint(i));
            if (!p.isPlayerDead)
            {
                if (outside) GameLog.Write(p.playerUsername + " is back on the ship");
                continue;
            }
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = 100;
            p.causeOfDeath = CauseOfDeath.Unknown;
            if (p.deadBody != null) Destroy(p.deadBody.gameObject);
            p.deadBody = null;
            GameLog.Write(p.playerUsername + " revived");
        }
    }

    public void SetOcclusionCullerToPosition(Vector3 targetPosition)
    {
        occlusionCullerPosition = targetPosition;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    public RuntimeDungeon dungeonGenerator;
    public GameObject currentLevelRoot;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();
    /// <summary>Where scrap may be placed in the current level.</summary>
    public List<Transform> scrapSpawnPoints = new List<Transform>();
    public List<Transform> enemyVents = new List<Transform>();
    public List<Light> allPoweredLights = new List<Light>();
    public Vector3 outsideEnemySpawnPosition;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public int currentDungeonType = -1;
    public bool lightsOn = true;
    public bool enemySpawningStarted;
    public int currentHour;

    private readonly List<float> _spawnTimes = new List<float>();
    private System.Random _enemyRandom = new System.Random();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>Builds the level from the seed: the same seed always gives the same interior and the same places.</summary>
    public void GenerateNewLevel(SelectableLevel level, int seed)
    {
        var rng = new System.Random(seed);
        float R(float a, float b) => Mathf.Round((a + (float)rng.NextDouble() * (b - a)) * 2f) / 2f;
        GameObject N(string name, Transform parent, float x = 0, float y = 0, float z = 0) => GameAssets.Node(name, parent, x, y, z);

        currentDungeonType = rng.Next(GameAssets.Flows.Length);
        currentLevelRoot = new GameObject(level.sceneName);
        var outside = N("Environment", currentLevelRoot.transform).transform;
        outsideEnemySpawnPosition = new Vector3(R(-40, 40), 0, R(40, 60));
        var dropship = N("ItemShipAnimContainer", outside, R(12, 20), 0, R(-10, 10)).AddComponent<ItemDropship>();
        dropship.shipAnimator = N("ItemShip", dropship.transform).AddComponent<Animator>();
        N("ShipMesh", dropship.shipAnimator.transform).AddComponent<MeshRenderer>();
        GameAssets.Source(outside, "WindAmbience", "Ambience", "WindAmbience").transform.localPosition = new Vector3(R(-30, 30), 2, R(20, 40));

        var dungeon = N("Dungeon", currentLevelRoot.transform, 0, -200, 0);
        dungeonGenerator = dungeon.AddComponent<RuntimeDungeon>();
        dungeonGenerator.Generator.DungeonFlow = GameAssets.Flows[currentDungeonType];
        dungeonGenerator.Generator.Seed = seed;
        dungeonGenerator.Generator.Root = dungeon;
        var tiles = new List<Transform>();
        var at = Vector3.zero;
        for (int i = 5 + rng.Next(3); i > 0; i--)
        {
            var tile = N("Tile", dungeon.transform, at.x, 0, at.z).transform;
            tiles.Add(tile);
            var door = N("SteelDoorMapSpawn", tile, 0, 1, 6).AddComponent<AnimatedObjectTrigger>();
            door.triggerAnimator = N("DoorMesh", door.transform).AddComponent<Animator>();
            door.triggerAnimator.gameObject.AddComponent<MeshRenderer>();
            allPoweredLights.Add(N("HangingLight", tile, 0, 4, 0).AddComponent<Light>());
            scrapSpawnPoints.Add(N("ScrapSpawn", tile, R(-4, 4), 0.5f, R(-4, 4)).transform);
            enemyVents.Add(N("EnemyVent", tile, R(-5, 5), 0, -5).transform);
            at += new Vector3(R(10, 16), 0, R(-6, 6));
        }
        for (int i = 1; i < tiles.Count; i += 2)
        {
            var big = N("BigDoor", tiles[i], 6, 0, 0).AddComponent<TerminalAccessibleObject>();
            big.isBigDoor = true;
            big.objectCode = $"{(char)('a' + rng.Next(26))}{rng.Next(10)}";
            N("DoorMesh", big.transform, 0, 2, 0).AddComponent<MeshRenderer>();
        }
        var turret = N("TurretContainer", tiles[rng.Next(tiles.Count)], R(-3, -1), 0, R(-3, 3)).AddComponent<Turret>();
        turret.turretAnimator = N("TurretAnimator", turret.transform).AddComponent<Animator>();
        turret.turretRod = N("TurretRod", turret.turretAnimator.transform, 0, 1, 0).transform;
        turret.turretRod.gameObject.AddComponent<MeshRenderer>();
        var trap = N("SpikeRoofTrapHazard", tiles[rng.Next(tiles.Count)], R(1, 3), 0, R(-3, 3)).AddComponent<SpikeRoofTrap>();
        trap.spikeTrapAnimator = N("SpikeTrapAnimator", trap.transform).AddComponent<Animator>();
        N("Spikes", trap.spikeTrapAnimator.transform, 0, 4, 0).AddComponent<MeshRenderer>();
        var lift = N("MineshaftElevator", dungeon.transform, -8, 0, R(-4, 4)).AddComponent<MineshaftElevatorController>();
        lift.elevatorAnimator = N("ElevatorAnimator", lift.transform).AddComponent<Animator>();
        N("ElevatorCar", lift.elevatorAnimator.transform).AddComponent<MeshRenderer>();

        dungeonCompletedGenerating = true;
        lightsOn = true;
        GameLog.Write($"level {level.sceneName} generated: interior {GameAssets.Flows[currentDungeonType].name}, {tiles.Count} rooms (seed {seed})");
    }

    /// <summary>The level goes away with what was left on the moon.</summary>
    public void UnloadLevel()
    {
        if (currentLevelRoot == null && !dungeonCompletedGenerating) return;
        string levelName = currentLevelRoot != null ? currentLevelRoot.name : "level";
        var som = StartOfRound.Instance;
        foreach (var e in FindObjectsOfType<EnemyAI>()) Destroy(e.gameObject);
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (!g.isHeld && !som.IsInShip(g.transform.position)) Destroy(g.gameObject);
        foreach (var b in FindObjectsOfType<DeadBodyInfo>()) Destroy(b.gameObject);
        foreach (var v in FindObjectsOfType<VehicleController>())
            if (!som.IsInShip(v.transform.position)) Destroy(v.gameObject);
        if (currentLevelRoot != null) Destroy(currentLevelRoot);
        currentLevelRoot = null;
        SpawnedEnemies.Clear();
        spawnedScrap.Clear();
        scrapSpawnPoints.Clear();
        enemyVents.Clear();
        allPoweredLights.Clear();
        _spawnTimes.Clear();
        dungeonCompletedGenerating = dungeonFinishedGeneratingForAllPlayers = enemySpawningStarted = false;
        currentDungeonType = -1;
        lightsOn = true;
        GameLog.Write($"level {levelName} unloaded");
    }

    public void TurnOnAllLights(bool on)
    {
        lightsOn = on;
        foreach (var l in allPoweredLights)
            if (l != null) l.enabled = on;
        GameLog.Write(on ? "level power on: lights on" : "level power off: lights off");
    }

    /// <summary>
    /// In this stub, disableFlashlights is ignored and flickerFlashlights only changes the log
    /// line. Only the level's powered lights go dark for 0.3 seconds, then return to the lightsOn
    /// state. The game's version also acts on players' flashlights according to these flags.
    /// </summary>
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        GameLog.Write("level lights flicker" + (flickerFlashlights ? " (flashlights too)" : ""));
        StartCoroutine(Flicker());
    }

    private IEnumerator Flicker()
    {
        foreach (var l in allPoweredLights)
            if (l != null) l.enabled = false;
        yield return new WaitForSeconds(0.3f);
        foreach (var l in allPoweredLights)
            if (l != null) l.enabled = lightsOn;
    }

    /// <summary>One scrap item per spawn point, chosen from the scrap items with the round's seed.</summary>
    public void SpawnScrapInLevel()
    {
        var som = StartOfRound.Instance;
        var pool = som.allItemsList.itemsList.Where(it => it != null && it.isScrap && it.spawnPrefab != null).ToList();
        var random = new System.Random(som.randomMapSeed);
        foreach (var point in scrapSpawnPoints)
        {
            if (point == null || pool.Count == 0) continue;
            var item = pool[random.Next(pool.Count)];
            var copy = Instantiate(item.spawnPrefab, point.position, Quaternion.identity);
            var grabbable = copy.GetComponent<GrabbableObject>();
            grabbable.scrapValue = random.Next(item.minValue, Math.Max(item.minValue, item.maxValue) + 1);
            copy.GetComponent<NetworkObject>().Spawn();
            spawnedScrap.Add(grabbable);
        }
        GameLog.Write($"scrap spawned: {spawnedScrap.Count} items");
    }

    public void FinishGeneratingNewLevelClientRpc()
    {
        dungeonFinishedGeneratingForAllPlayers = true;
        GameLog.Write("level finished generating");
    }

    public void BeginEnemySpawning()
    {
        if (enemySpawningStarted) return;
        enemySpawningStarted = true;
        currentHour = 0;
        _enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 1);
    }

    /// <summary>Plans the inside enemy that comes out of a vent at some moment of the next hour.</summary>
    public void PlotOutEnemiesForNextHour()
    {
        if (!enemySpawningStarted) return;
        currentHour++;
        var tod = TimeOfDay.Instance;
        _spawnTimes.Add(tod.globalTime + tod.lengthOfHours * (0.2f + 0.6f * (float)_enemyRandom.NextDouble()));
    }

    private void Update()
    {
        var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
        if (!enemySpawningStarted || _spawnTimes.Count == 0 || level == null || TimeOfDay.Instance.globalTime < _spawnTimes[0]) return;
        _spawnTimes.RemoveAt(0);
        if (level.Enemies.Count == 0 || enemyVents.Count == 0) return;
        SpawnEnemyFromVent(level.Enemies[_enemyRandom.Next(level.Enemies.Count)], enemyVents[_enemyRandom.Next(enemyVents.Count)].position);
    }

    public void SpawnEnemiesOutside()
    {
        SpawnOutside(false);
    }

    public void SpawnDaytimeEnemiesOutside()
    {
        SpawnOutside(true);
    }

    private void SpawnOutside(bool daytime)
    {
        var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
        if (level == null) return;
        foreach (var type in level.OutsideEnemies)
            if (type != null && type.isOutsideEnemy && type.isDaytimeEnemy == daytime)
                SpawnEnemyFromVent(type, outsideEnemySpawnPosition);
    }

    public void SpawnEnemyFromVent(EnemyType enemyType, Vector3 position)
    {
        if (enemyType == null || enemyType.enemyPrefab == null) return;
        var copy = Instantiate(enemyType.enemyPrefab, position, Quaternion.identity);
        var enemy = copy.GetComponent<EnemyAI>();
        enemy.enemyType = enemyType;
        enemy.isOutside = position.y > -80f;
        copy.GetComponent<NetworkObject>().Spawn();
        SpawnedEnemies.Add(enemy);
        GameLog.Write($"{enemyType.enemyName} spawned at {position}");
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public float globalTime;
    public float normalizedTimeOfDay;
    public float globalTimeSpeedMultiplier = 1f;
    /// <summary>Real seconds an in-game hour lasts; the day runs from 8:00 to midnight.</summary>
    public float lengthOfHours = 40f;
    public int numberOfHours = 16;
    public int hour;
    /// <summary>The clock runs while this is set (from landing until the ship leaves).</summary>
    public bool currentDayTimeStarted;

    public float totalTime => lengthOfHours * numberOfHours;

    private void Awake()
    {
        Instance = this;
    }

    public void StartDay()
    {
        globalTime = normalizedTimeOfDay = 0f;
        hour = 0;
        currentDayTimeStarted = true;
    }

    public void EndDay()
    {
        currentDayTimeStarted = false;
    }

    private void Update()
    {
        if (currentDayTimeStarted) MoveGlobalTime();
    }

    public void MoveGlobalTime()
    {
        globalTime = Mathf.Clamp(globalTime + Time.deltaTime * globalTimeSpeedMultiplier, 0f, totalTime);
        normalizedTimeOfDay = globalTime / totalTime;
        int now = Mathf.Clamp((int)(normalizedTimeOfDay * numberOfHours), 0, numberOfHours);
        if (now == hour) return;
        hour = now;
        GameLog.Write($"clock: {(8 + hour) % 24:00}:00");
        var rm = RoundManager.Instance;
        if (hour >= numberOfHours) StartOfRound.Instance.ShipLeaveAutomatically(true);
        else if (rm != null)
        {
            rm.PlotOutEnemiesForNextHour();
            if (hour == numberOfHours / 2) rm.SpawnEnemiesOutside();
        }
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public CanvasGroup holdInteractionCanvasGroup;
    public GameObject HUDContainer;
    public bool hudHidden;

    private void Awake()
    {
        Instance = this;
    }

    public void HideHUD(bool hide)
    {
        hudHidden = hide;
        if (HUDContainer != null) HUDContainer.SetActive(!hide);
        GameLog.Write(hide ? "HUD hidden" : "HUD shown");
    }

    /// <summary>
    /// DisplayTip only writes the header and body to the game log in this stub, unlike the game's
    /// HUD manager, which shows them as a tip on screen.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText)
    {
        GameLog.Write($"tip: {headerText} {bodyText}");
    }
}

public class StartMatchLever : MonoBehaviour
{
    public bool leverHasBeenPulled;

    /// <summary>The lever moves in orbit with a moon chosen (to land) and on the moon once landed (to leave).</summary>
    public void LeverAnimation()
    {
        var som = StartOfRound.Instance;
        if (som == null || som.travellingToNewLevel) return;
        if (som.inShipPhase ? som.currentLevel == null || leverHasBeenPulled : !som.shipHasLanded || !leverHasBeenPulled) return;
        leverHasBeenPulled = som.inShipPhase;
        GameLog.Write(leverHasBeenPulled ? "lever pulled" : "lever pushed back");
    }

    public void PullLever()
    {
        var som = StartOfRound.Instance;
        if (som == null) return;
        if (som.inShipPhase && leverHasBeenPulled) som.StartGame();
        else if (som.shipHasLanded && !leverHasBeenPulled) som.ShipLeave();
    }
}

public class Terminal : MonoBehaviour
{
    public int groupCredits = 60;
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];

    private void Awake()
    {
        if (GameNetworkManager.Instance != null) groupCredits = ES3.Load("GroupCredits", GameNetworkManager.Instance.currentSaveFileName, groupCredits);
    }
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName;
    public GameObject vehiclePrefab;
    public int creditsWorth;
}

public class ShipLights : MonoBehaviour
{
    public bool areLightsOn = true;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public bool spawnPrefab;
    public Material suitMaterial;
    public GameObject headCostumeObject;
    public GameObject lowerTorsoCostumeObject;
    public bool alreadyUnlocked;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
