// Stand-in for the game's player, GameNetcodeStuff.PlayerControllerB: health, damage and death, emotes, held items.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown,
    Mauling
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isCrouching;
        public bool isInsideFactory;
        public bool activatingItem;
        public float fallValue;
        public float fallValueUncapped;
        public float timeSinceStartingEmote;
        public Collider playerCollider;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];

        private void Update()
        {
            timeSinceStartingEmote += Time.deltaTime;
        }

        // lowers health and kills the player at 0; not inlined, so Harmony can patch it
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Debug.Log(playerUsername + " took " + damageNumber + " damage, health " + health);
            if (health > 0) return;
            health = 0;
            isPlayerDead = true;
        }

        // a living player starts the emote; not inlined, so Harmony can patch it
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(int emoteID)
        {
            if (isPlayerDead) return;
            timeSinceStartingEmote = 0f;
        }

        // the stand-in player has no special trigger animations to cancel
        public void CancelSpecialTriggerAnimations()
        {
        }
    }
}
