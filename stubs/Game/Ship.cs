// Stand-in for the game's ship scene (SampleSceneRelay): the round's managers, the HUD, the hangar ship with
// its doors, lights, speaker, lever and terminal, the furniture and suit rack, and the four player slots.
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class ShipScene
{
    public const string Name = "SampleSceneRelay";

    /// <summary>
    /// The stub makes every object of the ship scene in code as named nodes with bare components,
    /// while the game loads SampleSceneRelay as a built scene with its real models and settings.
    /// </summary>
    public static void Build()
    {
        GameAssets.Ensure();
        var systems = new GameObject("Systems").transform;
        var som = GameAssets.Node("StartOfRound", systems).AddComponent<StartOfRound>();
        GameAssets.Node("RoundManager", systems).AddComponent<RoundManager>();
        GameAssets.Node("TimeOfDay", systems).AddComponent<TimeOfDay>();
        som.voiceChatModule = GameAssets.Node("DissonanceSetup", systems).AddComponent<DissonanceComms>();
        var quickMenu = GameAssets.Node("QuickMenu", systems).AddComponent<QuickMenuManager>();

        var hud = GameAssets.Node("HUDManager", systems).AddComponent<HUDManager>();
        var canvas = GameAssets.Node("Canvas", hud.transform).AddComponent<Canvas>();
        hud.HUDContainer = GameAssets.Node("HUDContainer", canvas.transform);
        var tip = GameAssets.Node("CursorTip", hud.HUDContainer.transform).AddComponent<TextMeshProUGUI>();
        tip.font = GameAssets.Font;
        var icon = GameAssets.Node("CursorIcon", hud.HUDContainer.transform).AddComponent<UnityEngine.UI.Image>();
        icon.enabled = false;
        hud.holdInteractionCanvasGroup = GameAssets.Node("HoldInteraction", hud.HUDContainer.transform).AddComponent<CanvasGroup>();
        hud.holdInteractionCanvasGroup.alpha = 0f;

        var ship = GameAssets.Node("HangarShip", new GameObject("Environment").transform);
        som.shipAnimator = ship.AddComponent<Animator>();
        som.elevatorTransform = ship.transform;
        GameAssets.Node("ShipModel", ship.transform).AddComponent<MeshRenderer>();
        var doors = GameAssets.Node("AnimatedShipDoor", ship.transform, 0, 0, -4.5f);
        som.shipDoorsAnimator = doors.AddComponent<Animator>();
        som.shipDoorsAnimator.SetBool("Closed", true);
        GameAssets.Node("DoorLeft", doors.transform, -1, 1.5f, 0).AddComponent<MeshRenderer>();
        GameAssets.Node("DoorRight", doors.transform, 1, 1.5f, 0).AddComponent<MeshRenderer>();
        som.shipDoorAudio = GameAssets.Source(doors.transform, "ShipDoorAudio", "SFX");
        som.shipRoomLights = GameAssets.Node("ShipElectricLights", ship.transform, 0, 5, 0).AddComponent<ShipLights>();
        for (int i = 0; i < 3; i++) GameAssets.Node("Area Light", som.shipRoomLights.transform, -4 + 4 * i, 0, 0).AddComponent<Light>();
        som.speakerAudioSource = GameAssets.Source(ship.transform, "SpeakerAudio", "SFX", "ShipIntroSpeech", 0f);
        var lever = GameAssets.Node("StartGameLever", ship.transform, 2, 1, -3);
        lever.AddComponent<StartMatchLever>();
        GameAssets.Node("LeverMesh", lever.transform).AddComponent<MeshRenderer>();
        var terminal = GameAssets.Node("Terminal", ship.transform, -5, 1, 2).AddComponent<Terminal>();
        terminal.buyableVehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser", vehiclePrefab = GameAssets.VehiclePrefab, creditsWorth = 370 } };
        som.audioListener = new GameObject("AudioListener").AddComponent<AudioListener>();

        som.levels = GameAssets.Levels;
        som.playerRagdolls = GameAssets.Ragdolls;
        som.suitPrefab = GameAssets.SuitPrefab;
        som.unlockablesList = GameAssets.Unlockables;
        som.allItemsList = GameAssets.Items;

        var container = new GameObject("PlayersContainer").transform;
        som.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            var p = som.allPlayerScripts[i] = BuildPlayer(i, container, ship.transform.TransformPoint(som.SpawnPoint(i)));
            p.quickMenuManager = quickMenu;
        }

        // The built-in cupboard, the bought record player and one suit on the rack per unlocked suit.
        var closet = GameAssets.Node("StorageCloset", null);
        var auto = closet.AddComponent<AutoParentToShip>();
        auto.positionOffset = new Vector3(5, 0, 3);
        var placeable = GameAssets.Node("PlacementCollider", closet.transform).AddComponent<PlaceableShipObject>();
        placeable.parentObject = auto;
        placeable.unlockableID = 4;
        GameAssets.Node("Mesh", closet.transform, 0, 1, 0).AddComponent<MeshRenderer>();
        var list = GameAssets.Unlockables.unlockables;
        int rack = 0;
        for (int i = 0; i < list.Count; i++)
        {
            if (!list[i].alreadyUnlocked) continue;
            GameObject placed = null;
            if (list[i].suitMaterial != null)
            {
                placed = Object.Instantiate(GameAssets.SuitPrefab);
                placed.GetComponent<UnlockableSuit>().suitID = i;
                placed.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial = list[i].suitMaterial;
                placed.GetComponent<AutoParentToShip>().positionOffset = new Vector3(-5.5f, 0, -2 + 0.6f * rack++);
            }
            else if (list[i].spawnPrefab && list[i].prefabObject != null)
            {
                placed = Object.Instantiate(list[i].prefabObject);
                placed.GetComponent<AutoParentToShip>().positionOffset = new Vector3(4, 0, -2);
            }
            if (placed != null) placed.transform.position = ship.transform.TransformPoint(placed.GetComponent<AutoParentToShip>().positionOffset);
        }
        closet.transform.position = ship.transform.TransformPoint(auto.positionOffset);

        som.OnLocalClientLoaded(tip, icon);
    }

    /// <summary>One player slot: the body rig, its renderers and costume slots, camera, lights, voice and item holders.</summary>
    static PlayerControllerB BuildPlayer(int slot, Transform parent, Vector3 at)
    {
        var go = GameAssets.Node(slot == 0 ? "Player" : $"Player ({slot})", parent);
        go.transform.position = at;
        var p = go.AddComponent<PlayerControllerB>();
        p.playerUsername = "Player #" + slot;
        p.thisController = go.AddComponent<CharacterController>();

        var model = GameAssets.Node("ScavengerModel", go.transform).transform;
        var rig = GameAssets.Node("metarig", model).transform;
        var spine = GameAssets.Node("spine", rig, 0, 0.9f, 0).transform;
        var chest = spine;
        foreach (string b in new[] { "spine.001", "spine.002", "spine.003" }) chest = GameAssets.Node(b, chest, 0, 0.15f, 0).transform;
        var head = GameAssets.Node("spine.004", chest, 0, 0.2f, 0).transform;
        p.headCostumeContainer = GameAssets.Node("HeadCostume", head, 0, 0.2f, 0).transform;
        p.lowerTorsoCostumeContainer = GameAssets.Node("LowerTorsoCostume", spine).transform;
        Limb(chest, -0.2f, "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L");
        p.serverItemHolder = GameAssets.Node("ServerItemHolder", Limb(chest, 0.2f, "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R")).transform;
        Limb(spine, -0.1f, "thigh.L", "shin.L", "foot.L");
        Limb(spine, 0.1f, "thigh.R", "shin.R", "foot.R");

        var suit = GameAssets.Unlockables.unlockables[0].suitMaterial;
        p.thisPlayerModel = Body("LOD1", model, suit);
        p.thisPlayerModelLOD1 = Body("LOD2", model, suit);
        p.thisPlayerModelLOD2 = Body("LOD3", model, suit);
        p.thisPlayerModelArms = Body("ScavengerModelArmsOnly", model, suit);

        var camera = GameAssets.Node("MainCamera", GameAssets.Node("CameraContainer", go.transform, 0, 1.6f, 0).transform);
        p.gameplayCamera = camera.AddComponent<Camera>();
        p.gameplayCamera.enabled = false;
        p.localItemHolder = GameAssets.Node("LocalItemHolder", camera.transform, 0.3f, -0.3f, 0.5f).transform;
        p.nightVision = GameAssets.Node("NightVision", camera.transform).AddComponent<Light>();
        p.nightVision.enabled = false;
        p.nightVisionRadar = GameAssets.Node("NightVisionRadar", go.transform, 0, 2, 0).AddComponent<Light>();
        p.nightVisionRadar.enabled = false;
        p.currentVoiceChatAudioSource = GameAssets.Source(go.transform, "VoiceSource", "Voice");
        p.currentVoiceChatAudioSource.gameObject.AddComponent<SamplePlaybackComponent>();
        p.movementAudio = GameAssets.Source(go.transform, "PlayerAudio", "SFX");

        // MoreCompany, when running, keeps its cosmetics holder on every player's rig.
        var cosmetics = GameMods.Cosmetics;
        if (cosmetics != null) rig.gameObject.AddComponent(cosmetics);
        return p;
    }

    static Transform Limb(Transform from, float side, params string[] bones)
    {
        foreach (string b in bones) from = GameAssets.Node(b, from, from.name.StartsWith("spine") ? side : 0, -0.25f, 0).transform;
        return from;
    }

    static SkinnedMeshRenderer Body(string name, Transform parent, Material suit)
    {
        var r = GameAssets.Node(name, parent).AddComponent<SkinnedMeshRenderer>();
        r.sharedMaterial = suit;
        return r;
    }
}
