/*
 * On the server in incremental games, CrewMoney becomes crew cash, capped so that it plus all tank
 * cents stays within int.MaxValue.
 */
using HarmonyLib;
using Mirror;

namespace SeparateWallets;

[HarmonyPatch(typeof(IncrementalFreeTools), "CrewMoney")]
internal static class RescueBudget
{
    private static bool Prefix(ref int __result)
    {
        if (!GameMode.IsIncremental || !NetworkServer.active) return true;
        int crew = Wallets.CrewCash();
        __result = crew == 0 ? 0 : System.Math.Min(crew,
            int.MaxValue - System.Math.Max(0, IncrementalTank.ServerAllTanksCents()));
        return false;
    }
}
