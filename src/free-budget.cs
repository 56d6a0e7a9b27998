/*
 * Keeps, for each finance account, a marked free budget that grows by a share of each income and
 * that other crew members' purchases may draw on, and keeps it in step with balance changes.
 * FreeBudgetBalanceWrites rewrites Credit, Debit and ServerTransfer so each SetBalance call runs
 * through Transaction or Transfer. On the server in Incremental mode those feed Earn, Spent and
 * Received. A transfer's BudgetMove receipt, taken from Wallets.Receipt, carries what the sending
 * side spent and released over to the receiving side. FreeBudgetNet lets a client read and change
 * its own percentage and release its holdings, after a probe that FreeBudgetProbe intercepts.
 * SaveFreeBudget swaps in a snapshot type so that Capture stores the marks, and Restore puts them
 * back.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets {
    // Each account marks a share of its income as free budget that other
    // crew members' purchases may draw on. Marks never exceed the balance.
    [Serializable]
    public sealed class FreeBudgetAllowance {
        public ulong playerId;
        public int percent;
        /// <summary>
        /// Marked amount in cents. Readers go through Marked, which clamps it to the current
        /// non-negative balance.
        /// </summary>
        public int cents;
        /// <summary>
        /// Fractional remainder of percent-of-income credit, in hundredths of a cent. It is carried
        /// into the next Earn so small incomes still add up, and Restore clamps it to 0–99.
        /// </summary>
        public int hundredths;
    }

    // One receipt records both sides of a transfer.
    internal sealed class BudgetMove {
        /// <summary>
        /// When set, Spent takes the spent amount out of the marks first, instead of only trimming
        /// the marks down to the new balance.
        /// </summary>
        internal bool MarkedFirst;
        /// <summary>
        /// Set by Spent when the sender has the all-ones id. Received then lets the receiver earn
        /// marks on what it got.
        /// </summary>
        internal bool FromReserve;
        internal int Sent;
        internal int Received;
        /// <summary>
        /// Marks the sender lost in this transfer: the clamped marks before, minus the marks after.
        /// </summary>
        internal int MarkedSpent;
        /// <summary>
        /// Upper bound on the received cents that Received adds straight back to the receiver's
        /// marks. A value of zero or less skips that step.
        /// </summary>
        internal int RestoreOnReceipt;
    }

    /// <summary>
    /// Server-side ledger of allowances. Rows attach to account objects, not to ids, so a different
    /// account object with the same id starts with a fresh row.
    /// </summary>
    internal static class FreeBudget {
        static readonly ConditionalWeakTable<FinanceManager.PlayerAccount, FreeBudgetAllowance>
            allowances = new ConditionalWeakTable<FinanceManager.PlayerAccount, FreeBudgetAllowance>();
        internal const int DefaultPercent = 10;

        /// <summary>
        /// Creates the row on first use with the account's id, at 100 percent for the all-ones id
        /// and at DefaultPercent for any other id. The row lives as long as the account object
        /// does.
        /// </summary>
        internal static FreeBudgetAllowance For(FinanceManager.PlayerAccount account) {
            return allowances.GetValue(account, a => new FreeBudgetAllowance {
                playerId = a.steamId, percent = a.steamId == 0xffffffffffffffffUL ? 100 : DefaultPercent });
        }

        /// <summary>
        /// Reads without creating a row. A null account or a missing row gives 0. Otherwise it
        /// returns cents clamped to the balance, and a negative balance gives 0. Example: cents 500
        /// with balance 300 gives 300.
        /// </summary>
        internal static int Marked(FinanceManager.PlayerAccount account) {
            FreeBudgetAllowance row;
            return account == null || !allowances.TryGetValue(account, out row)
                ? 0 : Math.Min(row.cents, Math.Max(0, account.balance));
        }

        /// <summary>
        /// Ignores null accounts, ids that Wallets.PersonalId rejects, and values outside 0–100.
        /// Only the rate changes; existing marks stay.
        /// </summary>
        internal static void SetPercent(FinanceManager.PlayerAccount account, int percent) {
            if (account == null || !Wallets.PersonalId(account.steamId)
                || percent < 0 || percent > 100) return;
            For(account).percent = percent;
        }

        /// <summary>
        /// Clears both the marked cents and the carried fraction, so the next Earn starts from
        /// zero.
        /// </summary>
        internal static void ReleaseHoldings(FinanceManager.PlayerAccount account) {
            if (account == null || !Wallets.PersonalId(account.steamId)) return;
            var row = For(account);
            row.cents = 0;
            row.hundredths = 0;
        }

        /// <summary>
        /// Income times percent, plus the carried hundredths, gives the credit in hundredths of a
        /// cent. Whole cents are added and the remainder is carried. Example: income 250 at 10
        /// percent with 95 carried gives 2595, so cents grows by 25 and hundredths becomes 95. Zero
        /// or negative income changes nothing.
        /// </summary>
        internal static void Earn(FinanceManager.PlayerAccount account, int income) {
            if (income <= 0) return;
            var row = For(account);
            long credit = (long)income * row.percent + row.hundredths;
            // The cap uses the balance SetBalance has just written, so the marks never exceed what
            // the account holds after the income.
            row.cents = (int)Math.Min(Math.Max(0, account.balance), row.cents + credit / 100);
            row.hundredths = (int)(credit % 100);
        }

        /// <summary>
        /// Runs after the balance has dropped. spent is the drop, and before is the marks clamped
        /// to the old balance. With MarkedFirst, spending comes out of the marks first: before 300
        /// and spent 200 leave 100. Otherwise the marks are only trimmed to the new balance: before
        /// 300 with a new balance of 1000 leaves 300. An account with no row releases 0.
        /// </summary>
        internal static void Spent(FinanceManager.PlayerAccount account, int previousBalance,
                                   BudgetMove receipt) {
            var spent = previousBalance - account.balance;
            var releasedMarks = 0;
            FreeBudgetAllowance row;
            if (allowances.TryGetValue(account, out row)) {
                var before = Math.Min(row.cents, Math.Max(0, previousBalance));
                row.cents = receipt != null && receipt.MarkedFirst
                    ? Math.Max(0, before - spent)
                    : Math.Min(before, Math.Max(0, account.balance));
                releasedMarks = before - row.cents;
            }
            // Debits from Transaction pass no receipt and stop once the marks are updated.
            if (receipt == null) return;
            receipt.Sent = spent;
            receipt.MarkedSpent = releasedMarks;
            receipt.FromReserve = account.steamId == 0xffffffffffffffffUL;
        }

        /// <summary>
        /// Fills the receiving side of the receipt. From the reserve, the receiver earns at its own
        /// percentage on at most the marks the reserve released. A positive RestoreOnReceipt then
        /// adds up to that many received cents back to the marks, capped at the new balance. The
        /// sum is done in long so it cannot overflow int.
        /// </summary>
        internal static void Received(FinanceManager.PlayerAccount account, int amount,
                                      BudgetMove receipt) {
            if (receipt == null) return;
            receipt.Received = amount;
            if (receipt.FromReserve) Earn(account, Math.Min(amount, receipt.MarkedSpent));
            if (receipt.RestoreOnReceipt <= 0) return;
            var row = For(account);
            row.cents = (int)Math.Min(Math.Max(0, account.balance),
                (long)row.cents + Math.Min(amount, receipt.RestoreOnReceipt));
        }

        /// <summary>
        /// Splits gap cents among the online crew by their marks. The buyer, and members
        /// CanContribute rejects, get capacity 0. seats is one past the last online index whose id
        /// is not above previousExtra. Any result other than Ok returns false and leaves payments
        /// untouched. On success each positive share goes into payments, which must not already
        /// hold that id because Add throws on duplicates. The returned extra index, when
        /// non-negative, becomes nextExtra for the next call.
        /// </summary>
        internal static bool TryPlan(FinanceManager finance, ulong buyer, int gap,
                                     Dictionary<ulong, int> payments,
                                     ulong previousExtra, out ulong nextExtra) {
            nextExtra = previousExtra;
            var online = Wallets.CrewOnline();
            var capacities = new int[online.Count];
            var seats = 0;
            for (var i = 0; i < online.Count; i++) {
                if (online[i].steamId <= previousExtra) seats = i + 1;
                if (online[i].steamId == buyer || !FreeBudgetNet.CanContribute(online[i])) continue;
                capacities[i] = Marked(finance.GetAccount(online[i].steamId));
            }

            var sharesArray = new int[online.Count];
            int extra;
            if (MoneyRules.DivideByCapacity(gap, capacities, seats, sharesArray, out extra)
                != MoneyRules.DivisionResult.Ok) return false;
            for (var i = 0; i < sharesArray.Length; i++)
                if (sharesArray[i] > 0) payments.Add(online[i].steamId, sharesArray[i]);
            if (extra >= 0) nextExtra = online[extra].steamId;
            return true;
        }

        /// <summary>
        /// Copies only accounts that already have a row. Cents are saved through Marked, so the
        /// stored value never exceeds the balance saved with it.
        /// </summary>
        internal static FreeBudgetAllowance[] Capture(FinanceSaveData finance) {
            var rows = new List<FreeBudgetAllowance>();
            if (finance?.accounts != null)
                foreach (var account in finance.accounts) {
                    FreeBudgetAllowance row;
                    if (account != null && allowances.TryGetValue(account, out row))
                        rows.Add(new FreeBudgetAllowance {
                            playerId = account.steamId, percent = row.percent,
                            cents = Marked(account), hundredths = row.hundredths });
                }
            return rows.ToArray();
        }

        /// <summary>
        /// Matches saved rows to save-data accounts by id. It skips id 0, unknown ids and
        /// percentages outside 0–100, and a later duplicate id in accounts replaces the earlier one
        /// in the lookup. The all-ones id is forced back to 100 percent, cents are clamped to 0 and
        /// the balance, and hundredths are clamped to 0–99.
        /// </summary>
        internal static void Restore(FinanceSaveData finance, FreeBudgetAllowance[] rows) {
            if (rows == null || finance?.accounts == null) return;
            var by = new Dictionary<ulong, FinanceManager.PlayerAccount>();
            foreach (var account in finance.accounts)
                if (account != null && account.steamId != 0) by[account.steamId] = account;
            foreach (var row in rows) {
                FinanceManager.PlayerAccount account;
                if (row == null || !by.TryGetValue(row.playerId, out account)
                    || row.percent < 0 || row.percent > 100) continue;
                var live = For(account);
                live.percent = account.steamId == 0xffffffffffffffffUL
                    ? 100 : row.percent;
                live.cents = Math.Max(0, Math.Min(account.balance, row.cents));
                live.hundredths = Math.Min(99, Math.Max(0, row.hundredths));
            }
        }
    }

    // Credit, Debit and ServerTransfer write balances through SetBalance.
    // Redirect those calls so the free budget follows every balance change.
    [HarmonyPatch]
    static class FreeBudgetBalanceWrites {
        /// <summary>
        /// SetBalance is bound once to a delegate so the replacement methods can still make the
        /// real write.
        /// </summary>
        static readonly System.Reflection.MethodInfo Setter = AccessTools.Method(
            typeof(FinanceManager), "SetBalance");
        static readonly Action<FinanceManager, FinanceManager.PlayerAccount, int> SetBalance =
            (Action<FinanceManager, FinanceManager.PlayerAccount, int>)Delegate.CreateDelegate(
                typeof(Action<FinanceManager, FinanceManager.PlayerAccount, int>), Setter);

        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(FinanceManager), "Credit");
            yield return AccessTools.Method(typeof(FinanceManager), "Debit");
            yield return AccessTools.Method(typeof(FinanceManager), "ServerTransfer");
        }

        /// <summary>
        /// Calls.Replace throws unless it finds exactly two SetBalance calls in ServerTransfer and
        /// exactly one in each of Credit and Debit, so a changed method fails to patch.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod) {
            var transfer = __originalMethod.Name == "ServerTransfer";
            var replacement = AccessTools.Method(typeof(FreeBudgetBalanceWrites),
                transfer ? "Transfer" : "Transaction");
            return Calls.Replace(instructions, Setter, replacement, transfer ? 2 : 1);
        }

        /// <summary>
        /// Writes the balance first. Then, only on the server in Incremental mode, it treats a rise
        /// as income and a drop as spending without a receipt. An unchanged balance touches
        /// nothing.
        /// </summary>
        internal static void Transaction(FinanceManager finance,
                                         FinanceManager.PlayerAccount account, int cents) {
            var old = account.balance;
            SetBalance(finance, account, cents);
            if (!GameMode.IsIncremental || !NetworkServer.active) return;
            if (cents > old) FreeBudget.Earn(account, cents - old);
            else if (cents < old) FreeBudget.Spent(account, old, null);
        }

        /// <summary>
        /// Both sides of a transfer share the receipt from Wallets.Receipt. Received reads
        /// FromReserve and MarkedSpent, which Spent fills on the sender's drop, so it relies on the
        /// sender's write running first.
        /// </summary>
        internal static void Transfer(FinanceManager finance,
                                      FinanceManager.PlayerAccount account, int cents) {
            var old = account.balance;
            SetBalance(finance, account, cents);
            if (!GameMode.IsIncremental || !NetworkServer.active) return;
            var receipt = Wallets.Receipt;
            if (cents < old) FreeBudget.Spent(account, old, receipt);
            else if (cents > old) FreeBudget.Received(account, cents - old, receipt);
        }
    }

    // A client's own percentage and holdings. The client probes the host for
    // the capability once funding is ready; a host without it never answers.
    internal static class FreeBudgetNet {
        /// <summary>
        /// Sent as the display name of an account request for the all-ones id. FreeBudgetProbe
        /// recognizes it on the host.
        /// </summary>
        internal const string Probe = "SeparateWallets/free-budget/2?";
        /// <summary>
        /// Probe pacing: attempts are three seconds apart in unscaled time, and there are at most
        /// five.
        /// </summary>
        static float nextProbe;
        static int probes;
        internal static bool Ready { get; private set; }
        /// <summary>
        /// -1 means no rate request is outstanding.
        /// </summary>
        internal static int PendingRate { get; private set; } = -1;
        internal static bool PendingRelease { get; private set; }
        // One request until the host answers.
        internal static bool Waiting { get { return PendingRate >= 0 || PendingRelease; } }

        /// <summary>
        /// Per-connection server state: the wallet id bound at Join, whether the next push must be
        /// a reply, and the last values sent, which let Push skip unchanged states.
        /// </summary>
        sealed class Peer {
            internal ulong Id;
            internal bool OwesReply;
            internal int LastPercent = -1;
            internal int LastMarked = -1;
        }
        /// <summary>
        /// Filled by Join and emptied by Leave and StopServer. Request handlers ignore any
        /// connection not in it.
        /// </summary>
        static readonly Dictionary<NetworkConnectionToClient, Peer> peers = new Dictionary<NetworkConnectionToClient, Peer>();
        internal static FreeBudgetState View { get; private set; }
        internal static string Feedback { get; private set; } = "";

        /// <summary>
        /// Registers Mirror serializers by hand. The percentage travels as a single byte, so
        /// senders keep it within 0–100.
        /// </summary>
        internal static void Codecs() {
            Writer<FreeBudgetRate>.write = (w, m) => { w.WriteByte(m.Percent); };
            Reader<FreeBudgetRate>.read = r => new FreeBudgetRate { Percent = r.ReadByte() };
            Writer<FreeBudgetRelease>.write = (w, m) => { };
            Reader<FreeBudgetRelease>.read = r => new FreeBudgetRelease();
            Writer<FreeBudgetState>.write = (w, m) => {
                w.WriteByte(m.Percent); w.WriteInt(m.Marked); w.WriteBool(m.Reply);
            };
            Reader<FreeBudgetState>.read = r => new FreeBudgetState {
                Percent = r.ReadByte(), Marked = r.ReadInt(), Reply = r.ReadBool() };
        }

        internal static void StartServer() {
            NetworkServer.ReplaceHandler<FreeBudgetRate>(SetRate);
            NetworkServer.ReplaceHandler<FreeBudgetRelease>(Release);
        }

        internal static void StopServer() { peers.Clear(); }
        internal static void Leave(NetworkConnectionToClient c) { peers.Remove(c); }

        internal static void StartClient() {
            NetworkClient.ReplaceHandler<FreeBudgetState>(Receive);
        }

        internal static void ResetClient() {
            Ready = false; PendingRate = -1; PendingRelease = false;
            Feedback = ""; View = default;
            nextProbe = 0; probes = 0;
        }

        /// <summary>
        /// Probing begins only after funding is ready, the client is ready and the finance manager
        /// is spawned. The first state received sets Ready, which stops further probes.
        /// </summary>
        internal static void TickClient() {
            if (Ready || !FundingNet.Ready || probes >= 5 || Time.unscaledTime < nextProbe
                || !NetworkClient.ready || FinanceManager.instance == null
                || !NetworkClient.spawned.ContainsKey(FinanceManager.instance.netId)) return;
            probes++;
            nextProbe = Time.unscaledTime + 3f;
            FinanceManager.instance.CmdRequestAccount(0xffffffffffffffffUL, Probe, null);
        }

        // A connection owns a wallet when its player's balance is known, it is
        // a funding participant under that id, and its Steam identity agrees.
        static bool OwnsWallet(NetworkConnectionToClient c, out PlayerController player) {
            // A connection with no Steam identity on record passes the last check.
            return Wallets.Eligible(c, out player) && player.balanceKnown
                && FundingNet.Participants.TryGetValue(c, out var id)
                && id == player.steamId
                && (!MyNetworkManager.TryGetSteamId(c, out var identity) || identity == id);
        }

        /// <summary>
        /// True only when the player's connection has joined, its peer id still matches, and the
        /// player still owns the wallet on that same connection.
        /// </summary>
        internal static bool CanContribute(PlayerController player) {
            var c = player.netIdentity?.connectionToClient;
            Peer peer;
            return c != null && peers.TryGetValue(c, out peer)
                && peer.Id == player.steamId && OwnsWallet(c, out var owner)
                && owner == player;
        }

        /// <summary>
        /// A later Join replaces the peer. The fresh peer's LastPercent and LastMarked of -1 make
        /// this first Push send whenever the account exists.
        /// </summary>
        internal static void Join(NetworkConnectionToClient c) {
            if (!OwnsWallet(c, out var player)) return;
            var peer = new Peer { Id = player.steamId };
            peers[c] = peer;
            Push(c, peer);
        }

        /// <summary>
        /// OwesReply is set before any check, so a rejected request is still answered and the
        /// client can clear its pending state. The echoed percentage tells it whether the change
        /// took effect. Values above 100 are dropped here.
        /// </summary>
        internal static void SetRate(NetworkConnectionToClient c, FreeBudgetRate m) {
            Peer peer;
            if (c == null || !peers.TryGetValue(c, out peer)) return;
            peer.OwesReply = true;
            if (!GameMode.IsIncremental || !OwnsWallet(c, out var player) || peer.Id != player.steamId) return;
            // No changes while a load or an egg swap is in progress.
            if (m.Percent <= 100 && !SaveManager.LoadInProgress
                && !IncrementalEggSwap.ServerSwapping)
                FreeBudget.SetPercent(FinanceManager.instance?.GetAccount(player.steamId), m.Percent);
            Push(c, peer);
        }

        /// <summary>
        /// Same flow as SetRate. The client judges success by the echoed marks being 0.
        /// </summary>
        internal static void Release(NetworkConnectionToClient c, FreeBudgetRelease message) {
            Peer peer;
            if (c == null || !peers.TryGetValue(c, out peer)) return;
            peer.OwesReply = true;
            if (!GameMode.IsIncremental || !OwnsWallet(c, out var player) || peer.Id != player.steamId) return;
            if (!SaveManager.LoadInProgress && !IncrementalEggSwap.ServerSwapping)
                FreeBudget.ReleaseHoldings(FinanceManager.instance?.GetAccount(player.steamId));
            Push(c, peer);
        }

        /// <summary>
        /// Pushes to each joined connection that still owns the same wallet. Push itself drops
        /// unchanged states.
        /// </summary>
        internal static void Sync() {
            foreach (var pair in peers)
                if (OwnsWallet(pair.Key, out var player) && player.steamId == pair.Value.Id)
                    Push(pair.Key, pair.Value);
        }

        /// <summary>
        /// Sends when a reply is owed or when the percentage or marks differ from what was last
        /// sent, then records the new values. For may create the row here, so a peer can see
        /// DefaultPercent before any income.
        /// </summary>
        static void Push(NetworkConnectionToClient c, Peer peer) {
            var account = FinanceManager.instance?.GetAccount(peer.Id);
            if (account == null) return;
            int percent = FreeBudget.For(account).percent;
            int marked = FreeBudget.Marked(account);
            if (!peer.OwesReply && percent == peer.LastPercent && marked == peer.LastMarked) return;
            c.Send(new FreeBudgetState { Percent = (byte)percent, Marked = marked, Reply = peer.OwesReply });
            peer.OwesReply = false;
            peer.LastPercent = percent;
            peer.LastMarked = marked;
        }

        /// <summary>
        /// Any state makes the client Ready and updates View, but only replies resolve a pending
        /// request. A release counts as done when the marks reach 0; a rate counts as done when the
        /// echo equals the requested percentage.
        /// </summary>
        static void Receive(FreeBudgetState state) {
            View = state; Ready = true;
            if (!state.Reply) return;
            Feedback = PendingRelease
                ? (state.Marked == 0 ? "Holdings released." : "Release failed. Try again after loading.")
                : (PendingRate == state.Percent ? "Rate saved." : "Rate was not applied. Try again after loading.");
            PendingRate = -1;
            PendingRelease = false;
        }

        /// <summary>
        /// PendingRate is set before sending so Receive can compare the echo with it. Out-of-range
        /// values are dropped before the byte cast.
        /// </summary>
        internal static void Submit(int percent) {
            if (!Ready || Waiting || !NetworkClient.ready || percent < 0 || percent > 100) return;
            PendingRate = percent;
            Feedback = "";
            NetworkClient.Send(new FreeBudgetRate { Percent = (byte)percent });
        }

        // The result comes back as a state echo, never from the request alone.
        internal static void SubmitRelease() {
            // Rejected until the probe has been answered and while another request is pending.
            if (!Ready || Waiting || !NetworkClient.ready) return;
            PendingRelease = true;
            Feedback = "";
            NetworkClient.Send(new FreeBudgetRelease());
        }
    }

    // The capability probe rides on the account request with the reserve id
    // and the probe marker as its name.
    [HarmonyPatch(typeof(FinanceManager), "UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient")]
    static class FreeBudgetProbe {
        /// <summary>
        /// Returning false skips the stock request handler for the probe only. Every other request
        /// runs as usual.
        /// </summary>
        static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender) {
            if (!GameMode.IsIncremental || steamId != 0xffffffffffffffffUL
                || displayName != FreeBudgetNet.Probe) return true;
            FreeBudgetNet.Join(sender);
            return false;
        }
    }

    // Allowance marks are saved with the world snapshot.
    [Serializable]
    public sealed class WalletWorldSaveData : IncrementalWorldSaveData {
        public FreeBudgetAllowance[] separateWalletsFreeBudget;
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.CollectWorld))]
    static class SaveFreeBudget {
        /// <summary>
        /// Swaps the single IncrementalWorldSaveData construction in CollectWorld for the subclass,
        /// so the snapshot can carry the marks. Zero or several matches throw, so the patch fails.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var original = typeof(IncrementalWorldSaveData).GetConstructor(Type.EmptyTypes);
            var extended = typeof(WalletWorldSaveData).GetConstructor(Type.EmptyTypes);
            int matches = 0;
            foreach (var instruction in instructions) {
                if (instruction.opcode == OpCodes.Newobj && Equals(instruction.operand, original)) {
                    instruction.operand = extended;
                    matches++;
                }
                yield return instruction;
            }
            if (matches != 1)
                throw new InvalidOperationException(
                    "Could not locate Incremental world snapshot construction.");
        }

        /// <summary>
        /// Fills the marks from the snapshot's own finance data once it is built. A result of
        /// another type is left as it is.
        /// </summary>
        static void Postfix(WorldSaveData __result) {
            WalletWorldSaveData world = __result as WalletWorldSaveData;
            if (world != null)
                world.separateWalletsFreeBudget = FreeBudget.Capture(world.finance);
        }
    }
}
