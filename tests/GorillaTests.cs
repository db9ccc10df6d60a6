/*
 * Drives a spawned gorilla enemy through Host and Frame and checks its behaviour states, anger,
 * health, sounds, banana drops and friend commands. Each test begins with Host.Open, which loads
 * the plug-in once per run, opens a round (two players by default) and seeds UnityEngine.Random
 * with 1, so random choices repeat from run to run. Host.Spawn spawns the registered gorilla type
 * and steps one 0.05 s frame so it has started. Conditions that hold only after a while are polled
 * with Host.RunUntil, which checks, steps 0.05 s frames up to the given seconds and checks once
 * more. Console text such as HUD tips and camera shakes is read through Host.Capture. Host.State
 * casts the gorilla's behaviour state index to GorillaAI.State.
 */
using System.Linq;
using GameNetcodeStuff;
using Gorilla.src;
using UnityEngine;
using Xunit;
using State = Gorilla.src.GorillaAI.State;

namespace Gorilla.Tests
{
    public class GorillaTests
    {
        private static float DistanceTo(Component a, Vector3 b)
        {
            return Vector3.Distance(a.transform.position, b);
        }

        [Fact]
        public void SpawnsPatrollingAndAngerBuildsNearPlayersThenDecays()
        {
            Host.Open();
            // Three patrol nodes at x -20, 0 and 20, all at z 20, thirty units ahead of the spawn
            // point, give the patrol search somewhere to go.
            for (int i = 0; i < 3; i++) new GameObject("node") { tag = "OutsideAINode" }.transform.position = new Vector3(20f * i - 20f, 0f, 20f);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -10f));
            Frame.Run(1f);
            // A freshly spawned gorilla has 10 HP, the same full value that recruiting restores
            // later.
            Assert.Equal(10, g.enemyHP);
            Assert.Equal(State.Patrol, Host.State(g));
            Assert.True(g.currentSearch.inProgress);
            // After one second it must be more than 3 units from where it spawned, so the patrol
            // search is already moving it and not just marked in progress.
            Assert.True(DistanceTo(g, new Vector3(0f, 0f, -10f)) > 3f);
            // Anger has grown while the players are at their round start positions; moving them
            // 500 away and waiting 10 s must bring it to exactly 0, so decay stops at zero and
            // does not go negative.
            Assert.True(g.anger > 0f);

