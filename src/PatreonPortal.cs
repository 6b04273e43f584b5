/*
 * A trigger component that acts the first time the local player enters the portal prefab's trigger
 * collider. It tints the player's skin, adds a marker key to the player's uniques so it happens
 * only once, spawns an effect and shows a centre message. SetupAssets must run once ZNetScene
 * exists. It attaches the component to the prefab itself, so objects spawned from that prefab
 * afterwards carry it.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalveTro {
    public class PatreonPortal : MonoBehaviour {
        public static string patreonPortalPrefabName = "PatreonPortal";
        public static string patreonActivateFXName = "vfx_GodExplosion";
        /// <summary>
        /// This gives (0, 6, 6), which is passed unchanged to SetSkinColor.
        /// </summary>
        public static Vector3 patreonSkin = new Vector3(0.0f, 1.0f, 1.0f) * 6f; //bright blue
        public static string patreonKey = "symetix_patreon_skin";
        public static string patreonMessage = "A powerful energy causes your skin to shift and tingle";

        public static GameObject patreonPortalPrefab;
        public static GameObject patreonFXPrefab;

        public static void SetupAssets() {
            patreonPortalPrefab = ZNetScene.instance.GetPrefab(patreonPortalPrefabName);
            patreonFXPrefab = ZNetScene.instance.GetPrefab(patreonActivateFXName);

            // Transform.Find without a path looks only at direct children named trigger.
            Transform portal = patreonPortalPrefab.transform.Find("trigger");
            if (portal != null) {
                portal.gameObject.AddComponent<PatreonPortal>();
            }
            else {
                Debug.Log("Failed to add PatreonPortal component to object " + patreonPortalPrefab.name);
            }
        }

        private static void SetPatreon(Player p) {
            // The marker key lives in the player's uniques set, which is what HasPatreonSkin
            // checks.
            p.m_uniques.Add(PatreonPortal.patreonKey);
        }

        private static bool HasPatreonSkin(Player p) {
            return p.m_uniques.Contains(PatreonPortal.patreonKey);
        }

        public void Awake() {
        }

        private void OnTriggerEnter(Collider collider) {
            Player player = collider.GetComponent<Player>();
            // Only the client whose own player entered acts, so other clients watching never
            // change that player's skin or marker.
            if (player != null && Player.m_localPlayer == player && !HasPatreonSkin(player)) {
                player.SetSkinColor(patreonSkin);
                SetPatreon(player);
                Instantiate( patreonFXPrefab, player.transform.position, player.transform.rotation );
                player.Message(MessageHud.MessageType.Center, patreonMessage);
            }
        }
    }
}
