// Stand-in for the MMHOOK On.* hook events: each keeps the hooks added to it.
using UnityEngine;

namespace On
{
    public static class RoundManager
    {
        public delegate void orig_SpawnScrapInLevel(global::RoundManager self);

        public delegate void hook_SpawnScrapInLevel(orig_SpawnScrapInLevel orig, global::RoundManager self);

        public delegate void orig_DespawnPropsAtEndOfRound(global::RoundManager self, bool despawnAllItems);

        public delegate void hook_DespawnPropsAtEndOfRound(orig_DespawnPropsAtEndOfRound orig, global::RoundManager self, bool despawnAllItems);

        /// <summary>
        /// Adding a hook only stores it and nothing calls it; MMHOOK detours the game method so
        /// each call runs the hook.
        /// </summary>
        public static event hook_SpawnScrapInLevel SpawnScrapInLevel;

        public static event hook_DespawnPropsAtEndOfRound DespawnPropsAtEndOfRound;
    }
}

namespace On.GameNetcodeStuff
{
    public static class PlayerControllerB
    {
        public delegate void orig_DamagePlayer(global::GameNetcodeStuff.PlayerControllerB self, int damageNumber, bool hasDamageSFX, bool callRPC, CauseOfDeath causeOfDeath, int deathAnimation, bool fallDamage, Vector3 force);

        public delegate void hook_DamagePlayer(orig_DamagePlayer orig, global::GameNetcodeStuff.PlayerControllerB self, int damageNumber, bool hasDamageSFX, bool callRPC, CauseOfDeath causeOfDeath, int deathAnimation, bool fallDamage, Vector3 force);

        public static event hook_DamagePlayer DamagePlayer;
    }
}
