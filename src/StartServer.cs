/*
 * Starts the wire layer's server side after OnStartServer runs.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(MyNetworkManager), "OnStartServer")]
internal static class StartServer
{
    private static void Postfix() { Wire.StartServer(); }
}
