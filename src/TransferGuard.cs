/*
 * Transpiles ServerTransfer, passing Calls.Replace the IsIncremental getter,
 * Wallets.SharedTransferGuard and 1, so that check goes through the wallet guard.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(FinanceManager), "ServerTransfer")]
internal static class TransferGuard
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        return Calls.Replace(instructions, AccessTools.PropertyGetter(typeof(GameMode), "IsIncremental"),
            AccessTools.Method(typeof(Wallets), "SharedTransferGuard"), 1);
    }
}
