// Stand-in for the game: its network and save manager (GameNetworkManager). The save goes through
// ES3 into the file named by currentSaveFileName.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    public void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    public void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    // The host writes the days spent and the quota to the save.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame)
        {
            return;
        }
        if (StartOfRound.Instance != null)
        {
            ES3.Save("Stats_DaysSpent", StartOfRound.Instance.gameStats.daysSpent, currentSaveFileName);
        }
        if (TimeOfDay.Instance != null)
        {
            ES3.Save("DeadlineTime", TimeOfDay.Instance.daysUntilDeadline, currentSaveFileName);
            ES3.Save("QuotasPassed", TimeOfDay.Instance.timesFulfilledQuota, currentSaveFileName);
        }
    }

    // Being fired: the save's values are cleared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame)
        {
            return;
        }
        ES3.DeleteKey("Stats_DaysSpent", currentSaveFileName);
        ES3.DeleteKey("DeadlineTime", currentSaveFileName);
        ES3.DeleteKey("QuotasPassed", currentSaveFileName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect()
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening)
        {
            NetworkManager.Singleton.Shutdown();
        }
    }
}
