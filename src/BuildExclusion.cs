/*
 * Turns a game object into a no-build zone of the given radius by adding a Location component set
 * only to block construction.
 */
using UnityEngine;

namespace ZalveTro
{
    public class BuildExclusion
    {
        public static void SetupBuildExclusion(GameObject go, float radius)
        {
            // An existing Location is left unchanged, so its radius and flags take priority over
            // the requested ones.
            if (go.GetComponent<Location>() == null)
            {
                // Add location component to block construction nearby
                Location l = go.AddComponent<Location>();
                l.m_exteriorRadius = radius;
                l.m_noBuild = true;
                l.m_clearArea = false;
                l.m_applyRandomDamage = false;
                l.m_hasInterior = false;
            }
        }
    }
}
