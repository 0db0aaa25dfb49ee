// Stand-in for the game: the belt bag item and its inventory screen (BeltBagItem,
// BeltBagInventoryUI). Items put in the bag go into objectsInBag, hidden at the bag; taken out,
// they drop at the bag. The holder's other use (ItemTertiaryUse, F) opens the bag's screen on the
// HUD, and again shuts it. Putting in and taking out go through the host to every process.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class BeltBagItem : GrabbableObject
{
    // How many items one bag holds.
    public const int Capacity = 15;

    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
    public bool tryingAddToBag;
    public BeltBagItem insideAnotherBeltBag;
    public PlayerControllerB currentPlayerChecking;
    public InteractTrigger useBagTrigger;
    public Animator beltBagAnimator;
    public AudioSource bagAudio;
    public AudioClip[] unzipBagSFX;

    public override void Start()
    {
        base.Start();
        if (useBagTrigger == null)
        {
            useBagTrigger = GetComponentInChildren<InteractTrigger>(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void LateUpdate()
    {
        base.LateUpdate();
    }

    // The left mouse button looks for an item in front of the holder to put in.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown)
        {
            ItemInteractLeftRight(false);
        }
    }

    // Puts the item under the holder's crosshair in the bag; scrap is refused. The other side
    // opens the bag's screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemInteractLeftRight(bool right)
    {
        if (right)
        {
            OpenOrShutInventory();
            return;
        }
        if (playerHeldBy == null || playerHeldBy.gameplayCamera == null || tryingAddToBag)
        {
            return;
        }
        Transform eye = playerHeldBy.gameplayCamera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 4f, (1 << 6) | (1 << 8) | (1 << 30), QueryTriggerInteraction.Ignore))
        {
            return;
        }
        GrabbableObject item = hit.collider.gameObject.GetComponent<GrabbableObject>();
        if (item == null || item == this || item.isHeld || item.isHeldByEnemy)
        {
            return;
        }
        if (item.itemProperties != null && item.itemProperties.isScrap)
        {
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("Belt bag", "Scrap can't go in the belt bag.");
            }
            return;
        }
        if (objectsInBag.Count < Capacity)
        {
            TryAddObjectToBag(item);
        }
    }

    public void TryAddObjectToBag(GrabbableObject gObject)
    {
        if (gObject == null || gObject.NetworkObject == null || gObject.isHeld || objectsInBag.Contains(gObject)
            || objectsInBag.Count >= Capacity)
        {
            return;
        }
        tryingAddToBag = true;
        TryAddObjectToBagServerRpc(gObject.NetworkObject, playerHeldBy != null ? (int)playerHeldBy.playerClientId : 0);
    }

    // The host: the item goes in unless someone has it in hand; everyone hears whether it did.
    [ServerRpc(RequireOwnership = false)]
    public void TryAddObjectToBagServerRpc(NetworkObjectReference netObjectRef, int playerWhoAdded)
    {
        if (GameRpc.ToServer(this, nameof(TryAddObjectToBagServerRpc), netObjectRef, playerWhoAdded))
        {
            return;
        }
        GrabbableObject item = netObjectRef.TryGet(out NetworkObject net) ? net.GetComponentInChildren<GrabbableObject>() : null;
        TryAddObjectToBagClientRpc(netObjectRef, playerWhoAdded, item != null && !item.isHeld && !objectsInBag.Contains(item));
    }

    [ClientRpc]
    public void TryAddObjectToBagClientRpc(NetworkObjectReference netObjectRef, int playerWhoAdded, bool added)
    {
        GameRpc.ToClients(this, nameof(TryAddObjectToBagClientRpc), netObjectRef, playerWhoAdded, added);
        tryingAddToBag = false;
        GrabbableObject item = netObjectRef.TryGet(out NetworkObject net) ? net.GetComponentInChildren<GrabbableObject>() : null;
        if (added && item != null && !objectsInBag.Contains(item))
        {
            PutObjectInBagLocalClient(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutObjectInBagLocalClient(GrabbableObject gObject)
    {
        objectsInBag.Add(gObject);
        gObject.transform.SetParent(transform, true);
        gObject.transform.localPosition = gObject.startFallingPosition = gObject.targetFloorPosition = Vector3.zero;
        gObject.EnablePhysics(false);
        gObject.EnableItemMeshes(false);
        gObject.isInFactory = isInFactory;
        gObject.isInElevator = isInElevator;
        gObject.isInShipRoom = isInShipRoom;
        if (gObject is BeltBagItem inner)
        {
            inner.insideAnotherBeltBag = this;
        }
    }

    // The HUD's one screen of a bag's rows: it shows this bag, or shuts when it already does.
    private void OpenOrShutInventory()
    {
        if (playerHeldBy == null || HUDManager.Instance == null)
        {
            return;
        }
        BeltBagInventoryUI screen = HUDManager.Instance.GetComponentInChildren<BeltBagInventoryUI>(true);
        if (screen == null)
        {
            screen = new GameObject("BeltBagInventory").AddComponent<BeltBagInventoryUI>();
            screen.transform.SetParent(HUDManager.Instance.transform, false);
        }
        bool open = !screen.gameObject.activeSelf || screen.currentBeltBag != this;
        if (screen.currentBeltBag != null)
        {
            screen.currentBeltBag.currentPlayerChecking = null;
        }
        screen.currentBeltBag = open ? this : null;
        currentPlayerChecking = open ? playerHeldBy : null;
        screen.gameObject.SetActive(open);
    }

    public void GrabItemInBag()
    {
    }

    // Takes the item out: it drops to the floor at the bag, here and, through the host, everywhere.
    public void RemoveObjectFromBag(int slot)
    {
        GrabbableObject item = slot >= 0 && slot < objectsInBag.Count ? objectsInBag[slot] : null;
        TakeOut(slot);
        if (item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned)
        {
            RemoveFromBagServerRpc(item.NetworkObject);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    private void RemoveFromBagServerRpc(NetworkObjectReference netObjectRef)
    {
        if (!GameRpc.ToServer(this, nameof(RemoveFromBagServerRpc), netObjectRef))
        {
            RemoveFromBagClientRpc(netObjectRef);
        }
    }

    [ClientRpc]
    private void RemoveFromBagClientRpc(NetworkObjectReference netObjectRef)
    {
        GameRpc.ToClients(this, nameof(RemoveFromBagClientRpc), netObjectRef);
        if (netObjectRef.TryGet(out NetworkObject net))
        {
            TakeOut(objectsInBag.IndexOf(net.GetComponentInChildren<GrabbableObject>()));
        }
    }

    private void TakeOut(int slot)
    {
        if (slot < 0 || slot >= objectsInBag.Count)
        {
            return;
        }
        GrabbableObject item = objectsInBag[slot];
        objectsInBag.RemoveAt(slot);
        if (item == null)
        {
            return;
        }
        Transform parent = StartOfRound.Instance != null
            ? (isInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer) : null;
        item.transform.SetParent(parent, true);
        item.EnablePhysics(true);
        item.EnableItemMeshes(true);
        item.transform.position = item.GetItemFloorPosition(transform.position + Vector3.up * 0.5f);
        item.startFallingPosition = item.targetFloorPosition = item.transform.localPosition;
        if (item is BeltBagItem inner)
        {
            inner.insideAnotherBeltBag = null;
        }
    }
}

public class BeltBagInventoryUI : MonoBehaviour
{
    public BeltBagItem currentBeltBag;
    public int grabbingItemSlot = -1;
    public Image[] inventorySlotIcons;

    // The screen shuts once its bag has left the hands of the player checking it.
    public void Update()
    {
        if (currentBeltBag == null || currentBeltBag.currentPlayerChecking == null
            || currentBeltBag.playerHeldBy != currentBeltBag.currentPlayerChecking)
        {
            if (currentBeltBag != null)
            {
                currentBeltBag.currentPlayerChecking = null;
            }
            currentBeltBag = null;
            gameObject.SetActive(false);
        }
    }

    // Taking the item in a row out of the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItemFromUI(int slot)
    {
        if (currentBeltBag == null || slot < 0 || slot >= currentBeltBag.objectsInBag.Count)
        {
            return;
        }
        if (inventorySlotIcons != null && slot < inventorySlotIcons.Length && inventorySlotIcons[slot] != null)
        {
            inventorySlotIcons[slot].enabled = false;
        }
        grabbingItemSlot = -1;
        currentBeltBag.RemoveObjectFromBag(slot);
    }
}
