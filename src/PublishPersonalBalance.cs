/*
 * Wallets.Crew marks the reserved account; a null account, any other id, or a non-incremental
 * game lets the original run.
 */
using HarmonyLib;

namespace SeparateWallets;

/// Skips publishing the balance of the reserved shared account in incremental games.
[HarmonyPatch(typeof(FinanceManager), "PublishBalance")]
internal static class PublishPersonalBalance
{
    private static bool Prefix(FinanceManager.PlayerAccount account)
    {
        return !(GameMode.IsIncremental && account != null && account.steamId == Wallets.Crew);
    }
}
