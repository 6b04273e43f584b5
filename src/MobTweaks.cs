/*
 * Makes Surtlings tolerate and stop avoiding water, and moves BlobTar into the PlainsMonsters
 * faction, by editing their prefabs in the scene's prefab registry.
 */
using HarmonyLib;
using UnityEngine;

namespace ZalveTro
{
    public class MobTweaks
    {
        public static void ZNS_Init(ZNetScene instance)
        {
            GameObject surtling = ZNetScene.instance.GetPrefab("Surtling");
            surtling.GetComponent<Character>().m_tolerateWater = true;
            surtling.GetComponent<BaseAI>().m_avoidWater = false;
            GameObject blobTar = ZNetScene.instance.GetPrefab("BlobTar");
            blobTar.GetComponent<Character>().m_faction = Character.Faction.PlainsMonsters;
        }
    }
}
