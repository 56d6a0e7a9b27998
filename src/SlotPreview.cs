/*
 * In incremental games, the slot preview balance is all account balances summed as a long, clamped
 * to 0 through int.MaxValue so the total cannot wrap.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(SaveManager), "BuildSlotMeta")]
internal static class SlotPreview
{
    private static void Postfix(FinanceSaveData finance, SlotSaveMeta __result)
    {
        if (!GameMode.IsIncremental || __result == null
            || finance?.accounts == null) return;
        long total = 0;
        foreach (FinanceManager.PlayerAccount account in finance.accounts)
            if (account != null) total += account.balance;
        __result.balanceCents = (int)System.Math.Max(0L, System.Math.Min(int.MaxValue, total));
    }
}
