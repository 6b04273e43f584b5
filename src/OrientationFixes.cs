/*
 * Makes stations, fires, beds, cooking stations and beehives stop working while they are tilted
 * too far from upright. Each Harmony patch calls checkTransform and then overrides the method's
 * result or skips the original. General objects may lean up to 45 degrees; crafting stations,
 * their extensions and beds may lean up to 30.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ZalveTro {
    public static class OrientationFixes {
        private const float maxAngleRadsGeneral = 45.0f * Mathf.Deg2Rad;
        private const float maxAngleRadsCrafting = 30.0f * Mathf.Deg2Rad;
        private const float maxAngleRadsBed = 30.0f * Mathf.Deg2Rad;

        /// <summary>
        /// For a unit up vector, up.y is the cosine of its angle from world up, so Acos gives the
        /// tilt in radians. For example, a 40 degree lean gives up.y of about 0.766, which is 0.698
        /// rad: that passes the 0.785 general limit but fails the 0.524 crafting limit.
        /// </summary>
        private static bool checkTransform(Transform t, float thresholdRads) {
            return Mathf.Acos(t.up.y) < thresholdRads;
        }

        [HarmonyPatch(typeof(Smelter), "UpdateSmoke")]
        public class Smelter_Patch {
            public static void Postfix(Smelter __instance) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsGeneral)) {
                    // Runs after the original UpdateSmoke, so a tilted smelter always ends the
                    // call marked as blocked, whatever the original decided.
                    __instance.m_blockedSmoke = true;
                }
            }
        }
        [HarmonyPatch(typeof(Fireplace), "IsBurning")]
        public class Fireplace_Patch {
            public static void Postfix(Fireplace __instance, ref bool __result) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsGeneral)) {
                    // Only ever turns a true into false; an upright fireplace keeps the original
                    // answer.
                    __result = false;
                }
            }
        }
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        public class CookingStation_Patch {
            public static bool Prefix(CookingStation __instance) {
                // Returning false skips the original UpdateCooking, so a station without a valid
                // network view is left untouched.
                if (!__instance.m_nview.IsValid()) {
                    return false;
                }
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsGeneral)) {
                    // Shows the station as not cooking before skipping the original, so a station
                    // tipped mid-cook stops showing as cooking.
                    __instance.UpdateVisual(false);
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Bed), "CheckExposure")]
        public class Bed_ExposurePatch {
            public static void Postfix(Bed __instance, Player human, ref bool __result) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsBed)) {
                    // The message is shown on every check that fails, not only the first one.
                    human.Message(MessageHud.MessageType.Center, "Bed is not at a suitable orientation");
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(Bed), "IsCurrent")]
        public class Bed_CurrentPatch {
            public static void Postfix(Bed __instance, ref bool __result) {
                // A tilted bed never counts as current, even if it was set before it was tilted.
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsBed)) {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "CheckUsable")]
        public class CraftingStation_CheckUsablePatch {
            public static void Postfix(CraftingStation __instance, Player player, bool showMessage, ref bool __result) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsCrafting)) {
                    // The message follows the caller's showMessage flag, but the usable result is
                    // forced to false either way.
                    if (showMessage) {
                        player.Message(MessageHud.MessageType.Center, "Crafting station is not at a suitable orientation");
                    }
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
        public class CraftingStation_BuildStationInRangePatch {
            /// <summary>
            /// Returns false, so the original never runs and this loop alone decides the result.
            /// </summary>
            public static bool Prefix(string name, Vector3 point, ref CraftingStation __result) {
                __result = null;
                foreach (CraftingStation craftingStation in CraftingStation.m_allStations) {
                    if (craftingStation.m_name == name) {
                        float range = craftingStation.GetStationBuildRange();
                        // Copies the station's height into the point, so the distance is measured
                        // only across the ground. For example, a point 5 above a station with
                        // range 10 still counts as in range.
                        point.y = craftingStation.transform.position.y;
                        // also check station angle
                        if (Vector3.Distance(craftingStation.transform.position, point) < range && checkTransform(craftingStation.transform, maxAngleRadsCrafting)) {
                            // The loop does not stop at a match, so when several stations qualify,
                            // the last one in m_allStations is returned.
                            __result = craftingStation;
                        }
                    }
                }

                return false;
            }
        }

        [HarmonyPatch(typeof(StationExtension), "FindExtensions")]
        public class StationExtension_FindExtensionsPatch {
            public static void Postfix(CraftingStation station, List<StationExtension> extensions) {
                // Edits the list the caller passed in, so a tilted extension no longer counts for
                // that station.
                extensions.RemoveAll((StationExtension e) => !checkTransform(e.gameObject.transform, maxAngleRadsCrafting));
            }
        }

        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        public class Beehive_UpdatePatch {
            public static bool Prefix(Beehive __instance) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsGeneral)) {
                    // Skips the original UpdateBees entirely while the hive is tilted.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Beehive), "Interact")]
        public class Beehive_InteractPatch {
            public static bool Prefix(Beehive __instance, Humanoid character) {
                if (!checkTransform(__instance.gameObject.transform, maxAngleRadsGeneral)) {
                    character.Message(MessageHud.MessageType.Center, "The bees are disoriented");
                    // Returning false cancels the original Interact, so a tilted hive cannot be
                    // used.
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        public class Beehive_ExtractPatch {
            /// <summary>
            /// Replaces the original extraction completely, because it always returns false.
            /// </summary>
            public static bool Prefix(Beehive __instance) {
                int honeyLevel = __instance.GetHoneyLevel();
                // The drop point is 2.4 units below the spawn point along the hive's own up axis,
                // so a tilted hive drops honey on its tilted side.
                Vector3 position = __instance.m_spawnPoint.position - __instance.gameObject.transform.up * 2.4f;
                // At honey level zero nothing spawns and the level is not reset.
                if (honeyLevel > 0) {
                    __instance.m_spawnEffect.Create(position, Quaternion.identity, null, 1f, -1);
                    for (int i = 0; i < honeyLevel; i++) {
                        Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                        // Each drop gets a random horizontal offset within 0.5 and sits 0.25 lower
                        // than the one before. For level 3, the drops sit at 0, -0.25 and -0.5.
                        Vector3 dropPosition = position + new Vector3(offset.x, -0.25f * i, offset.y);
                        ItemDrop honey = UnityEngine.Object.Instantiate(__instance.m_honeyItem, dropPosition, Quaternion.identity);
                        if (honey) {
                            // Each drop's stack is the game's scaled value for a stack of one, so
                            // the total follows the game's drop scaling.
                            honey.SetStack(Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, 1));
                        }
                    }
                    __instance.ResetLevel();
                }
                return false;
            }
        }
    }
}
