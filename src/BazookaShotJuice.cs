/*
 * Changes the stock Antizooka effects for items that also carry Action_Gun: the charge start and
 * stop effects are skipped, and the shot effect is replaced by Action_Gun.PlayShotJuice using the
 * Antizooka's shake, sound and recoil values. Prepare drops each patch when its target method is
 * not found. Items without Action_Gun run the stock code.
 */
using HarmonyLib;
using UnityEngine;

namespace Peak.Bazooka;

[HarmonyPatch(typeof(Action_Antizooka), "PlayChargeFX")]
internal static class AntizookaChargeStartPatch
{
    private static bool Prepare() => AccessTools.Method(typeof(Action_Antizooka), "PlayChargeFX") != null;

    /// <summary>
    /// The bazooka fires at once, so its charge effect is skipped; items without Action_Gun keep the stock one.
    /// </summary>
    private static bool Prefix(Action_Antizooka __instance) => __instance.GetComponent<Action_Gun>() == null;
}

[HarmonyPatch(typeof(Action_Antizooka), "StopChargeFX")]
internal static class AntizookaChargeStopPatch
{
    private static bool Prepare() => AccessTools.Method(typeof(Action_Antizooka), "StopChargeFX") != null;

    private static bool Prefix(Action_Antizooka __instance) => __instance.GetComponent<Action_Gun>() == null;
}

[HarmonyPatch(typeof(Action_Antizooka), "RPCA_Shoot")]
internal static class AntizookaShotJuicePatch
{
    private static bool Prepare() => AccessTools.Method(typeof(Action_Antizooka), "RPCA_Shoot") != null;

    private static bool Prefix(Action_Antizooka __instance)
    {
        Action_Gun bazooka = __instance.GetComponent<Action_Gun>();
        if (bazooka == null)
            return true;

        bazooka.PlayShotJuice(__instance);
        // Returning false skips the stock RPCA_Shoot body.
        return false;
    }
}
