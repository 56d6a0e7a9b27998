/*
 * Redirects the account-key step inside FinanceManager.GetAccount and GetOrCreateAccount. In
 * incremental mode each player id is its own account key, while other modes keep the game's key
 * mapping.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace SeparateWallets
{
    [HarmonyPatch]
    internal static class AccountLookup
    {
        private static readonly MethodInfo Key = AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.AccountKey));
        /// <summary>
        /// Bound once to the game's key method so AccountFor can still reach the original mapping
        /// after the calls to it are rewritten.
        /// </summary>
        private static readonly Func<ulong, ulong> NativeKey = (Func<ulong, ulong>)Delegate.CreateDelegate(typeof(Func<ulong, ulong>), Key);

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.GetAccount));
            yield return AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.GetOrCreateAccount));
        }

        private static ulong AccountFor(ulong id) => GameMode.IsIncremental ? id : NativeKey(id);

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Calls.Replace(instructions, Key, AccessTools.Method(typeof(AccountLookup), nameof(AccountFor)));
    }
}
