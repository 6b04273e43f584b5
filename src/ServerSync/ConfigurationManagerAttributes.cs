/*
 * Holds a ReadOnly flag, false by default, that is read by reflection rather than direct calls.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ServerSync;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    internal class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
