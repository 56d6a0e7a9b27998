/*
 * Starts the wire layer's client side after OnStartClient runs.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(MyNetworkManager), "OnStartClient")]
internal static class StartClient
{
    private static void Postfix() { Wire.StartClient(); }
}
