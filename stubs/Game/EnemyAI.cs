// Stand-in for the game's enemy base class EnemyAI, its EnemyType and search routine, and one plain enemy of the game (CrawlerAI).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public bool canDie = true;
    public bool isOutsideEnemy;
    public GameObject enemyPrefab;
    public float doorSpeedMultiplier = 1f;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    private const int RoomMask = 256;
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public NetworkObject thisNetworkObject;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public bool inSpecialAnimation;
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public Vector3 destination;
    public Vector3 serverPosition;
    public GameObject[] allAINodes = new GameObject[0];
    public AISearchRoutine currentSearch;
    public float AIIntervalTime = 0.2f;
    private float timeUntilInterval;

    // takes the agent, the network object, the area from the type and that area's AI nodes
    public virtual void Start()
    {
        agent = GetComponent<NavMeshAgent>();
        thisNetworkObject = GetComponent<NetworkObject>();
        isOutside = enemyType.isOutsideEnemy;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        destination = serverPosition = transform.position;
    }

    // an AI tick every AIIntervalTime; none, and no movement, while in a special animation
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (inSpecialAnimation)
        {
            if (agent != null && agent.enabled) agent.ResetPath();
            return;
        }
        timeUntilInterval -= Time.deltaTime;
        if (timeUntilInterval > 1e-4f) return;
        timeUntilInterval += AIIntervalTime;
        DoAIInterval();
    }

    // a search in progress sends the agent to a random AI node whenever it has no path
    public virtual void DoAIInterval()
    {
        if (currentSearch != null && currentSearch.inProgress && !agent.hasPath && allAINodes.Length > 0)
        {
            SetDestinationToPosition(allAINodes[Random.Range(0, allAINodes.Length)].transform.position);
        }
        agent.SetDestination(destination);
        SyncPositionToClients();
    }

    public bool SetDestinationToPosition(Vector3 position)
    {
        destination = position;
        return true;
    }

    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.inProgress = true;
    }

    public void StopSearch(AISearchRoutine search)
    {
        if (search != null) search.inProgress = false;
    }

    // controlled, alive and in the enemy's area unless that check is overridden; the stand-in round has no ship
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool cannotBeNearShip = false, bool overrideInsideFactoryCheck = false)
    {
        return playerScript.isPlayerControlled && !playerScript.isPlayerDead
            && (overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside);
    }

    // within range, within the width as a cone around the enemy's forward, and no Room-layer box between
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60)
    {
        Vector3 toTarget = objectPosition - transform.position;
        if (toTarget.magnitude > range || Vector3.Angle(transform.forward, toTarget) > width / 2f) return false;
        return !Physics.Linecast(transform.position, objectPosition, RoomMask);
    }

    public void KillEnemyOnOwnerClient()
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
    }

    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }
}

// hit, it loses HP and dies at 0; touching a player damages that player
public class CrawlerAI : EnemyAI
{
    public int touchDamage = 20;

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = other.GetComponent<PlayerControllerB>();
        if (!isEnemyDead && player != null) player.DamagePlayer(touchDamage, causeOfDeath: CauseOfDeath.Mauling);
    }

    // its type and prefab, as the game's own assets hold them, on the Enemies layer
    public static EnemyType CreateType()
    {
        var prefab = new GameObject("Crawler", false) { layer = 19 };
        var type = new EnemyType { name = "CrawlerType", isOutsideEnemy = true, enemyPrefab = prefab };
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<NavMeshAgent>();
        prefab.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
        prefab.AddComponent<CrawlerAI>().enemyType = type;
        return type;
    }
}
