/*
 * Keeps a free budget for each account: a percent of every income held as cents that crewmates may
 * draw on. Balance writes inside Credit, Debit and ServerTransfer are rerouted so that held funds
 * grow in Earn and shrink in Spent; they are saved and loaded through Capture and Restore. TryPlan
 * splits a purchase shortfall across crewmates' held funds. FreeBudgetNet lets a client discover
 * the feature with a sentinel account request, change its rate or release its holdings, and
 * receive its state whenever that changes.
 */
using HarmonyLib;
using Mirror;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SeparateWallets
{
    [Serializable]
    public sealed class FreeBudgetAllowance
    {
        public ulong playerId;
        /// <summary>
        /// Share of each income to hold, 0 to 100.
        /// </summary>
        public int percent;
        /// <summary>
        /// Held cents; Marked also clamps this to the balance whenever it is read.
        /// </summary>
        public int cents;
        /// <summary>
        /// Hundredths of a cent carried between Earn calls, 0 to 99.
        /// </summary>
        public int hundredths;
    }

    internal static class FreeBudget
    {
        internal const int DefaultPercent = 10;
        /// <summary>
        /// Weak table keyed by the account object, so an allowance lives only as long as its
        /// account. A replaced account object starts fresh unless Restore attaches a row to it.
        /// </summary>
        private static readonly ConditionalWeakTable<FinanceManager.PlayerAccount, FreeBudgetAllowance> allowances =
            new ConditionalWeakTable<FinanceManager.PlayerAccount, FreeBudgetAllowance>();
        /// <summary>
        /// Creates an entry on first access; the Crew account starts at 100 percent and
        /// every other account at DefaultPercent.
        /// </summary>
        internal static FreeBudgetAllowance For(FinanceManager.PlayerAccount account) =>
            allowances.GetValue(account, a => new FreeBudgetAllowance
            {
                playerId = a.steamId,
                percent = a.steamId == Wallets.Crew ? 100 : DefaultPercent
            });
        /// <summary>
        /// Does not create an entry. Example: 500 held on a 300 balance reads 300, and on a
        /// negative balance it reads 0.
        /// </summary>
        internal static int Marked(FinanceManager.PlayerAccount account) =>
            account != null && allowances.TryGetValue(account, out var allowance)
                ? Math.Min(allowance.cents, Math.Max(0, account.balance))
                : 0;
        internal static void SetPercent(FinanceManager.PlayerAccount account, int percent)
        {
            // Out-of-range percents and ids rejected by Wallets.PersonalId are ignored silently;
            // the caller only sees the result in the next state sent.
            if (account != null && Wallets.PersonalId(account.steamId) && percent >= 0 && percent <= 100)
                For(account).percent = percent;
        }
        internal static void ReleaseHoldings(FinanceManager.PlayerAccount account)
        {
            if (account != null && Wallets.PersonalId(account.steamId))
            {
                // Clears held cents and the carried fraction but keeps the percent.
                var allowance = For(account);
                allowance.cents = 0;
                allowance.hundredths = 0;
            }
        }
        internal static void Earn(FinanceManager.PlayerAccount account, int income)
        {
            if (income <= 0)
                return;
            var allowance = For(account);
            // Computed as a long so that income times percent cannot overflow. Example: income 155
            // at 10 percent with 40 carried gives 1590, which adds 15 cents and carries 90.
            long total = (long)income * allowance.percent + allowance.hundredths;
            // Capped at the balance, which already includes the income because Earn runs after the
            // balance write.
            allowance.cents = (int)Math.Min(Math.Max(0, account.balance), allowance.cents + total / 100);
            allowance.hundredths = (int)(total % 100);
        }
        internal static void Spent(FinanceManager.PlayerAccount account, int previousBalance, BudgetMove receipt)
        {
            // The drop caused by the write that just happened. Held cents are first cut to the old
            // balance.
            int spent = previousBalance - account.balance;
            int marked = 0;
            // Accounts without an entry are not given one here, so they report nothing marked.
            if (allowances.TryGetValue(account, out var allowance))
            {
                int previous = Math.Min(allowance.cents, Math.Max(0, previousBalance));
                // With MarkedFirst the spend comes out of held cents first; otherwise held cents
                // only shrink to fit the new balance. Example: 300 held while the balance goes
                // from 1000 to 600 leaves 0 held and MarkedSpent 300 with MarkedFirst, or 300 held
                // and MarkedSpent 0 without it.
                allowance.cents = receipt != null && receipt.MarkedFirst
                    ? Math.Max(0, previous - spent)
                    : Math.Min(previous, Math.Max(0, account.balance));
                marked = previous - allowance.cents;
            }
            // These values carry over to the receiving write of the same transfer, where Received
            // reads them.
            if (receipt != null)
            {
                receipt.Sent = spent;
                receipt.MarkedSpent = marked;
                receipt.FromReserve = account.steamId == Wallets.Crew;
            }
        }
        internal static void Received(FinanceManager.PlayerAccount account, int amount, BudgetMove receipt)
        {
            if (receipt == null)
                return;
            receipt.Received = amount;
            // Received relies on what Spent stored on this receipt. Cents that left the
            // Crew account's held funds count as income for the receiver, limited to
            // what arrived, so Earn holds only the receiver's percent of it.
            if (receipt.FromReserve)
                Earn(account, Math.Min(amount, receipt.MarkedSpent));
            // Puts up to RestoreOnReceipt of the received cents straight back into held funds,
            // capped at the new balance.
            if (receipt.RestoreOnReceipt > 0)
            {
                var allowance = For(account);
                allowance.cents = (int)Math.Min(Math.Max(0, account.balance), (long)allowance.cents + Math.Min(amount, receipt.RestoreOnReceipt));
            }
        }
        /// <summary>
        /// Splits gap cents across the held funds of online crewmates, skipping the buyer and
        /// anyone CanContribute rejects, and records each share in payments. previousExtra and
        /// nextExtra rotate where MoneyRules.DivideByCapacity starts across calls.
        /// </summary>
        internal static bool TryPlan(FinanceManager finance, ulong buyer, int gap,
            Dictionary<ulong, int> payments, ulong previousExtra, out ulong nextExtra)
        {
            nextExtra = previousExtra;
            var crew = Wallets.CrewOnline();
            var capacity = new int[crew.Count];
            int after = 0;
            for (int i = 0; i < crew.Count; i++)
            {
                var player = crew[i];
                // after ends one past the last crewmate whose id is at most previousExtra.
                if (player.steamId <= previousExtra)
                    after = i + 1;
                if (player.steamId != buyer && FreeBudgetNet.CanContribute(player))
                    capacity[i] = Marked(finance.GetAccount(player.steamId));
            }
            var contribution = new int[crew.Count];
            // A nonzero result returns false before payments is touched, and nextExtra stays at
            // previousExtra.
            if (MoneyRules.DivideByCapacity(gap, capacity, after, contribution, out int nextIndex) != 0)
                return false;
            for (int i = 0; i < contribution.Length; i++)
                if (contribution[i] > 0)
                    payments.Add(crew[i].steamId, contribution[i]);
            if (nextIndex >= 0)
                nextExtra = crew[nextIndex].steamId;
            return true;
        }
        /// <summary>
        /// Saves only accounts that have an entry, with cents stored as Marked reads them.
        /// </summary>
        internal static FreeBudgetAllowance[] Capture(FinanceSaveData finance)
        {
            var rows = new List<FreeBudgetAllowance>();
            if (finance?.accounts != null)
                foreach (var account in finance.accounts)
                    if (account != null && allowances.TryGetValue(account, out var allowance))
                        rows.Add(new FreeBudgetAllowance
                        {
                            playerId = account.steamId,
                            percent = allowance.percent,
                            cents = Marked(account),
                            hundredths = allowance.hundredths
                        });
            return rows.ToArray();
        }
        internal static void Restore(FinanceSaveData finance, FreeBudgetAllowance[] rows)
        {
            if (rows == null || finance?.accounts == null)
                return;
            // Id 0 is skipped, and a repeated id keeps the last account listed.
            var accounts = new Dictionary<ulong, FinanceManager.PlayerAccount>();
            foreach (var account in finance.accounts)
                if (account != null && account.steamId != 0)
                    accounts[account.steamId] = account;
            foreach (var row in rows)
                if (row != null && accounts.TryGetValue(row.playerId, out var account) &&
                    row.percent >= 0 && row.percent <= 100)
                {
                    var allowance = For(account);
                    // The Crew account is forced back to 100 percent whatever the row
                    // says; cents are clamped to the balance and hundredths to 0 through 99.
                    allowance.percent = account.steamId == Wallets.Crew ? 100 : row.percent;
                    allowance.cents = Math.Max(0, Math.Min(account.balance, row.cents));
                    allowance.hundredths = Math.Min(99, Math.Max(0, row.hundredths));
                }
        }
    }

    /// <summary>
    /// Routes SetBalance calls inside Credit, Debit and ServerTransfer through wrappers that update
    /// held funds from each balance change.
    /// </summary>
    [HarmonyPatch]
    internal static class FreeBudgetBalanceWrites
    {
        private static readonly MethodInfo Setter = AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.SetBalance));
        /// <summary>
        /// Bound to the original setter so the wrappers still perform the real write after the
        /// calls are rewritten.
        /// </summary>
        private static readonly Action<FinanceManager, FinanceManager.PlayerAccount, int> SetBalance =
            (Action<FinanceManager, FinanceManager.PlayerAccount, int>)Delegate.CreateDelegate(
                typeof(Action<FinanceManager, FinanceManager.PlayerAccount, int>), Setter);

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.Credit));
            yield return AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.Debit));
            yield return AccessTools.Method(typeof(FinanceManager), nameof(FinanceManager.ServerTransfer));
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            bool transfer = __originalMethod.Name == nameof(FinanceManager.ServerTransfer);
            var replacement = AccessTools.Method(typeof(FreeBudgetBalanceWrites), transfer ? nameof(Transfer) : nameof(Transaction));
            // ServerTransfer must contain exactly two setter calls and the other methods exactly
            // one; any other count makes Calls.Replace throw.
            return Calls.Replace(instructions, Setter, replacement, transfer ? 2 : 1);
        }

        internal static void Transaction(FinanceManager finance, FinanceManager.PlayerAccount account, int cents)
        {
            int previous = account.balance;
            SetBalance(finance, account, cents);
            // Held funds change only on the server in incremental mode. A rise counts as income,
            // and a drop trims held funds without a receipt.
            if (GameMode.IsIncremental && NetworkServer.active)
            {
                if (cents > previous)
                    FreeBudget.Earn(account, cents - previous);
                else if (cents < previous)
                    FreeBudget.Spent(account, previous, null);
            }
        }

        internal static void Transfer(FinanceManager finance, FinanceManager.PlayerAccount account, int cents)
        {
            int previous = account.balance;
            SetBalance(finance, account, cents);
            if (!GameMode.IsIncremental || !NetworkServer.active)
                return;
            // Unlike Transaction, a rise here is not income: it goes to Received with the same
            // receipt that the sending side filled in Spent.
            if (cents < previous)
                FreeBudget.Spent(account, previous, Wallets.Receipt);
            else if (cents > previous)
                FreeBudget.Received(account, cents - previous, Wallets.Receipt);
        }
    }

    /// <summary>
    /// The server keeps one Peer for each joined connection and pushes state only when it changes.
    /// The client probes for the feature, sends one rate or release request at a time, and waits
    /// for a state flagged as a reply.
    /// </summary>
    internal static class FreeBudgetNet
    {
        internal const string Probe = "SeparateWallets/free-budget/2?";
        internal static bool Ready { get; private set; }
        /// <summary>
        /// -1 means no rate request is in flight.
        /// </summary>
        internal static int PendingRate { get; private set; } = -1;
        internal static bool PendingRelease { get; private set; }
        internal static string Feedback { get; private set; } = "";
        internal static bool Waiting => PendingRate >= 0 || PendingRelease;
        internal static FreeBudgetState View { get; private set; }
        /// <summary>
        /// Paces the probes: at most five, three seconds apart.
        /// </summary>
        private static float nextProbe;
        private static int probes;

        private sealed class Peer
        {
            internal ulong Id;
            /// <summary>
            /// Set by any rate or release message, so the next state sent carries Reply even if
            /// nothing changed.
            /// </summary>
            internal bool OwesReply;
            /// <summary>
            /// -1 makes sure the first Push after Join always sends.
            /// </summary>
            internal int LastPercent = -1;
            internal int LastMarked = -1;
        }
        private static readonly Dictionary<NetworkConnectionToClient, Peer> peers =
            new Dictionary<NetworkConnectionToClient, Peer>();

        internal static void Codecs()
        {
            // Mirror uses these static delegates for each message type, so write and read must
            // keep the same field order. Percent is one byte, a release has no payload, and a
            // state is a byte, an int and a bool.
            Writer<FreeBudgetRate>.write = (w, m) => w.WriteByte(m.Percent);
            Reader<FreeBudgetRate>.read = r => new FreeBudgetRate { Percent = r.ReadByte() };
            Writer<FreeBudgetRelease>.write = (w, m) => { };
            Reader<FreeBudgetRelease>.read = r => default(FreeBudgetRelease);
            Writer<FreeBudgetState>.write = (w, m) => { w.WriteByte(m.Percent); w.WriteInt(m.Marked); w.WriteBool(m.Reply); };
            Reader<FreeBudgetState>.read = r => new FreeBudgetState { Percent = r.ReadByte(), Marked = r.ReadInt(), Reply = r.ReadBool() };
        }

        internal static void StartServer()
        {
            // true makes Mirror require an authenticated connection before these handlers run.
            NetworkServer.ReplaceHandler<FreeBudgetRate>(SetRate, true);
            NetworkServer.ReplaceHandler<FreeBudgetRelease>(Release, true);
        }
        /// <summary>
        /// Peers are cleared when the server stops and removed one at a time on disconnect.
        /// </summary>
        internal static void StopServer() => peers.Clear();
        internal static void Leave(NetworkConnectionToClient c) => peers.Remove(c);
        internal static void StartClient() => NetworkClient.ReplaceHandler<FreeBudgetState>(Receive, true);
        /// <summary>
        /// Returns the client to the unprobed state, so TickClient probes again from the start.
        /// </summary>
        internal static void ResetClient()
        {
            Ready = false;
            PendingRate = -1;
            PendingRelease = false;
            Feedback = "";
            View = default;
            nextProbe = 0;
            probes = 0;
        }
        internal static void TickClient()
        {
            // Probes only after funding support is known and the FinanceManager is spawned on this
            // client, because the probe travels as its account command.
            if (Ready || !FundingNet.Ready || probes >= 5 || Time.unscaledTime < nextProbe || !NetworkClient.ready ||
                FinanceManager.instance == null || !NetworkClient.spawned.ContainsKey(FinanceManager.instance.netId))
                return;
            probes++;
            nextProbe = Time.unscaledTime + 3;
            // FreeBudgetProbe on the host answers this request. Ready turns true only when a state
            // arrives, and after five unanswered probes the client stops.
            FinanceManager.instance.CmdRequestAccount(ulong.MaxValue, Probe, null);
        }

        private static bool OwnsWallet(NetworkConnectionToClient c, out PlayerController player) =>
            Wallets.Eligible(c, out player) && player.balanceKnown &&
            FundingNet.Participants.TryGetValue(c, out ulong id) && id == player.steamId &&
            (!MyNetworkManager.TryGetSteamId(c, out ulong connectionId) || connectionId == id);
        internal static bool CanContribute(PlayerController player)
        {
            var connection = player.netIdentity?.connectionToClient;
            // A crewmate contributes only through its own joined connection, whose recorded id and
            // owner still match it.
            return connection != null && peers.TryGetValue(connection, out var peer) &&
                peer.Id == player.steamId && OwnsWallet(connection, out var owner) && owner == player;
        }
        internal static void Join(NetworkConnectionToClient c)
        {
            // Ineligible senders are not registered and get no state, so their probes go
            // unanswered.
            if (OwnsWallet(c, out var player))
            {
                var peer = new Peer { Id = player.steamId };
                peers[c] = peer;
                Push(c, peer);
            }
        }
        internal static void SetRate(NetworkConnectionToClient c, FreeBudgetRate m)
        {
            if (c == null || !peers.TryGetValue(c, out var peer))
                return;
            // Owed before any check, so a refused request still comes back flagged as a reply and
            // the client can report failure.
            peer.OwesReply = true;
            if (GameMode.IsIncremental && OwnsWallet(c, out var owner) && peer.Id == owner.steamId)
            {
                // Percent is a byte, so only the upper bound needs checking. Changes are refused
                // during a load or while ServerSwapping is set, but the current state is still
                // pushed back.
                if (m.Percent <= 100 && !SaveManager.LoadInProgress && !IncrementalEggSwap.ServerSwapping)
                    FreeBudget.SetPercent(FinanceManager.instance?.GetAccount(owner.steamId), m.Percent);
                Push(c, peer);
            }
        }
        internal static void Release(NetworkConnectionToClient c, FreeBudgetRelease message)
        {
            if (c == null || !peers.TryGetValue(c, out var peer))
                return;
            peer.OwesReply = true;
            if (GameMode.IsIncremental && OwnsWallet(c, out var owner) && peer.Id == owner.steamId)
            {
                // Refused under the same conditions as a rate change.
                if (!SaveManager.LoadInProgress && !IncrementalEggSwap.ServerSwapping)
                    FreeBudget.ReleaseHoldings(FinanceManager.instance?.GetAccount(owner.steamId));
                Push(c, peer);
            }
        }
        internal static void Sync()
        {
            // Sends only to peers whose connection still owns the wallet under the recorded id;
            // Push then skips unchanged state.
            foreach (var entry in peers)
                if (OwnsWallet(entry.Key, out var player) && player.steamId == entry.Value.Id)
                    Push(entry.Key, entry.Value);
        }
        private static void Push(NetworkConnectionToClient c, Peer peer)
        {
            var account = FinanceManager.instance?.GetAccount(peer.Id);
            if (account == null)
                return;
            int percent = FreeBudget.For(account).percent;
            int marked = FreeBudget.Marked(account);
            // Skips sending when nothing changed and no reply is owed. A missing account sends
            // nothing and keeps any owed reply for later.
            if (peer.OwesReply || percent != peer.LastPercent || marked != peer.LastMarked)
            {
                c.Send(new FreeBudgetState { Percent = (byte)percent, Marked = marked, Reply = peer.OwesReply });
                peer.OwesReply = false;
                peer.LastPercent = percent;
                peer.LastMarked = marked;
            }
        }
        private static void Receive(FreeBudgetState state)
        {
            View = state;
            Ready = true;
            if (state.Reply)
            {
                // A reply is judged against the pending request: a release succeeds when nothing
                // is held, and a rate succeeds when the echoed percent equals the one asked for.
                // Example: asking for 25 during a load echoes the old 10, so the rate is reported
                // as not applied.
                Feedback = PendingRelease
                    ? (state.Marked == 0 ? "Holdings released." : "Release failed. Try again after loading.")
                    : (PendingRate == state.Percent ? "Rate saved." : "Rate was not applied. Try again after loading.");
                // Either outcome clears the request, so Submit and SubmitRelease accept new ones.
                PendingRate = -1;
                PendingRelease = false;
            }
        }
        internal static void Submit(int percent)
        {
            // Only one request at a time: ignored until the client is ready and any earlier
            // request has its reply.
            if (!Ready || Waiting || !NetworkClient.ready || percent < 0 || percent > 100)
                return;
            PendingRate = percent;
            Feedback = "";
            NetworkClient.Send(new FreeBudgetRate { Percent = (byte)percent });
        }
        internal static void SubmitRelease()
        {
            if (!Ready || Waiting || !NetworkClient.ready)
                return;
            PendingRelease = true;
            Feedback = "";
            NetworkClient.Send(new FreeBudgetRelease());
        }
    }

    /// <summary>
    /// Shares the sentinel account command with CapabilityProbe but matches a different name. Each
    /// patch passes other requests through, so both can be applied.
    /// </summary>
    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient))]
    internal static class FreeBudgetProbe
    {
        private static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender)
        {
            if (!GameMode.IsIncremental || steamId != ulong.MaxValue || displayName != FreeBudgetNet.Probe)
                return true;
            FreeBudgetNet.Join(sender);
            // Returning false stops the game from treating the probe as a real account request.
            return false;
        }
    }
}
