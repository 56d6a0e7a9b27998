/*
 * Skips FinanceManager.Debit when the amount would dip into the funds Funding.Held reports; a
 * missing account counts as a zero balance.
 */
using HarmonyLib;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.Debit))]
    internal static class BudgetDebit
    {
        private static bool Prefix(FinanceManager __instance, ulong steamId, int amount)
        {
            int held = Funding.Held(steamId);
            return held == 0 || amount <= (__instance.GetAccount(steamId)?.balance ?? 0) - held;
        }
    }
}
