/*
 * Stops the wire layer's server side after OnStopServer runs.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(MyNetworkManager), "OnStopServer")]
internal static class StopServer
{
    private static void Postfix() { Wire.StopServer(); }
}
