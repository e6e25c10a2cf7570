// Stand-in for the game's loaded assets (moons, interiors, suits and furniture, items, enemy types, ragdolls,
// the buyable vehicle, audio clips with their mixer groups, the TMP font) and the sounds it makes; the asset
// bundles are not available here. Prefabs are inactive-parented GameObjects kept alive across scene loads.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen.Graph;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

public static class GameAssets
{
    static GameObject _root;
    public static SelectableLevel[] Levels;
    public static DungeonFlow[] Flows;
    public static UnlockablesList Unlockables;
    public static AllItemsList Items;
    public static EnemyType[] Enemies;
    public static List<GameObject> Ragdolls;
    public static GameObject SuitPrefab, VehiclePrefab;
    public static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
    public static readonly Dictionary<string, AudioMixerGroup> Mixers = new Dictionary<string, AudioMixerGroup>();
    public static TMP_FontAsset Font;

    /// <summary>Builds the assets once per engine boot (a boot destroys every object).</summary>
    public static void Ensure()
    {
        if (_root != null) return;
        _root = new GameObject("GameAssets");
        _root.SetActive(false);
        Object.DontDestroyOnLoad(_root);
        Clips.Clear();
        Mixers.Clear();

        // Unity's AudioMixerGroup cannot be created with a constructor from script, since its
        // groups come from an AudioMixer asset. This stub makes each group directly by name, so
        // Source can look up any of these five names, and any other name throws
        // KeyNotFoundException.
        foreach (string m in new[] { "Master", "SFX", "Voice", "Music", "Ambience" }) Mixers[m] = new AudioMixerGroup(m);
        // Both noise clips draw from this one seeded generator in declaration order, so
        // CreatureGrowl takes the first 44100 values and WindAmbience the next 88200; reordering
        // the Clip calls changes both waveforms.
        var noise = new System.Random(7);
        Clip("AirhornBlast", 1f, t => 0.6f * Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 349f * t)) * Mathf.Min(1f, t * 50f) * Mathf.Min(1f, (1f - t) * 20f));
        Clip("BellDing", 1.2f, t => 0.7f * Mathf.Sin(2f * Mathf.PI * 880f * t) * (float)Math.Exp(-3f * t));
        Clip("ShipDoorOpen", 0.8f, t => 0.5f * Mathf.Sin(2f * Mathf.PI * (90f + 60f * t) * t) * (1f - t / 0.8f));
        Clip("ShipDoorClose", 0.8f, t => 0.5f * Mathf.Sin(2f * Mathf.PI * (150f - 60f * t) * t) * (1f - t / 0.8f));
        Clip("ShipIntroSpeech", 2f, t => 0.5f * Mathf.Sin(2f * Mathf.PI * 220f * t) * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 4f * t)));
        Clip("CreatureGrowl", 1f, t => 0.6f * (0.4f * (float)(noise.NextDouble() * 2 - 1) + Mathf.Sin(2f * Mathf.PI * 70f * t)) * Mathf.Min(1f, 1f - t));
        Clip("EngineLoop", 1f, t => 0.4f * Mathf.Sin(2f * Mathf.PI * 55f * t) + 0.2f * Mathf.Sin(2f * Mathf.PI * 110f * t));
        Clip("RecordPlayerMusic", 2f, t => 0.2f * (Mathf.Sin(2f * Mathf.PI * 262f * t) + Mathf.Sin(2f * Mathf.PI * 330f * t) + Mathf.Sin(2f * Mathf.PI * 392f * t)));
        Clip("WindAmbience", 2f, t => 0.3f * (float)(noise.NextDouble() * 2 - 1));

        // Unlike a real TMP_FontAsset, this instance has no atlas or glyph data, only the name the
        // game's font carries.
        Font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        Font.name = "3270-Regular SDF";

        Flows = new[] { "Level1Flow", "Level2Flow", "Level3Flow" }.Select(n => Named<DungeonFlow>(n)).ToArray();
        Items = ScriptableObject.CreateInstance<AllItemsList>();
        AddItem("LargeAxle", "Large axle", true, 36, 56, 0, null);
        AddItem("Bell", "Brass bell", true, 48, 80, 0, "BellDing");
        AddItem("Airhorn", "Airhorn", true, 52, 72, 0, "AirhornBlast");
        AddItem("WalkieTalkie", "Walkie-talkie", false, 0, 0, 12, null);
        AddItem("Flashlight", "Flashlight", false, 0, 0, 15, null).spawnPrefab.transform.Find("Mesh").gameObject.AddComponent<Light>();

        Enemies = new[]
        {
            AddEnemy("Flowerman", "Bracken", false, false), AddEnemy("Crawler", "Thumper", false, false),
            AddEnemy("HoarderBug", "Hoarding bug", false, false), AddEnemy("MaskedPlayerEnemy", "Masked", false, false),
            AddEnemy("MouthDog", "Eyeless dog", true, false), AddEnemy("DoublewingBird", "Manticoil", true, true),
        };

        Ragdolls = new List<GameObject> { Ragdoll("PlayerRagdoll"), Ragdoll("PlayerRagdollBurnt") };

        VehiclePrefab = Node("CompanyCruiser", _root.transform);
        VehiclePrefab.AddComponent<VehicleController>();
        VehiclePrefab.AddComponent<Unity.Netcode.NetworkObject>();
        Node("Body", VehiclePrefab.transform, 0, 1, 0).AddComponent<MeshRenderer>();
        Node("HeadlightL", VehiclePrefab.transform, -0.8f, 1, 2.4f).AddComponent<Light>();
        Node("HeadlightR", VehiclePrefab.transform, 0.8f, 1, 2.4f).AddComponent<Light>();
        Source(VehiclePrefab.transform, "EngineAudio", "SFX", "EngineLoop");

        SuitPrefab = Node("ChangeSuit", _root.transform);
        SuitPrefab.AddComponent<AutoParentToShip>();
        SuitPrefab.AddComponent<UnlockableSuit>();
        Node("SuitMesh", SuitPrefab.transform, 0, 1, 0).AddComponent<SkinnedMeshRenderer>();

        Unlockables = ScriptableObject.CreateInstance<UnlockablesList>();
        foreach (string s in new[] { "Orange", "Green", "Hazard", "Bee" })
            Unlockables.unlockables.Add(new UnlockableItem { unlockableName = s + " suit", suitMaterial = new Material("ScavengerSuit" + s), alreadyUnlocked = true });
        var bee = Unlockables.unlockables[3];
        bee.headCostumeObject = Node("BeeAntennae", _root.transform);
        bee.headCostumeObject.AddComponent<MeshRenderer>();
        bee.lowerTorsoCostumeObject = Node("BeeTail", _root.transform);
        bee.lowerTorsoCostumeObject.AddComponent<MeshRenderer>();
        Unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Cupboard", alreadyUnlocked = true });
        var recordPlayer = Furniture("RecordPlayerContainer", 5);
        Source(recordPlayer.transform, "RecordPlayerAudio", "Music", "RecordPlayerMusic");
        Unlockables.unlockables.Add(new UnlockableItem { unlockableName = "Record player", prefabObject = recordPlayer, spawnPrefab = true, alreadyUnlocked = true });

        Levels = new[]
        {
            Level(0, "41 Experimentation", "Level1Experimentation", LevelWeatherType.None),
            Level(1, "220 Assurance", "Level2Assurance", LevelWeatherType.Rainy),
            Level(2, "8 Titan", "Level8Titan", LevelWeatherType.Foggy),
        };
    }

    // ---- building blocks ----------------------------------------------------

    public static GameObject Node(string name, Transform parent, float x = 0, float y = 0, float z = 0)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(x, y, z);
        return go;
    }

    /// <summary>A 3D AudioSource on its own child, routed to a mixer group, with a clip it plays only when asked.</summary>
    public static AudioSource Source(Transform parent, string name, string mixer, string clip = null, float spatial = 1f)
    {
        var s = Node(name, parent).AddComponent<AudioSource>();
        s.playOnAwake = false;
        s.spatialBlend = spatial;
        s.outputAudioMixerGroup = Mixers[mixer];
        if (clip != null) s.clip = Clips[clip];
        return s;
    }

    static T Named<T>(string name) where T : ScriptableObject
    {
        var so = ScriptableObject.CreateInstance<T>();
        so.name = name;
        return so;
    }

    static void Clip(string name, float seconds, Func<float, float> wave)
    {
        // Every clip is mono at 44100 Hz with sample i taken at time i/44100; for example,
        // BellDing's 1.2 seconds give 52920 samples.
        int n = (int)(seconds * 44100);
        var data = new float[n];
        for (int i = 0; i < n; i++) data[i] = wave(i / 44100f);
        var clip = AudioClip.Create(name, n, 1, 44100, false);
        clip.SetData(data, 0);
        Clips[name] = clip;
    }

    static Item AddItem(string asset, string itemName, bool scrap, int min, int max, int credits, string clip)
    {
        var item = Named<Item>(asset);
        item.itemName = itemName;
        item.isScrap = scrap;
        item.minValue = min;
        item.maxValue = max;
        item.creditsWorth = credits;
        item.positionOffset = new Vector3(0f, 0.1f, 0.2f);
        item.rotationOffset = new Vector3(0f, 90f, 0f);
        item.spawnPrefab = Node(asset, _root.transform);
        item.spawnPrefab.AddComponent<GrabbableObject>().itemProperties = item;
        item.spawnPrefab.AddComponent<Unity.Netcode.NetworkObject>();
        Node("Mesh", item.spawnPrefab.transform).AddComponent<MeshRenderer>();
        if (clip != null) Source(item.spawnPrefab.transform, "ItemAudio", "SFX", clip);
        Items.itemsList.Add(item);
        return item;
    }

    static EnemyType AddEnemy(string asset, string enemyName, bool outside, bool daytime)
    {
        var type = Named<EnemyType>(asset);
        type.enemyName = enemyName;
        type.isOutsideEnemy = outside;
        type.isDaytimeEnemy = daytime;
        var prefab = type.enemyPrefab = Node(asset, _root.transform);
        prefab.AddComponent<EnemyAI>().enemyType = type;
        prefab.AddComponent<Unity.Netcode.NetworkObject>();
        var body = Node("Body", prefab.transform, 0, 1, 0);
        body.AddComponent<SkinnedMeshRenderer>();
        Node("Head", body.transform, 0, 0.8f, 0.2f);
        Source(prefab.transform, "CreatureSFX", "SFX", "CreatureGrowl");
        Source(prefab.transform, "CreatureVoice", "SFX");
        return type;
    }

    static GameObject Ragdoll(string name)
    {
        var body = Node(name, _root.transform);
        body.AddComponent<DeadBodyInfo>();
        Node("BodyMesh", body.transform).AddComponent<SkinnedMeshRenderer>();
        var bone = Node("metarig", body.transform).transform;
        foreach (string b in new[] { "spine", "spine.001", "spine.002", "spine.003", "spine.004" })
            bone = Node(b, bone, 0, b == "spine" ? 0.3f : 0.2f, 0).transform;
        return body;
    }

    static GameObject Furniture(string name, int unlockableId)
    {
        var go = Node(name, _root.transform);
        var auto = go.AddComponent<AutoParentToShip>();
        var placeable = Node("PlacementCollider", go.transform).AddComponent<PlaceableShipObject>();
        placeable.parentObject = auto;
        placeable.unlockableID = unlockableId;
        Node("Mesh", go.transform, 0, 0.5f, 0).AddComponent<MeshRenderer>();
        return go;
    }

    static SelectableLevel Level(int id, string planet, string scene, LevelWeatherType weather)
    {
        var level = Named<SelectableLevel>(scene);
        level.levelID = id;
        level.PlanetName = planet;
        level.sceneName = scene;
        level.currentWeather = weather;
        level.OutsideEnemies.AddRange(Enemies.Where(e => e.isOutsideEnemy));
        level.Enemies.AddRange(Enemies.Where(e => !e.isOutsideEnemy));
        return level;
    }
}

