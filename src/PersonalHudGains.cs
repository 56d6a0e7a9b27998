/*
 * In incremental games whose host supports wallets, skips the HUD's sale, cash-in and bonus
 * handlers; otherwise the originals run.
 */
using HarmonyLib;

namespace SeparateWallets;

[HarmonyPatch]
internal static class PersonalHudGains
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        string[] handlers = { "OnMySaleSending", "OnCashedIn", "OnBonus" };
        foreach (string name in handlers)
            yield return AccessTools.Method(typeof(IncrementalStatusHud), name);
    }

    private static bool Prefix() { return !(GameMode.IsIncremental && Wire.HostSupportsWallets); }
}
