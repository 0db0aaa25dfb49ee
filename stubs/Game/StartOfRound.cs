// Stand-in for the game: the round and the ship (StartOfRound, EndOfGameStats). The ship lands
// (StartGame), leaves (ShipLeave, then EndOfGame: a day has passed, the game is saved, the dead are
// revived), and the crew can be fired (FirePlayersAfterDeadline). Also the ship's security camera
// (ManualCameraRenderer, CameraView). A client that joins asks the host for what everyone carries
// and what the bags hold (SyncAlreadyHeldObjectsServerRpc).
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public AllItemsList allItemsList;
    public Camera activeCamera;
    public AudioListener audioListener;
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public ManualCameraRenderer securityCameraScreen;
    public Transform[] playerSpawnPositions = new Transform[0];
    public SelectableLevel currentLevel;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool allowLocalPlayerDeath = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        Instance = this;
        GameRpc.Listen();
    }

    // The host sends every player's slots, the slot in hand and every bag's contents to the clients;
    // what a client already has stays as it is.
    [ServerRpc(RequireOwnership = false)]
    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId)
    {
        if (GameRpc.ToServer(this, nameof(SyncAlreadyHeldObjectsServerRpc), joiningClientId))
        {
            return;
        }
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            for (int slot = 0; slot < player.ItemSlots.Length; slot++)
            {
                if (player.ItemSlots[slot] != null && player.ItemSlots[slot].NetworkObject.IsSpawned)
                {
                    player.SyncHeldObjectClientRpc(player.ItemSlots[slot].NetworkObject, slot);
                }
            }
            player.SwitchToSlotClientRpc(player.currentItemSlot);
        }
        foreach (BeltBagItem bag in FindObjectsOfType<BeltBagItem>())
        {
            foreach (GrabbableObject item in bag.objectsInBag)
            {
                if (item != null && item.NetworkObject.IsSpawned)
                {
                    bag.TryAddObjectToBagClientRpc(item.NetworkObject, -1, true);
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    // The ship lands on the current moon and the day begins.
    public void StartGame()
    {
        if (!inShipPhase)
        {
            return;
        }
        inShipPhase = false;
        shipIsLeaving = false;
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.LoadNewLevel(gameStats.daysSpent, currentLevel);
        }
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.normalizedTimeOfDay = 0f;
            TimeOfDay.Instance.currentDayTimeStarted = true;
        }
    }

    // The ship takes off; EndOfGame follows.
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving)
        {
            return;
        }
        shipIsLeaving = true;
    }

    // Back in orbit: the day is over.
    public void EndOfGame()
    {
        shipIsLeaving = false;
        inShipPhase = true;
        gameStats.daysSpent++;
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.currentDayTimeStarted = false;
            TimeOfDay.Instance.daysUntilDeadline = Mathf.Max(0, TimeOfDay.Instance.daysUntilDeadline - 1);
        }
        ReviveDeadPlayers();
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.SaveGameValues();
        }
    }

    // The quota was missed: the save starts over.
    public void FirePlayersAfterDeadline()
    {
        gameStats = new EndOfGameStats();
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.ResetQuota();
        }
        if (GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.ResetSavedGameValues();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && player.isPlayerDead)
            {
                player.Revive();
            }
        }
    }

    // A player outside the ship's room during the ship phase is put back inside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayerInShipIfOutOfRoomBounds()
    {
        if (localPlayerController == null || shipInnerRoomBounds == null || !inShipPhase)
        {
            return;
        }
        if (!shipInnerRoomBounds.bounds.Contains(localPlayerController.transform.position))
        {
            localPlayerController.TeleportPlayer(shipInnerRoomBounds.bounds.center);
        }
    }

    public void Update()
    {
        TeleportPlayerInShipIfOutOfRoomBounds();
    }

    public void SendChangedWeightEvent()
    {
    }

    public void UpdatePlayerVoiceEffects()
    {
    }
}

public class EndOfGameStats
{
    public int daysSpent;
}

// The ship's security camera and its screen.
public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public Material onScreenMat;
    public CameraView[] cameraViews = new CameraView[0];
}

public class CameraView
{
    public Material cameraMaterial;
}
