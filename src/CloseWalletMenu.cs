/*
 * Hides the wallet overlay whenever the game menu it is attached to closes.
 */
using HarmonyLib;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(GameMenu), nameof(GameMenu.Close))]
    internal static class CloseWalletMenu
    {
        private static void Postfix(GameMenu __instance) =>
            __instance.GetComponent<WalletMenu>()?.HideOverlay();
    }
}
