/*
 * A BepInEx plugin that registers network codecs and Harmony patches at load, then each frame
 * ticks funding on the server, ticks client sync, toggles the Wallet menu on a configurable key
 * and settles reserves on the server every half second in Incremental mode. Two postfixes add a
 * WalletMenu to the game's pause menu, appending its two panels to the menu's panel array, and
 * hide its overlay when the menu closes. Installed gates all per-frame work, so a failed load
 * leaves the game untouched.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeparateWallets
{
    [BepInPlugin(Id, "Separate Wallets", "0.4.2")]
    [BepInDependency("crack.textchat", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "crack.incremental.separatewallets";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<Key> BudgetKey;
        internal static bool Installed { get; private set; }
        private Harmony patches;
        private float nextSettlement;

        private void Awake()
        {
            Log = Logger;
            BudgetKey = Config.Bind("Controls", "FundingMenuKey", Key.F8,
                "Keyboard key that opens or closes the Wallet menu.");
            patches = new Harmony(Id);
            // Codecs are registered before PatchAll; if any step throws, UnpatchSelf reverts
            // whatever patches were already applied and Installed stays false.
            try
            {
                Wire.InstallCodecs();
                FundingNet.Codecs();
                FreeBudgetNet.Codecs();
                this.patches.PatchAll(typeof(Plugin).Assembly);
                Installed = true;
                this.Logger.LogInfo("Separate Wallets loaded. Wallet key: " + Plugin.BudgetKey.Value);
            }
            catch (Exception exception)
            {
                patches.UnpatchSelf();
                Logger.LogError("Wallet integration could not load for this build of CRACK. " + exception);
            }
        }

        private void Update()
        {
            if (!Installed) return;

            // Funding ticks on the server in every game mode, before the Incremental check below.
            if (NetworkServer.active) Funding.Tick();

            // Controls apply in Incremental only.
            if (!GameMode.IsIncremental) return;

            FundingNet.TickClient();
            FreeBudgetNet.TickClient();

            var keyboard = Keyboard.current;
            // Key.None turns the shortcut off, and Keyboard.current is null when no keyboard is
            // present.
            if (keyboard != null && BudgetKey.Value != Key.None && keyboard[BudgetKey.Value].wasPressedThisFrame)
                WalletMenu.ToggleWallet();

            Wire.UpdateClient();

            // Unscaled time keeps settlement running while the game is paused; for example, after
            // a settlement at 10.0 the next runs on the first frame at or past 10.5.
            if (!NetworkServer.active || SaveManager.LoadInProgress || Time.unscaledTime < nextSettlement) return;
            nextSettlement = Time.unscaledTime + 0.5f;
            Wallets.SettleReserve(FinanceManager.instance);
            FreeBudgetNet.Sync();
        }

        private void OnDestroy()
        {
            // Cleared first so Update stops before the wire layer shuts down.
            Installed = false;
            Wire.Shutdown();
            this.patches?.UnpatchSelf();
        }
    }

    [HarmonyPatch(typeof(GameMenu), "Open")]
    internal static class OpenPauseMenu
    {
        private static void Postfix(GameMenu __instance, CanvasGroup ____mainPanel, ref CanvasGroup[] ____panels)
        {
            if (!GameMode.IsIncremental || !__instance.IsOpen || ____mainPanel == null) return;

            var menu = __instance.GetComponent<WalletMenu>();
            // The menu is built only on the first open of each GameMenu; later opens reuse the
            // attached component.
            if (menu == null)
            {
                menu = __instance.gameObject.AddComponent<WalletMenu>();
                try
                {
                    var panel = menu.Build(__instance, ____mainPanel);
                    var budget = menu.BuildBudgetPanel();
                    // The panels array is passed by ref so the resized array replaces the menu's
                    // own field; with 3 panels it grows to 5, wallet at index 3 and budget at 4.
                    Array.Resize(ref ____panels, ____panels.Length + 2);
                    ____panels[____panels.Length - 2] = panel;
                    ____panels[____panels.Length - 1] = budget;
                }
                catch (Exception exception)
                {
                    menu.DiscardIncompleteMenu();
                    Plugin.Log.LogError("Could not build the Wallet menu. " + exception);
                }
            }
        }
    }

    [HarmonyPatch(typeof(GameMenu), "Close")]
    internal static class CloseWalletMenu
    {
        private static void Postfix(GameMenu __instance)
        {
            // The null check covers menus that never received a WalletMenu.
            __instance.GetComponent<WalletMenu>()?.HideOverlay();
        }
    }
}
