/*
 * Unit tests drive a GorillaAI through a test host that creates players, walls and doors, spawns
 * the gorilla and advances frames, then check its rules one by one. The rules covered are anger
 * from a player's distance, gaze and crouching; which noises count and how a wall weakens them;
 * when grapple damage lands; which door it exits by; refusing orders from non-owners; a friend
 * turning hostile when hit; and when a chase ends. Every test calls Host.Open before building its
 * scene.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Gorilla.src;
using UnityEngine;
using Xunit;
using State = Gorilla.src.GorillaAI.State;

namespace Gorilla.Tests
{
    public class RuleTests
    {
        [Fact]
        public void AngerGrowsWithClosenessAndGazeLessCrouchingAndNotAtMultiplierZero()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(Vector3.zero);
            PlayerControllerB p = Host.Player(0);
            // Resets anger to zero before each call, so the result is the gain from one
            // AddAngerFromDist call. The gorilla is at the origin and the player is on +z, so a
            // yaw of 180 turns the player toward it.
            float Gain(float distance, bool looking, bool crouching)
            {
                p.transform.position = new Vector3(0f, 0f, distance);
                p.transform.rotation = Quaternion.Euler(0f, looking ? 180f : 0f, 0f);
                p.isCrouching = crouching;
                g.anger = 0f;
                g.AddAngerFromDist(p);
                return g.anger;
            }

            float looked = Gain(10f, true, false), unlooked = Gain(10f, false, false);
            Assert.True(looked > unlooked && unlooked > 0f);
            Assert.True(Gain(20f, true, false) < looked);
            // Crouching scales the gain to 0.33 of the standing value, compared to four decimal
            // places.
            Assert.Equal(0.33f * unlooked, Gain(10f, false, true), 4);
            // A crouching player at 26 adds nothing even while looking. At 32, looking still adds
            // anger but not looking adds none, so gaze reaches farther than presence alone.
            Assert.Equal(0f, Gain(26f, true, true));
            Assert.True(Gain(32f, true, false) > 0f);
            Assert.Equal(0f, Gain(32f, false, false));
            try
            {
                // angerMultiplier is shared static config, so the finally block sets it back to
                // 0.3 even if the assert fails.
                Plugin.angerMultiplier.Value = 0f;
                Assert.Equal(0f, Gain(5f, true, false));
            }
            finally
            {
                Plugin.angerMultiplier.Value = 0.3f;
            }
        }

        [Fact]
        public void QuietNoisesId7AndNoisesAwayFromPlayersAreIgnoredAndAWallHalvesAnger()
        {
            Host.Open();
            Host.Player(0).transform.position = new Vector3(0f, 0f, 10f);
            // Player 1 is parked far off, so only player 0 at z=10 is near any test noise.
            Host.Player(1).transform.position = new Vector3(0f, 0f, 500f);
            GorillaAI g = Host.Spawn(Vector3.zero);
            float Heard(float z, float loudness, int noiseID = 0)
            {
                g.anger = 0f;
                g.DetectNoise(new Vector3(0f, 0f, z), loudness, 0, noiseID);
                return g.anger;
            }

            // Loudness 0.3 is ignored and 0.4 is heard. Noise ID 7 is ignored even at 0.6. A noise
            // at z=20, 10 units from the nearest player, is ignored too.
            Assert.Equal(0f, Heard(9f, 0.3f));
            Assert.Equal(0f, Heard(9f, 0.6f, 7));
            Assert.Equal(0f, Heard(20f, 0.6f));
            Assert.Equal(9f, Heard(9f, 0.4f), 3);
            // The wall at z=5 stands between the gorilla at the origin and the noise at z=9, which
            // cuts the 9 anger to 4.5.
            Host.Wall(new Vector3(0f, 0.5f, 5f), new Vector3(20f, 3f, 0.2f));
            Assert.Equal(4.5f, Heard(9f, 0.4f), 3);
            // Anger from noise alone leaves the gorilla in Patrol.
            Assert.Equal(State.Patrol, Host.State(g));
        }

        [Theory]
        [InlineData(1, "GORILLA THROW", 1.4f)]
        [InlineData(2, "GORILLABEATDOWN", 1.85f)]
        public void GrappleDamageLandsOnItsTicks(int seed, string animation, float secondHit)
        {
            Host.Open();
            PlayerControllerB p = Host.Player(0);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -1.5f));
            g.anger = 100f;
            Frame.Run(1.5f);
            // The seed decides the grapple: seed 1 plays the throw and seed 2 the beatdown.
            UnityEngine.Random.InitState(seed);
            g.OnCollideWithPlayer(p.playerCollider);
            Assert.True(g.animator.GetCurrentAnimatorStateInfo(0).IsName(animation));
            var hits = new List<(int frame, int health)>();
            for (int frame = 1, health = p.health; frame <= 50; frame++)
            {
                Frame.Step(0.05f);
                if (p.health != health) hits.Add((frame, health = p.health));
            }
            // The first hit lands at frame 13 (0.65 s) and leaves 85 health. The second lands at
            // secondHit/0.05, which is frame 28 for the throw and 37 for the beatdown, and leaves
            // 60.
            Assert.Equal(new[] { (13, 85), ((int)System.Math.Round(secondHit / 0.05f), 60) }, hits);
        }

        [Fact]
        public void TransitPrefersTheDoorWithTheSameIdThenTheNearest()
        {
            // With id 2 it exits at the matching door at z=300, even though z=100 is nearer. Id 3
            // has no match, so it takes the nearest door, at z=100.
            foreach ((int id, float landZ) in new[] { (2, 300f), (3, 100f) })
            {
                Host.Open();
                Host.MovePlayers(new Vector3(500f, 0f, 500f));
                Host.Door(new Vector3(4f, 0f, 0f), true, id);
                Host.Door(new Vector3(0f, 0f, 100f), false, 5);
                Host.Door(new Vector3(0f, 0f, 300f), false, 2);
                GorillaAI g = Host.Spawn(Vector3.zero);
                Assert.True(Host.RunUntil(() => !g.isOutside, 30f));
                Assert.Equal(new Vector3(0f, 0f, landZ), g.transform.position);
            }
        }

        [Fact]
        public void OrdersFromAnotherPlayerThanTheOwnerAreRefused()
        {
            Host.Open();
            PlayerControllerB owner = Host.Player(0), other = Host.Player(1);
            GorillaAI g = Host.Friend(owner, new Vector3(0f, 0f, -5f));

            // The non-owner's id changes nothing: stayMode stays false and the state stays Guard.
            g.ToggleStayServerRpc(other.NetworkObjectId);
            Assert.False(g.stayMode);
            g.PointCommandServerRpc(other.NetworkObjectId, new Vector3(0f, 0f, 20f), false, 0);
            Assert.Equal(State.Guard, Host.State(g));

            g.ToggleStayServerRpc(owner.NetworkObjectId);
            Assert.True(g.stayMode);
        }

        [Fact]
        public void HitByItsOwnerAFriendTurnsHostileAgain()
        {
            Host.Open();
            PlayerControllerB owner = Host.Player(0);
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -5f));
            Host.Recruit(g, owner);
            g.RecruitGorillaAction(owner);
            Frame.Run(0.5f);

            // The owner's hit clears all ownership state, restores the banana hover tip and sends
            // it into Aggro against that owner.
            g.HitEnemy(1, owner);
            Assert.False(g.isFriendly);
            Assert.Null(g.owner);
            Assert.Equal(GorillaAI.NoOwner, g.ownerNetId);
            Assert.False(g.stayMode);
            Assert.Equal("Offer a banana : [E]", g.GorillaInteractionTrigger.hoverTip);
            Assert.Equal(State.Aggro, Host.State(g));
            Assert.Same(owner, g.targetPlayer);
        }

        [Fact]
        public void AChaseEndsAfterSevenAndAHalfSecondsUnseen()
        {
            Host.Open();
            GorillaAI g = Host.Spawn(new Vector3(0f, 0f, -20f));
            g.anger = 110f;
            Assert.True(Host.RunUntil(() => Host.State(g) == State.Aggro, 0.5f));
            Host.MovePlayers(new Vector3(0f, 0f, 200f));

            float unseen = 0f;
            // Anger is pinned to 100 each step, so only losing sight can end the chase. The loop
            // gives up after 10 s.
            for (; Host.State(g) == State.Aggro && unseen < 10f; unseen += 0.05f)
            {
                g.anger = 100f;
                Frame.Step(0.05f);
            }
            Assert.Equal(State.Patrol, Host.State(g));
            // The chase ends between 7.4 and 8 s unseen, and anger falls to 10.
            Assert.InRange(unseen, 7.4f, 8f);
            Assert.Equal(10f, g.anger);
        }
    }
}
