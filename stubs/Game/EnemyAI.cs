// Stand-in for the game: enemies (EnemyAI, EnemyType, NavSizeLimit, MiscAnimation, JesterAI). An
// enemy finds the level's AI nodes when it starts and thinks every AIIntervalTime on the host.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public GameObject[] allAINodes;
    public bool isOutside;
    public bool isEnemyDead;
    public Vector3 serverPosition;
    public float AIIntervalTime = 0.2f;

    private float aiTimer;

    public virtual void Start()
    {
        isOutside = enemyType != null && enemyType.isOutsideEnemy;
        RoundManager round = RoundManager.Instance;
        allAINodes = round == null ? new GameObject[0] : isOutside ? round.outsideAINodes : round.insideAINodes;
        serverPosition = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        aiTimer += Time.deltaTime;
        if (aiTimer >= AIIntervalTime)
        {
            aiTimer = 0f;
            if (IsServer)
            {
                DoAIInterval();
            }
        }
    }

    /// <summary>
    /// Empty in this stub; in the game the base DoAIInterval sets the agent's destination while the
    /// enemy is moving toward one and sends its position to the clients.
    /// </summary>
    public virtual void DoAIInterval()
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (!destroy)
        {
            return;
        }
        if (IsServer && NetworkObject != null && NetworkObject.IsSpawned)
        {
            NetworkObject.Despawn(true);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    // Whether an enemy may go after this player: alive, controlled, free, on its side of the facility walls.
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool cannotBeNearShip = false)
    {
        // cannotBeNearShip is ignored in this stub; in the game it also rules out players close to
        // the ship.
        return playerScript != null && playerScript.isPlayerControlled && !playerScript.isPlayerDead
            && playerScript.inAnimationWithEnemy == null && playerScript.sinkingValue < 0.73f
            && (!cannotBeInShip || !playerScript.isInHangarShipRoom)
            && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside);
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int MaxCount = 1;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int spawnInGroupsOf = 1;
    public bool canBeStunned;
    public bool canDie = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath = true;
    public float stunTimeMultiplier = 1f;
    public float doorSpeedMultiplier = 1f;
    public NavSizeLimit SizeLimit;
    public MiscAnimation[] miscAnimations;
    public AudioClip[] audioClips;
}

public enum NavSizeLimit
{
    NoLimit
}

public class MiscAnimation
{
}

// The Jester goes after the nearest targetable player inside the facility.
public class JesterAI : EnemyAI
{
    public PlayerControllerB targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        // In this stub the Jester only picks the nearest inside player; the game's Jester also
        // goes through its roaming, winding and popped-out states.
        targetPlayer = null;
        if (StartOfRound.Instance == null)
        {
            return;
        }
        float nearest = float.MaxValue;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isInsideFactory || !PlayerIsTargetable(player))
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < nearest)
            {
                nearest = distance;
                targetPlayer = player;
            }
        }
    }
}
