// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB): a plain component that
// holds the player's state, with small bodies for the methods the plug-in patches or calls
// (movement with gravity, jumping, damage, death, item slots), so Harmony patches have real code
// to act on. Its RPCs reach the other games through the Netcode stand-in's Relay. The game's own
// logic is not rebuilt.
using System.Collections;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public bool criticallyInjured;
        public float sprintMeter = 1f;
        public bool isExhausted;
        public bool isSprinting;
        public bool isCrouching;
        public bool isClimbingLadder;
        public bool isUnderwater;
        public bool isInHangarShipRoom;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public bool isGrabbingObjectAnimation;
        public bool disableMoveInput;
        public bool disablingJetpackControls;
        public bool jetpackControls;
        public bool twoHanded;
        public int isMovementHindered;
        public float jumpForce = 13f;
        public float fallValue;
        public float fallValueUncapped;
        public Vector3 externalForceAutoFade;
        public Vector2 moveInputVector;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public Animator playerBodyAnimator;
        public Transform playerGlobalHead;
        public Transform localVisor;
        public Transform headCostumeContainer;
        public AudioSource movementAudio;
        public QuickMenuManager quickMenuManager;
        public InteractTrigger hoveringOverTrigger;
        public Image cursorIcon;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer;
        public int currentItemSlot;
        public CauseOfDeath causeOfDeath;
        private bool isJumping;
        private bool throwingObject;

        // The game's own input: jump on space, interact on E, use item on the left mouse button
        // (its release too), look with the mouse, crouch on left Ctrl, the quick menu on Escape,
        // the item slots on the mouse wheel, discard on G. Only the owner's player acts on it.
        private InputActionMap playerActions;
        private Vector2 lookInput;
        private void OnEnable()
        {
            if (playerActions == null)
            {
                playerActions = new InputActionMap("Movement");
                Bind("Jump", "<Keyboard>/space", Jump_performed);
                Bind("Interact", "<Keyboard>/e", Interact_performed);
                Bind("ActivateItem", "<Mouse>/leftButton", ActivateItem_performed).canceled += context => { if (IsOwner && isPlayerControlled) ActivateItem_canceled(context); };
                Bind("Look", "<Mouse>/delta", Look_performed);
                Bind("Crouch", "<Keyboard>/leftCtrl", Crouch_performed);
                Bind("OpenMenu", "<Keyboard>/escape", _ => { if (quickMenuManager) quickMenuManager.OpenQuickMenu(); });
                Bind("SwitchItem", "<Mouse>/scroll", ScrollMouse_performed);
                Bind("Discard", "<Keyboard>/g", Discard_performed);
            }
            playerActions.Enable();
        }
        private void OnDisable() => playerActions?.Disable();
        private InputAction Bind(string name, string path, System.Action<InputAction.CallbackContext> handler)
        {
            InputAction action = playerActions.AddAction(name, InputActionType.Button);
            action.AddBinding(path);
            action.performed += context => { if (IsOwner && isPlayerControlled) handler(context); };
            return action;
        }

        // The mouse's movement in this frame, taken by the look step of Update.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Look_performed(InputAction.CallbackContext context) { if (context.control is UnityEngine.InputSystem.Controls.Vector2Control delta) lookInput += delta.ReadValue(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Crouch_performed(InputAction.CallbackContext context) { if (!isPlayerDead && !inSpecialInteractAnimation) Crouch(!isCrouching); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Discard_performed(InputAction.CallbackContext context) { if (!isPlayerDead && currentlyHeldObjectServer) DiscardHeldObject(); }

        // The game's movement step: the owner looks with the mouse's movement and its hover target
        // is found, gravity builds fallValue up to its clamp, the controller moves, and landing
        // resets the fall; a hard landing hurts, the more the faster the fall.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (IsOwner && isPlayerControlled && !isPlayerDead)
            {
                if (lookInput != Vector2.zero) CalculateSmoothLookingInput(lookInput);
                lookInput = Vector2.zero;
                SetHoverTipAndCurrentInteractTrigger();
            }
            if (!isPlayerControlled || isPlayerDead || !thisController) return;
            bool wasGrounded = thisController.isGrounded;
            if (thisController.isGrounded && !isJumping) fallValue = -7f;
            else fallValue = Mathf.Clamp(fallValue - 38f * Time.deltaTime, -150f, jumpForce);
            fallValueUncapped = fallValue;
            Vector3 move = thisPlayerBody ? thisPlayerBody.rotation * new Vector3(moveInputVector.x, 0f, moveInputVector.y) * 4.6f : Vector3.zero;
            thisController.Move((move + Vector3.up * fallValue + externalForceAutoFade) * Time.deltaTime);
            if (thisController.isGrounded && !wasGrounded && fallValueUncapped < -20f)
                DamagePlayer(fallValueUncapped < -40f ? 100 : fallValueUncapped < -30f ? 50 : 20, true, true, CauseOfDeath.Gravity, 0, fallDamage: true);
            if (thisController.isGrounded && fallValue < 0f) isJumping = false;
            transform.localEulerAngles = new Vector3(0f, transform.localEulerAngles.y, 0f);
        }

        /// <summary>
        /// An empty body in this stub, so no per-frame upkeep runs after Update; the game's
        /// LateUpdate does work on the player each frame.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Jump_performed(InputAction.CallbackContext context)
        {
            if (!isPlayerControlled || isPlayerDead || isJumping || isExhausted || inSpecialInteractAnimation || !IsPlayerNearGround()) return;
            isJumping = true;
            sprintMeter = Mathf.Clamp(sprintMeter - 0.08f, 0f, 1f);
            StartCoroutine(PlayerJump());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator PlayerJump()
        {
            fallValue = jumpForce;
            fallValueUncapped = jumpForce;
            yield return null;
            // The jump lasts until the player is on the ground again.
            while (isJumping && thisController && !thisController.isGrounded) yield return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsPlayerNearGround() => thisController && (thisController.isGrounded || Physics.Raycast(transform.position, Vector3.down, 0.3f, Physics.AllLayers, QueryTriggerInteraction.Ignore));

        public void ResetFallGravity() { fallValue = 0f; fallValueUncapped = 0f; isJumping = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateSmoothLookingInput(Vector2 inputVector) => CalculateNormalLookingInput(inputVector);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateNormalLookingInput(Vector2 inputVector)
        {
            transform.Rotate(Vector3.up, inputVector.x);
            if (gameplayCamera) gameplayCamera.transform.localEulerAngles = new Vector3(Mathf.Clamp(Mathf.DeltaAngle(0f, gameplayCamera.transform.localEulerAngles.x) - inputVector.y, -85f, 85f), 0f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            if (health - damageNumber <= 0 && !criticallyInjured && damageNumber < 50) health = 5;
            else health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
            else if (health < 10) MakeCriticallyInjured(true);
            if (callRPC) DamagePlayerServerRpc(damageNumber, health);
            if (HUDManager.Instance) HUDManager.Instance.UpdateHealthUI(health, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount) { if (!Relay(nameof(DamagePlayerServerRpc), damageNumber, newHealthAmount)) DamagePlayerClientRpc(damageNumber, newHealthAmount); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerClientRpc(int damageNumber, int newHealthAmount)
        {
            Relay(nameof(DamagePlayerClientRpc), damageNumber, newHealthAmount);
            if (!IsOwner) health = newHealthAmount;
        }

        /// <summary>
        /// Unlike the other RPCs of this stub and the game's own RPC, it calls its client RPC
        /// directly, without Relay, so the hit stays in this game and only the owner's copy takes
        /// the damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit)
            => DamagePlayerFromOtherClientClientRpc(damageAmount, hitDirection, playerWhoHit, health - damageAmount);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            if (IsOwner) DamagePlayer(damageAmount, true, false, CauseOfDeath.Unknown, 0, false, hitDirection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!Relay(nameof(KillPlayerServerRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset))
                KillPlayerClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation, positionOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            Relay(nameof(KillPlayerClientRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation, positionOffset);
            if (!IsOwner) DropAllHeldItems();
            isPlayerDead = true;
            isPlayerControlled = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AllowPlayerDeath() => StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase || StartOfRound.Instance.allowLocalPlayerDeath;

        public void MakeCriticallyInjured(bool enable) => criticallyInjured = enable;

        /// <summary>
        /// Ignores allowInteractTrigger and enableController and only sets the transform, while the
        /// game's TeleportPlayer uses both flags.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        /// <summary>
        /// Only sets the flag in this stub, while the game's Crouch also drives the body animator.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch(bool crouch) => isCrouching = crouch;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Interact_performed(InputAction.CallbackContext context)
        {
            if (hoveringOverTrigger && hoveringOverTrigger.interactable) hoveringOverTrigger.Interact(transform);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScrollMouse_performed(InputAction.CallbackContext context) => SwitchToItemSlot(NextItemSlot(true));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ActivateItem_performed(InputAction.CallbackContext context) { if (currentlyHeldObjectServer) currentlyHeldObjectServer.UseItemOnClient(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ActivateItem_canceled(InputAction.CallbackContext context) { if (currentlyHeldObjectServer) currentlyHeldObjectServer.UseItemOnClient(false); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PerformBodyEmote_performed(InputAction.CallbackContext context) { if (playerBodyAnimator) playerBodyAnimator.SetInteger("emoteNumber", 1); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = null;
            if (!gameplayCamera || !Physics.Raycast(new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward), out RaycastHit hit, 3f, ~LayerMask.GetMask("Player"), QueryTriggerInteraction.Collide)) return;
            hoveringOverTrigger = hit.collider.GetComponent<InteractTrigger>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FirstEmptyItemSlot()
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int NextItemSlot(bool forward) => ((forward ? currentItemSlot + 1 : currentItemSlot - 1) % ItemSlots.Length + ItemSlots.Length) % ItemSlots.Length;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = ItemSlots[slot];
        }

        /// <summary>
        /// Does nothing in this stub, while in the game this RPC tells the other clients which slot
        /// the player switched to.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwitchToSlotServerRpc(int slot) { }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (!currentlyHeldObjectServer) return;
            GrabbableObject held = currentlyHeldObjectServer;
            SetObjectAsNoLongerHeld(held, placeObject ? placePosition : held.transform.position);
            ThrowObjectServerRpc(held.NetworkObjectId, held.transform.position);
        }

        // On a death every held item falls where the player stands.
        public void DropAllHeldItems()
        {
            foreach (GrabbableObject item in ItemSlots) if (item) SetObjectAsNoLongerHeld(item, transform.position);
        }

        // The item leaves the player's slot and hand and lies at the place given.
        private void SetObjectAsNoLongerHeld(GrabbableObject item, Vector3 targetFloorPosition)
        {
            int slot = System.Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            item.isHeld = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            item.transform.SetParent(null);
            item.transform.position = targetFloorPosition;
        }

        // A drop reaches the other games, where the player lets go of the item too.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ThrowObjectServerRpc(ulong item, Vector3 targetFloorPosition) { if (!Relay(nameof(ThrowObjectServerRpc), item, targetFloorPosition)) ThrowObjectClientRpc(item, targetFloorPosition); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ThrowObjectClientRpc(ulong item, Vector3 targetFloorPosition)
        {
            Relay(nameof(ThrowObjectClientRpc), item, targetFloorPosition);
            if (!IsOwner && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(item, out NetworkObject thrown)) SetObjectAsNoLongerHeld(thrown.GetComponent<GrabbableObject>(), targetFloorPosition);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject) { gObject.isInShipRoom = droppedInShipRoom; gObject.isInElevator = droppedInElevator; }
    }
}
