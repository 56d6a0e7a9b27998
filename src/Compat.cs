/*
 * Server-side routing of incremental-mode money between player wallets and a shared Crew account,
 * plus two Harmony prefixes for the wallet menu. While WalletMenu is visible the pickaxe cursor
 * update is skipped, and camera rotation stops when WalletMenu.LocksCamera says so. Credits are
 * split among eligible online players in proportion to their current balances. Anything left over
 * goes to the Crew account, and SettleReserve later pays that balance out through Move.
 * Thread-static pass flags let this class's own Credit and ServerTransfer calls get through the
 * routing once each.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SeparateWallets
{
    [HarmonyPatch(typeof(PickaxeCursor), "LateUpdate")]
    internal static class WalletPointer
    {
        static bool Prefix()
        {
            // Returning true runs the original LateUpdate; while the menu is shown it is skipped
            // and the system cursor and UI navigation are set here instead.
            if (!WalletMenu.IsVisible) return true;
            Cursor.visible = !ActiveInput.UsingGamepad;
            if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "UpdateRotation")]
    internal static class FundingCamera
    {
        static bool Prefix(PlayerCamera __instance)
            => !WalletMenu.LocksCamera(__instance);
    }

    internal static class Wallets
    {
        /// <summary>
        /// Account id of the shared Crew reserve; PersonalId rejects it, so no player can own it.
        /// </summary>
        internal const ulong Crew = ulong.MaxValue;

        /// <summary>
        /// Set by NativeCredit only around its own Credit call, so RouteCredit reached inside it
        /// clears the flag and lets that credit through unsplit.
        /// </summary>
        [System.ThreadStatic] static bool passNextCredit;
        [System.ThreadStatic] static bool passNextTransfer;
        // Routing state for the native transfer this thread is about to make.
        [System.ThreadStatic] internal static BudgetMove Receipt;

        /// <summary>
        /// Unscaled time when the SettleReserve grace period began; -1 means no wait is running.
        /// </summary>
        static float waitingSince = -1f;
        /// <summary>
        /// Id of the player who last got the extra share from Plan; 0 sorts below every personal
        /// id, so the rotation then starts at index 0.
        /// </summary>
        static ulong lastExtra;
        static FinanceManager lastManager;

        /// <summary>
        /// Returns true only in incremental mode for transfers not started by Move; reading always
        /// clears passNextTransfer, so each pass covers a single transfer.
        /// </summary>
        internal static bool SharedTransferGuard()
        {
            bool pass = passNextTransfer;
            passNextTransfer = false;
            return GameMode.IsIncremental && !pass;
        }

        internal static bool PersonalId(ulong id)
            => id != 0 && id != Crew;

        internal static bool Eligible(NetworkConnectionToClient connection, out PlayerController player)
        {
            // player is cleared first, but it may still be set on a false return when the
            // controller exists and its id is 0 or Crew.
            player = null;
            if (connection == null || !connection.isAuthenticated || !connection.isReady || connection.identity == null) return false;
            player = connection.identity.GetComponent<PlayerController>();
            return player != null && PersonalId(player.steamId);
        }

        internal static string Display(PlayerController player)
        {
            if (!string.IsNullOrWhiteSpace(player.steamName)) return player.steamName;
            return "Player " + (player.index + 1);
        }

        internal static List<PlayerController> CrewOnline()
        {
            var players = new List<PlayerController>();
            var seen = new HashSet<ulong>();
            foreach (var connection in NetworkServer.connections.Values)
            {
                if (Eligible(connection, out var player) && seen.Add(player.steamId))
                    players.Add(player);
            }
            // Ascending id order keeps indexes stable between calls, which Plan needs to find
            // where the extra-share rotation resumes.
            players.Sort((a, b) => a.steamId.CompareTo(b.steamId));
            return players;
        }

        internal static int CrewCash()
        {
            long total = 0;
            foreach (var player in CrewOnline()) total += System.Math.Max(0, player.balanceCents);
            return (int)System.Math.Min(int.MaxValue, total);
        }

        static int[] Plan(FinanceManager finance, int cents, List<PlayerController> players, out int left)
        {
            // Reset the rotation only when the manager actually changes.
            if (finance != lastManager) { lastManager = finance; lastExtra = 0; }
            var weights = new int[players.Count];
            int start = 0;
            for (int i = 0; i < players.Count; i++)
            {
                // Weights are current account balances, 0 when an account is missing; start ends
                // just past the last player whose id is at most lastExtra, e.g. ids 10, 20, 30
                // with lastExtra 20 give start 2.
                weights[i] = finance.GetAccount(players[i].steamId)?.balance ?? 0;
                if (players[i].steamId <= lastExtra) start = i + 1;
            }
            var shares = new int[players.Count];
            left = MoneyRules.Divide(cents, weights, start, shares, out int extra);
            // Storing the id rather than the index lets the rotation survive players joining or
            // leaving between calls.
            if (extra >= 0) lastExtra = players[extra].steamId;
            return shares;
        }

        static void NativeCredit(FinanceManager finance, ulong id, int amount, string name, string reason, bool notify)
        {
            bool previous = passNextCredit;
            passNextCredit = true;
            try { finance.Credit(id, amount, name, reason, notify); }
            finally { passNextCredit = previous; }
        }

        internal static bool RouteCredit(FinanceManager finance, ref ulong steamId, int amount,
            ref string displayName, string reason, bool notifyClient)
        {
            if (passNextCredit) { passNextCredit = false; return true; }
            if (!GameMode.IsIncremental || !NetworkServer.active || amount <= 0) return true;
            // Credits that Origins attributes to a seller keep their amount but are redirected to
            // that seller's id and name.
            if (Origins.TrySeller(steamId, displayName, reason, out ulong seller, out string sellerName))
            {
                steamId = seller;
                displayName = sellerName;
                return true;
            }
            var players = CrewOnline();
            var shares = Plan(finance, amount, players, out int left);
            for (int i = 0; i < players.Count; i++)
            {
                if (shares[i] <= 0) continue;
                NativeCredit(finance, players[i].steamId, shares[i], Display(players[i]), reason, notifyClient);
            }
            // Whatever the split could not place goes to the Crew reserve without notification;
            // SettleReserve later pays it out.
            if (left > 0) NativeCredit(finance, Crew, left, "Crew", reason, false);
            // false means the amount was already paid through NativeCredit; the true returns leave
            // the credit to the caller, possibly with a rewritten id and name.
            return false;
        }

        // The native debit+credit, passed through the shared-transfer guard once.
        // `receipt` is visible to the patched transfer while it runs.
        internal static int Move(FinanceManager finance, ulong from, ulong to, int cents,
            string fromName, string toName, BudgetMove receipt = null)
        {
            // Both the flag and Receipt are saved and restored, so a nested Move gets the outer
            // values back.
            bool previous = passNextTransfer;
            var previousReceipt = Receipt;
            passNextTransfer = true;
            Receipt = receipt;
            try { return finance.ServerTransfer(from, to, cents, fromName, toName); }
            finally { passNextTransfer = previous; Receipt = previousReceipt; }
        }

        internal static void SettleReserve(FinanceManager finance)
        {
            if (finance == null) return;
            int total = finance.GetAccount(Crew)?.balance ?? 0;
            if (total <= 0) { waitingSince = -1; return; }
            var players = CrewOnline();
            if (players.Count == 0) return;
            // Only an empty reserve clears waitingSince again, so while the reserve stays positive
            // the 8-second wait is not restarted.
            if (waitingSince < 0) waitingSince = Time.unscaledTime;
            // Give authenticated clients a few seconds to become eligible
            // before the reserve is split among those already present.
            if (Time.unscaledTime - waitingSince < 8f)
                foreach (var client in NetworkServer.connections.Values)
                    if (client != null && client.isAuthenticated && !Eligible(client, out _)) return;
            // Split the marked part of the reserve before the rest.
            int marked = FreeBudget.Marked(finance.GetAccount(Crew));
            // The marked amount is moved with receipts flagged MarkedFirst; the remainder, total
            // minus marked, moves without one.
            DistributeReserve(finance, players, marked, income: true);
            DistributeReserve(finance, players, total - marked, income: false);
        }

        static void DistributeReserve(FinanceManager finance, List<PlayerController> players, int cents, bool income)
        {
            // Only the computed shares leave the Crew account; the undivided left amount stays
            // there for a later call.
            if (cents <= 0) return;
            var shares = Plan(finance, cents, players, out int left);
            for (int i = 0; i < players.Count; i++)
                if (shares[i] > 0) Move(finance, Crew, players[i].steamId,
                    shares[i], "Crew", Display(players[i]),
                    income ? new BudgetMove { MarkedFirst = true } : null);
        }
    }
}
