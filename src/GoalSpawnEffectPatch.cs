/*
 * Patches Goal.SpawnGoalEffect_ClientRpc with a Harmony prefix that passes the goal, its position
 * and both teams' last-touching client ids to SpeedometerMod.OnGoalScored before the original RPC
 * runs.
 */
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;

namespace BeetleballGoalSpeedometer
{
    [HarmonyPatch(typeof(Goal), nameof(Goal.SpawnGoalEffect_ClientRpc))]
    internal static class GoalSpawnEffectPatch
    {
        private static void Prefix(Goal __instance, Vector3 position, ulong lastTouchedBluePlayerClientId, ulong lastTouchedRedPlayerClientId)
        {
            // Errors are caught and logged as warnings, so a failing handler does not stop the
            // original RPC.
            try
            {
                SpeedometerMod.OnGoalScored(__instance, position, lastTouchedBluePlayerClientId, lastTouchedRedPlayerClientId);
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning("[Speedometer] Goal hook failed: " + ex.Message);
            }
        }
    }
}
