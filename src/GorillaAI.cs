using GameNetcodeStuff;
using LethalLib.Modules;
using System.Linq;
using System.Collections;
using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AI;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace Gorilla.src
{
    internal partial class GorillaAI : EnemyAI
    {
        // scene references
        public AudioSource[] GorillaPassiveSounds;
        public AudioSource[] GorillaStressedSounds;
        public AudioSource[] GorillaAngrySounds;
        public AudioSource GorillaBeatChest1;
        public AudioSource GorillaBeatChest2;
        public AudioSource GorillaDeathSound;
        public AudioSource GorillaTamingSound;
        public InteractTrigger GorillaInteractionTrigger;
        public Transform grabPoint;
        public Transform slamPoint;
        public Animator animator;
        public AudioSource deathThudSound;

        // ai related
        public enum State
        {
            Patrol,
            AssertDom, // first time encounter with target player, threatens it for a moment 
            Aggro,
            PerformingGrapple,
            InvestigateNoise,
            EnemyAggro,
            Guard,              // friendly: guarding owner at a position
            HeadingToEntrance,   // friendly: moving to nearest entrance
            Command              // friendly: walking to a pointed location
        }

        public enum Personality
        {
            Normal,
            Brawler,
            Thrower,
            Friendly,
        }

        // speeds and aesthetics:
        public static float moveSpeed = 6f;                       // base running speed when moving without stamina
        public static float sightWidth = 180f;                    // horizontal fov for spotting the player
        public static float sightRange = 60f;                     // max distance the gorilla can see a player
        public static float loseTargetSeconds = 7.5f;             // fully break off the chase after this long unseen (pursuit + agro)

        // attacking:
        public static float attackRange = 3f;                     // how close counts as an attack
        public static int attackDamage = 20;
        public static float attackCooldown = 1.3f;                // minimum time between attacks

        // friendly mode (recruitment):
        public static int maxHP = 10;                             // gorilla hp
        public static float healIntervalSeconds = 15f;            // a friendly gorilla regenerates 1 hp every this many seconds
        public static float friendlyHpMultiplier = 1f;            // friendly max hp = round(maxHP * this)
        public static float guardSpeed = 4f;                      // run speed when walking to a guard node / entrance
        public static float guardNodeRadius = 8f;                 // how far from owner it picks guard nodes
        public static float guardEnemyRange = 28f;                // provoked enemies within this range of the gorilla get attacked
        public static float provokeSeconds = 20f;                 // how long an enemy that hurt the player stays on target
        public static float provokeReportRange = 28f;             // gorillas within this of the hurt player turn on the enemy

        // anger
        public static float angerBuildMultiplier = 10f;           // multiplies the per-scenario anger addition
        public static float angerNearRange = 25f;                 // block 1 (close range) boundary
        public static float angerDecayStartNear = 27f;            // anger still builds up to this range when not gazed at
        public static float angerDecayStartFar = 35f;             // anger still builds up to this range when gazed at
        public static float angerDecayPerTick = 2f;               // decay per check with no player in sight (chases decay by angerDecayPerTick/4)
        public static float gazeBonusMult = 1f;                   // weight of the player's gaze on anger gain
        // investigate (noise response)
        public static float noiseIgnoreBelow = 0.34f;             // ignore-threshold
        public static float noiseLoudAt = 0.45f;                  // from 0.45U and up = stop and walk to it (walky territory)
        public static float noisePlayerRadius = 3f;               // the noise counts as made by a player only if a player stands this close to where it came from
        public static float noiseSuperCloseRange = 2f;            // noises from this range or less are huge regardless of loudness
        public static float noiseAngerNormalFar = 15f;            // normal noise, beyond angerNearRange
        public static float noiseAngerNormalClose = 30f;          // normal noise, within angerNearRange
        public static float noiseAngerLoudFar = 45f;              // loud noise, beyond angerNearRange
        public static float noiseAngerLoudClose = 120f;           // loud noise, within angerNearRange
        public static float noiseAngerMax = 120f;                 // noises within noiseSuperCloseRange
        public static float investigateWalkTimeout = 8f;          // give up walking to a noise after this many seconds
        public static float investigateLookSeconds = 4f;          // stand and look around here
        public static float investigateTurnSpeed = 120f;          // deg/s while looking around

        public static float chanceToWarnPlayer = 0.88f;           // odds the gorilla warns (assert dom) before chasing

        public static float staminaDivisor = 80f;                 // speed = moveSpeed * clamp(1.5f * (anger/staminaDivisor), staminaSpeedMin, 1.5f)
        public static float staminaSpeedMin = 0.75f;

        // grappling (the binds):
        public static float grappleCooldown = 3f;                 // time between grapple attempts when one's available
        public static int whiplashTicks = 40;                     // animation time in ticks for the whiplash

        // chest rattle (client camera shake). index picks the shake step; each factor below drops one step:
        private static readonly ScreenShakeType[] shakeSteps = new ScreenShakeType[] { ScreenShakeType.Small, ScreenShakeType.Big, ScreenShakeType.VeryStrong };
        public static float shakeCloseRange = 5f;                 // beyond this: one step less
        public static float shakeMidRange = 12f;                  // beyond this: another step less
        public static float shakeMaxRange = 20f;                  // beyond this: no shake at all

        // command (friendly point-to-move):
        public static float commandHoldSeconds = 8f;              // after arriving, sit at the spot up to this long before resuming follow
        public static int commandMaxTravelTicks = 75;             // give up walking after this many ticks if never reached

        // pointing at an enemy (the "enemy showing" command)
        public static float enemyPointRadius = 9f;                // fallback: nearest living enemy within this of the ray's end, for enemies without a collider to hit
        public static readonly int PointSurfaceMask = 34078977;   // raycast mask for the pointed floor spot
        public static readonly int PointEnemyMask = 524288;       // Enemies layer

        public static float enemyHitSearchRange = 4f;             // gorilla hit by an enemy: the nearest non-gorilla enemy within this range is taken as the hitter

        // enemy vs gorilla grapple: a flat beating via the same Beatdown/Whiplash
        // animations the player uses, minus the body pin
        public static int enemyGrabDamageMin = 1;      // damage per slam: a random roll over [min, max]
        public static int enemyGrabDamageMax = 1;

        // other gorillas within this range of a gorilla that engages an enemy join in
        public static float allyAlertRange = 55f;

        // treehop: while free-roaming, gorillas occasionally go climb: walk to a nearby tree, scale it, maybe leap to the next tree, drop anywhere nearby
        public static float treeHopChancePerTick = 0.03f;         // ~ once per 6-7s on average
        public static float treeHopSearchRange = 26f;             // trees within this range are hop candidates
        public static float treeHopWalkStopDistance = 1.2f;       // close enough to the trunk to hop off and climb
        public static float treeHopClimbHeight = 6f;              // meters of trunk climbed
        public static float treeHopClimbSpeed = 6f;               // meters per second up the trunk
        public static float treeHopClingSeconds = 2.5f;           // hold at the top before deciding
        public static float treeHopLeapSeconds = 0.6f;            // time in the air between trees
        public static float treeHopLeapArc = 2f;                  // extra height of the leap arc (m)
        public static float treeHopDropSpeed = 9f;                // meters per second down after the drop
        public static float treeHopChainChance = 0.78f;           // odds it leaps to a second tree when one is in range
        public static float treeHopCooldown = 4f;                 // min real seconds between hops

        public const ulong NoOwner = ulong.MaxValue;

        public int availableBananas = 4;
        public float bananaCooldownSet = 30f;
        public float bananaCooldown = 30f;
        // initted to false
        public bool isFriendly = false;

        public float anger = 0f;
        protected float timeSinceSeen = 0f;
        protected float timeSinceAttack = 0f;
        private bool hasPlayedDeathSound = false;
        private bool hasPlayedDeathSound2 = false;
        private float timeSinceDeath = 0f;
        public bool willWarnThisTime = false; // rolled on arrival by random chance
        private float minimumDomCooldown = 3f;
        private float timeSinceAssertDom = 0f;
        protected float walkAnimationCoefficient = 3f;
        private int angerLogTick = 0;

        // investigate state
        private float investigateEndsAt;
        private float investigateLookEndsAt;
        private bool investigateArrived;
        private Vector3 investigatePoint;

        private float AssertDomDistanceMin = 7f;
        private float AssertDomDistanceMax = 16f;
        public float assertDomIdleSeconds = 1.5f;   // still beat opening and the still beats between the other phases
        public float assertDomChestSeconds = 2.1f;   // timed chest beat
        public float assertDomRunTimeout = 8f;      // give up on a stuck move
        public float assertDomTurnSpeed = 360f;     // deg/s while still-facing

        private readonly NavMeshPath assertDomPath = new NavMeshPath();
        private enum AssertDomPhase { Idle, ChestBeat, Moving }
        private AssertDomPhase assertDomPhase;
        private bool assertDomActive;
        private float assertDomPhaseEndsAt;
        private Vector3 assertDomDestination;
        // grapple

        private bool grappling = false;
        private float timeTillGrapplingAvailable = 0f;
        private bool basicSlamming = false;
        private int basicSlamTicks = 20;
        private int beatdownTicks = 46;
        private int beatDownSlamIndex = 36;

        private GameNetcodeStuff.PlayerControllerB grabbedPlayer;
        private GameNetcodeStuff.PlayerControllerB pinnedPlayer = null;
        // friendly recruitment stuff:
        public PlayerControllerB owner = null;             // the banana-holder it obeys
        public ulong ownerNetId = NoOwner;                 // owner's network object id
        private PlayerControllerB mostRecentPlayer;        // the living owner, refreshed on the poll tick
        private EntranceTeleport nearestEntrance = null;   // cached nearest door for the gorilla's current area
        private Vector3 nearestEntranceNavPosition = Vector3.zero;
        private int entranceDelay = 0;                     // ticks to wait before probing the entrance again after a transit
        private float chanceToLocateEntrance = 0f;         // rolled while patrolling; once high, head to nearest entrance
        private Vector3 guardTarget = Vector3.zero;        // current guard node destination (zero = pick a new one)
        private int guardWait = 0;                         // ticks spent idle at a guard node before moving on.
        private float guardImpatience = 0f;
        private int guardPollTick = 0;                     // throttles expensive scans (mostRecentPlayer, nearest entrance)
        // provoked enemies: entry = seconds left on the list
        private readonly Dictionary<EnemyAI, float> provokedEnemies = new Dictionary<EnemyAI, float>();

        // enemy fighting
        private EnemyAI enemyAggroTarget;
        private EnemyAI enemyGrabVictim;
        private EnemyAI heldEnemy;
        private ulong heldEnemyNetId;

        // cached entrance teleports
        private EntranceTeleport[] doorCache = null;

        // friendly healing: 1 hp every healIntervalSeconds while below max
        private float healTimer = 0f;

        // hover tip: show the friendly tip instead of the hostile one
        private int hpDisplayMax = 0;
        private bool showFriendlyTip = false;

        // command state
        public bool stayMode = false;                      // false = follow, true = stay put
        private Vector3 commandPoint = Vector3.zero;       // current command target spot
        private bool commandArrived = false;
        private float commandHoldTimer = 0f;
        private int commandTravelTicks = 0;

        // the default hover tip, cached the first time it's read
        private bool defaultTipCached = false;
        private string defaultHoverTip = null;

        // visual treehop queue; gorillas aren't on navmesh during the hop animation so the
        // nav agent is off for the whole thing and the inherited special-animation path holds movement still
        private enum TreeHopKind { Climb, Cling, Leap, Drop }
        private struct TreeHopSegment { public TreeHopKind kind; public Vector3 from; public Vector3 to; public float duration; }
        private readonly Queue<TreeHopSegment> treeHopSegments = new Queue<TreeHopSegment>();
        private bool treeHopActive = false;
        private TreeHopSegment treeHopCurrent;
        private float treeHopElapsed;

        // roam state (host)
        private List<GameObject> treeHopTrees;
        private GameObject treeHopCurrentTree;
        private GameObject treeHopTargetTree;
        private Vector3 treeHopTrunk;
        private readonly List<GameObject> treeHopCandidates = new List<GameObject>();
        private bool treeHopWalking = false;
        private float timeSinceTreeHop = 999f;

        public override void Start() // gorilla entry functions that execute on spawn
        {
            base.Start();
            enemyHP = maxHP;
            agent.speed = moveSpeed;
            currentBehaviourStateIndex = (int)State.Patrol;
            StartSearch(transform.position);
            RerollWarnChance();
            treeHopTrees = new List<GameObject>(GameObject.FindGameObjectsWithTag("Tree"));
            enemyType.doorSpeedMultiplier = 3;
        }
        public override void Update()
        {
            // death: play the death animation and sounds, no AI

            if (isEnemyDead)
            {
                if (!animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLADEATH") && !animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLASTAYDEAD"))
                {
                    animator.Play("GORILLADEATH");
                    animator.speed = 1f;
                }

                if (!hasPlayedDeathSound)
                {
                    GorillaDeathSound.Play();
                    hasPlayedDeathSound = true;
                }

                timeSinceDeath += Time.deltaTime;
                if (timeSinceDeath > 0.43f && !hasPlayedDeathSound2)
                {
                    deathThudSound.Play();
                    hasPlayedDeathSound2 = true;
                }
                return;
            }

            base.Update();
            if (isEnemyDead) return;
            TickTreeHop();

            if (GorillaInteractionTrigger.gameObject.layer != 9)
            {
                GorillaInteractionTrigger.gameObject.layer = 9;
            }


            timeSinceAttack += Time.deltaTime;


            // constantly lock vertical rotation to prevent damn goofy acting robots

            transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);


            // gorilla specific animation sound logic ---------------------------

            if (animator.GetCurrentAnimatorStateInfo(0).IsName("GorillaBEATCHEST") && animator.GetCurrentAnimatorStateInfo(0).normalizedTime % 1f < 0.1f)
            {
                if (RoundManager.Instance.IsHost && !GorillaBeatChest1.isPlaying && !GorillaBeatChest2.isPlaying)
                {
                    PlayBeatChestSoundClientRpc();
                }
            }


            // logic for the bananas

            bananaCooldown -= Time.deltaTime;

            if (availableBananas > 0 && bananaCooldown <= 0f)
            {
                if (RoundManager.Instance.IsHost)
                {
                    bananaCooldown = bananaCooldownSet;
                    // spawn a banana at the gorilla
                    GameObject banana = GameObject.Instantiate(Plugin.bananaPrefab, transform.position, transform.rotation);
                    banana.GetComponent<NetworkObject>().Spawn(false);
                    banana.GetComponent<GrabbableObject>().SetScrapValue(18);
                    availableBananas--;

                }
            }



        }



        // GorillaAI - DoAIInterval
        public override void DoAIInterval()
        { // pumps all functions, pushes different functions based off different 'states', and switches behavior type
            if (isEnemyDead) return;
            base.DoAIInterval();

            if (treeHopActive)
            {
                return;
            }

            // healing:
            TickHeal();

            // state switching/gaurd tick:
            UpdateGuardState();

            // audio player logic:
            AudioStep();

            // anger decay:
            if (FindVisiblePlayer() == null)
            {
                anger -= angerDecayPerTick;
                if (anger < 0f)
                {
                    anger = 0f;
                }
            }
            if (anger > 160f)
            {
                anger = 160f;
            }


            TryEngageProvokedEnemy();



            // DoAI
            switch ((State)currentBehaviourStateIndex)
            {
                case State.Patrol:
                    DoPatrol();
                    break;

                case State.AssertDom:
                    DoAssertDom();
                    break;

                case State.Aggro:
                    DoAggro();
                    break;

                case State.InvestigateNoise:
                    DoInvestigateNoise();
                    break;

                case State.EnemyAggro:
                    DoEnemyAggro();
                    break;

                case State.Guard:
                    DoGuard();
                    break;

                case State.HeadingToEntrance:
                    DoHeadingToEntrance();
                    break;

                case State.Command:
                    DoCommand();
                    break;
            }

            timeTillGrapplingAvailable -= AIIntervalTime;
        }

        // GorillaAI - AudioStep
        public void AudioStep()
        {
            // given each audio type, moves the length of the array used in randomly play the sounds
            int soundCount = 0;

            switch ((State)currentBehaviourStateIndex)
            {
                case State.Patrol:
                case State.InvestigateNoise:
                case State.Guard:
                case State.HeadingToEntrance:
                    soundCount = GorillaPassiveSounds.Length;
                    foreach (var x in GorillaPassiveSounds)
                    {
                        if (x.isPlaying)
                        {
                            return;
                        }
                    }
                    break;

                case State.AssertDom:
                    soundCount = GorillaStressedSounds.Length;
                    foreach (var x in GorillaStressedSounds)
                    {
                        if (x.isPlaying)
                        {
                            return;
                        }
                    }
                    break;

                case State.Aggro:
                case State.EnemyAggro:
                    soundCount = GorillaAngrySounds.Length;
                    foreach (var x in GorillaAngrySounds)
                    {
                        if (x.isPlaying)
                        {
                            return;
                        }
                    }
                    break;
            }
            // state audio queue
            PushSoundClientRpc((State)currentBehaviourStateIndex, UnityEngine.Random.Range(0, soundCount));
        }

        private void DoPatrol() // DoPatrol - target checking behavior; falls out to AssertDom
        {

            agent.speed = moveSpeed;
            MovementAnimationBlock();

            AddAnger();
            PlayerControllerB visible = FindVisiblePlayer();
            if (visible != null)
            {
                CancelPendingTreeHop();
                targetPlayer = visible;
                timeSinceSeen = 0f;
                if (anger >= 100f)
                {
                    StopSearch(currentSearch);
                    SwitchToBehaviourClientRpc((int)State.Aggro);
                    return;
                }
            }
            else
            {
                UpdateTreeHopRoam();
            }



            if (anger >= 40f && willWarnThisTime && (Time.time - timeSinceAssertDom) > minimumDomCooldown)
            {
                StopSearch(currentSearch);
                SwitchToBehaviourClientRpc((int)State.AssertDom);
                timeSinceAssertDom = Time.time;
                RerollWarnChance();
            }
            else
            {
                // entrance chance: the gorilla wanders toward the nearest entrance now and then
                UpdateEntranceChance();
                if (entranceDelay <= 0 && Random.value < chanceToLocateEntrance)
                {
                    BeginHeadingToEntrance();
                }
            }
        }



        public void MovementAnimationBlock()
        {
            if (agent.velocity.magnitude > agent.speed / 4f)
            {
                if (!(animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLARUN")))
                {
                    DoAnim(1);
                }
                SetAnimSpeedClientRpc(animator.speed = agent.velocity.magnitude / walkAnimationCoefficient);
            }
            else if (agent.velocity.magnitude <= agent.speed / 8f)
            {
                if (!animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLA IDLE"))
                {
                    DoAnim(0);
                    SetAnim("GORILLA IDLE");
                }
                SetAnimSpeedClientRpc(1f);

            }

        }

        public void AddAnger() // used in patrol and aggro, simulating the gorilla detecting the player
        {
            PlayerControllerB closestPlayer = FindClosestPlayer();
            if (closestPlayer != null)
            {
                targetPlayer = closestPlayer;
                timeSinceSeen = 0f;
                AddAngerFromDist(targetPlayer);
            }
        }

        public void AddAngerFromDist(PlayerControllerB ply)
        {
            Vector3 delta = transform.position - ply.transform.position;
            float distance = delta.magnitude;

            // gaze multiplier: 0 = not looking at the gorilla, 1 = dead on
            Vector3 plyFlat = new Vector3(ply.transform.forward.x, 0f, ply.transform.forward.z);
            Vector3 toGorillaFlat = new Vector3(delta.x, 0f, delta.z);
            float gaze = 0f;
            if (plyFlat.sqrMagnitude > 0.0001f && toGorillaFlat.sqrMagnitude > 0.0001f)
                gaze = Mathf.Max(0f, Vector3.Dot(plyFlat.normalized, toGorillaFlat.normalized));
            float gazeMult = gaze * gazeBonusMult + 0.5f; // 0.5 not looking, 1.5 directly looking 

            // a third of the anger gain when crouching
            float crouchMult = ply.isCrouching ? 0.33f : 1f;

            angerLogTick++;

            // crouching while being warned builds much less:
            if (ply.isCrouching && currentBehaviourStateIndex == (int)State.AssertDom)
            {
                crouchMult *= 0.2f;
            }

            // crouching at a distance doesn't rise anger.
            if (ply.isCrouching && distance >= angerNearRange)
            {
                crouchMult *= 0f;
            }


            // block 1: close enough to read the player;
            // block 2: beyond that, anger still builds up to a gaze-dependent range

            if (distance <= angerNearRange)
            {
                float gazeBlend = Mathf.Lerp(0.5f, 1f, gazeMult); // being gazed at multiplies anger gain up to 1x, otherwise it remains modest
                anger += 2f / (1f + (float)Math.Pow(distance, 0.5)) * angerBuildMultiplier * gazeBlend * crouchMult * Plugin.angerMultiplier.Value;
            }
            else
            {
                float angerDecayStart = Mathf.Lerp(angerDecayStartNear, angerDecayStartFar, gazeMult);
                if (distance < angerDecayStart)
                {
                    float gazeBlend = Mathf.Lerp(0.25f, 1f, gazeMult);
                    anger += 2f / (1f + (float)Math.Pow(distance, 0.5)) * angerBuildMultiplier * gazeBlend * crouchMult * Plugin.angerMultiplier.Value;
                }
            }
        }

        // noise: override of EnemyAI.DetectNoise

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesNoisePlayedInOneSpot, noiseID);
            if (isEnemyDead || !RoundManager.Instance.IsHost) return;

            // noise id 7 is ignored

            if (noiseID == 7)
            {
                return;
            }

            State state = (State)currentBehaviourStateIndex;
            if (state != State.Patrol && state != State.AssertDom) return; // aggro+ ignores noise
            if (noiseLoudness < noiseIgnoreBelow) return;

            if (FindPlayerAt(noisePosition) == null) return;

            float distance = Vector3.Distance(transform.position, noisePosition);
            if (distance > angerDecayStartFar) return;

            bool loud = noiseLoudness >= noiseLoudAt;

            float buildUnits;
            if (distance <= noiseSuperCloseRange) buildUnits = noiseAngerMax;
            else if (distance <= angerNearRange) buildUnits = loud ? noiseAngerLoudClose : noiseAngerNormalClose;
            else buildUnits = loud ? noiseAngerLoudFar : noiseAngerNormalFar;

            Debug.Log("Noise detected: ID = " + noiseID + " loudness = " + noiseLoudness);
            // if the sound passes through a wall (Room layer), then halve the noise's anger.
            if (Physics.Linecast(transform.position, noisePosition, 256)) buildUnits /= 2f;

            anger += buildUnits * Plugin.angerMultiplier.Value;

            // on a loud Patrol noise: stop and walk to it
            if (loud && state == State.Patrol && !treeHopActive) StartInvestigateNoise(noisePosition);
        }



        private PlayerControllerB FindPlayerAt(Vector3 pos)
        // checks the player hitboxes bsaed off position
        {
            if (StartOfRound.Instance == null) return null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (Vector3.Distance(p.transform.position, pos) <= noisePlayerRadius) return p;
            }
            return null;
        }
        private void StartInvestigateNoise(Vector3 noisePosition)
        {
            if (!NavMesh.SamplePosition(noisePosition, out NavMeshHit hit, 4f, agent.areaMask)) return;
            CancelPendingTreeHop();
            StopSearch(currentSearch);
            investigatePoint = hit.position;
            investigateArrived = false;
            investigateEndsAt = Time.time + investigateWalkTimeout;
            agent.speed = moveSpeed; // walk to the noise at full speed, no stamina ramp on the way over
            SwitchToBehaviourClientRpc((int)State.InvestigateNoise);
            SetDestinationToPosition(investigatePoint);
        }

        private void DoInvestigateNoise()
        {
            // a player in sight while walking over switches to a full patrol (which takes them into the chase if they stay)
            PlayerControllerB visible = FindVisiblePlayer();
            if (visible != null)
            {
                targetPlayer = visible;
                timeSinceSeen = 0f;
                facePosition(visible.transform.position);
                agent.ResetPath();
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                return;
            }

            if (!investigateArrived)
            {
                MovementAnimationBlock();
                if (!agent.pathPending && Vector3.Distance(transform.position, investigatePoint) <= Mathf.Max(agent.stoppingDistance + 0.25f, 0.75f)
                    || Time.time >= investigateEndsAt)
                {
                    investigateArrived = true;
                    investigateLookEndsAt = Time.time + investigateLookSeconds;
                    agent.ResetPath();
                    SetDestinationToPosition(transform.position); // sit on navmesh instead of the agent floating over the spot
                    DoAnim(0); // idle
                }
            }
            else
            {
                // standing and looking around
                transform.Rotate(0f, investigateTurnSpeed * AIIntervalTime, 0f);
                if (Time.time >= investigateLookEndsAt)
                {
                    StartSearch(transform.position);
                    SwitchToBehaviourClientRpc((int)State.Patrol);
                    RerollWarnChance();
                }
            }
        }

        // helper fnctions:
        public void RerollWarnChance()
        {
            willWarnThisTime = UnityEngine.Random.Range(0f, 1f) < chanceToWarnPlayer;
        }

        private void DoAssertDom()
        {
            AddAnger();
            if (agent == null) return;

            if (anger >= 100f && assertDomPhase != AssertDomPhase.ChestBeat)
            {
                assertDomActive = false;
                agent.updateRotation = true;
                SwitchToBehaviourClientRpc((int)State.Aggro);
                return;
            }

            targetPlayer = FindClosestAssertDomPlayer();
            if (anger <= 10f)
            {
                assertDomActive = false;
                agent.updateRotation = true;
                agent.speed = moveSpeed;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
                return;
            }

            if (!assertDomActive)
            {
                StopSearch(currentSearch);
                movingTowardsTargetPlayer = false;
                timeSinceSeen = 0f;
                assertDomActive = true;
                BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                return;
            }

            switch (assertDomPhase)
            {
                case AssertDomPhase.Idle:
                    if (targetPlayer)
                    {
                        facePosition(targetPlayer.transform.position);
                    }
                    agent.updateRotation = true;
                    if (Time.time >= assertDomPhaseEndsAt)
                    {
                        SetAnimSpeedClientRpc(1f);
                        BeginAssertDomStill(AssertDomPhase.ChestBeat, 2, assertDomChestSeconds);
                    }
                    break;

                case AssertDomPhase.ChestBeat:
                    agent.updateRotation = false;
                    if (targetPlayer)
                    {
                        facePosition(targetPlayer.transform.position);
                    }
                    if (Time.time >= assertDomPhaseEndsAt)
                    {
                        if (TryFindAssertDomDestination(targetPlayer, out assertDomDestination))
                        {
                            assertDomPhase = AssertDomPhase.Moving;
                            assertDomPhaseEndsAt = Time.time + assertDomRunTimeout;
                            agent.speed = moveSpeed;
                            DoAnim(1);
                            SetDestinationToPosition(assertDomDestination);
                        }
                        else BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                    }
                    break;

                case AssertDomPhase.Moving:
                    agent.updateRotation = true;
                    bool arrived = !agent.pathPending
                        && Vector3.Distance(transform.position, assertDomDestination) <= Mathf.Max(agent.stoppingDistance + 0.25f, 0.75f);
                    bool pathLost = !agent.pathPending && (!agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete);
                    if (arrived || pathLost || Time.time >= assertDomPhaseEndsAt) BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                    break;
            }
        }

        private void BeginAssertDomStill(AssertDomPhase phase, int animation, float seconds)
        {
            assertDomPhase = phase;
            assertDomPhaseEndsAt = Time.time + Mathf.Max(0f, seconds);
            agent.speed = 0f;
            agent.ResetPath();
            SetDestinationToPosition(transform.position); // sit on navmesh so the agent doesn't float over the spot
            DoAnim(animation);
            if (animation == 2)
            {
                if (RoundManager.Instance.IsHost && !GorillaBeatChest1.isPlaying && !GorillaBeatChest2.isPlaying)
                {
                    PlayBeatChestSoundClientRpc();
                }
            }
        }

        [ClientRpc]
        public void PlayBeatChestSoundClientRpc()
        {
            this.GorillaBeatChest1.Play();
        }

        // plays the sound at that index of the state's array, grouped as AudioStep groups them
        [ClientRpc]
        public void PushSoundClientRpc(State state, int index)
        {
            switch (state)
            {
                case State.Patrol:
                case State.InvestigateNoise:
                case State.Guard:
                case State.HeadingToEntrance:
                    GorillaPassiveSounds[index].Play();
                    break;

                case State.AssertDom:
                    GorillaStressedSounds[index].Play();
                    break;

                case State.Aggro:
                case State.EnemyAggro:
                    GorillaAngrySounds[index].Play();
                    break;
            }
        }


        public void facePosition(Vector3 pos)
        {
            Vector3 lookDirection = pos - transform.position;
            lookDirection.y = 0;
            if (lookDirection != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(lookDirection);

                transform.rotation = Quaternion.Euler(0f, targetRotation.eulerAngles.y, 0f);
            }
        }

        private PlayerControllerB FindClosestAssertDomPlayer()
        {
            if (StartOfRound.Instance == null) return null;

            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (!PlayerIsTargetable(p, false, false, true)) continue;

                float d = (p.transform.position - transform.position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            return best;
        }

        private bool TryFindAssertDomDestination(PlayerControllerB player, out Vector3 destination)
        {
            destination = transform.position;
            if (player == null) return false;

            Vector3 awayFromPlayer = transform.position - player.transform.position;
            awayFromPlayer.y = 0f;
            if (awayFromPlayer.sqrMagnitude < 0.001f) awayFromPlayer = transform.forward;
            awayFromPlayer.Normalize();

            float bestScore = float.NegativeInfinity;
            bool found = false;

            for (int attempt = 0; attempt < 5; attempt++)
            {
                Vector3 direction = Quaternion.Euler(0f, Random.Range(-75f, 75f), 0f) * awayFromPlayer;
                float distance = Random.Range(AssertDomDistanceMin, AssertDomDistanceMax);
                Vector3 samplePoint = player.transform.position + direction * distance;
                samplePoint.y = transform.position.y;

                if (!NavMesh.SamplePosition(samplePoint, out NavMeshHit hit, 2f, agent.areaMask))
                    continue;

                float actualPlayerDistance = Vector3.Distance(hit.position, player.transform.position);
                if (actualPlayerDistance < AssertDomDistanceMin || actualPlayerDistance > AssertDomDistanceMax)
                    continue;
                if (Vector3.Distance(hit.position, transform.position) < 2f)
                    continue;
                if (!agent.CalculatePath(hit.position, assertDomPath) || assertDomPath.status != NavMeshPathStatus.PathComplete)
                    continue;

                Vector3 playerDirection = hit.position - player.transform.position;
                playerDirection.y = 0f;
                float score = Vector3.Dot(playerDirection.normalized, awayFromPlayer) * 10f + actualPlayerDistance * 0.2f;

                if (score > bestScore)
                {
                    bestScore = score;
                    destination = hit.position;
                    found = true;
                }
            }

            return found;
        }
        private void DoAggro()
        {
            agent.speed = moveSpeed * (Math.Clamp(1.5f * (anger / staminaDivisor), staminaSpeedMin, 1.5f));
            MovementAnimationBlock();
            PlayerControllerB visible = FindVisiblePlayer();
            if (visible != null)
            {
                targetPlayer = visible;
                timeSinceSeen = 0f;
            }
            else
            {
                timeSinceSeen += AIIntervalTime;
            }

            anger -= angerDecayPerTick / 4f;

            targetPlayer = FindClosestAssertDomPlayer();

            if (anger <= 20f && !grappling) // damn blind rage
            {
                assertDomActive = false;
                agent.updateRotation = true;
                agent.speed = moveSpeed;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
            }
            // after loseTargetSeconds unseen the pursuit gives up and falls back to patrol
            else if (targetPlayer == null || timeSinceSeen > loseTargetSeconds
                     || !PlayerIsTargetable(targetPlayer, false, false, true))
            {


                targetPlayer = null;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
                anger = 10f;
            }
            else
            {
                SetDestinationToPosition(targetPlayer.transform.position);
            }
        }

        // collision hook:
        public override void OnCollideWithPlayer(Collider other)
        {

            PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
            if (player != null && !isEnemyDead && timeSinceAttack >= attackCooldown)
            {
                if (currentBehaviourStateIndex == (int)State.Aggro || currentBehaviourStateIndex == (int)State.AssertDom)
                {
                    timeSinceAttack = 0f;
                    Attack(player);
                }
            }
        }


        // gorilla grapple subsets
        private void Attack(PlayerControllerB victim)
        {
            if (timeTillGrapplingAvailable <= 0)
            {
                timeTillGrapplingAvailable = grappleCooldown;
                if (UnityEngine.Random.Range(0f, 1f) > 0.5f)
                {
                    StartGrab(victim, "BEATDOWN");
                }
                else
                {
                    StartGrab(victim, "Whiplash");
                }
            }
            else
            {
                if (!basicSlamming)
                {
                    StartCoroutine(DoBasicSlam());
                }
            }
        }
        private void StartGrab(PlayerControllerB victim, string CoroutineName)
        {
            if (!RoundManager.Instance.IsHost || grappling || victim == null || grabPoint == null)
                return;

            grappling = true;
            grabbedPlayer = victim;
            victim.CancelSpecialTriggerAnimations();

            agent.ResetPath();
            agent.speed = 0f;
            SwitchToBehaviourClientRpc((int)State.PerformingGrapple);
            GrabPlayerClientRpc(victim.NetworkObject.NetworkObjectId, true);

            switch (CoroutineName)
            {
                case "BEATDOWN":
                    StartCoroutine(BeatdownAttack(victim));
                    break;
                default:
                    StartCoroutine(WhiplashAttack(victim));
                    break;
            }
        }
        private void EndGrab()
        {
            if (!RoundManager.Instance.IsHost)
                return;

            // the release clears heldPlayer and pinnedPlayer where it runs
            if (grabbedPlayer != null)
                GrabPlayerClientRpc(grabbedPlayer.NetworkObject.NetworkObjectId, false);

            grabbedPlayer = null;

            grappling = false;
            basicSlamming = false;

            SwitchToBehaviourClientRpc((int)State.Aggro);
        }

        private IEnumerator DoBasicSlam()
        {
            basicSlamming = true;
            DoLayeredAnimClientRpc("GORILLABASEATTACK", 1);

            for (int i = 0; i < basicSlamTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (i == 6)
                {
                    PlayerControllerB[] players = RoundManager.Instance.playersManager.allPlayerScripts;
                    foreach (PlayerControllerB player in players)
                    {
                        Collider plyCol = player.playerCollider;

                        Vector3 direction;
                        float distance;
                        bool isOverlapping = Physics.ComputePenetration(
                            slamHitbox, slamHitbox.transform.position, slamHitbox.transform.rotation,
                            plyCol, plyCol.transform.position, plyCol.transform.rotation,
                            out direction, out distance);
                        if (isOverlapping)
                        {
                            DamagePlayerClientRpc(player.NetworkObject.NetworkObjectId, 15);
                        }
                    }
                    PlaySlamClientRpc(2);
                    GorillaShakeClientRpc(1);
                }
            }
            basicSlamming = false;
        }

        private IEnumerator BeatdownAttack(PlayerControllerB victim)
        {
            SetAnimationClientRpc("GORILLABEATDOWN");
            DoAnimationClientRpc(4);
            SetAnimSpeedClientRpc(1);
            for (int i = 0; i < beatdownTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (victim == null || victim.isPlayerDead)
                {
                    break;
                }
                if (i == 12)
                {

                    DamagePlayerClientRpc(victim.NetworkObject.NetworkObjectId, 15);
                    PlaySlamClientRpc(1);
                    pinnedPlayer = grabbedPlayer;
                    heldPlayer = null;
                    GorillaShakeClientRpc(1);
                }
                if (i == beatDownSlamIndex)
                {
                    DamagePlayerClientRpc(victim.NetworkObject.NetworkObjectId, 25);
                    PlaySlamClientRpc(2);
                    GorillaShakeClientRpc(2);
                }

            }

            SetAnimationClientRpc("GORILLA IDLE");
            DoAnimationClientRpc(0);
            SetAnimSpeedClientRpc(1);
            EndGrab();
        }

        // camera shake clientside
        [ClientRpc]

        public void GorillaShakeClientRpc(int maxStepIndex) // maxStepIndex is the per-hit shake step 0..2
        {
            PlayerControllerB me = StartOfRound.Instance.localPlayerController;
            if (me == null || me.isPlayerDead) return;

            float distance = Vector3.Distance(transform.position, me.transform.position);
            if (distance > shakeMaxRange) return;

            // each factor steps down one shake step

            int step = Mathf.Clamp(maxStepIndex, 0, shakeSteps.Length - 1);
            if (distance > shakeCloseRange) step -= 1;
            if (distance > shakeMidRange) step -= 1;
            if (step < 0) return;

            HUDManager.Instance.ShakeCamera(shakeSteps[step]);
        }

        [ClientRpc]
        // this clientrpc manages  the grab that's done by the gorilla with its IK code.
        public void GrabPlayerClientRpc(ulong playerId, bool grab)
        {
            if (!grab)
            {
                if (heldPlayer == null) heldPlayer = pinnedPlayer; // a pinned player is landed too
                pinnedPlayer = null;
                if (heldPlayer == null) return;
                Vector3 floorPosition = heldPlayer.transform.position;
                if (NavMesh.SamplePosition(heldPlayer.transform.position, out NavMeshHit hit, 15f, -1))
                    floorPosition = hit.position;
                heldPlayer.transform.position = floorPosition;
                heldPlayer = null;
            }
            else
            {
                foreach (var player in RoundManager.Instance.playersManager.allPlayerScripts)
                {
                    if (player.NetworkObject.NetworkObjectId == playerId)
                    {
                        heldPlayer = player;
                        break;
                    }
                }
            }
        }
        // to move with the position of the enemy and loose their collision, then to be teleported back to a valid pos
        private GameNetcodeStuff.PlayerControllerB heldPlayer = null;
        public BoxCollider slamHitbox;
        public AudioSource GorillaSlam1;
        public AudioSource GorillaSlam2;
        public void LateUpdate()
        {
            if (isEnemyDead || grabPoint == null) return;

            // enemy carry: the held enemy rides at the grab point
            if (heldEnemy != null)
            {
                heldEnemy.transform.position = grabPoint.position;
            }

            // follow the grab point very accuratetly when being grabbed.
            if (heldPlayer != null)
            {
                heldPlayer.transform.position = grabPoint.position;
                heldPlayer.fallValue = 0;
                heldPlayer.fallValueUncapped = 0;
            }

            if (pinnedPlayer != null)
            {
                pinnedPlayer.transform.position = slamPoint.position;
                pinnedPlayer.fallValue = 0;
                pinnedPlayer.fallValueUncapped = 0;
            }

        }

        private IEnumerator WhiplashAttack(PlayerControllerB victim)
        {
            SetAnimationClientRpc("GORILLA THROW");
            DoAnimationClientRpc(5);
            SetAnimSpeedClientRpc(1);
            for (int i = 0; i < whiplashTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (victim == null || victim.isPlayerDead)
                {
                    break;
                }
                if (i == 12)
                {
                    DamagePlayerClientRpc(victim.NetworkObject.NetworkObjectId, 15);
                    PlaySlamClientRpc(1);
                    GorillaShakeClientRpc(1);
                }
                if (i == 27)
                {
                    DamagePlayerClientRpc(victim.NetworkObject.NetworkObjectId, 25);
                    PlaySlamClientRpc(2);
                    GorillaShakeClientRpc(2);
                }
            }

            SetAnimationClientRpc("GORILLA IDLE");
            DoAnimationClientRpc(0);
            SetAnimSpeedClientRpc(1);
            EndGrab();


        }

        // slam sounds are handled on the client.

        [ClientRpc]
        public void PlaySlamClientRpc(int num)
        {
            switch (num)
            {
                case 1:
                    GorillaSlam1.Play();
                    break;
                case 2:
                    GorillaSlam2.Play(); break;
            }
        }

        // helper functions:
        private PlayerControllerB FindVisiblePlayer()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];

                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (!PlayerIsTargetable(p, false, false, true)) continue;

                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d >= bestDist || d > sightRange) continue;
                if (CheckLineOfSightForPosition(p.gameObject.transform.position, sightWidth, (int)sightRange))
                {
                    best = p;
                    bestDist = d;
                }
            }
            return best;
        }

        // flat 3d range, ignores targetability and sight so it also finds
        // anyone behind walls
        private PlayerControllerB FindClosestPlayer()
        {
            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB p = players[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d >= bestDist || d > sightRange) continue;
                best = p;
                bestDist = d;
            }
            return best;
        }

        // animation control and network sync
        private void SetAnim(string animName)
        {
            if (RoundManager.Instance.IsHost) SetAnimationClientRpc(animName);
        }
        private void DoAnim(int index)
        {
            if (RoundManager.Instance.IsHost) DoAnimationClientRpc(index);
        }

        [ClientRpc]
        public void DoLayeredAnimClientRpc(string animName, int layer)
        {
            animator.Play(animName, layer);
        }
        [ClientRpc]
        public void DoAnimationClientRpc(int index)
        {
            if (animator) animator.SetInteger("state", index);
        }

        [ClientRpc]
        public void SetAnimationClientRpc(string animName)
        {
            if (animator) animator.Play(animName);
        }

        [ClientRpc]
        public void SetAnimSpeedClientRpc(float animationSpeed)
        {
            animator.speed = animationSpeed;
        }

        [ClientRpc]
        public void DamagePlayerClientRpc(ulong playerId, int amount)
        {
            foreach (var player in RoundManager.Instance.playersManager.allPlayerScripts)
            {

                if (player.NetworkObject.NetworkObjectId == playerId)
                {
                    player.DamagePlayer(amount, true, true, CauseOfDeath.Mauling);
                }
            }
        }

        // anger hit:
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, -1);
            if (isEnemyDead) return;
            if (playerWhoHit != null && isFriendly && RoundManager.Instance.IsHost) RevokeFriendship(playerWhoHit);
            enemyHP -= force;
            SyncState();

            // a hostile gorilla shot by a player turns on them
            if (playerWhoHit != null && !isFriendly && RoundManager.Instance.IsHost)
            {
                targetPlayer = playerWhoHit;
                timeSinceSeen = 0f;
                if (currentBehaviourStateIndex != (int)State.Aggro)
                {
                    StopSearch(currentSearch);
                    SwitchToBehaviourClientRpc((int)State.Aggro);
                    anger = 120f;
                    agent.updateRotation = true;
                    assertDomActive = false;
                }
            }

            // enemy attack: any other enemy hit
            else if (playerWhoHit == null && enemyHP > 0 && RoundManager.Instance.IsHost && CanJoinEnemyAggro())
            {
                EnemyAI hitter = FindEnemyHitter(transform.position);
                if (hitter != null)
                {
                    EnterEnemyAggro(hitter);
                    AlertGorillasNearby(hitter);
                }
            }

            if (enemyHP <= 0 && RoundManager.Instance.IsHost)
            {
                KillEnemyOnOwnerClient();
            }
        }

        // an enemy just beat a player: tell every nearby gorilla, which is the only way
        // becoming provoked works now
        public static void ReportEnemyDamagedPlayer(PlayerControllerB victim, EnemyAI attacker)
        {
            if (victim == null || attacker == null || RoundManager.Instance == null) return;
            if (!RoundManager.Instance.IsHost) return;

            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (!(e is GorillaAI g) || g.isEnemyDead) continue;
                if (Vector3.Distance(g.transform.position, victim.transform.position) > provokeReportRange) continue;
                g.ProvokeEnemy(attacker);
            }
        }

        public void ProvokeEnemy(EnemyAI enemy)
        {
            if (!RoundManager.Instance.IsHost) return;
            if (enemy == null || enemy == this || enemy is GorillaAI || enemy.isEnemyDead) return;
            if (!enemy.enemyType.canDie) return;

            provokedEnemies[enemy] = provokeSeconds;
        }

        private void TryEngageProvokedEnemy()
        {
            if (provokedEnemies.Count == 0) return;

            EnemyAI nearest = null;
            float bestDist = guardEnemyRange;

            List<EnemyAI> keys = new List<EnemyAI>(provokedEnemies.Keys);
            foreach (EnemyAI e in keys)
            {
                provokedEnemies[e] -= AIIntervalTime;
                if (provokedEnemies[e] <= 0f || e == null || e.isEnemyDead)
                {
                    provokedEnemies.Remove(e);
                    continue;
                }

                float d = Vector3.Distance(transform.position, e.transform.position);
                if (d <= bestDist)
                {
                    bestDist = d;
                    nearest = e;
                }
            }

            if (nearest == null) return;
            if (currentBehaviourStateIndex == (int)State.EnemyAggro) return;
            if (!CanJoinEnemyAggro()) return;

            EnterEnemyAggro(nearest);
            AlertGorillasNearby(nearest);
        }

        // guard loop:

        private void UpdateGuardState()
        {
            // poll only;
            if (entranceDelay > 0) entranceDelay--;

            guardPollTick++;
            if (guardPollTick % 5 == 0)
            {
                nearestEntrance = FindNearestDoor(out nearestEntranceNavPosition);
                mostRecentPlayer = IsAliveOwner() ? owner : null;
            }

            if (grappling) return;

            int state = currentBehaviourStateIndex;
            bool gorillaFree = state == (int)State.Patrol || state == (int)State.AssertDom
                || state == (int)State.Aggro || state == (int)State.InvestigateNoise;

            if (isFriendly)
            {
                if (stayMode && (gorillaFree || state == (int)State.Guard || state == (int)State.HeadingToEntrance))
                {
                    StopSearch(currentSearch);
                    assertDomActive = false;
                    agent.updateRotation = true;
                    targetPlayer = null;
                    ResumeCommand();
                }
                else if (!stayMode && gorillaFree)
                {
                    StopSearch(currentSearch);
                    assertDomActive = false;
                    agent.updateRotation = true;
                    targetPlayer = null;
                    guardTarget = Vector3.zero;
                    SwitchToBehaviourClientRpc((int)State.Guard);
                }
            }
            else if (state == (int)State.Guard)
            {
                StartSearch(transform.position);
                RerollWarnChance(); // re-roll the first-phase bit whenever the owner is lost
                SwitchToBehaviourClientRpc((int)State.Patrol);
            }
        }

        private void DoGuard()
        {
            targetPlayer = null;
            agent.speed = guardSpeed;
            MovementAnimationBlock();

            // pick a fresh node if there isn't one, or if the current one's been stood under for a while
            if (guardTarget == Vector3.zero)
            {
                guardImpatience = 0f;
                guardWait = 20;
                guardTarget = PickGuardNode();
            }

            if (guardTarget != Vector3.zero)
            {
                SetDestinationToPosition(guardTarget);

                // impatience accumulates every tick it takes to reach the node, and the pick range floats with it
                if (Vector3.Distance(transform.position, guardTarget) < 1.5f + guardImpatience)
                {
                    if (guardWait > 0) { guardWait = guardWait - 1; }
                    else { guardTarget = Vector3.zero; }
                }
                else
                {
                    guardImpatience += 0.1f;
                }
            }

            // condition for if the gorilla can't reach the node.
            if (agent.pathStatus == NavMeshPathStatus.PathPartial || agent.pathStatus == NavMeshPathStatus.PathInvalid) { guardTarget = Vector3.zero; }

            if (guardImpatience >= 10)
            {
                guardTarget = Vector3.zero;
            }

            // door logic:
            if (nearestEntrance == null) return;

            if (mostRecentPlayer != null && mostRecentPlayer.isInsideFactory == isOutside && entranceDelay <= 0)
            {
                BeginHeadingToEntrance();
            }

        }

        private void DoHeadingToEntrance()
        {
            targetPlayer = null;
            agent.speed = guardSpeed;
            MovementAnimationBlock();

            if (nearestEntrance == null)
            {
                ReturnToGuard(20);
                return;
            }

            SetDestinationToPosition(nearestEntranceNavPosition);

            // if the door no longer fits the gorilla's area or can't be fully reached, drop the plan and resume guarding
            if (isOutside != nearestEntrance.isEntranceToBuilding || agent.pathStatus == NavMeshPathStatus.PathPartial)
            {
                ReturnToGuard(20);
                return;
            }

            if (Vector3.Distance(transform.position, nearestEntranceNavPosition) < 2f + transform.localScale.x)
            {
                if (TryTransit(nearestEntrance))
                {
                    nearestEntrance.PlayAudioAtTeleportPositions();
                }
                ReturnToGuard(20);
            }
        }

        private void BeginHeadingToEntrance()
        {
            StopSearch(currentSearch);
            guardTarget = Vector3.zero;
            SwitchToBehaviourClientRpc((int)State.HeadingToEntrance);
        }

        private EntranceTeleport[] GetDoors()
        {
            // refresh the cache when it's empty or a door got destroyed
            bool needsRefresh = doorCache == null || doorCache.Length == 0;
            if (!needsRefresh)
            {
                foreach (EntranceTeleport d in doorCache)
                {
                    if (d == null) { needsRefresh = true; break; }
                }
            }
            if (needsRefresh) doorCache = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>(false);
            return doorCache;
        }

        // nearest valid entrance for the area the gorilla is currently in (exterior gorilla -> entrance-to-building doors)
        private EntranceTeleport FindNearestDoor(out Vector3 navPos)
        {
            EntranceTeleport best = null;
            Vector3 bestNavPos = Vector3.zero;
            float bestDist = float.MaxValue;

            foreach (EntranceTeleport door in GetDoors())
            {
                if (door == null || door.isEntranceToBuilding != isOutside) continue;
                float d = Vector3.Distance(transform.position, door.transform.position);
                if (d >= bestDist) continue;
                if (!NavMesh.SamplePosition(door.transform.position, out NavMeshHit hit, 10f, -1)) continue;
                best = door;
                bestDist = d;
                bestNavPos = hit.position;
            }

            navPos = bestNavPos;
            return best;
        }

        // transit: find the matching door in the other area - same entranceId is the certain
        // pairing, nearest with the right flag is the fallback for entrances with no id pairing

        private bool TryTransit(EntranceTeleport used)
        {
            if (used == null) return false;

            bool destOutside = !used.isEntranceToBuilding; // the leg we just used was facility <-> outside

            EntranceTeleport best = null;
            float bestDist = float.MaxValue;

            foreach (EntranceTeleport door in GetDoors())
            {
                if (door == null || door.entrancePoint == null) continue; // need both flag match and a landing spot
                if (door.isEntranceToBuilding != destOutside) continue;

                if (door.entranceId == used.entranceId) { best = door; break; } // id match = same entrance in the other area
            }

            if (best == null)
            {
                foreach (EntranceTeleport door in GetDoors())
                {
                    if (door == null || door.entrancePoint == null) continue; // need both flag match and a landing spot
                    if (door.isEntranceToBuilding != destOutside) continue;

                    
                    float d = Vector3.Distance(used.transform.position, door.transform.position);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = door;
                    }
                }
            }
            if (best == null) return false;

            // sample-first so a stale entrance point can't warp the gorilla off the mesh.

            if (!NavMesh.SamplePosition(best.entrancePoint.transform.position, out NavMeshHit hit, 10f, -1)) return false;
            Debug.Log("Gorilla transit: wasOutside=" + isOutside
                + " used=" + used.name + " (id " + used.entranceId + " flag " + used.isEntranceToBuilding
                + ") exit=" + best.name + " (id " + best.entranceId + ") destOutside=" + destOutside + " pos=" + hit.position);

            isOutside = destOutside;
            allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");

            // clean teleport so the old navmesh path can't fight it
            serverPosition = hit.position;
            transform.position = hit.position;
            agent.Warp(hit.position);
            SyncPositionToClients();

            nearestEntrance = FindNearestDoor(out nearestEntranceNavPosition);

            return true;
        }

        private void ReturnToGuard(int delayTicks)
        {
            entranceDelay = delayTicks;
            guardTarget = Vector3.zero;
            SwitchToBehaviourClientRpc((int)State.Guard);
        }

        

        private void UpdateEntranceChance()
        {
            if (nearestEntrance == null)
            {
                chanceToLocateEntrance = 0f;
                return;
            }
            // roughly; inverse square increase

            float dist = Mathf.Max(Vector3.Distance(transform.position, nearestEntrance.transform.position), .5f);
            float distScale = 1f;
            if (dist < 20) distScale = 4f;
            if (dist < 15) distScale = 6f;
            if (dist < 10) distScale = 7f;
            if (dist < 5) distScale = 10f;

            float ownerAreaScale = 1f;
            if (mostRecentPlayer != null && mostRecentPlayer.isInsideFactory == isOutside) ownerAreaScale = 1.5f; // owner in the entrance's area raises the odds

            chanceToLocateEntrance = Mathf.Clamp01((1f / (dist * dist)) * distScale * ownerAreaScale - entranceDelay); // delay just needs to be subtracted
        }

        private bool IsAliveOwner()
        {
            return owner != null && !owner.isPlayerDead;
        }

        private Vector3 PickGuardNode()
        {
            if (!IsAliveOwner()) return Vector3.zero;

            Vector2 offset = Random.insideUnitCircle * guardNodeRadius;
            Vector3 candidate = owner.transform.position + new Vector3(offset.x, 0f, offset.y);
            if (NavMesh.SamplePosition(candidate, out NavMeshHit hit, 24f, agent.areaMask)) return hit.position;
            return Vector3.zero;
        }

        // host healing tick: 1 hp every healIntervalSeconds while not at max (with the friendly
        // hp multiplier applied), then resync 
        private int CurrentMaxHP()
        {
            return isFriendly ? Mathf.RoundToInt(maxHP * friendlyHpMultiplier) : maxHP;
        }
        private void TickHeal()
        {
            if (!isFriendly || enemyHP >= CurrentMaxHP())
            {
                // reset the tick so your health doesnt instantly reset when ur close to death.
                healTimer = 0f;
                return;
            }

            healTimer += AIIntervalTime;
            if (healTimer < healIntervalSeconds) return;
            healTimer = 0f;

            enemyHP++;
            SyncState();
        }

        // hover tip: friendly gorillas show the stay/follow order, hp and the pointing hint.
        private void RefreshHoverTip()
        {
            if (GorillaInteractionTrigger == null) return;
            if (!defaultTipCached)
            {
                defaultHoverTip = GorillaInteractionTrigger.hoverTip;
                defaultTipCached = true;
            }

            if (!showFriendlyTip)
            {
                GorillaInteractionTrigger.hoverTip = defaultHoverTip;
                return;
            }

            string stayLine = stayMode ? "Instruct to Follow [E]" : "Instruct to Stay [E]";

            string gorillaBanter = "HP " + enemyHP + "/" + hpDisplayMax + "\n point somewhere to order movement / attacks";

            GorillaInteractionTrigger.hoverTip = stayLine + "\n" + gorillaBanter;

        }

        private void SyncState()
        {
            if (!RoundManager.Instance.IsHost) return;
            SyncStateClientRpc(isFriendly, stayMode, enemyHP, CurrentMaxHP(), ownerNetId);
        }

        [ClientRpc]
        public void SyncStateClientRpc(bool friendly, bool stay, int hp, int max, ulong ownerId)
        {
            isFriendly = friendly;
            showFriendlyTip = friendly; // hover tip only exists while the gorilla is friendlies, disapperars after attacking the gorilla.
            stayMode = stay;
            enemyHP = hp;
            hpDisplayMax = max;
            ownerNetId = ownerId;
            RefreshHoverTip();
        }

        private bool IsOwnerPid(ulong pid)
        {
            return ownerNetId != NoOwner && ownerNetId == pid;
        }

        // a player hitting a friendly gorilla ends the friendship.

        private void RevokeFriendship(PlayerControllerB attacker)
        {
            if (!RoundManager.Instance.IsHost || !isFriendly) return;
            Debug.Log("Gorilla: friendship revoked by " + (attacker != null ? attacker.playerUsername : "unknown"));
            isFriendly = false;
            owner = null;
            ownerNetId = NoOwner;
            stayMode = false;
            guardTarget = Vector3.zero;
            guardWait = 0;
            guardImpatience = 0f;
            commandPoint = Vector3.zero;
            commandArrived = false;
            commandHoldTimer = 0f;
            commandTravelTicks = 0;
            provokedEnemies.Clear();
            entranceDelay = 0;
            mostRecentPlayer = null;
            healTimer = 0f;
            enemyHP = Mathf.Min(enemyHP, CurrentMaxHP());
        }

        private void ToggleStayFollowAction(PlayerControllerB ply)
        {
            if (RoundManager.Instance.IsHost) SetStayMode(!stayMode);
            else ToggleStayServerRpc(ply.NetworkObject.NetworkObjectId);
        }

        [ServerRpc(RequireOwnership = false)]
        public void ToggleStayServerRpc(ulong ownerPid)
        {
            if (!IsOwnerPid(ownerPid)) return;
            SetStayMode(!stayMode);
        }

        private void SetStayMode(bool stay)
        {
            if (!isFriendly || isEnemyDead) return;
            stayMode = stay;
            SyncState();
            if (stay)
            {
                // sit right where we are
                commandPoint = transform.position;
                if (!grappling && currentBehaviourStateIndex != (int)State.EnemyAggro) ResumeCommand();
            }
            else if (!grappling && currentBehaviourStateIndex == (int)State.Command)
            {
                EndCommand(); // hand back to the guard loop which reads follow mode
            }
        }

        // point orders: called when the owner points somewhere

        public static void HandleOwnerPointEmote(PlayerControllerB ply)
        {
            if (ply == null || ply.gameplayCamera == null || RoundManager.Instance == null) return;

            // the player's sight direction first
            Transform gaze = ply.gameplayCamera.transform;
            Vector3 bestPoint = gaze.position + gaze.forward * 60f;
            float bestDistance = 150f;
            foreach (RaycastHit hit in Physics.RaycastAll(gaze.position, gaze.forward, 150f, PointSurfaceMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestPoint = hit.point;
                }
            }

            // how far for an enemy reading, and which enemy it is.

            bool hasEnemy = false;
            ulong enemyNetId = 0;
            float enemyRayDist = bestDistance;
            foreach (RaycastHit hit in Physics.RaycastAll(gaze.position, gaze.forward, bestDistance, PointEnemyMask, QueryTriggerInteraction.Ignore))
            {
                EnemyAI e = hit.collider.GetComponentInParent<EnemyAI>();
                if (e == null || e.NetworkObject == null) continue;
                if (hit.distance <= enemyRayDist)
                {
                    enemyRayDist = hit.distance;
                    bestPoint = hit.point;
                    hasEnemy = true;
                    enemyNetId = e.NetworkObject.NetworkObjectId;
                }
            }

            // fallback for enemies with no collider: nearest living enemy within radius of the end point
            if (!hasEnemy)
            {
                float nearest = enemyPointRadius;
                foreach (EnemyAI e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
                {
                    if (e == null || e.NetworkObject == null || e.isEnemyDead) continue;
                    if (e is GorillaAI og && og.isFriendly) continue;
                    float d = Vector3.Distance(e.transform.position, bestPoint);
                    if (d < nearest) { nearest = d; hasEnemy = true; enemyNetId = e.NetworkObject.NetworkObjectId; }
                }
            }

            ulong ownerPid = ply.NetworkObject.NetworkObjectId;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e is GorillaAI g && !g.isEnemyDead && g.isFriendly && g.ownerNetId == ownerPid)
                    g.PointCommandServerRpc(ownerPid, bestPoint, hasEnemy, enemyNetId);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        public void PointCommandServerRpc(ulong ownerPid, Vector3 point, bool hasEnemy, ulong enemyNetId)
        {
            if (!IsOwnerPid(ownerPid) || !isFriendly || isEnemyDead) return;

            if (hasEnemy)
            {
                EnemyAI target = FindSpawnedEnemyById(enemyNetId);
                bool targetIsGorilla = target is GorillaAI og && og.isFriendly;
                if (target != null && target != this && !targetIsGorilla && !target.isEnemyDead)
                {
                    if (!CanJoinEnemyAggro()) return;
                    EnterEnemyAggro(target);
                    AlertGorillasNearby(target);
                    PointNotifyClientRpc(ownerPid, "ATTACK! FRIEND SHOWED ENEMY!");
                    return;
                }
            }

            PointNotifyClientRpc(ownerPid, "Heading to location");
            if (grappling) return;
            if (!NavMesh.SamplePosition(point, out NavMeshHit hit, 4f, agent.areaMask)) return;
            commandPoint = hit.position;
            enemyAggroTarget = null;
            ResumeCommand();
        }

        [ClientRpc]
        public void PointNotifyClientRpc(ulong pid, string msg)
        {
            PlayerControllerB target = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead) continue;
                if (p.NetworkObject.NetworkObjectId == pid) target = p;
            }
            if (target == null) return;

            ulong localPid = RoundManager.Instance.playersManager.localPlayerController.NetworkObject.NetworkObjectId;
            if (localPid == pid)
                HUDManager.Instance.DisplayTip("Gorilla Friend", msg);
        }

        private EnemyAI FindSpawnedEnemyById(ulong netId)
        {
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.NetworkObject == null) continue;
                if (e.NetworkObject.NetworkObjectId == netId) return e;
            }
            return null;
        }

        private void ResumeCommand()
        {
            StopSearch(currentSearch);
            assertDomActive = false;
            agent.updateRotation = true;
            targetPlayer = null;
            guardTarget = Vector3.zero;
            commandArrived = false;
            commandTravelTicks = 0;
            commandHoldTimer = commandHoldSeconds; // full hold applies from the moment the order is given
            SwitchToBehaviourClientRpc((int)State.Command);
        }

        private void EndCommand()
        {
            guardTarget = Vector3.zero;
            SwitchToBehaviourClientRpc((int)State.Guard);
        }

        private void DoCommand()
        {
            targetPlayer = null;
            agent.speed = guardSpeed;
            MovementAnimationBlock();

            if (!commandArrived)
            {
                SetDestinationToPosition(commandPoint);
                commandTravelTicks++;
                bool reached = Vector3.Distance(transform.position, commandPoint) < 1.5f;
                bool stuck = agent.pathStatus == NavMeshPathStatus.PathInvalid
                             || commandTravelTicks > commandMaxTravelTicks;
                if (reached || stuck)
                {
                    commandArrived = true;
                    if (agent.isOnNavMesh) agent.ResetPath();
                }
                return;
            }

            // arrived: sit at the spot; stay mode holds here until called again
            if (stayMode) return;
            commandHoldTimer -= AIIntervalTime;
            if (commandHoldTimer <= 0f) EndCommand();
        }

        // the enemy that just hit the gorilla, or hurt a player: the closest living non-gorilla enemy within range of that position
        public static EnemyAI FindEnemyHitter(Vector3 position)
        {
            EnemyAI best = null;
            float bestDist = enemyHitSearchRange;
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead) continue;
                if (e is GorillaAI) continue; // no gorilla infighting
                float d = Vector3.Distance(position, e.transform.position);
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = e;
                }
            }
            return best;
        }

        private void EnterEnemyAggro(EnemyAI hitter)
        {
            // anger pegged; straight into pursuit
            CancelPendingTreeHop();
            StopSearch(currentSearch);
            enemyAggroTarget = hitter;
            anger = 120f;
            assertDomActive = false;
            agent.updateRotation = true;
            SwitchToBehaviourClientRpc((int)State.EnemyAggro);
        }

        // other gorillas nearby join the fight against the same enemy

        private void AlertGorillasNearby(EnemyAI hitter)
        {
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (!(e is GorillaAI g) || g == this || g.isEnemyDead) continue;
                if (Vector3.Distance(transform.position, g.transform.position) > allyAlertRange) continue;
                if (!g.CanJoinEnemyAggro()) continue;
                g.EnterEnemyAggro(hitter);
            }
        }

        private bool CanJoinEnemyAggro()
        {
            if (grappling || treeHopActive) return false;
            int state = currentBehaviourStateIndex;
            return state != (int)State.Aggro && state != (int)State.PerformingGrapple;
        }

        private bool IsVictimTaken(EnemyAI victim)
        {
            foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e is GorillaAI g && g != this && g.grappling && g.enemyGrabVictim == victim) return true;
            }
            return false;
        }

        private void DoEnemyAggro()
        {
            if (grappling) return; // the grab coroutine owns the agent right now
            agent.speed = moveSpeed * Math.Clamp(1.5f * (anger / staminaDivisor), staminaSpeedMin, 1.5f);
            MovementAnimationBlock();

            // anger decay: longer to calm down against enemies since they don't go away
            anger -= angerDecayPerTick / 4f;

            if (anger <= 20f)
            {
                ExitEnemyAggro();
            }
            else if (enemyAggroTarget == null || enemyAggroTarget.isEnemyDead)
            {
                anger = 10f;
                ExitEnemyAggro();
            }
            else
            {
                float dist = Vector3.Distance(transform.position, enemyAggroTarget.transform.position);
                if (dist <= attackRange && timeTillGrapplingAvailable <= 0 && !IsVictimTaken(enemyAggroTarget))
                {
                    StartEnemyGrab(enemyAggroTarget);
                }
                else
                {
                    SetDestinationToPosition(enemyAggroTarget.transform.position);
                }
            }
        }

        // back to the friendly loop or to being an angry monkey

        private void ExitEnemyAggro()
        {
            enemyAggroTarget = null;
            assertDomActive = false;
            agent.updateRotation = true;
            agent.speed = moveSpeed;

            if (isFriendly)
            {
                guardTarget = Vector3.zero;
                if (stayMode)
                {
                    ResumeCommand();
                }
                else
                {
                    SwitchToBehaviourClientRpc((int)State.Guard);
                }
            }
            else
            {
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
            }
        }

        // enemy grapple: the victim is held, beaten, then dropped.


        private void StartEnemyGrab(EnemyAI victim)
        {
            if (!RoundManager.Instance.IsHost || grappling || victim == null || grabPoint == null) return;
            if (IsVictimTaken(victim)) return;

            grappling = true;
            enemyGrabVictim = victim;
            heldEnemyNetId = victim.thisNetworkObject.NetworkObjectId;
            timeTillGrapplingAvailable = grappleCooldown;
            agent.ResetPath();
            GrabEnemyClientRpc(heldEnemyNetId, true);

            bool beatdown = Random.Range(0f, 1f) > 0.5f;
            StartCoroutine(EnemyGrabAttack(victim, beatdown));
        }

        private IEnumerator EnemyGrabAttack(EnemyAI victim, bool beatdown)
        {
            int totalTicks = beatdown ? beatdownTicks : whiplashTicks; // tick counts match the player versions above
            int slam2Tick = beatdown ? beatDownSlamIndex : 27;

            if (beatdown)
            {
                SetAnimationClientRpc("GORILLABEATDOWN");
                DoAnimationClientRpc(4);
            }
            else
            {
                SetAnimationClientRpc("GORILLA THROW");
                DoAnimationClientRpc(5);
            }
            SetAnimSpeedClientRpc(1);

            for (int i = 0; i < totalTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (victim == null || victim.isEnemyDead) break; // victim died: grab ends

                if (i == 12)
                {
                    victim.HitEnemy(Random.Range(enemyGrabDamageMin, enemyGrabDamageMax + 1), null, true);
                    PlaySlamClientRpc(1);
                    GorillaShakeClientRpc(1);
                }
                if (i == slam2Tick)
                {
                    victim.HitEnemy(Random.Range(enemyGrabDamageMin, enemyGrabDamageMax + 1), null, true);
                    PlaySlamClientRpc(2);
                    GorillaShakeClientRpc(2);
                }
            }

            SetAnimationClientRpc("GORILLA IDLE");
            DoAnimationClientRpc(0);
            SetAnimSpeedClientRpc(1);
            EndEnemyGrab();
        }

        private void EndEnemyGrab()
        {
            if (!RoundManager.Instance.IsHost) return;
            GrabEnemyClientRpc(heldEnemyNetId, false);
            enemyGrabVictim = null;
            grappling = false;
            // falls straight back to EnemyAggro
        }

        [ClientRpc]
        public void GrabEnemyClientRpc(ulong enemyId, bool grab)
        {
            if (!grab)
            {
                if (heldEnemy == null) return;
                Vector3 floorPosition = heldEnemy.transform.position;
                if (NavMesh.SamplePosition(heldEnemy.transform.position, out NavMeshHit hit, 15f, -1))
                    floorPosition = hit.position;
                heldEnemy.transform.position = floorPosition;
                heldEnemy.inSpecialAnimation = false;
                if (RoundManager.Instance.IsHost && !heldEnemy.isEnemyDead && heldEnemy.agent != null)
                {
                    heldEnemy.agent.enabled = true;
                    heldEnemy.agent.Warp(floorPosition);
                }
                heldEnemy = null;
            }
            else
            {
                foreach (EnemyAI e in RoundManager.Instance.SpawnedEnemies)
                {
                    if (e != null && e.thisNetworkObject != null && e.thisNetworkObject.NetworkObjectId == enemyId)
                    {
                        heldEnemy = e;
                        break;
                    }
                }
                if (heldEnemy == null) return;
                heldEnemy.inSpecialAnimation = true;
                if (RoundManager.Instance.IsHost && heldEnemy.agent != null)
                {
                    heldEnemy.agent.ResetPath();
                    heldEnemy.agent.enabled = false;
                }
            }
        }

        // tree hop: host picks the trunks and last-leg drop point, then every client animates
        // the same segments off the queue
        private void UpdateTreeHopRoam()
        {
            timeSinceTreeHop += AIIntervalTime;

            if (treeHopWalking)
            {
                if (Vector3.Distance(transform.position, treeHopTrunk) <= treeHopWalkStopDistance)
                {
                    LaunchTreeHop();
                }
                else if (!agent.pathPending && (!agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete))
                {
                    CancelPendingTreeHop(); // can't reach the trunk, give up quietly
                }
                return;
            }

            if (!RoundManager.Instance.IsHost) return;
            if (timeSinceTreeHop < treeHopCooldown) return;
            if (UnityEngine.Random.value > treeHopChancePerTick) return;

            GameObject tree = PickNearestHopTree(transform.position, treeHopCurrentTree);
            if (tree == null || !TryGetTreeTrunk(tree, out Vector3 trunk)) return;
            if (!SetDestinationToPosition(trunk)) return;

            treeHopTargetTree = tree;
            treeHopTrunk = trunk;
            treeHopWalking = true;
            StopSearch(currentSearch);
        }

        private void CancelPendingTreeHop()
        {
            if (!treeHopWalking) return;
            treeHopWalking = false;
            treeHopTargetTree = null;
            if (agent != null) agent.ResetPath();
            StopSearch(currentSearch);
            StartSearch(transform.position);
        }

        private void LaunchTreeHop()
        {
            // host: pick the next trunk and dismount point, including chain-leap
            GameObject depart = treeHopTargetTree;
            Vector3 departTrunk = treeHopTrunk;
            treeHopWalking = false;
            treeHopTargetTree = null;

            Vector3 departTop = departTrunk + Vector3.up * treeHopClimbHeight;

            bool chain = false;
            GameObject nextTree = null;
            Vector3 nextTrunk = Vector3.zero;
            if (UnityEngine.Random.value < treeHopChainChance)
            {
                nextTree = PickNearestHopTree(departTrunk, depart);
                if (nextTree != null && TryGetTreeTrunk(nextTree, out nextTrunk)) chain = true;
            }

            Vector3 landingTop = chain ? nextTrunk + Vector3.up * treeHopClimbHeight : departTop;

            Vector3 dropPoint;
            if (chain)
            {
                dropPoint = nextTrunk;
            }
            else
            {
                Vector2 around = UnityEngine.Random.insideUnitCircle.normalized * 5f;
                Vector3 candidate = departTrunk + new Vector3(around.x, 0f, around.y);
                dropPoint = NavMesh.SamplePosition(candidate, out NavMeshHit drop, 4f, agent.areaMask)
                    ? drop.position : departTrunk;
            }

            treeHopCurrentTree = chain ? nextTree : depart;
            timeSinceTreeHop = 0f;

            Vector3 start = transform.position;
            BeginTreeHop(start, departTop, landingTop, chain, dropPoint);
            StartTreeHopClientRpc(start, departTop, landingTop, chain, dropPoint);
        }

        [ClientRpc]
        public void StartTreeHopClientRpc(Vector3 start, Vector3 top, Vector3 nextTop, bool chain, Vector3 dropPoint)
        {
            BeginTreeHop(start, top, nextTop, chain, dropPoint);
        }

        private void BeginTreeHop(Vector3 start, Vector3 top, Vector3 nextTop, bool chain, Vector3 dropPoint)
        {
            if (treeHopActive) return;

            // swap to trunk space: the agent is sitting on the navmesh near the trunk
            transform.position = start;
            treeHopSegments.Clear();

            Vector3 landingTop = chain ? nextTop : top;
            treeHopSegments.Enqueue(Seg(TreeHopKind.Climb, start, top, Mathf.Max(0.05f, Vector3.Distance(start, top) / treeHopClimbSpeed)));
            treeHopSegments.Enqueue(Seg(TreeHopKind.Cling, top, top, treeHopClingSeconds));
            if (chain)
            {
                treeHopSegments.Enqueue(Seg(TreeHopKind.Leap, top, nextTop, treeHopLeapSeconds));
                treeHopSegments.Enqueue(Seg(TreeHopKind.Cling, nextTop, nextTop, treeHopClingSeconds));
            }
            treeHopSegments.Enqueue(Seg(TreeHopKind.Drop, landingTop, dropPoint, Mathf.Max(0.05f, Vector3.Distance(landingTop, dropPoint) / treeHopDropSpeed)));

            treeHopActive = true;
            inSpecialAnimation = true; // holds movement still via the inherited special-animation path in EnemyAI.Update
            if (agent != null)
            {
                agent.ResetPath();
                agent.enabled = false; // not on navmesh during the hop, off entirely so nothing tries to warp it back
            }

            AdvanceTreeHop();
        }

        private static TreeHopSegment Seg(TreeHopKind kind, Vector3 from, Vector3 to, float duration)
        {
            return new TreeHopSegment { kind = kind, from = from, to = to, duration = duration };
        }

        private void TickTreeHop()
        {
            if (!treeHopActive) return;

            treeHopElapsed += Time.deltaTime;
            float t = treeHopCurrent.duration > 0f ? Mathf.Clamp01(treeHopElapsed / treeHopCurrent.duration) : 1f;
            Vector3 pos = Vector3.Lerp(treeHopCurrent.from, treeHopCurrent.to, t);
            if (treeHopCurrent.kind == TreeHopKind.Leap) pos.y += Mathf.Sin(t * Mathf.PI) * treeHopLeapArc;
            transform.position = pos;

            if (t >= 1f) AdvanceTreeHop();
        }

        private void AdvanceTreeHop()
        {
            if (treeHopSegments.Count == 0)
            {
                EndTreeHop();
                return;
            }
            treeHopCurrent = treeHopSegments.Dequeue();
            treeHopElapsed = 0f;
            SetTreeHopAnim(treeHopCurrent.kind);
        }

        private void SetTreeHopAnim(TreeHopKind kind)
        {
            if (animator == null) return;
            animator.SetBool("Climbing", kind == TreeHopKind.Climb || kind == TreeHopKind.Cling);
            animator.SetBool("Leaping", kind == TreeHopKind.Leap);
        }

        private void EndTreeHop()
        {
            treeHopActive = false;
            inSpecialAnimation = false;
            if (agent != null) agent.enabled = true;

            if (!RoundManager.Instance.IsHost) return; // agent pop back on the nav mesh, board ground
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4f, agent.areaMask))
                agent.Warp(hit.position);
            StartSearch(transform.position);
        }

        // nearest tree with a valid trunk (that has a walkable navmesh point) within range of a position
        private GameObject PickNearestHopTree(Vector3 from, GameObject exclude)
        {
            treeHopCandidates.Clear();
            float rangeSq = treeHopSearchRange * treeHopSearchRange;
            foreach (GameObject tree in treeHopTrees)
            {
                if (tree == null || tree == exclude || !tree.activeInHierarchy) continue;
                if ((tree.transform.position - from).sqrMagnitude > rangeSq) continue;
                treeHopCandidates.Add(tree);
            }

            treeHopCandidates.Sort((a, b) => (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude));
            foreach (GameObject tree in treeHopCandidates)
            {
                if (TryGetTreeTrunk(tree, out Vector3 trunk)) return tree;
            }
            return null;
        }

        // trunk position: the nearest navmesh point within 5m of the tree
        private bool TryGetTreeTrunk(GameObject tree, out Vector3 trunk)
        {
            if (NavMesh.SamplePosition(tree.transform.position, out NavMeshHit hit, 5f, agent.areaMask))
            {
                trunk = hit.position;
                return true;
            }
            trunk = Vector3.zero;
            return false;
        }

        public void StartInteractionBaseEvent()
        {
            GorillaTamingSound.Play();
        }
        public void StopInteractionBaseEvent()
        {
            GorillaTamingSound.Stop();
        }
        // gorillas can be recruited by a player holding a banana
        public void RecruitGorillaAction(PlayerControllerB ply)
        {
            if (isFriendly)
            {
                // only the banana-holder gets to mess with it (id comparison works client-side too; server re-checks in ToggleStayServerRpc)
                if (IsOwnerPid(ply.NetworkObject.NetworkObjectId)) ToggleStayFollowAction(ply);
                else HUDManager.Instance.DisplayTip("Not yours.", "This one already has an owner.");
                return;
            }
            if (!ply.currentlyHeldObjectServer || !ply.currentlyHeldObjectServer.itemProperties.itemName.ToLower().Contains("banana"))
            {
                if (!isFriendly)
                {
                    Debug.Log("Gorilla Enemy: I don't see no banana. No friend.");
                    HUDManager.Instance.DisplayTip("OOH OOH AHH AHH", "I don't see no banana. No friend.");
                }
                return;
            }

            if (RoundManager.Instance.IsHost) RecruitGorilla(ply);
            else RecruitGorillaServerRpc(ply.NetworkObjectId);
        }

        [ServerRpc(RequireOwnership = false)]
        public void RecruitGorillaServerRpc(ulong pid)
        {
            if (isFriendly || isEnemyDead) return;
            PlayerControllerB target = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead) continue;
                if (p.NetworkObject.NetworkObjectId == pid) target = p;
            }
            if (target == null) return;
            if (!target.currentlyHeldObjectServer || !target.currentlyHeldObjectServer.itemProperties.itemName.ToLower().Contains("banana")) return;
            RecruitGorilla(target);
        }

        public void RecruitGorilla(PlayerControllerB ply)
        {
            isFriendly = true;
            owner = ply;
            ownerNetId = ply.NetworkObject.NetworkObjectId;
            RemoveBananaClientRpc(ownerNetId);
            stayMode = false;
            enemyHP = CurrentMaxHP(); // full health for the new owner
            healTimer = 0f;
            SyncState(); // HUD: HP bar + name popup immediately

        }



        [ClientRpc]

        public void RemoveBananaClientRpc(ulong pid)
        {
            PlayerControllerB target = null;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p.isPlayerDead) continue;
                if (p.NetworkObject.NetworkObjectId == pid) target = p;
            }
            if (target == null) return;
            ulong localPid = RoundManager.Instance.playersManager.localPlayerController.NetworkObject.NetworkObjectId;

            for (int i = 0; i < target.ItemSlots.Length; i++)
            {
                GrabbableObject slot = target.ItemSlots[i];
                if (slot != null && slot.itemProperties.itemName.ToLower().Contains("banana"))
                {
                    slot.DiscardItem();
                    if (localPid == pid)
                    {
                        HUDManager.Instance.itemSlotIcons[i].enabled = false;
                        HUDManager.Instance.ClearControlTips();
                    }
                    target.activatingItem = false;
                    target.ItemSlots[i] = null;
                    Destroy(slot.gameObject, 1f);
                    break; // one banana per recruit
                }
            }
            if (localPid == pid)
            {
                HUDManager.Instance.DisplayTip("Friend.", "Am friend. Can stay put or follow. Point somewhere and I'll move there. Point to enemy, I kill.");
            }

        }
    }
}
