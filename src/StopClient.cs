/*
 * Resets the wire layer's client state after OnStopClient runs.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch(typeof(MyNetworkManager), "OnStopClient")]
internal static class StopClient
{
    private static void Postfix() { Wire.ResetClient(); }
}
