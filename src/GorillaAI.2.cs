/*
 * Runs a gorilla enemy as a state machine on the host, covering patrol, noise investigation, a
 * dominance display, chasing players, grab attacks and hunting other enemies, plus tree-hop
 * movement while patrolling. The host advances behaviour in DoAIInterval. There, anger rises from
 * player distance, gaze and noise, and it decays when no player is seen. Crossing anger thresholds
 * switches states through SwitchToBehaviourClientRpc. Grabs run as timed coroutines and tree hops
 * as per-frame segment queues. ClientRpc methods repeat their animations, sounds, damage and held
 * positions on clients, and LateUpdate keeps held players and enemies at the grab or slam point.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace Gorilla.src
{
    partial class GorillaAI : EnemyAI
    {
        public enum Personality
        {
            Normal,
            Brawler,
            Thrower,
            Friendly
        }
        /// <summary>
        /// Values are cast to and from currentBehaviourStateIndex, so the declared order fixes each
        /// state's index: Patrol is 0 and EnemyAggro is 5. PerformingGrapple has no handler in
        /// DoAIInterval, so the gorilla does nothing there until EndGrab switches back to Aggro.
        /// </summary>
        public enum State
        {
            Patrol,
            AssertDom,
            Aggro,
            PerformingGrapple,
            InvestigateNoise,
            EnemyAggro
        }

        // Stats
        public AudioSource[] GorillaPassiveSounds; // 0
        /// <summary>
        /// AudioStep picks from the passive set in Patrol and InvestigateNoise, from this stressed
        /// set in AssertDom, and from the angry set in Aggro and EnemyAggro. It waits while any
        /// clip of the current set is still playing.
        /// </summary>
        public AudioSource[] GorillaStressedSounds; // 1
        public AudioSource[] GorillaAngrySounds; // 2
        /// <summary>
        /// Update and BeginAssertDomStill request a chest-beat sound only when neither of these two
        /// sources is playing, but PlayBeatChestSoundClientRpc plays only the first one.
        /// </summary>
        public AudioSource GorillaBeatChest1; // 3
        public AudioSource GorillaBeatChest2;
        public AudioSource GorillaDeathSound;
        /// <summary>
        /// LateUpdate moves held players and enemies here each frame, and StartGrab and
        /// StartEnemyGrab refuse to start when it is null.
        /// </summary>
        public Transform grabPoint = null; //Animated things hold on

        /// <summary>
        /// LateUpdate holds a pinned player here once the first beatdown slam has moved the player
        /// off the grab point.
        /// </summary>
        public Transform slamPoint = null; // Animated things slam point

        public Animator animator; // The gorilla ANIMAL
        /// <summary>
        /// DoAIInterval keeps this within 0 to 160. At 40 it can start AssertDom, at 100 Patrol and
        /// AssertDom go to Aggro, AssertDom gives up at 10, and Aggro and EnemyAggro give up at 20
        /// or below.
        /// </summary>
        public float anger = 0f;
        public AudioSource deathThudSound;

        /// <summary>
        /// DoAggro raises this by 0.2 per AI tick while no player is visible, and after
        /// loseTargetSeconds the gorilla returns to Patrol.
        /// </summary>
        protected float timeSinceSeen = 0f;
        /// <summary>
        /// Update advances this every frame. OnCollideWithPlayer attacks only once it reaches
        /// attackCooldown, then resets it.
        /// </summary>
        protected float timeSinceAttack = 0f;
        /// <summary>
        /// Each death sound plays once: the first on the first dead frame, the thud once
        /// timeSinceDeath passes 0.43 seconds.
        /// </summary>
        private bool hasPlayedDeathSound = false;
        private bool hasPlayedDeathSound2 = false;
        private float timeSinceDeath = 0f;

        /// <summary>
        /// RerollWarnChance sets this. When it is false, Patrol skips the AssertDom warning and
        /// waits for 100 anger with a player in sight before going to Aggro.
        /// </summary>
        public bool willWarnThisTime = false;
        /// <summary>
        /// Seconds that must pass after the last AssertDom start before Patrol may start another.
        /// </summary>
        private float minimumDomCooldown = 3f;
        /// <summary>
        /// Holds a Time.time timestamp rather than an elapsed time: the moment Patrol last switched
        /// to AssertDom.
        /// </summary>
        private float timeSinceAssertDom = 0f;
        /// <summary>
        /// MovementAnimationBlock divides agent velocity by this to get the animator speed, so
        /// moving at 6 units per second plays the run at 2x.
        /// </summary>
        protected float walkAnimationCoefficient = 3f;


        // Investigate noise state. The gorilla walks toward the point, looks
        // around on arrival, then returns to patrol. Driven from DoAIInterval.
        private float investigateEndsAt;
        /// <summary>
        /// When the look-around phase ends. It is set on arrival to Time.time plus
        /// investigateLookSeconds.
        /// </summary>
        private float investigateLookEndsAt;
        /// <summary>
        /// False while walking toward investigatePoint, true while turning on the spot.
        /// </summary>
        private bool investigateArrived;
        /// <summary>
        /// The navmesh point nearest the noise, found by StartInvestigateNoise within 4 units of
        /// it.
        /// </summary>
        private Vector3 investigatePoint;

        // ASSERT DOMINANCE BEHAVIOUR
        private enum AssertDomPhase { Idle, ChestBeat, Moving }
        /// <summary>
        /// Distances from the player, 7 to 16, for the spots the gorilla runs to between chest
        /// beats. TryFindAssertDomDestination rejects samples outside this range.
        /// </summary>
        private float AssertDomDistanceMin = 7f;
        private float AssertDomDistanceMax = 16f;
        /// <summary>
        /// Seconds spent facing the player in the Idle phase before the chest beat starts.
        /// </summary>
        public float assertDomIdleSeconds = 1.5f;
        public float assertDomChestSeconds = 2.1f;
        /// <summary>
        /// Longest time the Moving phase may last before the gorilla stops and returns to Idle.
        /// </summary>
        public float assertDomRunTimeout = 8f;
        public float assertDomTurnSpeed = 360f;
        private AssertDomPhase assertDomPhase;
        /// <summary>
        /// False until DoAssertDom's first tick in the state sets up the Idle phase. Each exit path
        /// clears it, so the next entry starts again from Idle.
        /// </summary>
        private bool assertDomActive;
        /// <summary>
        /// Time.time at which the current Idle or ChestBeat phase ends, or by which Moving must
        /// finish.
        /// </summary>
        private float assertDomPhaseEndsAt;
        private Vector3 assertDomDestination;
        /// <summary>
        /// One path object is reused by the CalculatePath call in TryFindAssertDomDestination
        /// instead of allocating one per sample.
        /// </summary>
        private readonly NavMeshPath assertDomPath = new NavMeshPath();

        // GRAPPLE ATTACK BEHAVIOUR
        private bool grappling = false;
        /// <summary>
        /// DoAIInterval counts this down by 0.2 per AI tick. Attack and StartEnemyGrab only grapple
        /// at or below 0 and then reset it to grappleCooldown, so 3 seconds lasts 15 ticks.
        /// </summary>
        private float timeTillGrapplingAvailable = 0;
        /// <summary>
        /// True while DoBasicSlam runs, so collisions during one slam do not start another.
        /// </summary>
        private bool basicSlamming = false;
        /// <summary>
        /// Ticks of 0.05 seconds: 20 makes the basic slam about one second long.
        /// </summary>
        private int basicSlamTicks = 20;
        /// <summary>
        /// The beatdown runs 46 ticks of 0.05 seconds, about 2.3 seconds, with its second slam on
        /// tick beatDownSlamIndex.
        /// </summary>
        private float beatdownTicks = 46;
        private int beatDownSlamIndex = 36;
        /// <summary>
        /// Host-side record of the grappled player. EndGrab uses it to send the release, and the
        /// first beatdown slam copies it into pinnedPlayer.
        /// </summary>
        GameNetcodeStuff.PlayerControllerB? grabbedPlayer;
        /// <summary>
        /// LateUpdate holds this player at slamPoint. The release RPC lands it the same way it
        /// lands a held player.
        /// </summary>
        private PlayerControllerB? pinnedPlayer = null;
        /// <summary>
        /// DoBasicSlam damages every player whose collider overlaps this box.
        /// </summary>
        public BoxCollider slamHitbox;
        private PlayerControllerB? heldPlayer = null;  // cached held player for LateUpdate loop
        public AudioSource GorillaSlam1;
        public AudioSource GorillaSlam2;

        // ENEMY HUNTING BEHAVIOUR
        // Nearby enemies are prey. Being hit by one starts an aggro state that
        // can spread to other spawned gorillas.
        private EnemyAI? enemyAggroTarget;
        /// <summary>
        /// The enemy this gorilla is currently grappling. IsVictimTaken reads it on other gorillas
        /// so that two never grab the same enemy at once.
        /// </summary>
        private EnemyAI? enemyGrabVictim;
        private EnemyAI? heldEnemy;          // Cached held enemy client-side for LateUpdate
        private ulong heldEnemyNetId;        // Server grab target netId for release

        // TREE HOP MOVEMENT
        // Low odds per patrol tick: walk to a tree trunk, climb it freely,
        // "cling" at the crown for a couple seconds, then either leap to and
        // climb another tree or leap toward a nearby random spot and drop.
        private enum TreeHopKind { Climb, Cling, Leap, Drop }

        /// <summary>
        /// One timed piece of a tree hop. TickTreeHop moves from its start to its end point over
        /// its duration, adding an arc only for Leap.
        /// </summary>
        private struct TreeHopSegment
        {
            public TreeHopKind kind;
            public Vector3 from;
            public Vector3 to;
            public float duration;
        }
        /// <summary>
        /// Remaining segments of the hop in flight. AdvanceTreeHop takes the next one when the
        /// current one finishes and ends the hop when the queue is empty.
        /// </summary>
        private readonly Queue<TreeHopSegment> treeHopSegments = new Queue<TreeHopSegment>();
        private TreeHopSegment treeHopCurrent;
        /// <summary>
        /// Seconds spent in treeHopCurrent, reset to zero at the start of each segment.
        /// </summary>
        private float treeHopElapsed;
        /// <summary>
        /// While true, TickTreeHop moves the transform, DoAIInterval skips all behaviour, and the
        /// gorilla cannot join an enemy hunt.
        /// </summary>
        private bool treeHopActive = false;
        /// <summary>
        /// Scratch list that PickNearestHopTree clears and refills on each call.
        /// </summary>
        private readonly List<GameObject> treeHopCandidates = new List<GameObject>();
        /// <summary>
        /// True while walking on the navmesh toward treeHopTrunk, before any segment has started.
        /// </summary>
        private bool treeHopWalking = false;
        /// <summary>
        /// Starts high so the first hop is not held back by treeHopCooldown.
        /// </summary>
        private float timeSinceTreeHop = 999f; // Cooldown timer between hop attempts
        // Cached tagged trees
        private List<GameObject> treeHopTrees = null;
        /// <summary>
        /// The tree the last hop ended on. It is excluded when picking the next tree so the gorilla
        /// moves on.
        /// </summary>
        private GameObject? treeHopCurrentTree = null;
        /// <summary>
        /// The chosen tree and its navmesh trunk point while walking to it. LaunchTreeHop reads
        /// both and clears the tree.
        /// </summary>
        private GameObject? treeHopTargetTree = null;
        private Vector3 treeHopTrunk;

        #region GorillaCoreVariables
        // stats
        public static float moveSpeed = 6f;
        /// <summary>
        /// These tuning values are static and shared by all gorilla instances, so changing one at
        /// runtime changes it for every gorilla.
        /// </summary>
        public static float sightWidth = 120f; // (In deg)
        /// <summary>
        /// FindVisiblePlayer also passes this, truncated to an int, as the line-of-sight range.
        /// </summary>
        public static float sightRange = 60f;
        /// <summary>
        /// Seconds, compared with timeSinceSeen in DoAggro.
        /// </summary>
        public static float loseTargetSeconds = 7.5f;
        public static float attackRange = 3f;
        public static int attackDamage = 20;
        public static float attackCooldown = 1.3f;
        /// <summary>
        /// Start copies this into enemyHP.
        /// </summary>
        public static int maxHP = 10;
        /// <summary>
        /// Scales the per-tick gain in AddAngerFromDist, which also falls with the square root of
        /// distance.
        /// </summary>
        public static float angerBuildMultiplier = 7.2f;
        public static float angerNearRange = 25f; // Below this, detailed build
        /// <summary>
        /// Bounds of the far band. A player past angerNearRange adds anger only when closer than a
        /// cut-off between 31 and 35 units, set by where the player is looking. DetectNoise also
        /// ignores noises farther away than angerDecayStartFar.
        /// </summary>
        public static float angerDecayStartNear = 27f;
        public static float angerDecayStartFar = 35f;
        public static float angerDecayPerTick = 3f; // Per AI tick
        // Noise detection
        public static float noiseIgnoreBelow = 0.34f;
        /// <summary>
        /// Loudness at or above this counts as loud. It raises the anger gain and is the only kind
        /// of noise that starts an investigation, while anything below noiseIgnoreBelow is ignored.
        /// </summary>
        public static float noiseLoudAt = 0.45f;
        /// <summary>
        /// A noise counts only if a living, controlled player stands within this distance of it.
        /// </summary>
        public static float noisePlayerRadius = 3f;
        /// <summary>
        /// At or within this distance, any noise adds noiseAngerMax, loud or not.
        /// </summary>
        public static float noiseSuperCloseRange = 2f;
        /// <summary>
        /// Anger added per noise, chosen by loudness and by whether the noise is within
        /// angerNearRange. A wall in between halves it.
        /// </summary>
        public static float noiseAngerNormalFar = 15f;
        public static float noiseAngerNormalClose = 30f;
        public static float noiseAngerLoudFar = 45f;
        public static float noiseAngerLoudClose = 120f;
        public static float noiseAngerMax = 120f;
        // Investigate noise arrival behaviour
        public static float investigateWalkTimeout = 8f;
        /// <summary>
        /// Seconds spent turning on the spot after arriving at the noise.
        /// </summary>
        public static float investigateLookSeconds = 4f;
        public static float investigateTurnSpeed = 120f; // degrees/sec on the spot
        /// <summary>
        /// Probability that RerollWarnChance sets willWarnThisTime.
        /// </summary>
        public static float chanceToWarnPlayer = 0.88f;
        public static float staminaDivisor = 80f; // divisor of anger, dictating the stamina of the creature
        /// <summary>
        /// Lower clamp on the anger-based speed factor in DoEnemyAggro.
        /// </summary>
        public static float staminaSpeedMin = 0.75f;
        /// <summary>
        /// Seconds, counted down at 0.2 per AI tick through timeTillGrapplingAvailable.
        /// </summary>
        public static float grappleCooldown = 3f;
        /// <summary>
        /// The whiplash runs 40 ticks of 0.05 seconds, about 2 seconds.
        /// </summary>
        public static int whiplashTicks = 40;
        // Screen shake near players
        private static readonly ScreenShakeType[] shakeSteps = {
            ScreenShakeType.Small,ScreenShakeType.Big,ScreenShakeType.VeryStrong
        };
        /// <summary>
        /// GorillaShakeClientRpc lowers the requested shake step by one beyond 5 units and by one
        /// more beyond 12, and shows nothing beyond 20.
        /// </summary>
        public static float shakeCloseRange = 5f;
        public static float shakeMidRange = 12f;
        public static float shakeMaxRange = 20f;
        // Enemy (prey) hunting
        public static float enemyHitSearchRange = 4f;     // Max distance to attribute a hit to
        /// <summary>
        /// Inclusive bounds for the damage of each grab slam on an enemy. The integer Random.Range
        /// excludes its upper bound, so EnemyGrabAttack adds one.
        /// </summary>
        public static int enemyGrabDamageMin = 1;
        public static int enemyGrabDamageMax = 1;
        public static float allyAlertRange = 55f;         // Other gorillas hear a hit within this
        // Patrol tree hopping
        public static float treeHopChancePerTick = 0.03f; // Per idle tick
        public static float treeHopSearchRange = 26f;      // Max climb distance to a tree
        /// <summary>
        /// LaunchTreeHop fires once the gorilla is this close to the trunk point.
        /// </summary>
        public static float treeHopWalkStopDistance = 1.2f;
        /// <summary>
        /// Height of the crown above the trunk point. The climb and drop lengths follow from it.
        /// </summary>
        public static float treeHopClimbHeight = 6f;
        /// <summary>
        /// Units per second for the climb, so a straight 6-unit climb takes one second.
        /// </summary>
        public static float treeHopClimbSpeed = 6f;
        public static float treeHopClingSeconds = 2.5f;
        public static float treeHopLeapSeconds = 0.6f;
        public static float treeHopLeapArc = 2f;
        /// <summary>
        /// Units per second for the drop, so a straight 6-unit drop takes about 0.67 seconds.
        /// </summary>
        public static float treeHopDropSpeed = 9f;
        public static float treeHopChainChance = 0.78f; // Leap to another tree vs. leap + drop
        /// <summary>
        /// Seconds between hops. timeSinceTreeHop counts them at 0.2 per patrol tick with no
        /// visible player, so the wait is 20 such ticks.
        /// </summary>
        public static float treeHopCooldown = 4f;

        // Initialization + Host side only
        public override void Start()
        {
            // Base setup runs first, before speed and HP are set. The tag scan happens only here,
            // once per gorilla, so trees spawned later are never hop candidates.
            base.Start();
            enemyHP = maxHP;
            agent.speed = moveSpeed;
            currentBehaviourStateIndex = (int)State.Patrol;
            base.StartSearch(base.transform.position);
            RerollWarnChance();
            // Cache the tagged trees once instead of scanning in every hop attempt.
            treeHopTrees = new List<GameObject>(GameObject.FindGameObjectsWithTag("Tree"));
        }

        #endregion // PRESTUFF

        #region Animations & VFX
        /// <summary>
        /// Chooses run or idle from the agent's actual velocity, with a dead band in between. At
        /// moveSpeed 6, above 1.5 plays the run, 0.75 or below plays idle, and anything in between
        /// keeps whatever is playing. The run branch sets the local animator speed inside the
        /// argument before sending the same value to clients.
        /// </summary>
        public void MovementAnimationBlock()
        {
            if (agent.velocity.magnitude > (agent.speed / 4))
            {
                if (!animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLARUN"))
                {
                    DoAnim(1);
                }
                SetAnimSpeedClientRpc(animator.speed = (agent.velocity.magnitude / walkAnimationCoefficient));
                // This gets throttled since its a client rpc and i cant call every frame but its not noticable!!! Yippee!!!
            }
            else if (agent.velocity.magnitude <= (agent.speed / 8))
            {
                if (!animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLA IDLE"))
                {
                    DoAnim(0);
                    SetAnim("GORILLA IDLE");
                }
                SetAnimSpeedClientRpc(1);
            }
        }

        /// <summary>
        /// Runs every frame on every machine. Once dead, it only plays the death animation and
        /// sounds, and base.Update is skipped.
        /// </summary>
        public override void Update()
        {
            if (isEnemyDead)
            {
                // Both death states are checked so the death clip starts once and is not restarted
                // after moving on to the stay-dead state.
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
                if (timeSinceDeath > 0.43f && hasPlayedDeathSound2 == false) // Time when his body hits the floor
                {
                    deathThudSound.Play();
                    hasPlayedDeathSound2 = true;
                }
            }
            else
            {
                // isEnemyDead is checked again after base.Update, before any movement code runs
                // this frame.
                base.Update();
                if (isEnemyDead) return;
                // Tree-hop motion runs per frame on all machines, each replaying the same segments
                // received through StartTreeHopClientRpc.
                TickTreeHop();
                timeSinceAttack += Time.deltaTime;
                // Basically if he is rotating around on the Y axis and not the X axis that looks goofy as shit !
                transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0);
                // Plays chest beat sound at the start of each loop of the animation
                if (animator.GetCurrentAnimatorStateInfo(0).IsName("GorillaBEATCHEST"))
                {
                    // normalizedTime counts whole loops, so a fractional part under 0.1 is the
                    // first tenth of each loop. The isPlaying checks keep later frames in that
                    // window from requesting the sound again.
                    if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime % 1f < 0.1f)
                    {
                        if (RoundManager.Instance.IsHost && !GorillaBeatChest1.isPlaying && !GorillaBeatChest2.isPlaying)
                        {
                            PlayBeatChestSoundClientRpc();
                        }
                    }
                }
            }
        }
        #endregion

        #region State Management & Actions
        // AI TICKRATE
        public override void DoAIInterval()
        {
            // Host AI tick. Decay and the 160 cap apply before the state handler adds new anger,
            // and the grapple cooldown drops last in any state. During a tree hop the early return
            // skips all of this, the cooldown included.
            if (isEnemyDead) return;
            base.DoAIInterval();
            // Tree hop owns the NavMeshAgent while in flight; behaviours
            // (patrol, search, hunting) must not fight it for control.
            if (treeHopActive) return;
            // Runs before the state switch, also in PerformingGrapple, where no case matches in
            // AudioStep.
            AudioStep();
            // Check if can see any player in sight, subtract anger if not.
            GameNetcodeStuff.PlayerControllerB targetCheck = FindVisiblePlayer();
            // Decay happens only on ticks when no player is in sight, at 3 per tick, and never
            // goes below 0.
            if (targetCheck == null)
            {
                anger -= angerDecayPerTick;
                if (anger < 0)
                {
                    anger = 0;
                }
            }
            if (anger > 160)
            {
                anger = 160;
            }
            switch (currentBehaviourStateIndex)
            {
                case (int)State.Patrol: DoPatrol(); break;
                case (int)State.AssertDom: DoAssertDom(); break;
                case (int)State.Aggro: DoAggro(); break;
                case (int)State.InvestigateNoise: DoInvestigateNoise(); break;
                case (int)State.EnemyAggro: DoEnemyAggro(); break;
            }
            timeTillGrapplingAvailable -= 0.2f; // Cooldown ticks regardless of state
        }

        /// <summary>
        /// Starts a new sound only when no clip of the current state's set is playing. The index is
        /// drawn from 0 up to the set's length, exclusive. For PerformingGrapple, selection stays 0
        /// and Random.Range(0, 0) returns 0.
        /// </summary>
        public void AudioStep()
        {
            int selection = 0;
            switch (currentBehaviourStateIndex)
            {
                case (int)State.Patrol:
                case (int)State.InvestigateNoise:
                    selection = GorillaPassiveSounds.Length;
                    foreach (AudioSource sfx in GorillaPassiveSounds)
                    {
                        if (sfx.isPlaying) { return; }
                    }
                    break;
                case (int)State.AssertDom:
                    selection = GorillaStressedSounds.Length;
                    foreach (AudioSource sfx in GorillaStressedSounds)
                    {
                        if (sfx.isPlaying) { return; }
                    }
                    break;
                case (int)State.Aggro:
                case (int)State.EnemyAggro:
                    selection = GorillaAngrySounds.Length;
                    foreach (AudioSource sfx in GorillaAngrySounds)
                    {
                        if (sfx.isPlaying) { return; }
                    }
                    break;
            }
            PushSoundClientRpc((GorillaAI.State)currentBehaviourStateIndex, UnityEngine.Random.Range(0, selection));
        }

        #region Patrol State
        /// <summary>
        /// AddAnger builds anger from the nearest player within sightRange whether or not that
        /// player is seen, but the jump to Aggro at 100 needs a visible player. With nobody
        /// visible, the tick goes to tree-hop roaming instead.
        /// </summary>
        private void DoPatrol()
        {
            agent.speed = moveSpeed;
            MovementAnimationBlock();
            AddAnger();
            GameNetcodeStuff.PlayerControllerB? visible = FindVisiblePlayer();
            if (visible != null)
            {
                CancelPendingTreeHop();
                targetPlayer = visible;
                timeSinceSeen = 0f;
                // Returning here skips the warning check, so Aggro wins when both thresholds are
                // met.
                if (anger >= 100)
                {
                    StopSearch(currentSearch, true);
                    SwitchToBehaviourClientRpc((int)State.Aggro);
                    return;
                }
            }
            else
            {
                UpdateTreeHopRoam();
            }
            // With willWarnThisTime set, anger of 40 or more enters AssertDom at most once every
            // minimumDomCooldown seconds.
            if (anger >= 40 && willWarnThisTime)
            {
                if ((Time.time - timeSinceAssertDom) > minimumDomCooldown)
                {
                    StopSearch(currentSearch, true);
                    SwitchToBehaviourClientRpc((int)State.AssertDom);
                    timeSinceAssertDom = Time.time;
                    // A fresh roll here decides whether the next warning will happen.
                    RerollWarnChance();
                }
            }
        }
        #endregion
        #region Investigate Noise State
        // Code runs on host only, clients receive state and movement via sync.

        // Called by game. Anger and investigation are handled on the host.
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesNoisePlayedInOneSpot = 0, int noiseID = 0)
        {
            // Base handling runs on every machine. The anger and investigation logic below runs on
            // the host only, and only in Patrol or AssertDom.
            base.DetectNoise(noisePosition, noiseLoudness, timesNoisePlayedInOneSpot, noiseID);
            if (isEnemyDead || !RoundManager.Instance.IsHost) return;
            if (noiseID == 7)
            {
            }
            else
            {
                State state = (State)currentBehaviourStateIndex;
                if (state != State.Patrol && state != State.AssertDom) return;
                if (noiseLoudness < noiseIgnoreBelow) return;
                // A noise with no living player within noisePlayerRadius of it is dropped before
                // any anger is added.
                if (FindPlayerAt(noisePosition) == null) return; // No player close, ignore
                float noiseDistance = Vector3.Distance(transform.position, noisePosition);
                if (noiseDistance > angerDecayStartFar) return; // Too far away to care, don't bother raising anger or investigating
                // Example: loudness 0.5 at 20 units with a wall in between counts as loud and
                // near, so 120 is halved to 60 before the configured multiplier. At 30 units it
                // would be 45 halved to 22.5, and beyond 35 nothing is added.
                bool loud = noiseLoudness >= noiseLoudAt;
                float addAngry;
                if (noiseDistance <= noiseSuperCloseRange) addAngry = noiseAngerMax;
                else if (noiseDistance <= angerNearRange) addAngry = loud ? noiseAngerLoudClose : noiseAngerNormalClose;
                else addAngry = loud ? noiseAngerLoudFar : noiseAngerNormalFar;
                Debug.Log("Noise detected: ID = " + noiseID.ToString() + " loudness = " + noiseLoudness.ToString());
                // Halved when a wall is in the way
                if (Physics.Linecast(transform.position, noisePosition, 256))
                    addAngry = addAngry * 0.5f;
                // This is added outside DoAIInterval, so anger can briefly exceed 160 until the
                // next tick clamps it.
                anger += addAngry * Plugin.angerMultiplier.Value;
                // Only loud noises heard while patrolling and not mid-hop start a walk. Quieter
                // noises, or noises heard in AssertDom, only raise anger.
                if (loud && state == State.Patrol && !treeHopActive) StartInvestigateNoise(noisePosition);
            }
        }

        // First living, controlled player within noisePlayerRadius of a position
        private GameNetcodeStuff.PlayerControllerB? FindPlayerAt(Vector3 pos)
        {
            // Returns the first match in allPlayerScripts order, which is not necessarily the
            // closest player.
            if (StartOfRound.Instance == null) return null;
            foreach (GameNetcodeStuff.PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (Vector3.Distance(player.transform.position, pos) <= noisePlayerRadius)
                    return player;
            }
            return null;
        }

        // Walks to the noise if it lies on the navmesh.
        private void StartInvestigateNoise(Vector3 noisePosition)
        {
            // If nothing on the agent's areas lies within 4 units of the noise, the gorilla stays
            // in Patrol and keeps the anger already added.
            if (!NavMesh.SamplePosition(noisePosition, out NavMeshHit hit, 4f, agent.areaMask)) return;
            CancelPendingTreeHop();
            StopSearch(currentSearch, true);
            investigatePoint = hit.position;
            investigateArrived = false;
            // The walk gets investigateWalkTimeout seconds. DoInvestigateNoise treats running out
            // of time as arrival.
            investigateEndsAt = Time.time + investigateWalkTimeout;
            agent.speed = moveSpeed;
            SwitchToBehaviourClientRpc((int)State.InvestigateNoise);
            SetDestinationToPosition(investigatePoint);
        }

        /// <summary>
        /// Seeing a player ends the investigation at once. The gorilla faces the player and falls
        /// back to Patrol, where AddAnger and the thresholds decide what happens next.
        /// </summary>
        private void DoInvestigateNoise()
        {
            GameNetcodeStuff.PlayerControllerB? visible = FindVisiblePlayer();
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
                // Arrival needs the path computed and the gorilla within stoppingDistance plus
                // 0.25, never less than 0.75 units. For example, a stopping distance of 1 gives
                // 1.25.
                bool arrived = (!agent.pathPending &&
                    Vector3.Distance(transform.position, investigatePoint) <= Mathf.Max(agent.stoppingDistance + 0.25f, 0.75f))
                    || Time.time >= investigateEndsAt;
                if (arrived)
                {
                    investigateArrived = true;
                    investigateLookEndsAt = Time.time + investigateLookSeconds;
                    // Clearing the path and targeting its own position keeps the agent from
                    // drifting on toward the point while it turns.
                    agent.ResetPath();
                    SetDestinationToPosition(transform.position);
                    DoAnim(0);
                }
                return;
            }
            // Turns by investigateTurnSpeed times 0.2 each AI tick, which is 24 degrees per tick
            // at the default.
            transform.Rotate(0f, investigateTurnSpeed * 0.2f, 0f);
            if (Time.time >= investigateLookEndsAt)
            {
                // Rerolls the warning chance so the next patrol may or may not warn before
                // attacking.
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
            }
        }
        #endregion

        public void RerollWarnChance()
        {
            // Each call rolls afresh, so at the default about 88 of every 100 calls enable the
            // warning.
            willWarnThisTime = (UnityEngine.Random.Range(0f, 1f) < chanceToWarnPlayer);
        }

        #region AssertDom & ChestThrob
        /// <summary>
        /// Cycles Idle, ChestBeat, Moving and back to Idle until anger decides. At 100 or more it
        /// goes to Aggro, though never in the middle of a chest beat, and at 10 or less it returns
        /// to Patrol. AddAnger keeps raising anger from the nearest player throughout, with
        /// crouching players weighted far less here.
        /// </summary>
        private void DoAssertDom()
        {
            AddAnger();
            if (agent == null) return;
            // The ChestBeat exception lets a chest beat that has started finish before the charge.
            if (anger >= 100 && assertDomPhase != AssertDomPhase.ChestBeat)
            {
                assertDomActive = false;
                agent.updateRotation = true;
                SwitchToBehaviourClientRpc((int)State.Aggro);
                return;
            }
            // Retargets the nearest targetable player on every tick, regardless of sight or range.
            targetPlayer = FindClosestAssertDomPlayer();
            if (anger <= 10)
            {
                assertDomActive = false;
                agent.updateRotation = true;
                agent.speed = moveSpeed;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
                return;
            }
            // First tick in the state: stops the search and freezes in Idle. Later ticks run the
            // phase switch below.
            if (!assertDomActive)
            {
                StopSearch(currentSearch, true);
                movingTowardsTargetPlayer = false;
                timeSinceSeen = 0f;
                assertDomActive = true;
                BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                return;
            }
            switch (assertDomPhase)
            {
                case AssertDomPhase.Idle:
                    if (targetPlayer) facePosition(targetPlayer.transform.position);
                    agent.updateRotation = true;
                    if (Time.time >= assertDomPhaseEndsAt)
                    {
                        SetAnimSpeedClientRpc(1f);
                        BeginAssertDomStill(AssertDomPhase.ChestBeat, 2, assertDomChestSeconds);
                    }
                    break;
                case AssertDomPhase.ChestBeat:
                    // Stays still but turns to face the player constantly.
                    agent.updateRotation = false;
                    if (targetPlayer) facePosition(targetPlayer.transform.position);
                    if (Time.time < assertDomPhaseEndsAt) break;
                    // If no retreat spot is found, the gorilla falls back to another Idle phase,
                    // and the cycle repeats with fresh random samples.
                    if (TryFindAssertDomDestination(targetPlayer, out assertDomDestination))
                    {
                        assertDomPhase = AssertDomPhase.Moving;
                        assertDomPhaseEndsAt = Time.time + assertDomRunTimeout;
                        agent.speed = moveSpeed;
                        DoAnim(1);
                        SetDestinationToPosition(assertDomDestination);
                    }
                    else BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                    break;
                case AssertDomPhase.Moving:
                    agent.updateRotation = true;
                    bool arrived = (!agent.pathPending &&
                        Vector3.Distance(transform.position, assertDomDestination) <=
                        Mathf.Max(agent.stoppingDistance + 0.25f, 0.75f));
                    // Stalled covers a path that was lost or is only partial, so the gorilla stops
                    // instead of pressing against a blocked route.
                    bool stalled = (!agent.pathPending && (!agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete));
                    if (arrived || stalled || Time.time >= assertDomPhaseEndsAt)
                        BeginAssertDomStill(AssertDomPhase.Idle, 0, assertDomIdleSeconds);
                    break;
            }
        }

        /// <summary>
        /// Starts an Idle or ChestBeat phase in place. Zero speed and a destination at its own
        /// position stop the agent, and a negative duration counts as zero. Animation index 2 is
        /// the one used for the chest beat, and only it also requests the chest-beat sound.
        /// </summary>
        private void BeginAssertDomStill(AssertDomPhase phase, int animation, float seconds)
        {
            assertDomPhase = phase;
            assertDomPhaseEndsAt = Time.time + Mathf.Max(0f, seconds);
            agent.speed = 0f;
            agent.ResetPath();
            SetDestinationToPosition(transform.position);
            DoAnim(animation);
            if (animation == 2)
            {
                if (RoundManager.Instance.IsHost && !GorillaBeatChest1.isPlaying && !GorillaBeatChest2.isPlaying)
                {
                    PlayBeatChestSoundClientRpc();
                }
            }
        }

        /// <summary>
        /// A call on the server or host outside the execute stage sends the message reliably to
        /// clients. When the message executes on a client or the host, the stage is set back to
        /// Send and the first chest-beat source plays.
        /// </summary>
        [ClientRpc]
        public void PlayBeatChestSoundClientRpc()
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1987045229u, clientRpcParams, RpcDelivery.Reliable);
                __endSendClientRpc(ref bufferWriter, 1987045229u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                GorillaBeatChest1.Play();
            }
        }

        // Rotates only on the Y axis to face the player, helps the vibe with the beat chest
        public void facePosition(Vector3 pos)
        {
            // Height differences are ignored. A position straight above or below leaves the
            // rotation unchanged, because a zero direction cannot be looked along.
            var direction = pos - transform.position;
            direction.y = 0;
            if (direction != Vector3.zero)
            {
                var lookRotation = Quaternion.LookRotation(direction);
                transform.rotation = Quaternion.Euler(0, lookRotation.eulerAngles.y, 0);
            }
        }

        private GameNetcodeStuff.PlayerControllerB? FindClosestAssertDomPlayer()
        {
            // Finds the nearest living, controlled, targetable player by squared distance, with no
            // sight or range limit. Returns null when there is none or StartOfRound does not exist
            // yet.
            if (StartOfRound.Instance == null) return null;

            GameNetcodeStuff.PlayerControllerB? best = null;
            float bestSq = float.MaxValue;
            foreach (GameNetcodeStuff.PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (!PlayerIsTargetable(p)) continue;
                float sq = (p.transform.position - transform.position).sqrMagnitude;
                if (sq >= bestSq) continue;
                bestSq = sq;
                best = p;
            }
            return best;
        }

        private bool TryFindAssertDomDestination(GameNetcodeStuff.PlayerControllerB? player, out Vector3 destination)
        {
            // Tries five random spots away from the player and keeps the best one. If none passes,
            // destination stays at the gorilla's own position and the result is false.
            destination = transform.position;
            if (player == null) return false;

            Vector3 awayFromPlayer = transform.position - player.transform.position;
            awayFromPlayer.y = 0f;
            // When the gorilla stands right on the player, its forward direction replaces the away
            // direction, since a zero vector cannot be normalized.
            if (awayFromPlayer.sqrMagnitude < 0.001f) awayFromPlayer = transform.forward;
            awayFromPlayer.Normalize();

            float bestScore = float.NegativeInfinity;
            bool found = false;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Each sample lies within 75 degrees either side of straight away from the player,
                // 7 to 16 units from the player, at the gorilla's own height.
                Vector3 dir = Quaternion.Euler(0f, Random.Range(-75f, 75f), 0f) * awayFromPlayer;
                float distance = Random.Range(AssertDomDistanceMin, AssertDomDistanceMax);
                Vector3 sampleFrom = player.transform.position + dir * distance;
                sampleFrom.y = transform.position.y;
                if (!NavMesh.SamplePosition(sampleFrom, out NavMeshHit hit, 2f, agent.areaMask)) continue;

                float playerDistance = Vector3.Distance(hit.position, player.transform.position);
                // Snapping to the navmesh can move a point, so the distance from the player is
                // rechecked on the snapped point. Spots under 2 units from the gorilla are also
                // skipped.
                if (playerDistance < AssertDomDistanceMin || playerDistance > AssertDomDistanceMax)
                    continue;
                if (Vector3.Distance(hit.position, transform.position) < 2f) continue;
                if (!agent.CalculatePath(hit.position, assertDomPath)) continue;
                if (assertDomPath.status != NavMeshPathStatus.PathComplete) continue;

                Vector3 toCandidate = hit.position - player.transform.position;
                toCandidate.y = 0f;
                // Direction dominates the score. Straight away at 16 units scores 10 plus 3.2,
                // which is 13.2, while 60 degrees off at 7 units scores 5 plus 1.4, which is 6.4.
                float score = Vector3.Dot(toCandidate.normalized, awayFromPlayer) * 10f + playerDistance * 0.2f;
                if (score > bestScore)
                {
                    bestScore = score;
                    destination = hit.position;
                    found = true;
                }
            }
            return found;
        }
        #endregion
        #region Anger & PlayerAwareness
        /// <summary>
        /// Speed scales with anger: the factor is 1.5 times anger over staminaDivisor, clamped to
        /// 0.75 to 1.5. At moveSpeed 6, anger 40 gives 4.5, anger 60 gives 6.75, and anger 80 or
        /// more gives 9.
        /// </summary>
        private void DoAggro()
        {
            float angerShort = anger / staminaDivisor;
            agent.speed = moveSpeed * Math.Clamp((1.5f * angerShort), 0.75f, 1.5f);
            MovementAnimationBlock();
            GameNetcodeStuff.PlayerControllerB? visible = FindVisiblePlayer();
            if (visible != null) { targetPlayer = visible; timeSinceSeen = 0f; }
            else { timeSinceSeen += 0.2f; }
            // Aggro removes another 0.75 per tick, on top of the 3 per tick that DoAIInterval
            // removes when nobody is in sight.
            anger -= angerDecayPerTick / 4f;
            // This overwrites the visible player chosen above with the nearest targetable player,
            // seen or not, while timeSinceSeen still tracks whether anyone is seen.
            targetPlayer = FindClosestAssertDomPlayer();
            // A grapple in progress keeps the state even at low anger. EndGrab then returns to
            // Aggro, and this check runs again.
            if (anger <= 20 && !grappling)
            {
                assertDomActive = false;
                agent.updateRotation = true;
                agent.speed = moveSpeed;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
                return;
            }
            // Losing the target resets anger to 10, below the 40 warning threshold, so Patrol does
            // not jump straight back into AssertDom.
            if ((targetPlayer == null || timeSinceSeen > loseTargetSeconds) || !PlayerIsTargetable(targetPlayer))
            {
                targetPlayer = null;
                StartSearch(transform.position);
                SwitchToBehaviourClientRpc((int)State.Patrol);
                RerollWarnChance();
                anger = 10f;
                return;
            }
            SetDestinationToPosition(targetPlayer.transform.position);
        }

        /// <summary>
        /// Attacks only in Aggro or AssertDom and no more often than attackCooldown. Touching a
        /// player in any other state does nothing.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            Debug.Log("Gorilla Player Collide -> " + other);
            GameNetcodeStuff.PlayerControllerB player = other.gameObject.GetComponent<GameNetcodeStuff.PlayerControllerB>();
            if (player != null && !isEnemyDead)
            {
                if (timeSinceAttack >= attackCooldown)
                {
                    if (currentBehaviourStateIndex == (int)State.Aggro || currentBehaviourStateIndex == (int)State.AssertDom)
                    {
                        timeSinceAttack = 0f;
                        Attack(player);
                    }
                }
            }
        }

        /// <summary>
        /// If the grapple cooldown has expired, resets it and starts a beatdown or a whiplash with
        /// even odds. Otherwise it plays a basic slam unless one is already running. The cooldown
        /// is reset here even when StartGrab then returns without grabbing.
        /// </summary>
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
        // Makes all the shit work :D
        private void StartGrab(GameNetcodeStuff.PlayerControllerB victim, string CoroutineName)
        {
            // Host only, and does nothing while a grab is running or when there is no victim or
            // grab point. The steps run in order: cache the victim, stop the agent, switch to
            // PerformingGrapple, tell clients to hold the player, then start the attack coroutine.
            // Any name other than BEATDOWN runs the whiplash.
            if (!RoundManager.Instance.IsHost || grappling || victim == null || grabPoint == null) return;
            grappling = true;
            grabbedPlayer = victim; // Cache before victim could disconnect mid-animation
            victim.CancelSpecialTriggerAnimations();
            agent.ResetPath(); //stops moving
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
            // Host only. Every grapple ends by returning to Aggro, where DoAggro decides whether
            // to keep chasing.
            if (!RoundManager.Instance.IsHost) return;
            // The release is sent before grabbedPlayer is cleared, because the RPC needs its id.
            // The release itself clears heldPlayer and pinnedPlayer when it runs.
            if (grabbedPlayer != null) GrabPlayerClientRpc(grabbedPlayer.NetworkObject.NetworkObjectId, false);
            grabbedPlayer = null;
            grappling = false;
            basicSlamming = false; // Clear in case grapple ends while slam coroutine is still waiting
            SwitchToBehaviourClientRpc((int)State.Aggro);
        }
        #region Slam Attack
        /// <summary>
        /// A swing on animator layer 1 that does not hold the target. On the seventh 0.05-second
        /// tick, about 0.35 seconds in, every player whose collider overlaps slamHitbox takes 15
        /// damage, and the slam sound and a small shake play once.
        /// </summary>
        private IEnumerator DoBasicSlam()
        {
            basicSlamming = true;
            DoLayeredAnimClientRpc("GORILLABASEATTACK",1);
            for (int i = 0; i < basicSlamTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (i == 6)
                {
                    var players = RoundManager.Instance.playersManager.allPlayerScripts;
                    foreach (var player in players)
                    {
                        Collider plyCol = player.playerCollider;

                        // ComputePenetration serves only as an overlap test here; its direction
                        // and depth outputs are not used.
                        bool isOverlapping = Physics.ComputePenetration(
                            slamHitbox, slamHitbox.transform.position, slamHitbox.transform.rotation,
                            plyCol, plyCol.transform.position, plyCol.transform.rotation,
                            out Vector3 direction, out float distance
                        );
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
        #endregion
        #region Beatdown
        // The beatdown animation with two slams
        IEnumerator BeatdownAttack(GameNetcodeStuff.PlayerControllerB victim)
        {
            // Host coroutine. The first slam, at tick 12 (about 0.65 seconds), deals 15 and moves
            // the victim from the grab point to the slam point, and the slam at beatDownSlamIndex
            // deals 25. A dead or missing victim ends the loop early, but the return to idle and
            // EndGrab still run.
            SetAnimationClientRpc("GORILLABEATDOWN");
            DoAnimationClientRpc(4);
            SetAnimSpeedClientRpc(1f);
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
                    // Set here on the host without an RPC, so this machine's LateUpdate switches
                    // this player from grabPoint to slamPoint.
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
            SetAnimSpeedClientRpc(1f);
            EndGrab();
        }
        #endregion
        #region ClientRpcs
        
        /// <summary>
        /// Each client shakes its own camera according to its distance. With a maximum step of 2, a
        /// player 8 units away gets Big and one 15 away gets Small; with a maximum step of 1, the
        /// player at 15 gets no shake. Dead local players and those beyond shakeMaxRange get
        /// nothing.
        /// </summary>
        [ClientRpc]
        public void GorillaShakeClientRpc(int maxStepIndex)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1091064608u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, maxStepIndex);
                __endSendClientRpc(ref bufferWriter, 1091064608u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                PlayerControllerB local = StartOfRound.Instance.localPlayerController;
                if (local == null || local.isPlayerDead) return;
                float distance = Vector3.Distance(transform.position, local.transform.position);
                if (distance > shakeMaxRange) return;
                int step = Mathf.Clamp(maxStepIndex, 0, shakeSteps.Length - 1);
                if (distance > shakeCloseRange) step--;
                if (distance > shakeMidRange) step--;
                if (step < 0) return;
                HUDManager.Instance.ShakeCamera(shakeSteps[step]);
            }
        }

        // Syncs the grabbed player's position to our grab point.
        [ClientRpc]
        public void GrabPlayerClientRpc(ulong playerId, bool grab)
        {
            // Grab finds the player by network object id and stores it in heldPlayer for
            // LateUpdate. An id that matches no player leaves heldPlayer as it was.
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(710552714u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                bufferWriter.WriteValueSafe(in grab, default);
                __endSendClientRpc(ref bufferWriter, 710552714u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                // Release lands whichever player this machine holds or pins. It snaps that player
                // to the nearest navmesh point within 15 units on any area, or leaves them in
                // place if none is found, then clears both references.
                if (!grab)
                {
                    if (heldPlayer == null) heldPlayer = pinnedPlayer; // a pinned player is landed too
                    pinnedPlayer = null;
                    if (heldPlayer == null) return;
                    if (NavMesh.SamplePosition(heldPlayer.transform.position, out NavMeshHit hit, 15f, -1))
                        heldPlayer.transform.position = hit.position;
                    heldPlayer = null;
                }
                else
                {
                    foreach (var player in RoundManager.Instance.playersManager.allPlayerScripts)
                    {
                        if (player.NetworkObject.NetworkObjectId != playerId) continue;
                        heldPlayer = player;
                        break;
                    }
                }
            }
        }

        // Teleport local player and grabbed enemy each Update instantly to grab point
        public void LateUpdate()
        {
            // Runs after Update and animation each frame, so a held body follows the animated grab
            // point. Fall values are zeroed on every frame that a player is held or pinned.
            if (isEnemyDead || grabPoint == null) return;
            if (heldEnemy != null)
            {
                heldEnemy.transform.position = grabPoint.position;
            }
            if (heldPlayer != null)
            {
                heldPlayer.transform.position = grabPoint.position;
                heldPlayer.fallValue = 0f;
                heldPlayer.fallValueUncapped = 0f;
            }
            // A pinned player stays at the slam point
            if (pinnedPlayer != null)
            {
                pinnedPlayer.transform.position = slamPoint.position;
                pinnedPlayer.fallValue = 0f;
                pinnedPlayer.fallValueUncapped = 0f;
            }
        }
        /// <summary>
        /// Host coroutine like the beatdown but without pinning. It runs 40 ticks, about 2 seconds,
        /// with slams at ticks 12 and 27 for 15 and 25 damage. The victim stays at grabPoint until
        /// EndGrab releases it.
        /// </summary>
        private IEnumerator WhiplashAttack(GameNetcodeStuff.PlayerControllerB victim)
        {
            SetAnimationClientRpc("GORILLA THROW");
            DoAnimationClientRpc(5);
            SetAnimSpeedClientRpc(1f);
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
            SetAnimSpeedClientRpc(1f);
            EndGrab();
        }
        /// <summary>
        /// Number 1 or 2 selects the slam source; any other number plays nothing.
        /// </summary>
        [ClientRpc]
        public void PlaySlamClientRpc(int num)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1584121456u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, num);
                __endSendClientRpc(ref bufferWriter, 1584121456u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                switch (num)
                {
                    case 1: GorillaSlam1.Play(); break;
                    case 2: GorillaSlam2.Play(); break;
                }
            }
        }
        #endregion
        #endregion
        #endregion

        #region PlayerThings
        /// <summary>
        /// Returns the closest living, controlled, targetable player within sightRange whose camera
        /// position passes the base line-of-sight check with sightWidth. The sight check is skipped
        /// for players no closer than the current best.
        /// </summary>
        private GameNetcodeStuff.PlayerControllerB? FindVisiblePlayer()
        {
            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            GameNetcodeStuff.PlayerControllerB? best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Length; i++)
            {
                GameNetcodeStuff.PlayerControllerB player = players[i];
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (!PlayerIsTargetable(player)) continue;
                float dist = Vector3.Distance(transform.position, player.transform.position);
                if (dist >= bestDist || dist > sightRange) continue;
                if (!CheckLineOfSightForPosition(player.gameplayCamera.transform.position, width: sightWidth, range: (int)sightRange))
                    continue;
                best = player;
                bestDist = dist;
            }
            return best;
        }

        // Raw nearest regardless of facing/LineOfSight
        private GameNetcodeStuff.PlayerControllerB? FindClosestPlayer()
        {
            // Unlike FindVisiblePlayer, this does not check PlayerIsTargetable, but it still
            // ignores players beyond sightRange.
            GameNetcodeStuff.PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            GameNetcodeStuff.PlayerControllerB? best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < players.Length; i++)
            {
                GameNetcodeStuff.PlayerControllerB p = players[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float dist = Vector3.Distance(transform.position, p.transform.position);
                if (dist >= bestDist || dist > sightRange) continue;
                best = p;
                bestDist = dist;
            }
            return best;
        }
        
        // Builds anger from the closest player in range.
        public void AddAnger()
        {
            // The found player also becomes the target, and timeSinceSeen is reset even if that
            // player is out of sight.
            GameNetcodeStuff.PlayerControllerB playerFound = FindClosestPlayer();
            if (playerFound != null)
            {
                targetPlayer = playerFound;
                timeSinceSeen = 0f;
                AddAngerFromDist(targetPlayer);
            }
        }
        /// <summary>
        /// Gain per call is 2 over one plus the square root of distance, times
        /// angerBuildMultiplier, a gaze weight, a crouch weight and the configured multiplier.
        /// Example: a player standing 9 units away and looking at the gorilla gives 2/4 times 7.2
        /// times 1, which is 3.6.
        /// </summary>
        public void AddAngerFromDist(GameNetcodeStuff.PlayerControllerB ply)
        {
            Vector3 toHere = transform.position - ply.transform.position;
            float h = toHere.magnitude;
            Transform gazeOrigin = ply.playerEye != null ? ply.playerEye.transform : ply.transform;
            // toHere points from the player to the gorilla, so looking at the gorilla gives 1.5
            // and looking away gives 0.5. Lerp clamps anything above 1.
            float angleCoefficient = Mathf.Max(0f, Vector3.Dot(gazeOrigin.forward, toHere.normalized)) + 0.5f;
            // Crouching cuts the gain to 0.33, to about 0.066 during AssertDom, and to nothing
            // beyond angerNearRange.
            float crouchCoefficient = (ply.isCrouching ? 0.33f : 1f);
            if (ply.isCrouching && currentBehaviourStateIndex == (int)State.AssertDom) crouchCoefficient *= 0.2f;
            if (ply.isCrouching && h >= angerNearRange) crouchCoefficient *= 0f;
            if (h <= angerNearRange)
            {
                float angleHere = Mathf.Lerp(0.5f, 1f, angleCoefficient);
                anger += ((2f / (1f + (float)Math.Pow(h, 0.5))) * angerBuildMultiplier * angleHere * crouchCoefficient) * Plugin.angerMultiplier.Value;
            }
            else
            {
                // With the gaze factor between 0.5 and 1.5, the far cut-off runs from 31 units for
                // a player looking away to 35 for one looking at the gorilla.
                float angleAtDistance = Mathf.Lerp(angerDecayStartNear, angerDecayStartFar, angleCoefficient);
                if (h < angleAtDistance)
                {
                    float angleHere = Mathf.Lerp(0.25f, 1f, angleCoefficient);
                    anger += ((2f / (1f + (float)Math.Pow(h, 0.5))) * angerBuildMultiplier * angleHere * crouchCoefficient) * Plugin.angerMultiplier.Value;
                }
            }
        }
        #endregion

        #region SendAnimations
        /// <summary>
        /// Host-only wrapper, so calls from code that also runs on clients send nothing there.
        /// </summary>
        private void SetAnim(string animName)
        {
            if (RoundManager.Instance.IsHost) SetAnimationClientRpc(animName);
        }

        /// <summary>
        /// Host-only wrapper for the animator state integer. MovementAnimationBlock sends 1 when
        /// starting the run and 0 when going idle.
        /// </summary>
        private void DoAnim(int index)
        {
            if (RoundManager.Instance.IsHost) DoAnimationClientRpc(index);
        }

        /// <summary>
        /// A bool written before the string marks whether a name follows, so a null name is sent as
        /// the flag alone.
        /// </summary>
        [ClientRpc]
        public void DoLayeredAnimClientRpc(string animName, int layer)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(3248387600u, clientRpcParams, RpcDelivery.Reliable);
                bool value = animName != null;
                bufferWriter.WriteValueSafe(in value, default);
                if (value)
                    bufferWriter.WriteValueSafe(animName, false);
                BytePacker.WriteValueBitPacked(bufferWriter, layer);
                __endSendClientRpc(ref bufferWriter, 3248387600u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                animator.Play(animName, layer);
            }
        }

        /// <summary>
        /// Sets the animator's integer state parameter on each machine that runs the body, skipping
        /// it when no animator is assigned.
        /// </summary>
        [ClientRpc]
        public void DoAnimationClientRpc(int index)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(806515765u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, index);
                __endSendClientRpc(ref bufferWriter, 806515765u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                if (animator) animator.SetInteger("state", index);
            }
        }

        /// <summary>
        /// Plays the named animator state directly on each machine that runs the body, without a
        /// transition.
        /// </summary>
        [ClientRpc]
        public void SetAnimationClientRpc(string animName)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(113522828u, clientRpcParams, RpcDelivery.Reliable);
                bool value = animName != null;
                bufferWriter.WriteValueSafe(in value, default);
                if (value)
                    bufferWriter.WriteValueSafe(animName, false);
                __endSendClientRpc(ref bufferWriter, 113522828u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                if (animator) animator.Play(animName);
            }
        }

        /// <summary>
        /// Sets the speed of the whole animator on each machine that runs the body.
        /// </summary>
        [ClientRpc]
        public void SetAnimSpeedClientRpc(float animationSpeed)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1720153217u, clientRpcParams, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in animationSpeed, default);
                __endSendClientRpc(ref bufferWriter, 1720153217u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                animator.speed = animationSpeed;
            }
        }

        /// <summary>
        /// Each machine that runs the body calls DamagePlayer, with Mauling as the cause, on the
        /// player script whose network object id matches.
        /// </summary>
        [ClientRpc]
        public void DamagePlayerClientRpc(ulong playerId, int amount)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(2012051584u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, playerId);
                BytePacker.WriteValueBitPacked(bufferWriter, amount);
                __endSendClientRpc(ref bufferWriter, 2012051584u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                foreach (var player in RoundManager.Instance.playersManager.allPlayerScripts)
                {
                    if (player.NetworkObject.NetworkObjectId != playerId) continue;
                    player.DamagePlayer(amount, causeOfDeath: CauseOfDeath.Mauling);
                }
            }
        }
        #endregion

        #region ENEMY HUNTING
        // Being hit by another enemy flips the gorilla into a kill cycle for
        // that target, recruiting nearby gorillas.

        public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // A player hit forces Aggro with anger 120 unless the gorilla is already in Aggro. A
            // hit with no player is blamed on the nearest non-gorilla enemy within
            // enemyHitSearchRange, which this gorilla and nearby gorillas then hunt. The host
            // kills the gorilla once enemyHP reaches 0.
            base.HitEnemy(force, playerWhoHit, playHitSFX, -1);
            if (isEnemyDead) return;
            enemyHP -= force;
            // Player hits always send it into aggro
            if (playerWhoHit != null && RoundManager.Instance.IsHost)
            {
                targetPlayer = playerWhoHit;
                timeSinceSeen = 0f;
                if (currentBehaviourStateIndex != (int)State.Aggro)
                {
                    StopSearch(currentSearch, true);
                    SwitchToBehaviourClientRpc((int)State.Aggro);
                    // 120 is above the 100 Aggro threshold and puts DoAggro's speed factor at its
                    // 1.5 maximum.
                    anger = 120f;
                    agent.updateRotation = true;
                    assertDomActive = false;
                }
            }
            // Hit by another enemy: hunt it and alert nearby gorillas
            if (playerWhoHit == null && enemyHP > 0 && RoundManager.Instance.IsHost && CanJoinEnemyAggro())
            {
                EnemyAI? hitter = FindEnemyHitter();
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

        // The closest living non-gorilla enemy within enemyHitSearchRange.
        private EnemyAI? FindEnemyHitter()
        {
            // Starting bestDist at the search range both limits the search and keeps the closest
            // enemy. An equally distant enemy later in the list replaces the earlier one.
            EnemyAI? best = null;
            float bestDist = enemyHitSearchRange;
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy == this || enemy.isEnemyDead) continue;
                if (enemy is GorillaAI) continue;
                float dist = Vector3.Distance(transform.position, enemy.transform.position);
                if (dist > bestDist) continue;
                bestDist = dist;
                best = enemy;
            }
            return best;
        }

        /// <summary>
        /// AlertGorillasNearby also calls this on other gorillas. It sets anger to 120 and ends any
        /// dominance display, so DoEnemyAggro starts with rotation under agent control.
        /// </summary>
        private void EnterEnemyAggro(EnemyAI hitter)
        {
            CancelPendingTreeHop();
            StopSearch(currentSearch, true);
            enemyAggroTarget = hitter;
            anger = 120f;
            assertDomActive = false;
            agent.updateRotation = true;
            SwitchToBehaviourClientRpc((int)State.EnemyAggro);
        }

        // Pulls nearby gorillas into the same hunt.
        private void AlertGorillasNearby(EnemyAI hitter)
        {
            // Recruits only gorillas within allyAlertRange of this one that are free to join, and
            // each gets the same target.
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                GorillaAI? other = enemy as GorillaAI;
                if (other == null || other == this || other.isEnemyDead) continue;
                if (Vector3.Distance(transform.position, other.transform.position) > allyAlertRange) continue;
                if (!other.CanJoinEnemyAggro()) continue;
                other.EnterEnemyAggro(hitter);
            }
        }

        /// <summary>
        /// Patrol, AssertDom, InvestigateNoise and EnemyAggro can join, so a gorilla already
        /// hunting is retargeted to the new hitter. Aggro, PerformingGrapple, a running grab or a
        /// tree hop block it.
        /// </summary>
        private bool CanJoinEnemyAggro()
        {
            if (grappling || treeHopActive) return false;
            int s = currentBehaviourStateIndex;
            return s != (int)State.Aggro && s != (int)State.PerformingGrapple;
        }

        /// <summary>
        /// True when another gorilla is in the middle of a grab on this same enemy. DoEnemyAggro
        /// checks it before grabbing, and StartEnemyGrab checks it again.
        /// </summary>
        private bool IsVictimTaken(EnemyAI victim)
        {
            foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
            {
                GorillaAI? other = enemy as GorillaAI;
                if (other != null && other != this && other.grappling && other.enemyGrabVictim == victim)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Chases the target at anger-scaled speed and grabs it when it is within attackRange, the
        /// grapple cooldown is done and no other gorilla holds it. While grappling the tick returns
        /// at once, so anger neither decays here nor triggers an exit.
        /// </summary>
        private void DoEnemyAggro()
        {
            if (grappling) return; // Already holding one, finish that attack first
            agent.speed = moveSpeed * Math.Clamp((1.5f * (anger / staminaDivisor)), staminaSpeedMin, 1.5f);
            MovementAnimationBlock();
            anger -= angerDecayPerTick / 4f;
            if (anger <= 20)
            {
                ExitEnemyAggro();
                return;
            }
            if (enemyAggroTarget == null || enemyAggroTarget.isEnemyDead)
            {
                // A dead or missing target resets anger to 10 before Patrol, as losing a player
                // does in DoAggro.
                anger = 10f;
                ExitEnemyAggro();
                return;
            }
            float dist = Vector3.Distance(transform.position, enemyAggroTarget.transform.position);
            if (dist <= attackRange && timeTillGrapplingAvailable <= 0 && !IsVictimTaken(enemyAggroTarget))
            {
                StartEnemyGrab(enemyAggroTarget);
                return;
            }
            SetDestinationToPosition(enemyAggroTarget.transform.position);
        }

        /// <summary>
        /// Shared exit from the hunt: clears the target and restores normal speed, rotation and
        /// search before Patrol.
        /// </summary>
        private void ExitEnemyAggro()
        {
            enemyAggroTarget = null;
            assertDomActive = false;
            agent.updateRotation = true;
            agent.speed = moveSpeed;
            StartSearch(transform.position);
            SwitchToBehaviourClientRpc((int)State.Patrol);
            RerollWarnChance();
        }

        /// <summary>
        /// Unlike StartGrab, this stays in EnemyAggro instead of switching to PerformingGrapple.
        /// The target's network id is kept so EndEnemyGrab can release it after enemyGrabVictim is
        /// cleared.
        /// </summary>
        private void StartEnemyGrab(EnemyAI victim)
        {
            if (!RoundManager.Instance.IsHost || grappling || victim == null || grabPoint == null) return;
            if (IsVictimTaken(victim)) return; // Another gorilla already holds this one
            grappling = true;
            enemyGrabVictim = victim;
            heldEnemyNetId = victim.thisNetworkObject.NetworkObjectId;
            timeTillGrapplingAvailable = grappleCooldown;
            agent.ResetPath(); //stops moving
            GrabEnemyClientRpc(heldEnemyNetId, true);
            bool beatdown = UnityEngine.Random.Range(0f, 1f) > 0.5f;
            StartCoroutine(EnemyGrabAttack(victim, beatdown));
        }

        // Same animation timings as the player kills, but damage goes through
        // EnemyAI.HitEnemy instead of player damage.
        private IEnumerator EnemyGrabAttack(EnemyAI victim, bool beatdown)
        {
            // Beatdown and whiplash use the same lengths as the player versions, 46 and 40 ticks
            // with second slams at 36 and 27, written here as fixed numbers.
            int totalTicks = beatdown ? 46 : 40;
            int slam2Tick = beatdown ? 36 : 27;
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
            SetAnimSpeedClientRpc(1f);
            for (int i = 0; i < totalTicks; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (victim == null || victim.isEnemyDead)
                {
                    break;
                }
                if (i == 12)
                {
                    // Each slam passes no player, so the victim's own HitEnemy runs with a null
                    // hitter. With the default bounds each slam deals 1.
                    victim.HitEnemy(UnityEngine.Random.Range(enemyGrabDamageMin, enemyGrabDamageMax + 1), null, true);
                    PlaySlamClientRpc(1);
                    GorillaShakeClientRpc(1);
                }
                if (i == slam2Tick)
                {
                    victim.HitEnemy(UnityEngine.Random.Range(enemyGrabDamageMin, enemyGrabDamageMax + 1), null, true);
                    PlaySlamClientRpc(2);
                    GorillaShakeClientRpc(2);
                }
            }
            SetAnimationClientRpc("GORILLA IDLE");
            DoAnimationClientRpc(0);
            SetAnimSpeedClientRpc(1f);
            EndEnemyGrab();
        }

        private void EndEnemyGrab()
        {
            // Host only. Unlike EndGrab, it leaves the state at EnemyAggro, so the next tick
            // resumes the chase or exits if the target died.
            if (!RoundManager.Instance.IsHost) return;
            GrabEnemyClientRpc(heldEnemyNetId, false);
            enemyGrabVictim = null;
            grappling = false;
        }

        // Syncs the held enemy's position to our grab point. Releasing re-lands
        // the enemy on the navmesh and re-enables its agent on the host.
        [ClientRpc]
        public void GrabEnemyClientRpc(ulong enemyId, bool grab)
        {
            // Grab finds the enemy by network object id and marks it as in a special animation. On
            // the host it also stops and disables the enemy's agent so LateUpdate can move it
            // freely. An unknown id does nothing further.
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1978475877u, clientRpcParams, RpcDelivery.Reliable);
                BytePacker.WriteValueBitPacked(bufferWriter, enemyId);
                bufferWriter.WriteValueSafe(in grab, default);
                __endSendClientRpc(ref bufferWriter, 1978475877u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                if (!grab)
                {
                    if (heldEnemy == null) return;
                    Vector3 landingSpot = heldEnemy.transform.position;
                    // Keeps the current position if no navmesh lies within 15 units. The agent is
                    // re-enabled and warped only on the host and only for a living enemy.
                    if (NavMesh.SamplePosition(landingSpot, out NavMeshHit hit, 15f, -1))
                        landingSpot = hit.position;
                    heldEnemy.transform.position = landingSpot;
                    heldEnemy.inSpecialAnimation = false;
                    if (RoundManager.Instance.IsHost && !heldEnemy.isEnemyDead && heldEnemy.agent != null)
                    {
                        heldEnemy.agent.enabled = true;
                        heldEnemy.agent.Warp(landingSpot);
                    }
                    heldEnemy = null;
                    return;
                }
                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    if (enemy == null || enemy.thisNetworkObject == null) continue;
                    if (enemy.thisNetworkObject.NetworkObjectId != enemyId) continue;
                    heldEnemy = enemy;
                    break;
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

        #endregion

        #region TREE HOP ROAMING

        // Called every patrol AI tick while no player is visible.
        private void UpdateTreeHopRoam()
        {
            // Example: once the 4-second cooldown is met, each tick has a 3 percent chance to look
            // for a tree, so a hop starts on average about every 33 eligible ticks.
            timeSinceTreeHop += 0.2f; // One AI tick = 0.2s
            if (treeHopWalking)
            {
                // Already heading to a trunk. Launch once close, cancel if stuck.
                if (Vector3.Distance(transform.position, treeHopTrunk) <= treeHopWalkStopDistance)
                {
                    LaunchTreeHop();
                    return;
                }
                // A lost or partial path to the trunk abandons the hop and resumes searching.
                if (!agent.pathPending && (!agent.hasPath || agent.pathStatus != NavMeshPathStatus.PathComplete))
                {
                    CancelPendingTreeHop();
                }
                return;
            }
            // Non-hosts still run the walking branch above, but only the host starts a walk.
            if (!RoundManager.Instance.IsHost) return; // Hop decisions live on host only
            if (timeSinceTreeHop < treeHopCooldown) return;
            if (UnityEngine.Random.value > treeHopChancePerTick) return;
            GameObject? tree = PickNearestHopTree(transform.position, treeHopCurrentTree);
            if (tree == null || !TryGetTreeTrunk(tree, out Vector3 trunk)) return;
            if (!SetDestinationToPosition(trunk)) return; // Unreachable trunk, skip silently
            treeHopTargetTree = tree;
            treeHopTrunk = trunk;
            treeHopWalking = true;
            StopSearch(currentSearch, true);
        }

        // We saw someone (or got hit) before reaching the trunk: drop the hop.
        private void CancelPendingTreeHop()
        {
            // Does nothing unless a walk to a trunk is pending. Once the hop is in flight, this
            // cannot stop it.
            if (!treeHopWalking) return;
            treeHopWalking = false;
            treeHopTargetTree = null;
            if (agent != null) agent.ResetPath();
            StopSearch(currentSearch, true);
            StartSearch(transform.position);
        }

        // Picks the post-climb plan, then plays the animation + movement
        // locally and tells clients to play the same thing.
        private void LaunchTreeHop()
        {
            // Only the host reaches this, since only the host sets treeHopWalking. The plan is
            // decided once here and sent as plain positions, so clients never pick trees
            // themselves.
            GameObject bottomTree = treeHopTargetTree;
            Vector3 bottomTrunk = treeHopTrunk;
            treeHopWalking = false;
            treeHopTargetTree = null;
            Vector3 top = bottomTrunk + Vector3.up * treeHopClimbHeight;
            // Chain to another tree, or leap to a nearby point and drop
            bool chain = false;
            GameObject? chainTree = null;
            Vector3 chainTrunk = Vector3.zero;
            // With chance treeHopChainChance, it looks for the tree nearest this trunk other than
            // this one. If none has a trunk on the navmesh, the hop falls back to a leap and drop.
            if (UnityEngine.Random.value < treeHopChainChance)
            {
                chainTree = PickNearestHopTree(bottomTrunk, bottomTree);
                if (chainTree != null && TryGetTreeTrunk(chainTree, out chainTrunk)) chain = true;
            }
            Vector3 chainTop = chain ? chainTrunk + Vector3.up * treeHopClimbHeight : top;
            Vector3 dropPoint;
            if (chain)
            {
                dropPoint = chainTrunk; // Land at the other trunk
            }
            else
            {
                // A random horizontal direction scaled to exactly 5 units from the trunk, then
                // snapped to the navmesh within 4. If that fails, the gorilla drops back onto its
                // own trunk.
                Vector2 circle = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 sample = bottomTrunk + new Vector3(circle.x, 0f, circle.y) * 5f;
                dropPoint = NavMesh.SamplePosition(sample, out NavMeshHit dropHit, 4f, agent.areaMask)
                    ? dropHit.position : bottomTrunk;
            }
            // Recorded so the next PickNearestHopTree skips the tree just used.
            treeHopCurrentTree = chain ? chainTree : bottomTree;
            timeSinceTreeHop = 0f;
            Vector3 start = transform.position;
            BeginTreeHop(start, top, chainTop, chain, dropPoint);
            StartTreeHopClientRpc(start, top, chainTop, chain, dropPoint);
        }

        /// <summary>
        /// Sends the five plan values to clients, which replay the same segments through
        /// BeginTreeHop.
        /// </summary>
        [ClientRpc]
        public void StartTreeHopClientRpc(Vector3 start, Vector3 top, Vector3 nextTop, bool chain, Vector3 dropPoint)
        {
            var networkManager = base.NetworkManager;
            if (networkManager == null || !networkManager.IsListening) { return; }
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                ClientRpcParams clientRpcParams = default;
                FastBufferWriter bufferWriter = __beginSendClientRpc(1675089104u, clientRpcParams, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in start);
                bufferWriter.WriteValueSafe(in top);
                bufferWriter.WriteValueSafe(in nextTop);
                bufferWriter.WriteValueSafe(in chain, default);
                bufferWriter.WriteValueSafe(in dropPoint);
                __endSendClientRpc(ref bufferWriter, 1675089104u, clientRpcParams, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage == __RpcExecStage.Execute && (networkManager.IsClient || networkManager.IsHost))
            {
                __rpc_exec_stage = __RpcExecStage.Send;
                BeginTreeHop(start, top, nextTop, chain, dropPoint);
            }
        }

        // Every client runs this with the same inputs, so animation and
        // position stay in sync without streaming position packets.
        private void BeginTreeHop(Vector3 start, Vector3 top, Vector3 nextTop, bool chain, Vector3 dropPoint)
        {
            // A repeated call while a hop is running does nothing, so the plan in flight is never
            // replaced. Every segment lasts at least 0.05 seconds, so no duration is zero.
            if (treeHopActive) return;
            // Snapping every machine to the same start makes the segments line up.
            transform.position = start;
            treeHopSegments.Clear();
            Vector3 crown = chain ? nextTop : top;
            // Example: starting one unit from the trunk at its height, the climb covers about 6.08
            // units and takes about 1.01 seconds.
            treeHopSegments.Enqueue(Seg(TreeHopKind.Climb, start, top, Mathf.Max(0.05f, Vector3.Distance(start, top) / treeHopClimbSpeed)));
            treeHopSegments.Enqueue(Seg(TreeHopKind.Cling, top, top, treeHopClingSeconds));
            if (chain)
            {
                treeHopSegments.Enqueue(Seg(TreeHopKind.Leap, top, nextTop, treeHopLeapSeconds));
                treeHopSegments.Enqueue(Seg(TreeHopKind.Cling, nextTop, nextTop, treeHopClingSeconds));
            }
            // A drop without a chain, from 6 units up to a point 5 units out, covers about 7.8
            // units and takes about 0.87 seconds.
            treeHopSegments.Enqueue(Seg(TreeHopKind.Drop, crown, dropPoint, Mathf.Max(0.05f, Vector3.Distance(crown, dropPoint) / treeHopDropSpeed)));
            treeHopActive = true;
            // The agent stays disabled for the whole hop so it does not drive the transform while
            // the segments move it. EndTreeHop re-enables it.
            inSpecialAnimation = true;
            if (agent != null)
            {
                agent.ResetPath();
                agent.enabled = false;
            }
            // Takes the climb segment at once, so movement starts on the next Update.
            AdvanceTreeHop();
        }

        private static TreeHopSegment Seg(TreeHopKind kind, Vector3 from, Vector3 to, float duration)
        {
            return new TreeHopSegment { kind = kind, from = from, to = to, duration = duration };
        }

        /// <summary>
        /// Moves in a straight line between segment ends, and a Leap adds a sine arc that peaks at
        /// treeHopLeapArc halfway through. Time left over past a segment's end is dropped, since
        /// the next segment restarts at zero.
        /// </summary>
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
            // The hop ends only after the last segment has reached t = 1, so the final position is
            // the drop point.
            if (treeHopSegments.Count == 0)
            {
                EndTreeHop();
                return;
            }
            treeHopCurrent = treeHopSegments.Dequeue();
            treeHopElapsed = 0f;
            SetTreeHopAnim(treeHopCurrent.kind);
        }

        // Reuses the Gorilla Rig's climb / Leap boolean params.
        private void SetTreeHopAnim(TreeHopKind kind)
        {
            // Cling keeps the climbing flag on, and Drop clears both flags.
            if (animator == null) return;
            animator.SetBool("Climbing", kind == TreeHopKind.Climb || kind == TreeHopKind.Cling);
            animator.SetBool("Leaping", kind == TreeHopKind.Leap);
        }

        private void EndTreeHop()
        {
            // Every machine re-enables the agent. Only the host warps it onto the navmesh within 4
            // units and restarts the search; if no point is found, it stays where the drop left
            // it.
            treeHopActive = false;
            inSpecialAnimation = false;
            if (agent != null) agent.enabled = true;
            if (!RoundManager.Instance.IsHost) return;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 4f, agent.areaMask))
                agent.Warp(hit.position);
            StartSearch(transform.position);
        }

        // Nearest active tagged tree in range, other than exclude, whose base
        // lies on the navmesh.
        private GameObject? PickNearestHopTree(Vector3 from, GameObject? exclude)
        {
            // Example: with treeHopSearchRange 26 the squared limit is 676, so a tree 20 units
            // away (400) qualifies and one 30 away (900) does not. Candidates are tried nearest
            // first, and the first with a trunk on the navmesh wins.
            treeHopCandidates.Clear();
            float maxSq = treeHopSearchRange * treeHopSearchRange;
            foreach (GameObject tree in treeHopTrees)
            {
                if (tree == null || tree == exclude) continue;
                if (!tree.activeInHierarchy) continue;
                if ((tree.transform.position - from).sqrMagnitude > maxSq) continue;
                treeHopCandidates.Add(tree);
            }
            treeHopCandidates.Sort((a, b) =>
            {
                float da = (a.transform.position - from).sqrMagnitude;
                float db = (b.transform.position - from).sqrMagnitude;
                return da.CompareTo(db);
            });
            foreach (GameObject tree in treeHopCandidates)
            {
                if (TryGetTreeTrunk(tree, out _)) return tree;
            }
            return null;
        }

        // Navmesh point at a tree's base.
        private bool TryGetTreeTrunk(GameObject tree, out Vector3 trunk)
        {
            // Samples within 5 units of the tree's pivot. On failure, trunk is Vector3.zero and
            // the result is false.
            if (NavMesh.SamplePosition(tree.transform.position, out NavMeshHit hit, 5f, agent.areaMask))
            {
                trunk = hit.position;
                return true;
            }
            trunk = Vector3.zero;
            return false;
        }

        #endregion


    }
}
