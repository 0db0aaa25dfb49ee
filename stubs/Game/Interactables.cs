// Stand-in for the game: doors, interact triggers and entrances (DoorLock, AnimatedObjectTrigger,
// InteractTrigger, EntranceTeleport).
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;

    // Reached by the plug-in through reflection, as in the game.
    private bool isDoorOpened;

    // An enemy pushes the door open.
    [ServerRpc(RequireOwnership = false)]
    public void OpenDoorAsEnemyServerRpc()
    {
        isDoorOpened = true;
    }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = overrideBool ? !setBoolFalse : !boolValue;
    }
}

// What the player's interact ray finds; interacting raises onInteract with the player.
public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Use : [E]";
    public bool interactable = true;
    public Action<PlayerControllerB> onInteract;

    public void Interact(Transform playerTransform)
    {
        if (interactable && onInteract != null)
        {
            onInteract(playerTransform.GetComponent<PlayerControllerB>());
        }
    }
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int audioReverbPreset = -1;
}
