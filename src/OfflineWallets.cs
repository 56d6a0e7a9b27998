/*
 * Lets the session host move the whole balance of a saved personal wallet whose owner is not
 * connected into the host's own wallet. ReadRoster checks that the caller is the host and nothing
 * is loading, then collects every connected personal id. List offers the other saved personal
 * accounts that hold money, and Claim rechecks the roster and the offer before moving it.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace SeparateWallets {
    static class OfflineWallets {
        /// <summary>
        /// True when this process runs the server and the local player is the identity on its local
        /// connection.
        /// </summary>
        internal static bool IsLocalHost {
            get {
                return NetworkServer.active && NetworkServer.localConnection != null &&
                    NetworkClient.localPlayer != null &&
                    NetworkServer.localConnection.identity == NetworkClient.localPlayer;
            }
        }

        /// <summary>
        /// Returns an empty string on success or the message to show. A connection with neither a
        /// personal player id nor a personal transport id counts as still joining, and the whole
        /// check fails so that player's wallet cannot be offered.
        /// </summary>
        static string ReadRoster(HashSet<ulong> connected, out PlayerController host) {
            host = null;
            if (!GameMode.IsIncremental || !IsLocalHost ||
                !Wallets.Eligible(NetworkServer.localConnection, out host)) {
                return "Only the session host can claim an offline wallet.";
            }
            if (SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping ||
                FinanceManager.instance == null || !host.balanceKnown) {
                return "Wallets are loading. Try again in a moment.";
            }
            connected.Add(host.steamId);
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values) {
                if (c == null) continue;
                var p = c.identity != null ? c.identity.GetComponent<PlayerController>() : null;
                bool hasPersonal = p != null && Wallets.PersonalId(p.steamId);
                if (hasPersonal) connected.Add(p.steamId);
                if (MyNetworkManager.TryGetSteamId(c, out ulong id) && Wallets.PersonalId(id)) {
                    connected.Add(id);
                } else if (!hasPersonal) {
                    return "A player is joining. Check again when they finish connecting.";
                }
            }
            return "";
        }

        internal static string List(List<Offer> offers) {
            offers.Clear();
            var connected = new HashSet<ulong>();
            string problem = ReadRoster(connected, out _);
            if (problem.Length != 0) return problem;
            foreach (FinanceManager.PlayerAccount account in FinanceManager.instance.GetSaveData().accounts) {
                if (account != null && Wallets.PersonalId(account.steamId) && account.balance > 0 &&
                    !connected.Contains(account.steamId)) offers.Add(new Offer(account));
            }
            // Sorted by id so the order stays the same between refreshes.
            offers.Sort((a, b) => a.Id.CompareTo(b.Id));
            return "";
        }

        internal static string Claim(Offer offer) {
            var connected = new HashSet<ulong>();
            string problem = ReadRoster(connected, out PlayerController host);
            if (problem.Length != 0) return problem;
            if (offer == null || !Wallets.PersonalId(offer.Id) || connected.Contains(offer.Id)) {
                return "This wallet is no longer available to claim.";
            }
            FinanceManager finance = FinanceManager.instance;
            FinanceManager.PlayerAccount saved = finance.GetAccount(offer.Id);
            // The account must be the same object with the same balance as when listed, so the
            // host only claims the amount that was shown.
            if (saved != offer.Account || offer.Cents <= 0 || saved.balance != offer.Cents) {
                return "The wallet changed. Select it again to review the new balance.";
            }
            FinanceManager.PlayerAccount destination = finance.GetAccount(host.steamId);
            if (destination == null) return "Your wallet is still loading.";
            // A claim that would push the host's balance past int.MaxValue is refused rather than
            // made in part.
            if ((long)destination.balance + offer.Cents > int.MaxValue) {
                return "Your wallet has too little room for the full balance.";
            }
            int moved = Wallets.Move(finance, offer.Id, host.steamId, offer.Cents, offer.Account.displayName,
                Wallets.Display(host), null);
            // Anything short of the full amount is reported as a failure.
            if (moved != offer.Cents) return "Check both balances before trying again.";
            return "Claimed " + Money.ExactGrouped(moved) + " from " + offer.Name + ".";
        }

        /// <summary>
        /// Snapshot taken when listing: Cents keeps the balance at that moment, and Account keeps
        /// the live object that Claim compares against.
        /// </summary>
        internal sealed class Offer {
            internal readonly FinanceManager.PlayerAccount Account;
            internal readonly int Cents;
            internal ulong Id { get { return Account.steamId; } }
            internal string Name {
                get { return string.IsNullOrWhiteSpace(Account.displayName) ? "Player" : Account.displayName; }
            }
            internal Offer(FinanceManager.PlayerAccount account) {
                Account = account;
                Cents = account.balance;
            }
        }
    }
}
