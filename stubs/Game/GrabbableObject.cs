// Stand-in for the game: an item that can be picked up (GrabbableObject, its Battery, PhysicsProp).
// A held item follows its holder; a dropped one falls to its floor target, lies there and plays
// its drop sound. A battery item that is on runs its battery down.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool isBeingUsed;
    public bool isInFactory;
    public bool isInElevator;
    public bool isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public int scrapValue;
    public Battery insertedBattery;
    public MeshRenderer mainObjectRenderer;
    public float fallTime = 1f;
    public bool hasHitGround = true;
    public bool reachedFloorTarget = true;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.requiresBattery && insertedBattery == null)
        {
            insertedBattery = new Battery(false, 1f);
        }
        startFallingPosition = targetFloorPosition = transform.localPosition;
    }

    // A loose item falls from where it started to its floor target (both in its parent's space)
    // over half a second, and rests there.
    public virtual void Update()
    {
        // A battery item that is on uses up its battery over batteryUsage seconds, on its owner's
        // process, and goes off when it is empty.
        if (isBeingUsed && IsOwner && itemProperties != null && itemProperties.requiresBattery && insertedBattery != null && !insertedBattery.empty)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            if (insertedBattery.charge <= 0f)
            {
                insertedBattery.empty = true;
                UseUpBatteries();
                SyncBatteryServerRpc(0);
            }
        }
        if (isHeld || isHeldByEnemy || parentObject != null)
        {
            return;
        }
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
            if (fallTime >= 1f && !hasHitGround)
            {
                OnHitGround();
            }
        }
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
    }

    // A held item stays at its holder's hand.
    public virtual void LateUpdate()
    {
        if (parentObject != null && isHeld)
        {
            transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
        }
    }

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (itemProperties != null && itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty))
        {
            return;
        }
        // An item that switches on and off is passed the state a press switches it to.
        bool wasOn = isBeingUsed;
        ItemActivate(itemProperties != null && itemProperties.holdButtonUse ? buttonDown : buttonDown != isBeingUsed, buttonDown);
        // Switched off: the charge it used goes to the host and every other process.
        if (wasOn && !isBeingUsed && itemProperties != null && itemProperties.requiresBattery)
        {
            SyncBatteryServerRpc(Mathf.RoundToInt(insertedBattery.charge * 100f));
        }
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
    }

    public virtual void InteractItem()
    {
    }

    public virtual void GrabItem()
    {
    }

    public virtual void EquipItem()
    {
        EnableItemMeshes(true);
    }

    public virtual void PocketItem()
    {
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
    }

    public virtual void OnHitGround()
    {
        hasHitGround = true;
        reachedFloorTarget = true;
        PlayDropSFX();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayDropSFX()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null && itemProperties != null && itemProperties.dropSFX != null)
        {
            source.PlayOneShot(itemProperties.dropSFX);
        }
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = enable;
        }
    }

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = enable;
        }
    }

    // Where the item comes to rest below a point: the first solid surface under it.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero)
        {
            startPosition = transform.position;
        }
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0f;
        int mask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 25) | (1 << 26);
        float nearest = float.MaxValue;
        Vector3 floor = startPosition;
        foreach (RaycastHit hit in Physics.RaycastAll(startPosition, Vector3.down, 80f, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance < nearest && !hit.collider.transform.IsChildOf(transform))
            {
                nearest = hit.distance;
                floor = hit.point + Vector3.up * offset;
            }
        }
        return floor;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.subText = "Value: $" + setValueTo;
            node.scrapValue = setValueTo;
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void SyncBatteryServerRpc(int charge)
    {
        if (!GameRpc.ToServer(this, nameof(SyncBatteryServerRpc), charge))
        {
            SyncBatteryClientRpc(charge);
        }
    }

    [ClientRpc]
    public void SyncBatteryClientRpc(int charge)
    {
        GameRpc.ToClients(this, nameof(SyncBatteryClientRpc), charge);
        if (insertedBattery == null)
        {
            insertedBattery = new Battery(false, 1f);
        }
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class PhysicsProp : GrabbableObject
{
}
