/*
 * Hands every FinanceManager.Credit call to Wallets.RouteCredit. RouteCredit may change the target
 * id and display name by reference, and its result decides whether the game's credit runs.
 */
using HarmonyLib;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.Credit))]
    internal static class Credit
    {
        private static bool Prefix(
            FinanceManager __instance,
            ref ulong steamId,
            int amount,
            ref string displayName,
            string reason,
            bool notifyClient) =>
            Wallets.RouteCredit(__instance, ref steamId, amount, ref displayName, reason, notifyClient);
    }
}
