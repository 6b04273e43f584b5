/*
 * Holds the mod's gameplay triggers: ward checks, location messages and tombstone watching. When a
 * ward is enabled, its placement is checked against the bowls, boss stones and dungeons in
 * ObjectTracking. A ward too close to one is struck with harmless lightning and torn down after a
 * short random delay, while Askia explains why. Raven spawn checks call CheckLocationTriggers to
 * queue location texts. Interacting with another player's tombstone warns the local player and
 * starts the graverobbing snapshot.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    public static class Triggers
    {
        /// <summary>
        /// Returns true to keep the ward and false to destroy it. A ward whose piece was not built
        /// by the local player passes, so only its creator's client can condemn it.
        /// </summary>
        private static bool CheckWardPlacement(PrivateArea ward)
        {
            if (ward.m_piece && !ward.m_piece.IsCreator())
                return true;

            foreach (OfferingBowl o in ObjectTracking.offeringBowls)
            {
                // Each object is tested with a 3 unit margin passed to IsInside. The first hit
                // decides: bowls are checked before boss stones, and boss stones before dungeons.
                if(o != null && ward.IsInside(o.transform.position, 3.0f))
                {
                    Debug.Log("Ward built within range of OfferingBowl!");
                    TyrRaven.Message(Messages.wardBossProximity);
                    return false;
                }
            }

            foreach (BossStone bs in ObjectTracking.bossStones)
            {
                if(bs != null && ward.IsInside(bs.transform.position, 3.0f))
                {
                    Debug.Log("Ward built within range of BossStone!");
                    TyrRaven.Message(Messages.wardBossProximity);
                    return false;
                }
            }

            foreach (DungeonGenerator d in ObjectTracking.dungeons)
            {
                if(d != null && ward.IsInside(d.transform.position, 3.0f))
                {
                    Debug.Log($"Ward built within range of Dungeon - checking dungeon type: {d.m_themes} :: {(int)d.m_themes}");
                    // Crypt themes are tested before Cave. A dungeon near the ward that has
                    // neither kind of theme does not block it.
                    if( d.m_themes.HasFlag(Room.Theme.Crypt) ||
                        d.m_themes.HasFlag(Room.Theme.ForestCrypt) ||
                        d.m_themes.HasFlag(Room.Theme.SunkenCrypt))
                    {
                        TyrRaven.Message(Messages.wardCryptProximity);
                        return false;
                    }
                    if( d.m_themes.HasFlag(Room.Theme.Cave))
                    {
                        TyrRaven.Message(Messages.wardCaveProximity);
                        return false;
                    }
                }
            }

            return true;
        }

        private static void DestroyPiece(Piece piece)
        {
            piece.DropResources();
            // The placement effect doubles as the teardown visual. DropResources is called before
            // the object is removed from the network scene.
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, piece.gameObject.transform, 1f, -1);
            ZNetScene.instance.Destroy(piece.gameObject);
        }

        // Coroutine to defer ward destruction
        private static IEnumerator AnnihilateWard(PrivateArea ward)
        {
            // Strike the ward with harmless lightning, then destroy it
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.4f, 0.9f));
            // Damage on every Aoe in the spawned object is scaled to zero, so the strike is only
            // visual.
            var zaps = GameObject.Instantiate(lightningPrefab, ward.transform.position, ward.transform.rotation).GetComponentsInChildren<Aoe>();
            foreach(var z in zaps)
                z.m_damage.Modify(0);
            DestroyPiece(ward.m_piece);
        }

        /// <summary>
        /// Both are looked up lazily on the first ward enable call.
        /// </summary>
        public static Incinerator? incineratorPrefab;
        public static GameObject? lightningPrefab;

        [HarmonyPatch(typeof(PrivateArea), "SetEnabled")]
        private static class PrivateArea_SetEnabled_Patch
        {
            private static void Postfix(PrivateArea __instance, bool enabled)
            {
                if(incineratorPrefab == null)
                {
                    // The lightning comes from the incinerator's lightning AOE object; if that is
                    // missing, the vfx_lever prefab is used instead.
                    incineratorPrefab = ZNetScene.instance.GetPrefab("incinerator")?.GetComponent<Incinerator>();
                    lightningPrefab = incineratorPrefab.m_lightingAOEs;
                }

                if(lightningPrefab == null)
                    lightningPrefab = ZNetScene.instance.GetPrefab("vfx_lever");

                // Prefabs are fetched even on disable calls, but the placement checks run only
                // when a ward is switched on.
                if (enabled == false)
                    return;
               
                // A ward whose creator is in god mode is flagged GodBuilt on its ZDO. That synced
                // flag exempts the ward from checks on every later enable.
                if(Player.GetPlayer(__instance.m_piece.GetCreator())?.m_godMode == true)
                {
                    __instance.m_nview.GetZDO().Set("GodBuilt", true);
                    return;
                }

                if(__instance.m_nview.GetZDO().GetBool("GodBuilt", false))
                {
                    Debug.Log("Activated ward was GodBuilt - ignoring checks");
                    return;
                }

                Debug.Log("Checking ward placement is valid..");
                if (CheckWardPlacement(__instance) == false)
                {                    
                    // Destruction runs as a coroutine on the ward itself, so it happens 0.4 to 0.9
                    // seconds later.
                    __instance.StartCoroutine(AnnihilateWard(__instance));
                }
            }
        }

        /// <summary>
        /// A sphere, given by center and radius, tied to one raven text.
        /// </summary>
        public class LocationBasedMessage
        {
            public Vector3 location;
            public float radius;
            public TyrRaven.TutorialText text;

            public LocationBasedMessage(Vector3 loc, float r, TyrRaven.TutorialText txt)
            {
                this.location = loc;
                this.radius = r;
                this.text = txt;
            }
        }

        // This trigger checks if any raven messages should trigger based on location. Called from the raven's spawn check
        public static void CheckLocationTriggers()
        {
            // Runs on every raven spawn check. Each matching message is offered again, and
            // TyrRaven's key check keeps a keyed text from being queued twice.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            foreach (LocationBasedMessage msg in Messages.locationBasedMessages)
            {
                if (Vector3.Distance(msg.location, player.transform.position) < msg.radius)
                {
                    TyrRaven.Message(msg.text);
                }
            }
        }

        [HarmonyPatch(typeof(TombStone), "Interact")]
        private static class TombStone_Interact_Patch
        {
            private static void Postfix(TombStone __instance, Humanoid character)    
            {
                // Only a client with a local player acts. A tombstone whose IsOwner is false is
                // snapshotted for graverobbing and triggers the warning.
                if (!Player.m_localPlayer)
                {
                    return;
                }

                // Unowned Gravestone
                if (!__instance.IsOwner())
                {
                    Graverobbing.TombstoneInteract(Player.m_localPlayer, __instance);
                    TyrRaven.Message(Messages.nonOwnedTombstone);                    
                }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        public static class CharacterDrop_OnDeath_Patch
        {
            public static void Postfix(CharacterDrop __instance)
            {
                var localPlayer = Player.m_localPlayer;
                if (!localPlayer)
                {
                    return;
                }
            }
        }
    }
}
