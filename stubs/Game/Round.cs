// Stand-in for the game's round classes: StartOfRound (the ship and its players), RoundManager (the level),
// TimeOfDay, HUDManager, the ship's lever, terminal and lights, and the unlockables and items lists.
using System;
using System.Collections;
using System.Collections.Generic;
using Dissonance;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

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
    public bool travellingToNewLevel;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;
    public int randomMapSeed;
    /// <summary>Seconds a route to another moon takes.</summary>
    public float travelSeconds = 2f;
    /// <summary>Where rendering is culled from: the local camera, or what SetOcclusionCullerToPosition set.</summary>
    public Vector3 occlusionCullerPosition;

    private void Awake()
    {
        Instance = this;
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
    }

    public void OnShipLandedMiscEvents()
    {
        if (currentLevel != null && currentLevel.currentWeather != LevelWeatherType.None)
            GameLog.Write($"weather warning: {currentLevel.currentWeather} on {currentLevel.PlanetName}");
    }

    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (inShipPhase) return;
        GameLog.Write(leavingOnMidnight ? "the ship leaves at midnight" : "the ship leaves: nobody is left alive");
        ShipHasLeft();
    }

    public void ShipHasLeft()
    {
        if (inShipPhase) return;
        inShipPhase = true;
        shipHasLanded = false;
        var lever = FindObjectOfType<StartMatchLever>();
        if (lever != null) lever.leverHasBeenPulled = false;
        GameLog.Write("the ship has left " + (currentLevel != null ? currentLevel.PlanetName : "the moon"));
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.SaveGame();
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
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> spawnedScrap = new List<GrabbableObject>();
    /// <summary>Where scrap may be placed in the current level.</summary>
    public List<Transform> scrapSpawnPoints = new List<Transform>();
    public List<Light> allPoweredLights = new List<Light>();
    public Vector3 outsideEnemySpawnPosition;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public int currentDungeonType = -1;
    public bool lightsOn = true;
    public bool enemySpawningStarted;
    public int currentHour;

    private void Awake()
    {
        Instance = this;
    }

    public void TurnOnAllLights(bool on)
    {
        lightsOn = on;
        foreach (var l in allPoweredLights)
            if (l != null) l.enabled = on;
        GameLog.Write(on ? "level power on: lights on" : "level power off: lights off");
    }

    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false)
    {
        GameLog.Write("level lights flicker" + (flickerFlashlights ? " (flashlights too)" : ""));
    }

    /// <summary>One scrap item per spawn point, chosen from the scrap items with the round's seed.</summary>
    public void SpawnScrapInLevel()
    {
        var som = StartOfRound.Instance;
        var pool = new List<Item>();
        if (som != null && som.allItemsList != null)
            foreach (var it in som.allItemsList.itemsList)
                if (it != null && it.isScrap && it.spawnPrefab != null) pool.Add(it);

        var random = new System.Random(som != null ? som.randomMapSeed : 0);
        foreach (var point in scrapSpawnPoints)
        {
            if (point == null || pool.Count == 0) continue;
            var item = pool[random.Next(pool.Count)];
            var copy = Object.Instantiate(item.spawnPrefab);
            copy.transform.position = point.position;
            copy.SetActive(true);
            var grabbable = copy.GetComponent<GrabbableObject>();
            if (grabbable == null) continue;
            grabbable.itemProperties = item;
            grabbable.scrapValue = random.Next(item.minValue, Math.Max(item.minValue, item.maxValue) + 1);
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
        GameLog.Write("enemies may spawn from now on");
    }

    public void PlotOutEnemiesForNextHour()
    {
        if (!enemySpawningStarted) return;
        currentHour++;
        GameLog.Write($"enemy spawns planned for hour {currentHour}");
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
        var copy = Object.Instantiate(enemyType.enemyPrefab);
        copy.transform.position = position;
        copy.SetActive(true);
        var enemy = copy.GetComponent<EnemyAI>();
        if (enemy != null)
        {
            enemy.enemyType = enemyType;
            SpawnedEnemies.Add(enemy);
        }
        GameLog.Write($"{enemyType.enemyName} spawned at {position}");
    }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;

    public float globalTime;
    public float normalizedTimeOfDay;
    public float globalTimeSpeedMultiplier = 1f;
    public float lengthOfHours = 60f;
    public int numberOfHours = 18;
    public int hour;
    /// <summary>The clock runs while this is set (from landing until the ship leaves).</summary>
    public bool currentDayTimeStarted;

    public float totalTime => lengthOfHours * numberOfHours;

    private void Awake()
    {
        Instance = this;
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
        GameLog.Write($"clock: {(6 + hour) % 24:00}:00");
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
}

public class StartMatchLever : MonoBehaviour
{
    public bool leverHasBeenPulled;

    /// <summary>Moves the lever when it may move: in orbit with a moon chosen, or landed.</summary>
    public void LeverAnimation()
    {
        var som = StartOfRound.Instance;
        if (som == null || som.travellingToNewLevel) return;
        if (som.inShipPhase ? som.currentLevel == null : !som.shipHasLanded) return;
        leverHasBeenPulled = !leverHasBeenPulled;
        GameLog.Write(leverHasBeenPulled ? "lever pulled" : "lever pushed back");
    }

    public void PullLever()
    {
        var som = StartOfRound.Instance;
        if (som == null) return;
        if (leverHasBeenPulled) som.StartGame();
        else if (!som.inShipPhase) som.ShipHasLeft();
    }
}

public class Terminal : MonoBehaviour
{
    public int groupCredits = 60;
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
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

    public void SetShipLightsBoolean(bool setLightsOn)
    {
        if (areLightsOn == setLightsOn) return;
        areLightsOn = setLightsOn;
        foreach (var l in GetComponentsInChildren<Light>(true)) l.enabled = setLightsOn;
        GameLog.Write(setLightsOn ? "ship lights on" : "ship lights off");
    }

    public void ToggleShipLights() => SetShipLightsBoolean(!areLightsOn);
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
