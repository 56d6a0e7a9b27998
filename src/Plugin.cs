/*
 * Binds the wallet key and registers the network codecs before applying every Harmony patch in the
 * assembly. It then drives per-frame work. If setup fails, it unpatches and leaves Installed
 * false, so Update does nothing.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SeparateWallets;

[BepInPlugin(Id, "Separate Wallets", "0.4.3")]
[BepInDependency("crack.textchat", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "crack.incremental.separatewallets";
    internal static ManualLogSource Log;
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
        try
        {
            Wire.InstallCodecs();
            FundingNet.Codecs();
            FreeBudgetNet.Codecs();
            patches.PatchAll(typeof(Plugin).Assembly);
            Installed = true;
            Logger.LogInfo("Separate Wallets loaded. Wallet key: " + BudgetKey.Value);
        }
        catch (Exception exception)
        {
            // Removes any patches applied before the failure, so no partial set stays active.
            patches.UnpatchSelf();
            Logger.LogError("Wallet integration could not load for this build of CRACK. " + exception);
        }
    }

    private void Update()
    {
        if (!Installed) return;
        // Funding ticks on the server before the incremental check, so it also runs in other
        // modes.
        if (NetworkServer.active) Funding.Tick();
        if (!GameMode.IsIncremental) return;
        FundingNet.TickClient();
        FreeBudgetNet.TickClient();
        Keyboard keyboard = Keyboard.current;
        // Key.None disables the menu key; Keyboard.current is null when no keyboard is present.
        if (keyboard != null && BudgetKey.Value != Key.None && keyboard[BudgetKey.Value].wasPressedThisFrame)
            WalletMenu.ToggleWallet();
        Wire.UpdateClient();
        if (NetworkServer.active && !SaveManager.LoadInProgress && Time.unscaledTime >= nextSettlement)
        {
            // Reserve settlement and shared-fund sync run at most twice per real-time second,
            // never while a save is loading.
            nextSettlement = Time.unscaledTime + 0.5f;
            Wallets.SettleReserve(FinanceManager.instance);
            FreeBudgetNet.Sync();
        }
    }

    private void OnDestroy()
    {
        Installed = false;
        Wire.Shutdown();
        patches?.UnpatchSelf();
    }
}
