/*
 * Drops a client's wallet state in Wire as the server handles its disconnect.
 */
using HarmonyLib;
using Mirror;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(MyNetworkManager), nameof(MyNetworkManager.OnServerDisconnect))]
    internal static class Disconnected
    {
        private static void Prefix(NetworkConnectionToClient conn) => Wire.Forget(conn);
    }
}
