// Stand-in for the game's player classes: PlayerControllerB (health, death, interaction, input handlers),
// the ragdoll's DeadBodyInfo, CauseOfDeath, and the suit rack's UnlockableSuit.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
    public Vector3 initialVelocity;
}

public class UnlockableSuit : MonoBehaviour
{
    public int suitID;

    /// <summary>Empties a costume container and, when a costume is given, puts a copy of it there.</summary>
    public static void ChangePlayerCostumeElement(Transform container, GameObject costume)
    {
        if (container == null) return;
        for (int i = container.childCount - 1; i >= 0; i--) Object.Destroy(container.GetChild(i).gameObject);
        if (costume == null) return;
        var copy = Object.Instantiate(costume, container, false);
        copy.SetActive(true);
    }

    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID)
    {
        var som = StartOfRound.Instance;
        var list = som != null && som.unlockablesList != null ? som.unlockablesList.unlockables : null;
        if (player == null || list == null || suitID < 0 || suitID >= list.Count || list[suitID] == null) return;

        var suit = list[suitID];
        player.currentSuitID = suitID;
        if (suit.suitMaterial != null)
            foreach (var r in new Renderer[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms })
                if (r != null) r.sharedMaterial = suit.suitMaterial;
        ChangePlayerCostumeElement(player.headCostumeContainer, suit.headCostumeObject);
        ChangePlayerCostumeElement(player.lowerTorsoCostumeContainer, suit.lowerTorsoCostumeObject);
        GameLog.Write($"{player.playerUsername} now wears {suit.unlockableName}");
    }

    public void SwitchSuitToThis(PlayerControllerB player) => SwitchSuitForPlayer(player, suitID);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerSteamId;
        public ulong playerClientId;
        public int health = 100;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public CauseOfDeath causeOfDeath;
        public DeadBodyInfo deadBody;
        public int currentSuitID;

        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isCrouching;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool disableLookInput;
        public bool disableMoveInput;

        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public Transform headCostumeContainer;
        public Transform lowerTorsoCostumeContainer;
        public Transform serverItemHolder;
        public Camera gameplayCamera;
        public Light nightVision;
        public Light nightVisionRadar;
        public AudioSource currentVoiceChatAudioSource;
        public CharacterController thisController;
        public QuickMenuManager quickMenuManager;
        public TextMeshProUGUI cursorTip;
        public UnityEngine.UI.Image cursorIcon;

        /// <summary>How far away a door trigger can be reached.</summary>
        public float grabDistance = 1.5f;
        public AnimatedObjectTrigger hoveringOverTrigger;
        public bool isHoldingInteract;
        public float holdInteractProgress;

        private bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        private bool CanAct => IsLocal && isPlayerControlled && !isPlayerDead && !disableMoveInput;
        private IngamePlayerSettings _input;

        private void Start()
        {
            _input = IngamePlayerSettings.Instance;
            if (_input == null) return;
            _input.jumpAction.performed += Jump_performed;
            _input.interactAction.performed += Interact_performed;
            _input.crouchAction.performed += Crouch_performed;
        }

        private void OnDestroy()
        {
            if (_input == null) return;
            _input.jumpAction.performed -= Jump_performed;
            _input.interactAction.performed -= Interact_performed;
            _input.crouchAction.performed -= Crouch_performed;
        }

        private void Update()
        {
            if (!IsLocal || !isPlayerControlled || isPlayerDead) return;
            isHoldingInteract = Keyboard.current != null && Keyboard.current.eKey.isPressed;
            SetHoverTipAndCurrentInteractTrigger();
            ClickHoldInteraction();
        }

        public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
                                 int deathAnimation = 0, Vector3 force = default)
        {
            if (isPlayerDead || !isPlayerControlled || damageNumber <= 0) return;
            health = Mathf.Max(0, health - damageNumber);
            GameLog.Write($"{playerUsername} took {damageNumber} damage ({health} health left)");
            if (health == 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true,
                               CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            GameLog.Write($"{playerUsername} died ({causeOfDeath})");
            if (spawnBody) SpawnDeadBody(bodyVelocity, causeOfDeath, deathAnimation);
        }

        private void SpawnDeadBody(Vector3 bodyVelocity, CauseOfDeath cause, int deathAnimation)
        {
            var som = StartOfRound.Instance;
            List<GameObject> ragdolls = som != null ? som.playerRagdolls : null;
            if (ragdolls == null || ragdolls.Count == 0) return;
            var prefab = ragdolls[Mathf.Clamp(deathAnimation, 0, ragdolls.Count - 1)];
            if (prefab == null) return;

            var body = Object.Instantiate(prefab);
            body.transform.SetPositionAndRotation(transform.position, transform.rotation);
            body.SetActive(true);
            deadBody = body.GetComponent<DeadBodyInfo>();
            if (deadBody == null) deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
            deadBody.playerObjectId = som.allPlayerScripts != null ? System.Array.IndexOf(som.allPlayerScripts, this) : -1;
            deadBody.causeOfDeath = cause;
            deadBody.initialVelocity = bodyVelocity;
        }

        /// <summary>The nearest door trigger in reach becomes the interaction target, and the cursor tip says so.</summary>
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            Vector3 eye = gameplayCamera != null ? gameplayCamera.transform.position : transform.position;
            AnimatedObjectTrigger nearest = null;
            float best = grabDistance * grabDistance;
            foreach (var t in FindObjectsOfType<AnimatedObjectTrigger>())
            {
                float d = (t.transform.position - eye).sqrMagnitude;
                if (d <= best) { best = d; nearest = t; }
            }
            hoveringOverTrigger = nearest;

            string tip = nearest == null ? "" : nearest.boolValue ? "Close door : [E]" : "Open door : [E]";
            if (cursorIcon != null) cursorIcon.enabled = nearest != null;
            if (cursorTip == null || cursorTip.text == tip) return;
            cursorTip.text = tip;
            if (tip.Length > 0) GameLog.Write($"{playerUsername} sees tip: {tip}");
        }

        /// <summary>Fills the hold-interaction meter while interact is held on a target; it empties otherwise.</summary>
        public void ClickHoldInteraction()
        {
            bool holding = isHoldingInteract && hoveringOverTrigger != null;
            holdInteractProgress = holding ? Mathf.Min(1f, holdInteractProgress + Time.deltaTime) : 0f;
            var hud = HUDManager.Instance;
            if (hud != null && hud.holdInteractionCanvasGroup != null)
                hud.holdInteractionCanvasGroup.alpha = holding ? 1f : 0f;
        }

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!CanAct || hoveringOverTrigger == null) return;
            hoveringOverTrigger.TriggerAnimation();
        }

        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!CanAct || isCrouching) return;
            GameLog.Write(playerUsername + " jumps");
        }

        public void Crouch_performed(InputAction.CallbackContext context)
        {
            if (!CanAct) return;
            isCrouching = !isCrouching;
            GameLog.Write($"{playerUsername} {(isCrouching ? "crouches" : "stands up")}");
        }
    }
}
