/*
 * Declares a Harmony patch class for Ragdoll.Setup that contains no prefix or postfix methods.
 */
using HarmonyLib;

namespace ZalveTro {
    [HarmonyPatch(typeof(Ragdoll), "Setup")]
    public class Ragdoll_SaveLootList_Patch {

    }
}
