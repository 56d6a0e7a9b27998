/*
 * Lets a player buy from the incremental shop with money pooled from other players, and restores
 * saved free-budget data when a world loads. Purchase records each shop call, and the ServerCharge
 * prefix hands control to Funding. Funding either lets the normal charge run or opens the single
 * shared request kept in Funding.Active. Pledges arrive through Respond, or FreeBudget.TryPlan
 * fills them at once; when nothing remains, Complete replays the recorded call, the replay
 * re-enters BeforeCharge, pledges move to the buyer and the real charge runs. If that charge does
 * not succeed, the moves are reversed, and held cents are kept out of Debit and ServerTransfer
 * while a request is open.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets {
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ParseWorld))]
    static class LoadFreeBudget
    {
        /// <summary>
        /// Swaps the FromJson&lt;IncrementalWorldSaveData&gt; call inside SaveManager.ParseWorld
        /// for Read, so the world is parsed through WalletWorldSaveData.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Calls.Replace(instructions,
                new Func<string, IncrementalWorldSaveData>(JsonUtility.FromJson<IncrementalWorldSaveData>).Method,
                AccessTools.Method(typeof(LoadFreeBudget), nameof(Read)), 1);
        }

        /// <summary>
        /// Parses the same JSON as WalletWorldSaveData and returns it in place of the base type,
        /// after passing its finance and free-budget fields to FreeBudget.Restore; a null parse
        /// skips the restore and returns null.
        /// </summary>
        internal static IncrementalWorldSaveData Read(string json)
        {
            WalletWorldSaveData save = JsonUtility.FromJson<WalletWorldSaveData>(json);
            if (save != null) FreeBudget.Restore(save.finance, save.separateWalletsFreeBudget);
            return save;
        }
    }

    /// <summary>
    /// One crew-funding request; at most one is open at a time, in Active. Once Complete sets
    /// settling, Tick, Leave and Respond no longer act on the request and Held returns 0.
    /// </summary>
    sealed class Funding {
        internal static Funding Active;
        static uint serial;

        /// <summary>
        /// The serial is pre-incremented, so ids start at 1 and an Id of 0 in FundingState means no
        /// request.
        /// </summary>
        internal readonly uint Id = ++serial;
        internal readonly NetworkConnectionToClient Buyer;
        internal readonly ulong BuyerId;
        internal readonly string BuyerName;
        internal readonly string Item;
        internal readonly string Reason;
        internal readonly int Price;
        internal readonly int Own;
        /// <summary>
        /// Bumped on every pledge change; a pledge must quote the current value, so one chosen from
        /// stale numbers is sent back.
        /// </summary>
        internal uint Revision = 1;
        /// <summary>
        /// Valid and Tick end the request 120 seconds of network time after it was made.
        /// </summary>
        internal readonly double Deadline = NetworkTime.time + 120;
        internal int Remaining { get; private set; }
        readonly FinanceManager finance;
        readonly FinanceManager.PlayerAccount buyerAccount;
        readonly Purchase purchase;
        /// <summary>
        /// Shared across requests and passed to FreeBudget.TryPlan; the plan's nextFreeExtra
        /// replaces it only after a paid automatic purchase.
        /// </summary>
        static ulong lastFreeExtra;
        ulong nextFreeExtra;
        bool automatic;
        bool settling;
        bool paid;
        /// <summary>
        /// Lets the replayed charge pass BeforeCharge only once, and lets Charged count only that
        /// charge.
        /// </summary>
        bool chargeEntered;
        internal readonly Dictionary<ulong, int> Pledges = new();
        /// <summary>
        /// Each transfer is recorded before Wallets.Move runs, so Complete can refund even a move
        /// that stopped partway, using the amount it reports as received.
        /// </summary>
        readonly List<(FinanceManager.PlayerAccount source, BudgetMove move)> moved = new();
        /// <summary>
        /// Cents the crew must supply beyond the buyer's own balance at creation. Example: price
        /// 1,500 with own 400 gives a gap of 1,100.
        /// </summary>
        internal int Gap { get { return Price - Own; } }

        Funding(Purchase attempt, NetworkConnectionToClient c, PlayerController p, int price, string reason) {
            finance = FinanceManager.instance;
            buyerAccount = finance.GetAccount(p.steamId);
            Buyer = c;
            BuyerId = p.steamId;
            BuyerName = Wallets.Display(p);
            // A snapshot; FundBuyer refuses to pay out if the buyer's balance later fell below it.
            Own = buyerAccount?.balance ?? 0;
            Price = price;
            Remaining = Gap;
            Reason = reason;
            purchase = attempt;
            // The reason's fields are split on the unit separator: the second is the item,
            // localized when it starts with @, and a third is appended in parentheses. Example:
            // fields x, Drill, 2 give Drill (2); with one field the whole reason is the item.
            string[] parts = reason.Split('\u001f');
            string raw = parts.Length > 1 ? parts[1] : reason;
            Item = (raw.StartsWith("@") ? LocalizationManager.Get(raw.Substring(1)) : raw) +
                (parts.Length > 2 ? " (" + parts[2] + ")" : "");
        }

        /// <summary>
        /// Prefix for ServerCharge: true lets the game charge normally, false skips it. The first
        /// branch handles the charge re-entered from Complete's replay, accepts it only if it
        /// matches the recorded buyer, price, reason and shop call and has not been seen yet, then
        /// lets it run only if every pledge moved.
        /// </summary>
        internal static bool BeforeCharge(NetworkConnectionToClient c, PlayerController p, int price, int seen,
            string reason) {
            Funding settle = Active;
            if (settle != null && settle.settling) {
                if (settle.chargeEntered || c != settle.Buyer || price != settle.Price || seen != price ||
                    reason != settle.Reason || !settle.purchase.Matches(Purchase.Current) || !settle.Valid()) {
                    return false;
                }
                settle.chargeEntered = true;
                return settle.FundBuyer();
            }
            // Anything outside the funded flow falls through to the normal charge, including
            // clients that never probed FundingNet and charges whose seen price differs.
            if (!GameMode.IsIncremental || !NetworkServer.active || Purchase.Current == null || price != seen ||
                price <= 0 || !FundingNet.Supports(c) ||
                !Wallets.Eligible(c, out PlayerController buyer) || p != buyer || !p.balanceKnown ||
                SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping ||
                FinanceManager.instance == null) return true;
            // Expiring a stale request first keeps an old one from blocking this purchase.
            Tick();
            if (Active != null && Active.Buyer == c && Active.purchase.Matches(Purchase.Current)) {
                FundingNet.Push(c, "This purchase already has a funding request. Cancel it to buy separately.");
                return false;
            }
            int own = FinanceManager.instance.GetAccount(p.steamId)?.balance ?? 0;
            // Cents held by an open request are excluded, so a second purchase cannot spend them.
            // Example: balance 1,000 with 400 held leaves 600, so a price of 700 needs funding.
            if (price <= own - Held(p.steamId)) return true;
            if (Active != null) {
                FundingNet.Push(c, "Another funding request is already open.");
            } else {
                // Refuses up front when the other participants together cannot cover the gap.
                int unfundable = UnfundableCents(p.steamId, price - own);
                if (unfundable > 0) {
                    FundingNet.Push(c, "The crew needs another " + Money.ExactGrouped(unfundable) +
                        " to afford this purchase.");
                    return false;
                }
                Funding funding = new Funding(Purchase.Current, c, p, price, reason);
                Active = funding;
                // If TryPlan fills Pledges from marked free budget, the purchase completes now
                // without asking anyone.
                funding.automatic = FreeBudget.TryPlan(funding.finance, funding.BuyerId, funding.Gap, funding.Pledges,
                    lastFreeExtra, out funding.nextFreeExtra);
                if (funding.automatic) {
                    funding.Remaining = 0;
                    funding.Complete();
                } else FundingNet.Broadcast();
            }
            // False skips this outer charge: either a request is now waiting, or Complete already
            // replayed the purchase, which made its own charge.
            return false;
        }

        /// <summary>
        /// Subtracts each eligible participant's balance, buyer excluded and each id counted once,
        /// from the gap and returns what stays uncovered; it returns 0 as soon as one balance
        /// covers the remainder. Example: gap 500 with balances 200 and 250 leaves 50.
        /// </summary>
        static int UnfundableCents(ulong buyer, int gap) {
            var counted = new HashSet<ulong> { buyer };
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values) {
                if (Wallets.Eligible(c, out PlayerController p) && FundingNet.Participants.TryGetValue(c, out ulong id) &&
                    id == p.steamId && counted.Add(id)) {
                    int balance = FinanceManager.instance.GetAccount(id)?.balance ?? 0;
                    if (balance >= gap) return 0;
                    gap -= Math.Max(0, balance);
                }
            }
            return gap;
        }

        /// <summary>
        /// Cents reserved by the open request: the buyer's Own and each contributor's pledge. It is
        /// 0 while settling, so the payout moves and the charge are not blocked by the Debit and
        /// ServerTransfer prefixes.
        /// </summary>
        internal static int Held(ulong id) {
            Funding f = Active;
            if (f == null || f.settling) return 0;
            if (id == f.BuyerId) return f.Own;
            return f.Pledges.TryGetValue(id, out int cents) ? cents : 0;
        }

        /// <summary>
        /// Valid only while server, game mode, deadline, finance manager, shop and the buyer's
        /// account object are those the request was made with and the buyer is still eligible under
        /// the same id.
        /// </summary>
        bool Valid() {
            return NetworkServer.active && GameMode.IsIncremental && !SaveManager.LoadInProgress &&
                !IncrementalEggSwap.ServerSwapping && NetworkTime.time < Deadline &&
                finance != null && finance == FinanceManager.instance && purchase.Shop != null &&
                purchase.Shop == IncrementalTools.Instance && buyerAccount == finance.GetAccount(BuyerId) &&
                Wallets.Eligible(Buyer, out PlayerController checkedBuyer) && checkedBuyer.steamId == BuyerId;
        }

        internal static void Tick() {
            Funding f = Active;
            if (f != null && !f.settling && !f.Valid()) {
                f.End(NetworkTime.time >= f.Deadline ? "Funding request expired." :
                    "Purchase canceled because the buyer or shop is unavailable.");
            }
        }

        /// <summary>
        /// A departing buyer ends the request; a departing contributor's pledge is released.
        /// </summary>
        internal static void Leave(NetworkConnectionToClient c) {
            Funding f = Active;
            if (f == null || f.settling) return;
            if (c == f.Buyer) f.End("Funding request canceled. The buyer left.");
            else if (FundingNet.Participants.TryGetValue(c, out ulong id)) f.Withdraw(id);
        }

        /// <summary>
        /// Returns the pledge to Remaining and bumps Revision so votes based on the old total are
        /// rejected.
        /// </summary>
        void Withdraw(ulong id) {
            if (!Pledges.TryGetValue(id, out int cents)) return;
            Pledges.Remove(id);
            Remaining += cents;
            Revision++;
            FundingNet.Broadcast();
        }

        /// <summary>
        /// Action 3 cancels (buyer only), 2 withdraws a pledge and 1 pledges Cents. A vote for
        /// another id, or one sent while settling, just gets the current state back.
        /// </summary>
        internal static void Respond(NetworkConnectionToClient c, FundingVote m) {
            Tick();
            Funding f = Active;
            if (!FundingNet.Supports(c) ||
                !Wallets.Eligible(c, out PlayerController p) || FundingNet.Participants[c] != p.steamId) return;
            if (f == null || m.Id != f.Id || f.settling) {
                FundingNet.Push(c);
                return;
            }
            if (m.Action == 3 && c == f.Buyer) {
                f.End("Funding request canceled by the buyer.");
                return;
            }
            if (c == f.Buyer) return;
            if (m.Action == 2) {
                f.Withdraw(p.steamId);
                FundingNet.Push(c);
                return;
            }
            // A pledge must quote the current Revision, be the sender's first, and lie between 1
            // and both Remaining and the sender's balance. Example: Remaining 300 with a balance
            // of 500 accepts 1 to 300 cents.
            if (m.Action != 1 || m.Revision != f.Revision || f.Pledges.ContainsKey(p.steamId) ||
                m.Cents <= 0 || m.Cents > f.Remaining ||
                m.Cents > (f.finance.GetAccount(p.steamId)?.balance ?? 0)) {
                FundingNet.Push(c, "Review the current balance and choose your contribution again.");
                return;
            }
            f.Pledges.Add(p.steamId, m.Cents);
            f.Remaining -= m.Cents;
            f.Revision++;
            // The pledge that brings Remaining to exactly 0 starts settlement on the spot.
            if (f.Remaining == 0) f.Complete();
            else FundingNet.Broadcast();
        }

        bool CanPay(ulong id, int cents) {
            FinanceManager.PlayerAccount account = finance.GetAccount(id);
            // In automatic mode the marked free budget must cover the amount too, not just the
            // balance.
            return account != null && account.balance >= cents && FundingNet.Online(id) &&
                (!automatic || FreeBudget.Marked(account) >= cents);
        }

        bool FundBuyer() {
            int now = finance.GetAccount(BuyerId)?.balance ?? 0;
            // Refuses if the buyer's balance fell below the Own it was counted at, or if receiving
            // the gap would overflow int.
            if (now < Own || (long)now + Gap > int.MaxValue) return false;
            // Every pledge is checked before any money moves, and again before each later move.
            foreach (KeyValuePair<ulong, int> gift in Pledges) if (!CanPay(gift.Key, gift.Value)) return false;
            foreach (KeyValuePair<ulong, int> gift in Pledges) {
                if (moved.Count > 0 && !CanPay(gift.Key, gift.Value)) return false;
                FinanceManager.PlayerAccount source = finance.GetAccount(gift.Key);
                var move = new BudgetMove { MarkedFirst = automatic };
                moved.Add((source, move));
                // A move counts only if every reported figure equals the pledge, including the
                // marked amount spent in automatic mode; a shortfall returns false, the charge is
                // skipped and Complete refunds.
                if (Wallets.Move(finance, gift.Key, BuyerId, gift.Value, source.displayName, BuyerName,
                        move) != gift.Value || move.Sent != gift.Value || move.Received != gift.Value ||
                    (automatic && move.MarkedSpent != gift.Value)) return false;
            }
            return true;
        }

        internal static void Charged(bool success) {
            // Marks the request paid only for a successful charge that came through the settle
            // branch.
            if (success && Active != null && Active.settling && Active.chargeEntered) Active.paid = true;
        }

        /// <summary>
        /// Replays the recorded purchase with settling set, which routes its charge through
        /// BeforeCharge's first branch. Replay exceptions are logged, and the finally blocks still
        /// run refunds and End.
        /// </summary>
        void Complete() {
            settling = true;
            try {
                purchase.Replay();
            } catch (Exception e) {
                Plugin.Log.LogError("Funded shop purchase: " + e);
            } finally {
                try {
                    if (!paid) {
                        // Unpaid moves are undone newest first, returning what each reported
                        // received and restoring the marked free budget it spent; each refund has
                        // its own try so one failure does not stop the rest.
                        for (int i = moved.Count - 1; i >= 0; i--) {
                            (FinanceManager.PlayerAccount source, BudgetMove move) = moved[i];
                            if (move.Received > 0) {
                                var backOut = new BudgetMove { RestoreOnReceipt = move.MarkedSpent };
                                try {
                                    Wallets.Move(finance, BuyerId, source.steamId, move.Received, BuyerName,
                                        source.displayName, backOut);
                                } catch (Exception e) { Plugin.Log.LogError("Crew payment refund: " + e); }
                            }
                        }
                    }
                } finally {
                    // The free-budget rotation advances only when an automatic purchase was paid.
                    if (paid && automatic) lastFreeExtra = nextFreeExtra;
                    string message = !automatic ? BuyerName + " purchased " + Item + " with crew funding." :
                        BuyerName + " used " + Money.ExactGrouped(Gap) + " of crew Free Budget to buy " + Item +
                            ".";
                    End(paid ? message : "Purchase canceled. Check the current price, stock and balances.");
                }
            }
        }

        /// <summary>
        /// Active is cleared before broadcasting, so every client gets an empty state along with
        /// the message.
        /// </summary>
        void End(string message) { Active = null; FundingNet.Broadcast(message); }
    }

    /// <summary>
    /// Captures each call to the shop buy methods so Funding can recognise and replay it. Current
    /// is per thread; the prefix saves the previous value and the finalizer restores it, so a
    /// replay nested in an outer purchase leaves the outer one current afterwards.
    /// </summary>
    [HarmonyPatch]
    sealed class Purchase {
        [ThreadStatic] internal static Purchase Current;
        internal readonly IncrementalTools Shop;
        readonly System.Reflection.MethodInfo method;
        readonly object[] args;
        Purchase(IncrementalTools shop, System.Reflection.MethodBase target, object[] args) {
            Shop = shop;
            method = (System.Reflection.MethodInfo)target;
            // The argument array is copied so the captured call keeps its own array.
            this.args = (object[])args.Clone();
        }
        internal void Replay() { method.Invoke(Shop, args); }
        /// <summary>
        /// Two calls match when shop, method and the first two arguments are equal; later arguments
        /// are not compared.
        /// </summary>
        internal bool Matches(Purchase other) {
            return other != null && Shop == other.Shop && method == other.method &&
                Equals(args[0], other.args[0]) && Equals(args[1], other.args[1]);
        }
        static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            foreach (string name in new[] { "OnBuy", "OnBuyUpgrade", "OnBuyLift", "OnBuyCollector",
                "OnBuyDepot" }) yield return AccessTools.Method(typeof(IncrementalTools), name);
        }
        static void Prefix(IncrementalTools __instance, System.Reflection.MethodBase __originalMethod,
            object[] __args, out Purchase __state) {
            __state = Current;
            Current = new Purchase(__instance, __originalMethod, __args);
        }
        static void Finalizer(Purchase __state) { Current = __state; }
    }

    [HarmonyPatch(typeof(IncrementalTools), nameof(IncrementalTools.ServerCharge))]
    static class FundingCharge {
        /// <summary>
        /// Harmony still runs the postfix when this prefix skips the charge; __result then stays
        /// false and Charged ignores it.
        /// </summary>
        static bool Prefix(NetworkConnectionToClient conn, PlayerController controller, int cents,
            int seenCents, string reason) { return Funding.BeforeCharge(conn, controller, cents, seenCents, reason); }
        static void Postfix(bool __result) { Funding.Charged(__result); }
    }

    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.Debit))]
    static class BudgetDebit {
        /// <summary>
        /// Skips a debit that would reach into held cents. Example: a balance of 1,000 with 600
        /// held lets at most 400 through.
        /// </summary>
        static bool Prefix(FinanceManager __instance, ulong steamId, int amount) {
            int hold = Funding.Held(steamId);
            return hold == 0 || amount <= (__instance.GetAccount(steamId)?.balance ?? 0) - hold;
        }
    }

    [HarmonyPatch(typeof(FinanceManager), nameof(FinanceManager.ServerTransfer))]
    static class BudgetTransfer {
        /// <summary>
        /// The same rule, applied to the sending side of a transfer.
        /// </summary>
        static bool Prefix(FinanceManager __instance, ulong fromSteamId, int cents) {
            int hold = Funding.Held(fromSteamId);
            return hold == 0 || cents <= (__instance.GetAccount(fromSteamId)?.balance ?? 0) - hold;
        }
    }
}
