using HarmonyLib;
using Mirror;
using System.Reflection.Emit;

namespace SeparateWallets
{
    /// <summary>
    /// A receipt that the balance wrappers fill during one ServerTransfer, shared between the
    /// sending and receiving writes.
    /// </summary>
    internal sealed class BudgetMove
    {
        internal bool MarkedFirst;
        /// <summary>
        /// Set when the sending account is the Crew account.
        /// </summary>
        internal bool FromReserve;
        internal int Sent;
        internal int Received;
        internal int MarkedSpent;
        /// <summary>
        /// Cents added back to the receiver's held funds, capped by what actually arrived.
        /// </summary>
        internal int RestoreOnReceipt;
    }

    /// <summary>
    /// Skips ServerTransfer when the sender's held funds would be touched, using the same rule as
    /// the debit check.
    /// </summary>
    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.ServerTransfer))]
    internal static class BudgetTransfer
    {
        private static bool Prefix(FinanceManager __instance, ulong fromSteamId, int cents)
        {
            int held = Funding.Held(fromSteamId);
            return held == 0 || cents <= (__instance.GetAccount(fromSteamId)?.balance ?? 0) - held;
        }
    }
}
