/*
 * Answers a sentinel account request (id ulong.MaxValue with a fixed name) that asks whether the
 * host supports wallet transfers. Eligible senders get an Available reply.
 */
using HarmonyLib;
using Mirror;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient))]
    internal static class CapabilityProbe
    {
        private static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender)
        {
            if (!GameMode.IsIncremental || steamId != ulong.MaxValue || displayName != Wire.CapabilityQuery)
                return true;
            if (Wallets.Eligible(sender, out _))
                sender.Send(new WalletReplyV1 { Number = 0, Status = Decision.Available });
            // Returning false stops the game from treating the sentinel as a real account request,
            // even when no reply is sent.
            return false;
        }
    }
}
