// Stand-in for the game: the level's round manager (RoundManager, EnemyVent). It loads the moon
// the ship lands on and, when asked, spawns an enemy from that moon's list at a vent.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Holds a static Instance while alive, records the level given to LoadNewLevel and clears the
/// spawned-enemy list. On the server only, it picks an enemy from that level's list weighted by
/// rarity, with negative rarities counted as zero, and spawns it at the vent's floor node or at the
/// vent. SyncScrapValuesClientRpc sets scrap values pair by pair, up to the shorter array.
/// </summary>
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = 1f;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    public void Awake()
    {
        Instance = this;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        SpawnedEnemies.Clear();
    }

    // Picks an enemy from the level's list by rarity and spawns it at the vent (host only).
    public EnemyAI SpawnEnemyFromVent(EnemyVent vent)
    {
        if (!IsServer || vent == null || currentLevel == null || currentLevel.Enemies.Count == 0)
        {
            return null;
        }
        int total = 0;
        foreach (SpawnableEnemyWithRarity entry in currentLevel.Enemies)
        {
            total += Mathf.Max(0, entry.rarity);
        }
        if (total == 0)
        {
            return null;
        }
        int roll = Random.Range(0, total);
        foreach (SpawnableEnemyWithRarity entry in currentLevel.Enemies)
        {
            roll -= Mathf.Max(0, entry.rarity);
            if (roll < 0)
            {
                return SpawnEnemy(entry.enemyType, vent.floorNode != null ? vent.floorNode : vent.transform);
            }
        }
        return null;
    }

    private EnemyAI SpawnEnemy(EnemyType type, Transform at)
    {
        if (type == null || type.enemyPrefab == null)
        {
            return null;
        }
        GameObject go = Object.Instantiate(type.enemyPrefab, at.position, Quaternion.Euler(0f, at.eulerAngles.y, 0f));
        go.SetActive(true);
        EnemyAI enemy = go.GetComponent<EnemyAI>();
        if (enemy != null)
        {
            enemy.enemyType = type;
            SpawnedEnemies.Add(enemy);
        }
        NetworkObject net = go.GetComponent<NetworkObject>();
        if (net != null)
        {
            net.Spawn(true);
        }
        return enemy;
    }

    [ClientRpc]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        GameRpc.ToClients(this, nameof(SyncScrapValuesClientRpc), spawnedScrap, allScrapValue);
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out NetworkObject net))
            {
                GrabbableObject item = net.GetComponent<GrabbableObject>();
                if (item != null)
                {
                    item.SetScrapValue(allScrapValue[i]);
                }
            }
        }
    }
}

public class EnemyVent : MonoBehaviour
{
    public Transform floorNode;
}
