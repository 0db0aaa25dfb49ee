// Stand-in for the game: the player controller (GameNetcodeStuff.PlayerControllerB). Its input
// actions, a short interact ray, four item slots and the utility slot, grabbing, switching,
// discarding, carry weight, the sprint meter, damage, death and teleporting, in their plainest form.
// Through the host, the other processes get this player's position, facing and crouch (a few times
// a second, and at once on a teleport), grabs (the grabber owns the item), switches, discards,
// despawned held items and its death (GameRpc.cs).
using System.Collections;
using System.Runtime.CompilerServices;
using Dissonance;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // How far the interact ray reaches from the camera.
        public const float GrabDistance = 3f;

        // Seconds between the position updates sent to the other players.
        private const float PositionInterval = 0.2f;

        // currentItemSlot's value for the utility slot.
        private const int UtilitySlot = 50;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public float carryWeight = 1f;
        public float grabObjectAnimationTime = 0.4f;
        public bool isGrabbingObjectAnimation;
        public bool activatingItem;
        public InteractTrigger hoveringOverTrigger;

        public int health = 100;
        public bool criticallyInjured;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public GameObject deadBody;
        public bool takingFallDamage;
        public float fallValue;
        public float fallValueUncapped;
        public float sinkingValue;
        public float sprintMeter = 1f;
        public float drunkness;
        public float drunknessInertia;
        public float insanityLevel;
        public float fearLevel;

        public bool isCrouching;
        public bool isClimbingLadder;
        public bool inSpecialInteractAnimation;
        public bool inSpecialMenu;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool disableLookInput;
        public bool disableMoveInput;
        public bool clampLooking;
        public float horizontalClamp;
        public float minVerticalClamp;
        public float maxVerticalClamp;
        public EnemyAI inAnimationWithEnemy;

        public bool isInsideFactory;
        public bool isInElevator = true;
        public bool isInHangarShipRoom = true;

        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";

        public Transform thisPlayerBody;
        public PlayerControllerB spectatedPlayerScript;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public Transform playerGlobalHead;
        public ChainIKConstraint rightArmProceduralRig;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public AudioSource currentVoiceChatAudioSource;
        public VoicePlayerState voicePlayerState;
        public QuickMenuManager quickMenuManager;

        // Reached by the plug-in through reflection, as in the game.
        private Coroutine grabObjectCoroutine;
        private GrabbableObject currentlyGrabbingObject;
        private bool grabInvalidated;
        private bool throwingObject;
        private float timeSinceSwitchingSlots = 1f;

        private GrabbableObject hoveringOverItem;
        private Vector3 lastStep;
        private bool subscribed;
        private float sincePositionSent;

        // The player this process plays.
        private bool IsLocalPlayer =>
            GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        // What a player has that the scene didn't give it: an eye 1.6 m up, an animator, a cursor
        // icon and tip, and the quick menu.
        public void Awake()
        {
            if (thisPlayerBody == null)
            {
                thisPlayerBody = transform;
            }
            if (gameplayCamera == null)
            {
                var eye = new GameObject("PlayerCamera");
                eye.transform.SetParent(transform, false);
                eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                gameplayCamera = eye.AddComponent<Camera>();
            }
            if (playerGlobalHead == null)
            {
                playerGlobalHead = gameplayCamera.transform;
            }
            if (playerBodyAnimator == null)
            {
                playerBodyAnimator = gameObject.AddComponent<Animator>();
            }
            if (cursorIcon == null)
            {
                cursorIcon = Part("CursorIcon").AddComponent<Image>();
            }
            if (cursorTip == null)
            {
                cursorTip = Part("CursorTip").AddComponent<TextMeshProUGUI>();
            }
            if (quickMenuManager == null)
            {
                quickMenuManager = Object.FindObjectOfType<QuickMenuManager>() ?? Part("QuickMenu").AddComponent<QuickMenuManager>();
            }
        }

        private GameObject Part(string name)
        {
            var part = new GameObject(name);
            part.transform.SetParent(transform, false);
            return part;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            lastStep = transform.position;
            if (!subscribed && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                Listen(true);
            }
        }

        public override void OnDestroy()
        {
            if (subscribed && IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput != null)
            {
                Listen(false);
            }
            base.OnDestroy();
        }

        // The game's input actions call these handlers.
        private void Listen(bool on)
        {
            InputActionAsset actions = IngamePlayerSettings.Instance.playerInput.actions;
            Hook(actions.FindAction("Interact"), Interact_performed, on);
            Hook(actions.FindAction("Discard"), Discard_performed, on);
            Hook(actions.FindAction("ActivateItem"), ActivateItem_performed, on);
            Hook(actions.FindAction("ItemSecondaryUse"), ItemSecondaryUse_performed, on);
            Hook(actions.FindAction("ItemTertiaryUse"), ItemTertiaryUse_performed, on);
            Hook(actions.FindAction("SwitchItem"), ScrollMouse_performed, on);
            Hook(actions.FindAction("UseUtilitySlot"), UseUtilitySlot_performed, on);
            Hook(actions.FindAction("Crouch"), Crouch_performed, on);
            if (on)
            {
                actions.FindAction("ActivateItem").canceled += ActivateItem_performed;
            }
            else
            {
                actions.FindAction("ActivateItem").canceled -= ActivateItem_performed;
            }
            subscribed = on;
        }

        private static void Hook(InputAction action, System.Action<InputAction.CallbackContext> handler, bool on)
        {
            if (on)
            {
                action.performed += handler;
            }
            else
            {
                action.performed -= handler;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            // There is no walking, looking, jumping or gravity here: the player moves only when
            // its transform is set, as by TeleportPlayer or a position update from the owner,
            // while the game's Update drives the character controller and camera from input.
            timeSinceSwitchingSlots += Time.deltaTime;
            Vector3 moved = transform.position - lastStep;
            moved.y = 0f;
            if (moved.magnitude >= 1.5f)
            {
                lastStep = transform.position;
                PlayFootstepSound();
            }
            if (IsLocalPlayer && (sincePositionSent += Time.deltaTime) >= PositionInterval)
            {
                SendPosition();
            }
            if (IsLocalPlayer && !isPlayerDead)
            {
                SetHoverTipAndCurrentInteractTrigger();
                // Sprinting (Shift held) drains the meter in 10 s; at rest it comes back in 20 s.
                bool sprinting = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.playerInput.actions.FindAction("Sprint").IsPressed();
                // The rate here ignores carry weight; in the game a heavier load drains the meter
                // faster.
                sprintMeter = Mathf.Clamp01(sprintMeter + Time.deltaTime * (sprinting ? -0.1f : 0.05f));
            }
        }

        // A short ray from the camera: the nearest InteractTrigger it meets is hovered, and the
        // nearest item lying in reach is the one Interact grabs. The cursor tip is set from them
        // every frame.
        private void SetHoverTipAndCurrentInteractTrigger()
        {
            InteractTrigger trigger = null;
            GrabbableObject item = null;
            if (gameplayCamera != null && !isGrabbingObjectAnimation && !inSpecialInteractAnimation)
            {
                Transform eye = gameplayCamera.transform;
                float nearestTrigger = float.MaxValue, nearestItem = float.MaxValue;
                foreach (RaycastHit hit in Physics.RaycastAll(eye.position, eye.forward, GrabDistance, ~(1 << 3), QueryTriggerInteraction.Collide))
                {
                    if (hit.collider == null || hit.collider.transform.IsChildOf(transform))
                    {
                        continue;
                    }
                    InteractTrigger t = hit.collider.GetComponent<InteractTrigger>();
                    GrabbableObject g = hit.collider.isTrigger ? null : hit.collider.GetComponentInParent<GrabbableObject>();
                    if (t != null && t.interactable && hit.distance < nearestTrigger)
                    {
                        nearestTrigger = hit.distance;
                        trigger = t;
                    }
                    if (g != null && g.grabbable && !g.isHeld && hit.distance < nearestItem)
                    {
                        nearestItem = hit.distance;
                        item = g;
                    }
                }
            }
            hoveringOverTrigger = trigger;
            hoveringOverItem = item;
            if (cursorTip != null)
            {
                cursorTip.text = item != null && item.itemProperties != null ? "Grab " + item.itemProperties.itemName + " : [E]"
                    : trigger != null ? trigger.hoverTip : "";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsLocalPlayer || isPlayerDead || !isPlayerControlled || inTerminalMenu)
            {
                return;
            }
            if (hoveringOverItem != null)
            {
                BeginGrabObject(hoveringOverItem);
            }
            else if (hoveringOverTrigger != null)
            {
                hoveringOverTrigger.Interact(transform);
            }
        }

        // The game's pickup: the item goes into the first empty slot once the grab animation is over.
        public void BeginGrabObject(GrabbableObject item)
        {
            if (item == null || !item.grabbable || item.isHeld || isGrabbingObjectAnimation || throwingObject
                || (twoHanded && currentlyHeldObjectServer != null) || FirstEmptyItemSlot(item) == -1)
            {
                return;
            }
            currentlyGrabbingObject = item;
            grabInvalidated = false;
            item.InteractItem();
            isGrabbingObjectAnimation = true;
            twoHanded = item.itemProperties != null && item.itemProperties.twoHanded;
            if (item.itemProperties != null)
            {
                carryWeight = Mathf.Clamp(carryWeight + Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
                grabObjectAnimationTime = item.itemProperties.grabAnimationTime > 0f ? item.itemProperties.grabAnimationTime : 0.4f;
            }
            if (item.NetworkObject != null)
            {
                GrabObjectServerRpc(item.NetworkObject);
            }
            if (grabObjectCoroutine != null)
            {
                StopCoroutine(grabObjectCoroutine);
            }
            grabObjectCoroutine = StartCoroutine(GrabObject());
        }

        private IEnumerator GrabObject()
        {
            yield return new WaitForSeconds(grabObjectAnimationTime);
            GrabbableObject item = currentlyGrabbingObject;
            int slot = grabInvalidated || item == null ? -1 : FirstEmptyItemSlot(item);
            if (slot == -1)
            {
                isGrabbingObjectAnimation = false;
                currentlyGrabbingObject = null;
                yield break;
            }
            TakeInHand(slot, item);
            item.GrabItem();
            isGrabbingObjectAnimation = false;
            currentlyGrabbingObject = null;
            SetSpecialGrabAnimationBool(false, item);
        }

        // The host lets the grab through unless someone else holds the item, and tells everyone.
        [ServerRpc]
        private void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            if (GameRpc.ToServer(this, nameof(GrabObjectServerRpc), grabbedObject))
            {
                return;
            }
            GrabbableObject item = grabbedObject.TryGet(out NetworkObject net) ? net.GetComponentInChildren<GrabbableObject>() : null;
            bool valid = item != null && !(item.isHeld && item.playerHeldBy != this);
            if (valid)
            {
                item.playerHeldBy = this;
                item.isHeld = true;
            }
            GrabObjectClientRpc(valid, grabbedObject);
        }

        // The grabber learns whether its grab stands; the others see the item go into this
        // player's hand.
        [ClientRpc]
        private void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            GameRpc.ToClients(this, nameof(GrabObjectClientRpc), grabValidated, grabbedObject);
            if (grabValidated && grabbedObject.TryGet(out NetworkObject grabbed))
            {
                grabbed.ChangeOwnership(actualClientId);
            }
            if (IsOwner)
            {
                grabInvalidated |= !grabValidated;
                return;
            }
            GrabbableObject item = grabbedObject.TryGet(out NetworkObject net) ? net.GetComponentInChildren<GrabbableObject>() : null;
            int slot = grabValidated && item != null ? FirstEmptyItemSlot(item) : -1;
            if (slot != -1)
            {
                TakeInHand(slot, item);
            }
        }

        // The grabbed item goes into the slot, in this player's hand.
        private void TakeInHand(int slot, GrabbableObject item)
        {
            SwitchToItemSlot(slot, item);
            item.parentObject = transform;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = false;
            item.hasHitGround = false;
        }

        // An item put on the player as a loaded save or a joining player's gear has it: in a slot,
        // in hand when that slot is the current one, else pocketed. The host sends it to everyone.
        [ClientRpc]
        public void SyncHeldObjectClientRpc(NetworkObjectReference heldObject, int slot)
        {
            GameRpc.ToClients(this, nameof(SyncHeldObjectClientRpc), heldObject, slot);
            GrabbableObject item = heldObject.TryGet(out NetworkObject net) ? net.GetComponentInChildren<GrabbableObject>() : null;
            if (item == null || slot < 0 || slot >= ItemSlots.Length || ItemSlots[slot] == item)
            {
                return;
            }
            ItemSlots[slot] = item;
            net.ChangeOwnership(actualClientId);
            bool inHand = slot == currentItemSlot;
            if (inHand)
            {
                currentlyHeldObjectServer = item;
                isHoldingObject = true;
            }
            item.parentObject = transform;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.isPocketed = !inHand;
            item.hasHitGround = false;
            item.GrabItem();
            if (inHand)
            {
                item.EquipItem();
            }
            else
            {
                item.PocketItem();
            }
            carryWeight = Mathf.Clamp(carryWeight + Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            // Only the Grab bool is set and currentItem is ignored; the game also sets the item's
            // own grab animation bool.
            if (playerBodyAnimator != null)
            {
                playerBodyAnimator.SetBool("Grab", setTrue);
            }
        }

        private int FirstEmptyItemSlot(GrabbableObject item = null)
        {
            if (currentItemSlot >= 0 && currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        private int NextItemSlot(bool forward)
        {
            if (currentItemSlot == UtilitySlot)
            {
                return forward ? 0 : ItemSlots.Length - 1;
            }
            return ((forward ? currentItemSlot + 1 : currentItemSlot - 1) + ItemSlots.Length) % ItemSlots.Length;
        }

        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            GrabbableObject before = currentlyHeldObjectServer;
            currentItemSlot = slot;
            if (fillSlotWithItem != null)
            {
                if (slot == UtilitySlot)
                {
                    ItemOnlySlot = fillSlotWithItem;
                }
                else
                {
                    ItemSlots[slot] = fillSlotWithItem;
                }
            }
            GrabbableObject now = slot == UtilitySlot ? ItemOnlySlot
                : slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : null;
            if (before != null && before != now)
            {
                before.isPocketed = true;
                before.PocketItem();
            }
            currentlyHeldObjectServer = now;
            isHoldingObject = now != null;
            twoHanded = now != null && now.itemProperties != null && now.itemProperties.twoHanded;
            if (now != null)
            {
                now.isPocketed = false;
                now.EquipItem();
            }
            timeSinceSwitchingSlots = 0f;
            UpdateControlTips();
        }

        // The HUD shows the held item's tips.
        private void UpdateControlTips()
        {
            if (!IsLocalPlayer || HUDManager.Instance == null)
            {
                return;
            }
            Item held = currentlyHeldObjectServer != null ? currentlyHeldObjectServer.itemProperties : null;
            if (held != null)
            {
                HUDManager.Instance.ChangeControlTipMultiple(held.toolTips, true, held);
            }
            else
            {
                HUDManager.Instance.ClearControlTips();
            }
        }

        [ServerRpc]
        private void SwitchToSlotServerRpc(int slot)
        {
            if (!GameRpc.ToServer(this, nameof(SwitchToSlotServerRpc), slot))
            {
                SwitchToSlotClientRpc(slot);
            }
        }

        [ClientRpc]
        internal void SwitchToSlotClientRpc(int slot)
        {
            GameRpc.ToClients(this, nameof(SwitchToSlotClientRpc), slot);
            if (!IsOwner)
            {
                SwitchToItemSlot(slot);
            }
        }

        [ServerRpc]
        private void SwitchItemSlotsServerRpc(bool forward)
        {
            if (!GameRpc.ToServer(this, nameof(SwitchItemSlotsServerRpc), forward))
            {
                SwitchItemSlotsClientRpc(forward);
            }
        }

        [ClientRpc]
        private void SwitchItemSlotsClientRpc(bool forward)
        {
            GameRpc.ToClients(this, nameof(SwitchItemSlotsClientRpc), forward);
            if (!IsOwner)
            {
                SwitchToItemSlot(NextItemSlot(forward));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (!IsLocalPlayer || isPlayerDead || inTerminalMenu || twoHanded || isGrabbingObjectAnimation
                || throwingObject || timeSinceSwitchingSlots < 0.3f)
            {
                return;
            }
            float scroll = context.ReadValue<float>();
            if (scroll == 0f)
            {
                return;
            }
            bool forward = scroll > 0f;
            SwitchToItemSlot(NextItemSlot(forward));
            SwitchItemSlotsServerRpc(forward);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseUtilitySlot_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsLocalPlayer || isPlayerDead || twoHanded || isGrabbingObjectAnimation)
            {
                return;
            }
            int target = currentItemSlot == UtilitySlot ? System.Math.Max(0, FirstEmptyItemSlot()) : UtilitySlot;
            SwitchToItemSlot(target);
            SwitchToSlotServerRpc(target);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsLocalPlayer || isPlayerDead || !isHoldingObject || currentlyHeldObjectServer == null
                || isGrabbingObjectAnimation || throwingObject)
            {
                return;
            }
            DiscardHeldObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanUseItem()
        {
            return isPlayerControlled && !isPlayerDead && currentlyHeldObjectServer != null && !isGrabbingObjectAnimation
                && !inTerminalMenu && !isTypingChat && !inSpecialInteractAnimation && !throwingObject;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!IsLocalPlayer || !CanUseItem())
            {
                return;
            }
            currentlyHeldObjectServer.UseItemOnClient(context.performed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (context.performed && IsLocalPlayer && CanUseItem())
            {
                currentlyHeldObjectServer.ItemInteractLeftRight(false);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemTertiaryUse_performed(InputAction.CallbackContext context)
        {
            if (context.performed && IsLocalPlayer && CanUseItem())
            {
                currentlyHeldObjectServer.ItemInteractLeftRight(true);
            }
        }

        // Lets go of the held item; it falls to the floor below the player.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null)
            {
                return;
            }
            throwingObject = true;
            Vector3 at = placeObject ? placePosition : item.GetItemFloorPosition(transform.position + transform.forward * 0.5f + Vector3.up * 0.5f);
            ulong parentId = parentObjectTo != null ? parentObjectTo.NetworkObjectId : 0;
            SetObjectAsNoLongerHeld(item, parentId, at, isInElevator, isInHangarShipRoom, isInsideFactory);
            if (item.NetworkObject != null && item.NetworkObject.IsSpawned)
            {
                ThrowObjectServerRpc(item.NetworkObject, parentId, at, isInElevator, isInHangarShipRoom, isInsideFactory);
            }
            throwingObject = false;
        }

        // The item leaves this player's hand and lands at the point, under the network object
        // with that id (0: the ship or the props).
        private void SetObjectAsNoLongerHeld(GrabbableObject item, ulong parentId, Vector3 at, bool inElevator, bool inShipRoom, bool inFactory)
        {
            ClearSlotOf(item);
            LetGo(item);
            Transform parent = parentId != 0 && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(parentId, out NetworkObject to) ? to.transform
                : StartOfRound.Instance != null ? (inElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer) : null;
            item.transform.SetParent(parent, true);
            item.transform.position = at;
            item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
            item.isInElevator = inElevator;
            item.isInShipRoom = inShipRoom;
            item.isInFactory = inFactory;
            item.DiscardItem();
            item.OnHitGround();
        }

        [ServerRpc]
        private void ThrowObjectServerRpc(NetworkObjectReference thrownObject, ulong parentId, Vector3 at, bool inElevator, bool inShipRoom, bool inFactory)
        {
            if (!GameRpc.ToServer(this, nameof(ThrowObjectServerRpc), thrownObject, parentId, at, inElevator, inShipRoom, inFactory))
            {
                ThrowObjectClientRpc(thrownObject, parentId, at, inElevator, inShipRoom, inFactory);
            }
        }

        [ClientRpc]
        private void ThrowObjectClientRpc(NetworkObjectReference thrownObject, ulong parentId, Vector3 at, bool inElevator, bool inShipRoom, bool inFactory)
        {
            GameRpc.ToClients(this, nameof(ThrowObjectClientRpc), thrownObject, parentId, at, inElevator, inShipRoom, inFactory);
            if (!IsOwner && thrownObject.TryGet(out NetworkObject net) && net.GetComponentInChildren<GrabbableObject>() is GrabbableObject item)
            {
                SetObjectAsNoLongerHeld(item, parentId, at, inElevator, inShipRoom, inFactory);
            }
        }

        // Takes the item out of whichever slot holds it, with its weight.
        private void ClearSlotOf(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == item)
                {
                    ItemSlots[i] = null;
                }
            }
            if (ItemOnlySlot == item)
            {
                ItemOnlySlot = null;
            }
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
                UpdateControlTips();
            }
            if (item.itemProperties != null)
            {
                carryWeight = Mathf.Clamp(carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            }
        }

        private static void LetGo(GrabbableObject item)
        {
            item.parentObject = null;
            item.playerHeldBy = null;
            item.isHeld = false;
            item.isPocketed = false;
            item.EnableItemMeshes(true);
        }

        // The held item is gone on every process: the host tells the others to take it away too.
        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer.NetworkObject != null && currentlyHeldObjectServer.NetworkObject.IsSpawned)
            {
                DespawnHeldObjectServerRpc(currentlyHeldObjectServer.NetworkObject);
            }
            DestroyItemInSlot(currentItemSlot);
        }

        [ServerRpc]
        private void DespawnHeldObjectServerRpc(NetworkObjectReference heldObject)
        {
            if (!GameRpc.ToServer(this, nameof(DespawnHeldObjectServerRpc), heldObject))
            {
                DespawnHeldObjectClientRpc(heldObject);
            }
        }

        [ClientRpc]
        private void DespawnHeldObjectClientRpc(NetworkObjectReference heldObject)
        {
            GameRpc.ToClients(this, nameof(DespawnHeldObjectClientRpc), heldObject);
            if (!IsOwner && heldObject.TryGet(out NetworkObject net))
            {
                DestroyItem(net.GetComponentInChildren<GrabbableObject>());
            }
        }

        public void DestroyItemInSlot(int itemSlot)
        {
            DestroyItem(itemSlot == UtilitySlot ? ItemOnlySlot
                : itemSlot >= 0 && itemSlot < ItemSlots.Length ? ItemSlots[itemSlot] : null);
        }

        private void DestroyItem(GrabbableObject item)
        {
            if (item != null)
            {
                ClearSlotOf(item);
                LetGo(item);
                Object.Destroy(item.gameObject);
            }
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            // Destroys the item only on this process; in the game the owner also has the other
            // players destroy the item in that slot.
            DestroyItemInSlot(itemSlot);
        }

        // Every item the player carries falls where the player stands.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            // itemsFall and disconnecting are ignored: every item is put at once at the floor
            // below the player and nothing is sent to the others; in the game itemsFall makes each
            // item fall to the ground.
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != null)
                {
                    DropItem(ItemSlots[i]);
                }
            }
            if (ItemOnlySlot != null)
            {
                DropItem(ItemOnlySlot);
            }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            carryWeight = 1f;
        }

        private void DropItem(GrabbableObject item)
        {
            ClearSlotOf(item);
            LetGo(item);
            Transform parent = StartOfRound.Instance != null
                ? (isInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer) : null;
            item.transform.SetParent(parent, true);
            item.transform.position = item.GetItemFloorPosition(transform.position + Vector3.up * 0.5f);
            item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
            item.DiscardItem();
        }

        public void SetAllItemsInElevator(bool inShipRoom, bool inElevator)
        {
            foreach (GrabbableObject item in ItemSlots)
            {
                if (item != null)
                {
                    item.isInShipRoom = inShipRoom;
                    item.isInElevator = inElevator;
                }
            }
            if (ItemOnlySlot != null)
            {
                ItemOnlySlot.isInShipRoom = inShipRoom;
                ItemOnlySlot.isInElevator = inElevator;
            }
        }

        /// <summary>
        /// Empty in this stub, so no sound plays; the game plays a footstep sound here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayFootstepSound()
        {
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation)
            {
                transform.rotation = Quaternion.Euler(0f, rot, 0f);
            }
            lastStep = pos;
            if (IsLocalPlayer)
            {
                SendPosition();
            }
        }

        private void SendPosition()
        {
            sincePositionSent = 0f;
            UpdatePlayerPositionServerRpc(transform.position, transform.eulerAngles.y, isCrouching);
        }

        [ServerRpc]
        private void UpdatePlayerPositionServerRpc(Vector3 position, float yaw, bool crouching)
        {
            if (!GameRpc.ToServer(this, nameof(UpdatePlayerPositionServerRpc), position, yaw, crouching))
            {
                UpdatePlayerPositionClientRpc(position, yaw, crouching);
            }
        }

        // The others place this player as the update says, as it arrives.
        [ClientRpc]
        private void UpdatePlayerPositionClientRpc(Vector3 position, float yaw, bool crouching)
        {
            GameRpc.ToClients(this, nameof(UpdatePlayerPositionClientRpc), position, yaw, crouching);
            if (!IsOwner)
            {
                transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                isCrouching = crouching;
            }
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // hasDamageSFX, callRPC, fallDamage and force are ignored, and the loss of health
            // stays on this process; in the game only the owner takes damage, which plays a hurt
            // sound when hasDamageSFX is set and is sent to the other players when callRPC is set.
            if (isPlayerDead || !isPlayerControlled)
            {
                return;
            }
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10)
            {
                MakeCriticallyInjured(true);
            }
            if (HUDManager.Instance != null && IsLocalPlayer)
            {
                HUDManager.Instance.UpdateHealthUI(health, true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            // Any process can kill this player here, and only the owner then tells the host; the
            // game's KillPlayer returns unless it is called on the owner.
            if (isPlayerDead)
            {
                return;
            }
            Die(bodyVelocity, spawnBody, (int)causeOfDeath, deathAnimation, positionOffset);
            if (IsOwner)
            {
                KillPlayerServerRpc(bodyVelocity, spawnBody, (int)causeOfDeath, deathAnimation, positionOffset);
            }
        }

        [ServerRpc]
        private void KillPlayerServerRpc(Vector3 bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            if (!GameRpc.ToServer(this, nameof(KillPlayerServerRpc), bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset))
            {
                KillPlayerClientRpc(bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset);
            }
        }

        // The others see this player die: what it carries falls, and its body lies where it died,
        // moved by the same offset.
        [ClientRpc]
        private void KillPlayerClientRpc(Vector3 bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            GameRpc.ToClients(this, nameof(KillPlayerClientRpc), bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset);
            if (!IsOwner && !isPlayerDead)
            {
                Die(bodyVelocity, spawnBody, causeOfDeath, deathAnimation, positionOffset);
            }
        }

        // Dead, with what it carried dropped and, if asked, its body.
        private void Die(Vector3 bodyVelocity, bool spawnBody, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            DropAllHeldItems();
            if (spawnBody)
            {
                SpawnDeadBody((int)playerClientId, bodyVelocity, causeOfDeath, this, deathAnimation, null, positionOffset);
            }
        }

        // The body: a plain object where the player died, moved by positionOffset.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null, Vector3 positionOffset = default)
        {
            // playerId, bodyVelocity, causeOfDeath and deathAnimation are ignored; the game
            // instead spawns a ragdoll body, chosen by deathAnimation and pushed by bodyVelocity.
            if (deadPlayerController.deadBody != null)
            {
                Object.Destroy(deadPlayerController.deadBody);
            }
            var body = new GameObject("Body of " + deadPlayerController.playerUsername);
            Transform at = overridePosition != null ? overridePosition : deadPlayerController.thisPlayerBody != null ? deadPlayerController.thisPlayerBody : deadPlayerController.transform;
            body.transform.position = at.position + positionOffset;
            deadPlayerController.deadBody = body;
        }

        // Back to life: full health, nothing carried.
        public void Revive()
        {
            if (deadBody != null)
            {
                Object.Destroy(deadBody);
                deadBody = null;
            }
            isPlayerDead = false;
            isPlayerControlled = true;
            health = 100;
            criticallyInjured = false;
            carryWeight = 1f;
            inAnimationWithEnemy = null;
        }

        public void MakeCriticallyInjured(bool enable)
        {
            // Only the flag is set here; in the game it also sets the limping animation and heavy
            // bleeding.
            criticallyInjured = enable;
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
        }

        // Each press of the Crouch key toggles the stance.
        private void Crouch_performed(InputAction.CallbackContext context)
        {
            if (context.performed && IsLocalPlayer && !isPlayerDead && isPlayerControlled && !inSpecialInteractAnimation
                && !inTerminalMenu && !isTypingChat)
            {
                Crouch(!isCrouching);
            }
        }

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel)
            {
                fearLevel = targetFearLevel;
            }
        }

        public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
        {
            fearLevel = Mathf.Min(cap, fearLevel + Time.deltaTime * amountMultiplier);
        }

        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            // yVal and timed are ignored and nothing is sent to the other players; in the game the
            // special animation state is synced to them through the host.
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
        }

        // Whether the point is within the camera's view cone and range, with nothing solid between.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1)
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            float distance = Vector3.Distance(eye.position, pos);
            if (distance >= range)
            {
                return false;
            }
            if (Vector3.Angle(eye.forward, pos - eye.position) > width && (proximityAwareness < 0f || distance > proximityAwareness))
            {
                return false;
            }
            int mask = layerMask == -1 ? (1 << 0) | (1 << 8) | (1 << 11) : layerMask;
            return !Physics.Linecast(eye.position, pos, mask, QueryTriggerInteraction.Ignore);
        }
    }
}