/// <summary>A voice the stand-in makes up (no microphone or codec here): a gliding tone in syllables, continuous across blocks.</summary>
public sealed class VoiceSynth
{
    readonly float _pitch;
    readonly int _rate;
    double _phase;
    long _n;

    public VoiceSynth(float pitch, int rate)
    {
        _pitch = pitch;
        _rate = rate;
    }

    public float[] Next(int count)
    {
        var block = new float[Math.Max(0, count)];
        for (int i = 0; i < block.Length; i++, _n++)
        {
            double t = _n / (double)_rate;
            // The phase is accumulated rather than computed from t, so the 3 Hz vibrato of ±10%
            // around the pitch does not jump at block boundaries; at 140 Hz and 48000 Hz each step
            // is about 0.018 radians.
            _phase += 2 * Math.PI * _pitch * (1 + 0.1 * Math.Sin(2 * Math.PI * 3 * t)) / _rate;
            block[i] = (float)(0.4 * Math.Sin(_phase) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 5 * t)));
        }
        return block;
    }
}

/// <summary>The other mods, found at run time only (the game has no compile-time reference to them).</summary>
public static class GameMods
{
    static Type Find(string name) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);

    /// <summary>Mirage's stream component, when its assembly is loaded.</summary>
    public static Type MirageStream => Find("Mirage.Unity.AudioStream+AudioStream");

    /// <summary>MoreCompany's cosmetics holder, when the MoreCompany plug-in is running.</summary>
    public static Type Cosmetics
    {
        get
        {
            var main = Resources.FindObjectsOfTypeAll<MonoBehaviour>().FirstOrDefault(b => b.GetType().FullName == "MoreCompany.MainClass");
            return main?.GetType().Assembly.GetType("MoreCompany.Cosmetics.CosmeticApplication");
        }
    }
}
