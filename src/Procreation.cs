/*
 * Replaces the game's Procreation.Procreate with ProcreateReplace through a prefix that always
 * skips the original. Only the owner of a valid, tamed creature acts. A parent that is due gives
 * birth. Otherwise the parent can gain love points toward pregnancy, which needs room under
 * m_maxCreatures and enough ready partners nearby. SS_GetNrOfInstancesXZ does the population
 * count.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro {
    public static class ProcreationReplacements {
        /// <summary>
        /// Counts objects by their "(Clone)" name. Creatures with a BaseAI use horizontal distance;
        /// other objects tagged spawned use full 3D distance and a prefix match. A maxRange of zero
        /// or less means no limit. For example, a creature 10 away across the ground and 30 below
        /// counts within a range of 20, even though its 3D distance is about 31.6.
        /// </summary>
        public static int SS_GetNrOfInstancesXZ(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false) {
            string cloneName = prefab.name + "(Clone)";
            if (prefab.GetComponent<BaseAI>() != null) {
                int count = 0;
                foreach (BaseAI baseAI in BaseAI.Instances) {
                    if (baseAI.gameObject.name == cloneName && (maxRange <= 0.0 || Utils.DistanceXZ(center, baseAI.transform.position) <= maxRange)) {
                        if (eventCreaturesOnly) {
                            MonsterAI monsterAI = baseAI as MonsterAI;
                            // Only MonsterAI can be excluded here; any other BaseAI counts even
                            // when eventCreaturesOnly is set.
                            if (monsterAI && !monsterAI.IsEventCreature()) {
                                continue;
                            }
                        }
                        if (procreationOnly) {
                            Procreation procreation = baseAI.GetComponent<Procreation>();
                            // Creatures with no Procreation component still count when
                            // procreationOnly is set.
                            if (procreation && !procreation.ReadyForProcreation()) {
                                continue;
                            }
                        }
                        ++count;
                    }
                }
                return count;
            }
            GameObject[] gameObjectsWithTag = GameObject.FindGameObjectsWithTag("spawned");
            int taggedCount = 0;
            foreach (GameObject spawned in gameObjectsWithTag) {
                if (spawned.name.StartsWith(cloneName) && (maxRange <= 0.0 || Vector3.Distance(center, spawned.transform.position) <= maxRange)) {
                    ++taggedCount;
                }
            }
            return taggedCount;
        }

        public static void ProcreateReplace(Procreation __instance) {
            // Limiting this to the owner means only one client runs it for each creature. Untamed
            // creatures never breed here.
            if (!__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || !__instance.m_character.IsTamed()) {
                return;
            }
            // The prefabs are looked up once and cached on the component for later calls.
            if (__instance.m_offspringPrefab == null) {
                string prefabName = Utils.GetPrefabName(__instance.m_offspring);
                __instance.m_offspringPrefab = ZNetScene.instance.GetPrefab(prefabName);
                __instance.m_myPrefab = ZNetScene.instance.GetPrefab(__instance.m_nview.GetZDO().GetPrefab());
            }
            if (__instance.IsPregnant()) {
                if (__instance.IsDue()) {
                    __instance.ResetPregnancy();
                    // The offspring appears m_spawnOffset behind the parent and faces away from
                    // it.
                    GameObject offspring = Object.Instantiate(__instance.m_offspringPrefab, __instance.transform.position - __instance.transform.forward * __instance.m_spawnOffset, Quaternion.LookRotation(-__instance.transform.forward, Vector3.up));
                    Character character = offspring.GetComponent<Character>();
                    if (character) {
                        character.SetTamed(__instance.m_character.IsTamed());
                        // The offspring takes the higher of the minimum and the parent's level.
                        // For example, a minimum of 1 and a parent at level 3 gives 3.
                        character.SetLevel(Mathf.Max(__instance.m_minOffspringLevel, __instance.m_character.GetLevel()));
                    }
                    __instance.m_birthEffects.Create(offspring.transform.position, Quaternion.identity);
                }
            } else {
                // Continues only when the roll is above m_pregnancyChance. With 0.5, a roll of 0.3
                // returns and a roll of 0.7 goes on. Alerted or hungry parents never gain points.
                if (Random.value <= __instance.m_pregnancyChance || __instance.m_baseAI.IsAlerted() || __instance.m_tameable.IsHungry()) {
                    return;
                }
                int parentCount = SS_GetNrOfInstancesXZ(__instance.m_myPrefab, __instance.transform.position, __instance.m_totalCheckRange);
                int offspringCount = SS_GetNrOfInstancesXZ(__instance.m_offspringPrefab, __instance.transform.position, __instance.m_totalCheckRange);
                // Both limits must hold. For example, with m_maxCreatures 4, two parents plus two
                // offspring make 4, which is not below the limit, so no points are added.
                if (parentCount + offspringCount < __instance.m_maxCreatures && SpawnSystem.GetNrOfInstances(__instance.m_myPrefab, __instance.transform.position, __instance.m_partnerCheckRange, eventCreaturesOnly: false, procreationOnly: true) >= 2) {
                    __instance.m_loveEffects.Create(__instance.transform.position, __instance.transform.rotation);
                    // The love points are kept in the creature's ZDO rather than in a field, and
                    // go back to zero when pregnancy starts.
                    int lovePoints = __instance.m_nview.GetZDO().GetInt("lovePoints");
                    ++lovePoints;
                    __instance.m_nview.GetZDO().Set("lovePoints", lovePoints);
                    if (lovePoints >= __instance.m_requiredLovePoints) {
                        __instance.m_nview.GetZDO().Set("lovePoints", 0);
                        __instance.MakePregnant();
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    public class ProcreationPatch {
        public static bool Prefix(Procreation __instance) {
            ProcreationReplacements.ProcreateReplace(__instance);
            // Returning false means the game's own Procreate never runs.
            return false;
        }
    }
}
