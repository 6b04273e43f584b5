/*
 * After damage lands on a non-player character, this turns off all of its loot drops when the hit
 * has left it at zero health but not yet dead. This happens only when it died burning with no
 * attacker, or died to an untamed non-player attacker.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro {
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public class Character_RPC_Damage_Patch {
        public static void Postfix(Character __instance, HitData hit) {
            if (!__instance.IsPlayer() && __instance.GetHealth() <= 0f && !__instance.IsDead()) {
                Character attacker = hit.GetAttacker();
                // A null attacker alone is not enough, so a creature killed by other attacker-less
                // damage still drops its loot.
                bool fireDeath = attacker == null && __instance.GetSEMan().HaveStatusEffect("SE_Burning");
                bool wildDeath = attacker != null && !attacker.IsPlayer() && !attacker.IsTamed();
                if (fireDeath || wildDeath) {
                    foreach (CharacterDrop characterDrop in __instance.gameObject.GetComponentsInChildren<CharacterDrop>()) {
                        characterDrop.SetDropsEnabled(false);
                    }
                }
            }
        }
    }
}
