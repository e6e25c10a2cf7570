// Stand-in for the game's player classes: PlayerControllerB (health, death, interaction, input handlers),
// the ragdoll's DeadBodyInfo, CauseOfDeath, and the suit rack's UnlockableSuit.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

/// <summary>
/// This stub defines only Unknown and Bludgeoning, while the game's CauseOfDeath lists many more
/// causes of death.
/// </summary>
public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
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
        public Transform localItemHolder;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public AudioSource movementAudio;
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

        private Vector3 _lastPosition;
        private float _stride;

        private void Update()
        {
            var som = StartOfRound.Instance;
            if (isPlayerControlled && som != null)
            {
                isInsideFactory = transform.position.y < -80f;
                isInHangarShipRoom = som.IsInShip(transform.position);
            }
            AnimateLegs();
            if (!IsLocal || !isPlayerControlled || isPlayerDead) return;
            isHoldingInteract = Keyboard.current != null && Keyboard.current.eKey.isPressed;
            SetHoverTipAndCurrentInteractTrigger();
            ClickHoldInteraction();
        }

        /// <summary>The legs swing while the body moves and come back to rest when it stops.</summary>
        private void AnimateLegs()
        {
            // The stub turns the thigh bones itself from the body's measured speed, while the game
            // plays the player's walk cycle through the body's Animator.
            float speed = Time.deltaTime > 0f ? (transform.position - _lastPosition).magnitude / Time.deltaTime : 0f;
            _lastPosition = transform.position;
            _stride = speed > 0.2f ? _stride + Time.deltaTime * 8f : 0f;
            var spine = thisPlayerModel != null ? thisPlayerModel.transform.parent.Find("metarig/spine") : null;
            if (spine == null) return;
            float swing = Mathf.Sin(_stride) * 30f;
            var left = spine.Find("thigh.L");
            var right = spine.Find("thigh.R");
            if (left != null) left.localRotation = Quaternion.Euler(swing, 0f, 0f);
            if (right != null) right.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        }

        /// <summary>Takes an item in hand: it sits at the item holder; an item already in hand is dropped.</summary>
        public void GrabObject(GrabbableObject item)
        {
            DropAllHeldItems();
            item.transform.SetParent(serverItemHolder, false);
            item.transform.localPosition = item.itemProperties != null ? item.itemProperties.positionOffset : Vector3.zero;
            item.transform.localRotation = Quaternion.Euler(item.itemProperties != null ? item.itemProperties.rotationOffset : Vector3.zero);
            item.isHeld = true;
            item.playerHeldBy = this;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            GameLog.Write($"{playerUsername} picked up {item.ItemName}");
        }

        public void DropAllHeldItems()
        {
            var item = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            if (item == null) return;
            item.transform.SetParent(null, true);
            item.transform.position = transform.position + Vector3.up * 0.3f;
            item.transform.rotation = Quaternion.identity;
            item.isHeld = false;
            item.playerHeldBy = null;
            GameLog.Write($"{playerUsername} dropped {item.ItemName}");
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
            // The stub changes the state directly and sends no network message, while in the game
            // the owning client kills its player and informs the others through RPCs.
            if (isPlayerDead || !isPlayerControlled) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            holdingWalkieTalkie = speakingToWalkieTalkie = false;
            DropAllHeldItems();
            GameLog.Write($"{playerUsername} died ({causeOfDeath})");
            if (spawnBody) SpawnDeadBody(bodyVelocity, causeOfDeath, deathAnimation);
            // With nobody left alive the ship leaves on its own.
            var som = StartOfRound.Instance;
            if (som != null && System.Array.TrueForAll(som.allPlayerScripts, p => !p.isPlayerControlled || p.isPlayerDead))
                som.ShipLeaveAutomatically();
        }

        private void SpawnDeadBody(Vector3 bodyVelocity, CauseOfDeath cause, int deathAnimation)
        {
            var som = StartOfRound.Instance;
            List<GameObject> ragdolls = som != null ? som.playerRagdolls : null;
            if (ragdolls == null || ragdolls.Count == 0) return;
            var prefab = ragdolls[Mathf.Clamp(deathAnimation, 0, ragdolls.Count - 1)];
            if (prefab == null) return;

            var body = Object.Instantiate(prefab, transform.position, transform.rotation);
            deadBody = body.GetComponent<DeadBodyInfo>();
            foreach (var r in body.GetComponentsInChildren<SkinnedMeshRenderer>()) r.sharedMaterial = thisPlayerModel.sharedMaterial;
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
            // The stub picks the nearest AnimatedObjectTrigger within grabDistance of the eye by
            // distance alone, with walls and facing ignored, while the game raycasts from the
            // camera to find the interact trigger being looked at.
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
            // The stub only writes to the log and the player never leaves the ground, unlike the
            // game, where this makes the player jump.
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
