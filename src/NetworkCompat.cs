/*
 * Harmony patches that pass the network manager's client and server start and stop events, and
 * server disconnects, to Wire. Wire then resets its own state along with the funding and
 * free-budget state. A prefix on the account-request command answers the capability query.
 */
using HarmonyLib;
using Mirror;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(MyNetworkManager), "OnStartClient")]
    internal static class StartClient
    {
        static void Postfix()
        {
            Wire.StartClient();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnStopClient")]
    internal static class StopClient
    {
        static void Postfix()
        {
            Wire.ResetClient();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnStartServer")]
    internal static class StartServer
    {
        static void Postfix()
        {
            Wire.StartServer();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnStopServer")]
    internal static class StopServer
    {
        static void Postfix()
        {
            Wire.StopServer();
        }
    }

    [HarmonyPatch(typeof(MyNetworkManager), "OnServerDisconnect")]
    internal static class Disconnected
    {
        static void Prefix(NetworkConnectionToClient conn)
        {
            // As a prefix, this drops the connection's stored reply and session state before the
            // manager handles the disconnect.
            Wire.Forget(conn);
        }
    }

    // Capability probe: a host with this plugin answers the query instead of
    // treating it as an account request.
    [HarmonyPatch(typeof(FinanceManager), "UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient")]
    internal static class CapabilityProbe
    {
        static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender)
        {
            // Only an incremental-mode request with the Crew id and the exact query name is
            // intercepted; it is swallowed even when the sender is ineligible and gets no reply.
            if (!GameMode.IsIncremental || steamId != ulong.MaxValue || displayName != Wire.CapabilityQuery) return true;
            if (Wallets.Eligible(sender, out _))
                sender.Send(new WalletReplyV1 { Number = 0, Status = Decision.Available }, Channels.Reliable);
            return false;
        }
    }
}