            Host.MovePlayers(new Vector3(0f, 0f, 500f));
            Frame.Run(10f);
            Assert.Equal(0f, g.anger);
        }

        [Fact]
        public void WarnsWithAChestBeatRepositionsCalmsAndChases()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -6f));
            // willWarnThisTime forces the warning path, so enough anger leads to AssertDom before
            // any chase.
            g.willWarnThisTime = true;
            // Anger is written back to 50 on every poll because the AI changes it each frame;
            // holding it fixed keeps the gorilla in the warning band while it beats its chest,
            // walks to a new spot and stops.
            Assert.True(Host.RunUntil(() => { g.anger = 50f; return Host.State(g) == State.AssertDom; }, 4f));
            Assert.True(Host.RunUntil(() => { g.anger = 50f; return g.GorillaBeatChest1.isPlaying; }, 3f));
            Assert.True(Host.RunUntil(() => { g.anger = 50f; return g.agent.velocity.magnitude > 0f; }, 4f));
            Assert.True(Host.RunUntil(() => { g.anger = 50f; return g.agent.velocity.magnitude == 0f; }, 8f));
            // The spot it settles on is 7 to 16.5 units from its target player.
            Assert.InRange(Vector3.Distance(g.transform.position, g.targetPlayer.transform.position), 7f, 16.5f);

            // Dropping anger to 5 must send it back to Patrol within 0.5 s, and a new warning then
            // starts with anger held at 45, so 45 is already enough to warn.
            g.anger = 5f;
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Patrol, 0.5f));
            g.willWarnThisTime = true;
            Assert.True(Host.RunUntil(() => { g.anger = 45f; return Host.State(g) == State.AssertDom; }, 4f));
            // From AssertDom, anger 110 switches it to Aggro within half a second.
            g.anger = 110f;
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Aggro, 0.5f));
        }

        [Fact]
        public void ChasesTheClosestPlayerFasterWithAngerAndGivesUpWhenCalm()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -20f));
            // With no warning this time, anger 100 goes straight to Aggro.
            g.willWarnThisTime = false;
            g.anger = 100f;
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Aggro, 0.5f));
            Assert.True(Host.RunUntil(() => DistanceTo(g, Host.Player(0).transform.position) < 1f, 4f));
            // At anger 100 the agent speed is 9, compared to one decimal place; at 60 it lies
            // between 6 and 7, so the chase speed rises with anger.
            Assert.Equal(9f, g.agent.speed, 1);

            g.anger = 60f;
            Frame.Run(0.2f);
            Assert.InRange(g.agent.speed, 6f, 7f);
            g.anger = 20f;
            // Anger 20 is low enough to end the chase and return to Patrol within 0.5 s.
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Patrol, 0.5f));
        }

        [Fact]
        public void GrapplesAPlayerThenSlamsDuringTheCooldown()
        {
            Host.Open();
            PlayerControllerB p = Host.Player(0);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -1.5f));
            g.anger = 100f;
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Aggro, 0.5f));
            // The gorilla spends 1.3 s in Aggro before the grapple is triggered.
            Frame.Run(1.3f);

            string log = Host.Capture(() =>
            {
                // The touch is delivered by calling OnCollideWithPlayer with the player's collider
                // directly, so no physics contact is needed.
                g.OnCollideWithPlayer(p.playerCollider);
                Assert.Equal(State.PerformingGrapple, Host.State(g));
                Frame.Run(0.1f);
                // Within 0.1 s of the grapple the player is lifted above y 1.
                Assert.True(p.transform.position.y > 1f);
                Frame.Run(2.3f);
            });
            // After the 2.4 s grapple the player is at 60 health and the gorilla is back in Aggro;
            // the camera shakes show only as console lines in the captured text.
            Assert.Equal(60, p.health);
            Assert.Equal(State.Aggro, Host.State(g));
            Assert.Contains("camera shake: Big", log);
            Assert.Contains("camera shake: VeryStrong", log);

            // A second touch during the cooldown does not grapple again but costs 15 health (60 to
            // 45) within half a second.
            g.OnCollideWithPlayer(p.playerCollider);
            Frame.Run(0.5f);
            Assert.Equal(45, p.health);
        }

        [Fact]
        public void ALoudNoiseByAPlayerAngersItAndItGoesToLookAround()
        {
            Host.Open();
            // Player 0 is at z 10 and player 1 is 500 units away; the wall on layer 8 spans x -10
            // to 10 at z 8.4 to 8.6, between the noise at z 7.5 and player 0.
            Host.Player(0).transform.position = new Vector3(0f, 0f, 10f);
            Host.Player(1).transform.position = new Vector3(0f, 0f, 500f);
            Host.Wall(new Vector3(0f, 0.5f, 8.5f), new Vector3(20f, 3f, 0.2f));
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -5f));
            var noise = new Vector3(0f, 0f, 7.5f);
            float before = g.anger;

            // DetectNoise is called directly with loudness 0.6.
            g.DetectNoise(noise, 0.6f);
            // That noise adds exactly 36 anger (checked to three decimals) and switches the
            // gorilla to InvestigateNoise at once.
            Assert.Equal(before + 36f, g.anger, 3);
            Assert.Equal(State.InvestigateNoise, Host.State(g));
            Assert.True(Host.RunUntil(() => DistanceTo(g, noise) < 1f, 4f));
            // Having reached the noise, it keeps investigating for at least 3.5 s more and returns
            // to Patrol within the following 1.5 s.
            Frame.Run(3.5f);
            Assert.Equal(State.InvestigateNoise, Host.State(g));
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Patrol, 1.5f));
        }

        [Fact]
        public void AHitFromAPlayerStartsAChaseAndZeroHpKillsIt()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -10f));

            // A 1-point hit from player 1 lowers HP from 10 to 9, sets anger to exactly 120,
            // starts Aggro and makes the hitter the target, whatever the distances to the players.
            g.HitEnemy(1, Host.Player(1));
            Assert.Equal(9, g.enemyHP);
            Assert.Equal(State.Aggro, Host.State(g));
            Assert.Equal(120f, g.anger);
            Assert.Same(Host.Player(1), g.targetPlayer);

            // The remaining 9 points bring HP to 0 and mark the gorilla dead at once.
            g.HitEnemy(9, Host.Player(1));
            Assert.True(g.isEnemyDead);
            // One frame starts the GORILLADEATH animation and the death sound; the thud starts
            // only later, within 0.5 s.
            Frame.Step(0.05f);
            Assert.True(g.animator.GetCurrentAnimatorStateInfo(0).IsName("GORILLADEATH"));
            Assert.True(g.GorillaDeathSound.isPlaying);
            Assert.False(g.deathThudSound.isPlaying);
            Frame.Run(0.5f);
            Assert.True(g.deathThudSound.isPlaying);
        }

        [Fact]
        public void HitByAnEnemyItAndItsNeighboursBeatItToDeathThenPatrol()
        {
            Host.Open();
            // Players are moved 500 away so only the crawler can draw the gorillas.
            Host.MovePlayers(new Vector3(0f, 0f, 500f));
            GorillaAI first = Host.Spawn(Vector3.zero);
            GorillaAI second = Host.Spawn(new Vector3(0f, 0f, -40f));
            EnemyAI crawler = Host.SpawnCrawler(new Vector3(2f, 0f, 0f));

            // A hit with no player lowers HP by one; both gorillas turn on the enemy, including
            // the second one 40 units away.
            first.HitEnemy(1);
            Assert.Equal(State.EnemyAggro, Host.State(first));
            Assert.Equal(State.EnemyAggro, Host.State(second));
            // The crawler, 2 units from the first gorilla, must be caught (inSpecialAnimation)
            // within 3 s and dead within 20 s, after which both gorillas return to Patrol.
            Assert.True(Host.RunUntil(() => crawler.inSpecialAnimation, 3f));
            Assert.True(Host.RunUntil(() => crawler.isEnemyDead, 20f));
            Assert.True(Host.RunUntil(() => Host.State(first) == State.Patrol && Host.State(second) == State.Patrol, 3f));
        }

        [Fact]
        public void AnEnemyThatHurtsAPlayerNearbyBecomesItsTarget()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -15f));

            // Player damage with no enemy near it leaves the gorilla patrolling.
            Host.Player(1).DamagePlayer(10);
            Frame.Run(0.5f);
            Assert.Equal(State.Patrol, Host.State(g));

            EnemyAI crawler = Host.SpawnCrawler(new Vector3(0f, 0f, 2f));
            // One frame lets the crawler start before its touch on player 0 deals damage (health
            // 80 afterwards); the gorilla 17 units away then turns on the crawler within a second.
            Frame.Step(0.05f);
            crawler.OnCollideWithPlayer(Host.Player(0).playerCollider);
            Assert.Equal(80, Host.Player(0).health);
            Assert.True(Host.RunUntil(() => Host.State(g) == State.EnemyAggro, 1f));
        }

        [Fact]
        public void DropsABananaWorth18EveryThirtySecondsFourTimes()
        {
            Host.Open();
            Host.MovePlayers(new Vector3(0f, 0f, 500f));
            GorillaAI g = Host.Spawn(Vector3.zero);
            // With the spawn step, 29.95 s have passed and there is still no item; after 0.2 s
            // more there is exactly one.
            Frame.Run(29.9f);
            Assert.Empty(Object.FindObjectsOfType<GrabbableObject>());
            Frame.Run(0.2f);
            GrabbableObject banana = Assert.Single(Object.FindObjectsOfType<GrabbableObject>());
            Assert.Equal(18, banana.scrapValue);
            Assert.Equal("Banana", banana.itemProperties.itemName);
            // A non-zero NetworkObjectId shows the banana was spawned on the network and not only
            // instantiated.
            Assert.NotEqual(0ul, banana.NetworkObjectId);
            Assert.True(DistanceTo(banana, g.transform.position) < 0.5f);
            // Total time is now about 155 s, which covers drops at 30, 60, 90, 120 and 150 s;
            // finding exactly four shows drops stop after the fourth.
            Frame.Run(125f);
            Assert.Equal(4, Object.FindObjectsOfType<GrabbableObject>().Length);
        }

        [Fact]
        public void ABananaRecruitsItAndNoBananaIsRefused()
        {
            Host.Open();
            PlayerControllerB p = Host.Player(0);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -5f));
            // A hit of 3 leaves HP at 7, so the later check for 10 shows recruiting restores full
            // HP.
            g.HitEnemy(3);

            // Player 1 holds nothing, so the attempt prints the refusal and the gorilla stays
            // hostile.
            Assert.Contains("I don't see no banana. No friend.", Host.Capture(() => g.RecruitGorillaAction(Host.Player(1))));
            Assert.False(g.isFriendly);

            // Player 0 now holds a spawned banana in slot 0 and in hand.
            GrabbableObject banana = Host.GiveBanana(p);
            g.StartInteractionBaseEvent();
            // The taming sound starts a frame after the interaction begins and stops as soon as it
            // is cancelled.
            Frame.Step(0.05f);
            Assert.True(g.GorillaTamingSound.isPlaying);
            g.StopInteractionBaseEvent();
            Assert.False(g.GorillaTamingSound.isPlaying);

            Assert.Contains("[HUD tip] Friend.", Host.Capture(() => g.RecruitGorillaAction(p)));
            Assert.True(g.isFriendly);
            Assert.Same(p, g.owner);
            Assert.Equal(10, g.enemyHP);
            // Recruiting empties the banana's slot and then destroys the banana within 1.1 s.
            Assert.Null(p.ItemSlots[0]);
            Frame.Run(1.1f);
            // This uses UnityEngine.Object equality, which reports a destroyed object as null.
            Assert.True(banana == null);
        }

        [Fact]
        public void TheOwnerTogglesStayAndFollowAndOthersAreTurnedAway()
        {
            Host.Open();
            PlayerControllerB owner = Host.Player(0);
            GorillaAI g = Host.Friend(owner, new Vector3(0f, 0f, -5f));
            // The hover tip shows the action for the current mode, the HP and the pointing hint.
            Assert.Equal("Instruct to Stay [E]\nHP 10/10\n point somewhere to order movement / attacks", g.GorillaInteractionTrigger.hoverTip);

            // The owner's interaction toggles stayMode; staying holds the gorilla in Command, and
            // following puts it back in Guard.
            g.RecruitGorillaAction(owner);
            Assert.True(g.stayMode);
            Assert.StartsWith("Instruct to Follow [E]", g.GorillaInteractionTrigger.hoverTip);
            Assert.Equal(State.Command, Host.State(g));

            // Any other player gets Not yours. and the mode is left unchanged.
            Assert.Contains("Not yours.", Host.Capture(() => g.RecruitGorillaAction(Host.Player(1))));
            Assert.True(g.stayMode);

            g.RecruitGorillaAction(owner);
            Assert.False(g.stayMode);
            Assert.Equal(State.Guard, Host.State(g));
        }

        [Fact]
        public void AFollowerGuardsItsOwnerHealsAndFollowsThroughAnEntrance()
        {
            Host.Open();
            PlayerControllerB owner = Host.Player(0);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -5f));
            // Each pair shares entranceId 1: the outside door 20 units away and the inside door at
            // z 300, which lands its users there.
            Host.Door(new Vector3(20f, 0f, 0f), true, 1);
            Host.Door(new Vector3(0f, 0f, 300f), false, 1);
            Host.Recruit(g, owner);
            // A hit while friendly lowers HP to 9 but keeps the gorilla guarding; 15 s later HP is
            // back to 10.
            g.HitEnemy(1);
            Frame.Run(1f);
            Assert.Equal(State.Guard, Host.State(g));
            Assert.Equal(9, g.enemyHP);
            Frame.Run(15f);
            Assert.Equal(10, g.enemyHP);
            Assert.True(DistanceTo(g, owner.transform.position) < 12f);

            // The owner is moved inside; the gorilla must go through the entrance within 20 s and
            // end within 12 units of the owner.
            owner.transform.position = new Vector3(0f, 0f, 305f);
            owner.isInsideFactory = true;
            Assert.True(Host.RunUntil(() => !g.isOutside, 20f));
            Frame.Run(8f);
            Assert.True(DistanceTo(g, owner.transform.position) < 12f);
        }

        [Fact]
        public void PointingSendsTheOwnersGorillaToTheSpotOrAtAnEnemy()
        {
            Host.Open();
            PlayerControllerB owner = Host.Player(0);
            GorillaAI g = Host.Friend(owner, new Vector3(0f, 0f, -5f));
            // The camera is pitched 5 degrees down.
            owner.gameplayCamera.transform.localRotation = Quaternion.Euler(5f, 0f, 0f);
            // 1.6 / tan 5 degrees is about 18.29: the horizontal run over which a line sloping 5
            // degrees downward falls 1.6 units.
            var spot = new Vector3(0f, 0f, 1.6f / (float)System.Math.Tan(5.0 * System.Math.PI / 180.0));

            // Emote 2 is the pointing emote; it sends the owner's gorilla to the spot in Command.
            Assert.Contains("[HUD tip] Gorilla Friend: Heading to location", Host.Capture(() => owner.PerformEmote(2)));
            Assert.Equal(State.Command, Host.State(g));
            Assert.True(Host.RunUntil(() => DistanceTo(g, spot) < 1.5f, 8f));
            // After arriving within 1.5 units it stays in Command for at least 7 s, then returns
            // to Guard within 2 s.
            Frame.Run(7f);
            Assert.Equal(State.Command, Host.State(g));
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Guard, 2f));

            Host.SpawnCrawler(spot);
            Frame.Step(0.05f);
            // Pointing where an enemy stands orders an attack instead of a move.
            Assert.Contains("ATTACK! FRIEND SHOWED ENEMY!", Host.Capture(() => owner.PerformEmote(2)));
            Assert.Equal(State.EnemyAggro, Host.State(g));
        }

        [Fact]
        public void RoamingAloneItClimbsATreeAndDropsNearIt()
        {
            Host.Open();
            Host.MovePlayers(new Vector3(0f, 0f, 500f));
            Vector3[] trees = { new Vector3(8f, 0f, 0f), new Vector3(14f, 0f, 0f) };
            // Two Tree-tagged objects at x 8 and x 14, with the players far away.
            foreach (Vector3 at in trees) new GameObject("Tree") { tag = "Tree" }.transform.position = at;
            GorillaAI g = Host.Spawn(Vector3.zero);

            // Climbing lifts the gorilla to y 5.9 or higher within 90 s.
            Assert.True(Host.RunUntil(() => g.transform.position.y >= 5.9f, 90f));
            // It then comes back to exactly y 0 with its NavMesh agent enabled again, within 6
            // units of one of the trees.
            Assert.True(Host.RunUntil(() => g.transform.position.y == 0f && g.agent.enabled, 10f));
            Assert.True(trees.Min(t => DistanceTo(g, t)) < 6f);
            Assert.Equal(State.Patrol, Host.State(g));
        }

        [Fact]
        public void APatrollingGorillaNearAnEntranceGoesThrough()
        {
            Host.Open();
            Host.MovePlayers(new Vector3(500f, 0f, 500f));
            // Doors paired by entranceId 2: the outside one 4 units away, the inside one at z 300.
            Host.Door(new Vector3(4f, 0f, 0f), true, 2);
            Host.Door(new Vector3(0f, 0f, 300f), false, 2);
            GorillaAI g = Host.Spawn(Vector3.zero);

            Assert.True(Host.RunUntil(() => !g.isOutside, 30f));
            // Going through lands it within a unit of the inside door's entrance point.
            Assert.True(DistanceTo(g, new Vector3(0f, 0f, 300f)) < 1f);
        }

        [Fact]
        public void EachTickWithoutAStateSoundPlaysOneOfTheStatesSounds()
        {
            Host.Open();
            Host.MovePlayers(new Vector3(0f, 0f, 500f));
            GorillaAI g = Host.Spawn(Vector3.zero);
            // Right after spawning, exactly one passive sound is playing.
            Assert.Single(g.GorillaPassiveSounds, s => s.isPlaying);
            Frame.Run(2f);
            Assert.Single(g.GorillaPassiveSounds, s => s.isPlaying);
            // Two seconds on it is still exactly one passive sound, with no stressed or angry
            // sound.
            Assert.DoesNotContain(g.GorillaStressedSounds.Concat(g.GorillaAngrySounds), s => s.isPlaying);

            Host.MovePlayers(new Vector3(0f, 0f, 10f));
            g.anger = 100f;
            // Once it is chasing, an angry sound must start within half a second.
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Aggro, 0.5f));
            Assert.True(Host.RunUntil(() => g.GorillaAngrySounds.Any(s => s.isPlaying), 0.5f));
        }
    }
}
