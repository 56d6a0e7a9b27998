/*
 * Gives each player a personal wallet on the server in incremental mode. Credits that reach the
 * finance manager are caught by RouteCredit, split across connected players by Plan, and paid
 * through NativeCredit, with any leftover going to the shared Crew account. SettleReserve later
 * drains that Crew balance to players through Move. The thread-static pass flags let these nested
 * credit and transfer calls get back through the same hooks without being split again. A small
 * patch also hands the cursor to the wallet menu while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SeparateWallets;

[HarmonyPatch(typeof(PickaxeCursor), "LateUpdate")]
internal static class WalletPointer
{
    /// <summary>
    /// Returning false skips the original LateUpdate while the wallet menu is visible. The system
    /// cursor is then shown for mouse users and hidden for gamepad users, and UI navigation events
    /// stay enabled.
    /// </summary>
    private static bool Prefix()
    {
        if (!WalletMenu.IsVisible)
        {
            return true;
        }
        UnityEngine.Cursor.visible = !ActiveInput.UsingGamepad;
        if (EventSystem.current != null)
        {
            EventSystem.current.sendNavigationEvents = true;
        }
        return false;
    }
}

internal static class Wallets
{
    /// <summary>
    /// Id of the shared Crew account. PersonalId rejects it and 0, so neither can ever be a
    /// player's wallet.
    /// </summary>
    internal const ulong Crew = ulong.MaxValue;
    /// <summary>
    /// Set only while NativeCredit runs, so that one credit passes RouteCredit unsplit.
    /// ThreadStatic keeps the flags separate per thread.
    /// </summary>
    [ThreadStatic] private static bool passNextCredit;
    [ThreadStatic] private static bool passNextTransfer;
    [ThreadStatic] internal static BudgetMove Receipt;
    private static ulong lastExtra;
    private static FinanceManager lastManager;

    /// <summary>
    /// Clears the flag on every call, so a pass set by Move covers exactly one transfer. Returns
    /// true only in incremental mode for transfers that Move did not start.
    /// </summary>
    internal static bool SharedTransferGuard()
    {
        bool pass = passNextTransfer;
        passNextTransfer = false;
        return GameMode.IsIncremental && !pass;
    }

    internal static bool PersonalId(ulong id) => id != 0 && id != Crew;

    internal static bool Eligible(NetworkConnectionToClient connection, out PlayerController player)
    {
        player = null;
        if (connection == null || !connection.isAuthenticated || !connection.isReady ||
            connection.identity == null)
        {
            return false;
        }
        player = connection.identity.GetComponent<PlayerController>();
        return player != null && PersonalId(player.steamId);
    }

    internal static string Display(PlayerController player)
    {
        if (!string.IsNullOrWhiteSpace(player.steamName))
        {
            return player.steamName;
        }
        return "Player " + (player.index + 1);
    }

    /// <summary>
    /// Deduplicates by steamId so one account never gets two shares. Sorting by ascending steamId
    /// gives Plan a stable order for rotating the extra cent.
    /// </summary>
    internal static List<PlayerController> CrewOnline()
    {
        List<PlayerController> result = new();
        HashSet<ulong> seen = new();
        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
        {
            if (Eligible(connection, out PlayerController player) && seen.Add(player.steamId))
            {
                result.Add(player);
            }
        }
        result.Sort((a, b) => a.steamId.CompareTo(b.steamId));
        return result;
    }

    /// <summary>
    /// Adds up in a long, skipping negative balances, then clamps to int.MaxValue so the cast
    /// cannot overflow.
    /// </summary>
    internal static int CrewCash()
    {
        long total = 0;
        foreach (PlayerController player in CrewOnline())
        {
            total += Math.Max(0, player.balanceCents);
        }
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// lastExtra resets whenever a different FinanceManager appears. Example: players have ids 10,
    /// 20 and 30 and lastExtra is 20. The cursor becomes 2, so the next extra cent starts at id 30.
    /// </summary>
    private static int[] Plan(FinanceManager finance, int cents, List<PlayerController> players, out int left)
    {
        if (finance != lastManager)
        {
            lastManager = finance;
            lastExtra = 0;
        }
        int[] balances = new int[players.Count];
        int cursor = 0;
        for (int i = 0; i < players.Count; i++)
        {
            balances[i] = finance.GetAccount(players[i].steamId)?.balance ?? 0;
            if (players[i].steamId <= lastExtra)
            {
                cursor = i + 1;
            }
        }
        // The extra-cent scan continues after the player who received the last extra cent.
        int[] result = new int[players.Count];
        // topped is the index of the player who got the extra cent. A negative value leaves
        // lastExtra unchanged.
        left = MoneyRules.Divide(cents, balances, cursor, result, out int topped);
        if (topped >= 0)
        {
            lastExtra = players[topped].steamId;
        }
        return result;
    }

    /// <summary>
    /// Saves and restores the outer flag, even if Credit throws, so nested calls never leak the
    /// pass state.
    /// </summary>
    private static void NativeCredit(FinanceManager finance, ulong id, int amount, string name,
        string reason, bool notify)
    {
        bool pass = passNextCredit;
        passNextCredit = true;
        try
        {
            finance.Credit(id, amount, name, reason, notify);
        }
        finally
        {
            passNextCredit = pass;
        }
    }

    /// <summary>
    /// Returning true lets the original credit run, possibly to the rewritten steamId and
    /// displayName. Returning false means the amount was already paid out here.
    /// </summary>
    internal static bool RouteCredit(FinanceManager finance, ref ulong steamId, int amount,
        ref string displayName, string reason, bool notifyClient)
    {
        // Checked first so the split credits issued below don't reenter the split.
        if (passNextCredit)
        {
            passNextCredit = false;
            return true;
        }
        if (!GameMode.IsIncremental || !NetworkServer.active || amount <= 0)
        {
            return true;
        }
        // A credit attributed to a selling player goes whole to that player's wallet instead of
        // being shared.
        if (Origins.TrySeller(steamId, displayName, reason, out ulong origin, out string originName))
        {
            steamId = origin;
            displayName = originName;
            return true;
        }
        List<PlayerController> players = CrewOnline();
        int[] shares = Plan(finance, amount, players, out int left);
        for (int i = 0; i < players.Count; i++)
        {
            if (shares[i] > 0)
            {
                NativeCredit(finance, players[i].steamId, shares[i], Display(players[i]),
                    reason, notifyClient);
            }
        }
        if (left > 0)
        {
            // Sent without notification, and left for SettleReserve to pay out later.
            NativeCredit(finance, Crew, left, "Crew", reason, false);
        }
        return false;
    }

    /// <summary>
    /// Sets the pass flag and Receipt only for the duration of ServerTransfer, then restores the
    /// earlier values. Returns the amount ServerTransfer reports.
    /// </summary>
    internal static int Move(FinanceManager finance, ulong from, ulong to, int cents, string fromName,
        string toName, BudgetMove receipt = null)
    {
        bool pass = passNextTransfer;
        BudgetMove old = Receipt;
        passNextTransfer = true;
        Receipt = receipt;
        try
        {
            return finance.ServerTransfer(from, to, cents, fromName, toName);
        }
        finally
        {
            passNextTransfer = pass;
            Receipt = old;
        }
    }

    /// <summary>
    /// Holds the unscaled time when a positive reserve was first seen. A value of -1 means nothing
    /// is waiting.
    /// </summary>
    private static float waitingSince = -1f;
    internal static void SettleReserve(FinanceManager finance)
    {
        if (finance == null)
        {
            return;
        }
        int reserve = finance.GetAccount(Crew)?.balance ?? 0;
        if (reserve <= 0)
        {
            waitingSince = -1f;
            return;
        }
        List<PlayerController> players = CrewOnline();
        if (players.Count == 0)
        {
            return;
        }
        if (waitingSince < 0f)
        {
            waitingSince = Time.unscaledTime;
        }
        // For up to 8 seconds, payout waits while any authenticated connection is not yet
        // eligible, so a joining player still gets a share. After that it pays regardless.
        if (Time.unscaledTime - waitingSince < 8f)
        {
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection != null && connection.isAuthenticated &&
                    !Eligible(connection, out PlayerController ignored))
                {
                    return;
                }
            }
        }
        // The marked part is paid first with a MarkedFirst receipt, then the rest without one.
        // Both calls go through Plan, so the extra-cent rotation carries on across them.
        int marked = FreeBudget.Marked(finance.GetAccount(Crew));
        DistributeReserve(finance, players, marked, true);
        DistributeReserve(finance, players, reserve - marked, false);
    }

    private static void DistributeReserve(FinanceManager finance, List<PlayerController> players, int cents,
        bool income)
    {
        if (cents <= 0)
        {
            return;
        }
        int[] shares = Plan(finance, cents, players, out int left);
        for (int i = 0; i < players.Count; i++)
        {
            if (shares[i] > 0)
            {
                Move(finance, Crew, players[i].steamId, shares[i], "Crew", Display(players[i]),
                    income ? new BudgetMove { MarkedFirst = true } : null);
            }
        }
    }
}

[Serializable]
public sealed class WalletWorldSaveData
{
    public FreeBudgetAllowance[] separateWalletsFreeBudget;

    /// <summary>
    /// ConditionalWeakTable attaches wallet data to each save object without keeping that object
    /// alive.
    /// </summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IncrementalWorldSaveData,
        WalletWorldSaveData> Snapshots = new();
}
