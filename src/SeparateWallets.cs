/*
 * Lets crewmates jointly pay for a shop purchase the buyer cannot afford alone, and adds host
 * wallet claiming and pause-menu wallet panels. A Harmony prefix on the shop charge sends each
 * charge through Funding, which lets it run, refuses it, or opens the one active request.
 * Crewmates pledge toward that request, or a free-budget plan covers it at once. Once the gap is
 * covered, Complete replays the purchase: the re-entered prefix moves the pledges into the buyer's
 * wallet, the postfix records whether the charge succeeded, and unpaid transfers are refunded
 * newest first. FundingNet carries the custom Mirror messages: clients join by sending a sentinel
 * account request, the server pushes a FundingState snapshot to each participant, and clients
 * answer with FundingVote messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets
{
    // Server-side crew funding for a single shop purchase the buyer cannot afford alone.
    internal sealed class Funding
    {
        /// <summary>
        /// Action codes carried in FundingVote.Action; the client sends them through
        /// FundingNet.Submit.
        /// </summary>
        private const byte ActionPledge = 1;
        private const byte ActionWithdraw = 2;
        private const byte ActionCancel = 3;

        /// <summary>
        /// The single open request on the server, or null. Held, Tick, Push and the charge prefix
        /// all read it; End and FundingNet.StopServer clear it.
        /// </summary>
        internal static Funding Active;
        /// <summary>
        /// Starts at zero and is pre-incremented, so the first Id is 1 and Id 0 can mean "no
        /// request" in a client's View.
        /// </summary>
        private static uint serial;

        internal readonly NetworkConnectionToClient Buyer;
        internal readonly ulong BuyerId;
        internal readonly string BuyerName;
        internal readonly string Item;
        internal readonly string Reason;
        internal readonly int Price;
        /// <summary>
        /// Buyer's balance when the request opened. With Price 5000 and Own 3200, Gap is 1800, and
        /// that is what pledges must cover.
        /// </summary>
        internal readonly int Own;

        private readonly FinanceManager finance;
        private readonly FinanceManager.PlayerAccount buyerAccount;
        private readonly Purchase purchase;
        /// <summary>
        /// Carried across requests and passed into FreeBudget.TryPlan; nextFreeExtra is the planned
        /// successor, committed in Complete only after a paid automatic purchase.
        /// </summary>
        private static ulong lastFreeExtra;
        private ulong nextFreeExtra;
        /// <summary>
        /// automatic marks a free-budget plan; settling is set when Complete starts the replay;
        /// paid is set by Charged; chargeEntered lets the replay fund the buyer only once.
        /// </summary>
        private bool automatic;
        private bool settling;
        private bool paid;
        private bool chargeEntered;

        internal int Gap
        {
            get { return Price - Own; }
        }

        internal int Remaining { get; private set; }

        /// <summary>
        /// Field initializers run before the constructor body, so every new request takes the next
        /// serial.
        /// </summary>
        internal readonly uint Id = ++serial;
        /// <summary>
        /// Raised on every pledge change. Clients echo it back, and a pledge carrying an older
        /// revision is rejected, so nobody pledges against a stale Remaining.
        /// </summary>
        internal uint Revision = 1u;
        /// <summary>
        /// A request lives 120 seconds of network time; Valid fails after this, and Tick then ends
        /// it as expired.
        /// </summary>
        internal readonly double Deadline = NetworkTime.time + 120d;
        internal readonly Dictionary<ulong, int> Pledges = new Dictionary<ulong, int>();
        /// <summary>
        /// Each transfer is recorded before it is attempted, so Complete can refund partial moves
        /// in reverse order.
        /// </summary>
        private readonly List<(FinanceManager.PlayerAccount, BudgetMove)> moved =
            new List<(FinanceManager.PlayerAccount, BudgetMove)>();

        private Funding(Purchase attempt, NetworkConnectionToClient conn, PlayerController player, int price, string reason)
        {
            finance = FinanceManager.instance;
            buyerAccount = finance.GetAccount(player.steamId);
            Buyer = conn;
            BuyerId = player.steamId;
            BuyerName = Wallets.Display(player);
            // A missing account counts as a zero balance.
            Own = buyerAccount?.balance ?? 0;
            Price = price;
            Remaining = Gap;
            Reason = reason;
            purchase = attempt;

            // When the option carries no item name, the label comes from the reason: its second
            // unit-separator field, or the whole reason when there is none. A leading "@" marks a
            // localization key, and a third field is appended in parentheses.
            string[] parts = reason.Split('\u001F');
            string label = parts.Length > 1 ? parts[1] : reason;
            string item = attempt.Option?.ItemName;
            if (item == null)
            {
                item = (label.StartsWith("@") ? LocalizationManager.Get(label.Substring(1)) : label)
                    + (parts.Length > 2 ? " (" + parts[2] + ")" : "");
            }
            Item = item;
        }

        internal bool PendingFor(ToolPurchaseOption option)
        {
            // Compares by reference with the tool option captured when the request opened.
            return ReferenceEquals(purchase.Option, option);
        }

        /// <summary>
        /// Return value decides whether the original ServerCharge runs. During a replay it funds
        /// the buyer; otherwise it passes affordable or inapplicable charges through and turns
        /// unaffordable ones into a request.
        /// </summary>
        internal static bool BeforeCharge(NetworkConnectionToClient conn, PlayerController player, int price, int seen, string reason)
        {
            Funding active = Active;
            if (active != null && active.settling)
            {
                // The replayed charge must repeat exactly the opened request: same buyer, price
                // and reason, the same current purchase, still valid, and only the first charge
                // call of the replay.
                if (active.chargeEntered || conn != active.Buyer || price != active.Price || seen != price
                    || reason != active.Reason || !active.purchase.Matches(Purchase.Current) || !active.Valid())
                    return false;

                active.chargeEntered = true;
                // If any transfer fails, false skips the charge and Complete refunds whatever was
                // already moved.
                return active.FundBuyer();
            }

            PlayerController eligible;
            // Funding does not apply in any of these cases, so the charge runs unchanged and
            // succeeds or fails on its own.
            if (!GameMode.IsIncremental || !NetworkServer.active || Purchase.Current == null || price != seen || price <= 0
                || !FundingNet.Supports(conn) || !Wallets.Eligible(conn, out eligible) || player != eligible
                || !player.balanceKnown || SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping
                || FinanceManager.instance == null)
                return true;

            // Clears an expired or invalid request first so it cannot block this purchase.
            Tick();
            if (Active != null && Active.Buyer == conn && Active.purchase.Matches(Purchase.Current))
            {
                FundingNet.Push(conn, "This purchase already has a funding request. Cancel it to buy separately.");
                return false;
            }

            int balance = FinanceManager.instance.GetAccount(player.steamId)?.balance ?? 0;
            // Money the player has committed to the open request is not spendable. With a balance
            // of 5000 and a 2000 pledge, a 3500 price falls through to funding.
            if (price <= balance - Held(player.steamId))
                return true;

            // Only one request may be open at a time; the charge is still refused.
            if (Active != null)
            {
                FundingNet.Push(conn, "Another funding request is already open.");
            }
            else
            {
                // Refuses at once when every participant's balance together cannot cover the
                // shortfall, instead of opening a request that can never fill.
                int missing = UnfundableCents(player.steamId, price - balance);
                if (missing > 0)
                {
                    FundingNet.Push(conn, "The crew needs another " + Money.ExactGrouped(missing) + " to afford this purchase.");
                    return false;
                }

                // TryPlan may fill Pledges with free-budget shares. It succeeds only with a plan
                // for the whole gap, and its rotation result is kept aside in nextFreeExtra.
                Funding funding = Active = new Funding(Purchase.Current, conn, player, price, reason);
                funding.automatic = FreeBudget.TryPlan(funding.finance, funding.BuyerId, funding.Gap, funding.Pledges,
                    lastFreeExtra, out funding.nextFreeExtra);
                if (funding.automatic)
                {
                    funding.Remaining = 0;
                    // A full automatic plan needs no votes, so the replay runs immediately.
                    funding.Complete();
                }
                else
                {
                    FundingNet.Broadcast("");
                }
            }
            // The original charge is always skipped on this path; any real charge happens later
            // through the replay.
            return false;
        }

        // Cents the buyer and every connected participant together still cannot cover.
        private static int UnfundableCents(ulong buyer, int gap)
        {
            // The buyer is pre-counted because the gap already subtracts their balance. With a gap
            // of 1800 and participants holding 1000 and 500, 300 cents remain missing. A negative
            // balance contributes nothing.
            HashSet<ulong> counted = new HashSet<ulong> { buyer };
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                PlayerController player;
                ulong id;
                // Counts only participant connections whose registered id matches their
                // controller's, and each id once.
                if (Wallets.Eligible(conn, out player) && FundingNet.Participants.TryGetValue(conn, out id)
                    && id == player.steamId && counted.Add(id))
                {
                    int balance = FinanceManager.instance.GetAccount(id)?.balance ?? 0;
                    if (balance >= gap)
                        return 0;
                    gap -= Math.Max(0, balance);
                }
            }
            return gap;
        }

        internal static int Held(ulong id)
        {
            Funding active = Active;
            // Nothing is held once settling starts, because the pledges are then being moved for
            // real.
            if (active == null || active.settling)
                return 0;

            if (id != active.BuyerId)
            {
                int pledged;
                if (!active.Pledges.TryGetValue(id, out pledged))
                    return 0;
                return pledged;
            }
            // The buyer's whole balance at opening is reserved for the purchase, so they cannot
            // spend it elsewhere while crewmates pledge.
            return active.Own;
        }

        private bool Valid()
        {
            PlayerController player;
            // Each condition ties the request to the world it opened in: same finance manager,
            // same shop instance, same account object, buyer still eligible under the same id, and
            // before the deadline.
            return NetworkServer.active && GameMode.IsIncremental && !SaveManager.LoadInProgress
                && !IncrementalEggSwap.ServerSwapping && NetworkTime.time < Deadline
                && finance != null && finance == FinanceManager.instance
                && purchase.Shop != null && purchase.Shop == IncrementalTools.Instance
                && buyerAccount == finance.GetAccount(BuyerId)
                && Wallets.Eligible(Buyer, out player) && player.steamId == BuyerId;
        }

        internal static void Tick()
        {
            Funding active = Active;
            // A settling request is never ended here; Complete ends it itself.
            if (active != null && !active.settling && !active.Valid())
            {
                active.End(NetworkTime.time >= active.Deadline
                    ? "Funding request expired."
                    : "Purchase canceled because the buyer or shop is unavailable.");
            }
        }

        internal static void Leave(NetworkConnectionToClient conn)
        {
            Funding active = Active;
            if (active == null || active.settling)
                return;

            // The buyer leaving cancels the request; any other participant leaving only withdraws
            // their pledge. This must run while the connection is still in Participants, so its id
            // can be found.
            if (conn == active.Buyer)
            {
                active.End("Funding request canceled. The buyer left.");
                return;
            }

            ulong id;
            if (FundingNet.Participants.TryGetValue(conn, out id))
                active.Withdraw(id);
        }

        private void Withdraw(ulong id)
        {
            int pledged;
            if (Pledges.TryGetValue(id, out pledged))
            {
                Pledges.Remove(id);
                // Returns the pledge to Remaining and bumps Revision, which invalidates pledge
                // votes still aimed at the old state.
                Remaining += pledged;
                Revision++;
                FundingNet.Broadcast("");
            }
        }

        internal static void Respond(NetworkConnectionToClient conn, FundingVote vote)
        {
            Tick();
            Funding active = Active;
            PlayerController player;
            // Supports is checked first, so the Participants indexer below always finds the key
            // and cannot throw.
            if (!FundingNet.Supports(conn) || !Wallets.Eligible(conn, out player)
                || FundingNet.Participants[conn] != player.steamId)
                return;

            // A vote for a closed, replaced or settling request just gets the current snapshot
            // back, so the client resyncs.
            if (active == null || vote.Id != active.Id || active.settling)
            {
                FundingNet.Push(conn, "");
                return;
            }

            if (vote.Action == ActionCancel && conn == active.Buyer)
            {
                active.End("Funding request canceled by the buyer.");
                return;
            }

            // Apart from canceling, the buyer cannot act on their own request.
            if (conn == active.Buyer)
                return;

            if (vote.Action == ActionWithdraw)
            {
                active.Withdraw(player.steamId);
                FundingNet.Push(conn, "");
                return;
            }

            // Each player may pledge once per request and must withdraw before changing the
            // amount. The amount must be positive, within Remaining and within their balance, and
            // the vote must carry the current Revision.
            if (vote.Action != ActionPledge || vote.Revision != active.Revision || active.Pledges.ContainsKey(player.steamId)
                || vote.Cents <= 0 || vote.Cents > active.Remaining
                || vote.Cents > (active.finance.GetAccount(player.steamId)?.balance ?? 0))
            {
                FundingNet.Push(conn, "Review the current balance and choose your contribution again.");
                return;
            }

            active.Pledges.Add(player.steamId, vote.Cents);
            active.Remaining -= vote.Cents;
            active.Revision++;
            // Remaining can only reach zero exactly, since pledges never exceed it. For example,
            // Remaining 1800 and a pledge of 1800 trigger the replay.
            if (active.Remaining == 0)
            {
                active.Complete();
                return;
            }
            FundingNet.Broadcast("");
        }

        private bool CanPay(ulong id, int cents)
        {
            FinanceManager.PlayerAccount account = finance.GetAccount(id);
            // For an automatic plan, the payer's free-budget-marked money must also cover the
            // share, not just the balance.
            return account != null && account.balance >= cents && FundingNet.Online(id)
                && (!automatic || FreeBudget.Marked(account) >= cents);
        }

        // Moves every pledge into the buyer's wallet just before the original charge runs.
        private bool FundBuyer()
        {
            int balance = finance.GetAccount(BuyerId)?.balance ?? 0;
            // Aborts if the buyer's balance fell below Own since opening, or if adding the gap
            // would overflow int; the long cast keeps that check itself from overflowing.
            if (balance < Own || (long)balance + Gap > int.MaxValue)
                return false;

            // Every pledge is checked before any money moves, so a failing payer usually stops the
            // purchase before any transfer.
            foreach (KeyValuePair<ulong, int> pledge in Pledges)
            {
                if (!CanPay(pledge.Key, pledge.Value))
                    return false;
            }

            foreach (KeyValuePair<ulong, int> pledge in Pledges)
            {
                // Rechecks each payer after transfers have begun, since earlier moves may have
                // changed balances.
                if (moved.Count > 0 && !CanPay(pledge.Key, pledge.Value))
                    return false;

                FinanceManager.PlayerAccount account = finance.GetAccount(pledge.Key);
                BudgetMove move = new BudgetMove { MarkedFirst = automatic };
                moved.Add((account, move));
                // Any partial transfer, or a sent, received or marked amount that differs from the
                // pledge, aborts the purchase.
                if (Wallets.Move(finance, pledge.Key, BuyerId, pledge.Value, account.displayName, BuyerName, move) != pledge.Value
                    || move.Sent != pledge.Value || move.Received != pledge.Value
                    || (automatic && move.MarkedSpent != pledge.Value))
                    return false;
            }
            return true;
        }

        internal static void Charged(bool success)
        {
            // Counts only a success from the replayed, funded charge; ordinary charges outside a
            // settling request change nothing.
            if (success && Active != null && Active.settling && Active.chargeEntered)
                Active.paid = true;
        }

        private void Complete()
        {
            // Set before the replay so Held, Tick, Leave and Respond leave the request alone while
            // its charge runs again.
            settling = true;
            try
            {
                // The replay goes back through the shop, which re-enters BeforeCharge on the
                // settling branch.
                purchase.Replay();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Funded shop purchase: " + e);
            }
            finally
            {
                try
                {
                    if (!paid)
                    {
                        // Newest transfer first, returning only what each payer's buyer actually
                        // received. Each refund has its own try, so one failure does not skip the
                        // others.
                        for (int i = moved.Count - 1; i >= 0; i--)
                        {
                            FinanceManager.PlayerAccount account = moved[i].Item1;
                            BudgetMove move = moved[i].Item2;
                            if (move.Received <= 0)
                                continue;

                            // The refund carries the original move's MarkedSpent in
                            // RestoreOnReceipt.
                            BudgetMove refund = new BudgetMove { RestoreOnReceipt = move.MarkedSpent };
                            try
                            {
                                Wallets.Move(finance, BuyerId, account.steamId, move.Received, BuyerName, account.displayName, refund);
                            }
                            catch (Exception e)
                            {
                                Plugin.Log.LogError("Crew payment refund: " + e);
                            }
                        }
                    }
                }
                finally
                {
                    // The free-budget rotation advances only when an automatic purchase was paid,
                    // so a failed one leaves the next plan unchanged.
                    if (paid && automatic)
                        lastFreeExtra = nextFreeExtra;

                    string success = automatic
                        ? BuyerName + " used " + Money.ExactGrouped(Gap) + " of crew Free Budget to buy " + Item + "."
                        : BuyerName + " purchased " + Item + " with crew funding.";
                    // The inner finally always closes the request, even if a refund threw.
                    End(paid ? success : "Purchase canceled. Check the current price, stock and balances.");
                }
            }
        }

        private void End(string message)
        {
            // Active is cleared before broadcasting, so every pushed snapshot has Id 0 and clients
            // see the request closed.
            Active = null;
            FundingNet.Broadcast(message);
        }
    }

    [HarmonyPatch(typeof(PlayerCamera), "UpdateRotation")]
    internal static class FundingCamera
    {
        private static bool Prefix(PlayerCamera __instance)
        {
            // Returning false skips the camera rotation while the wallet menu holds the camera.
            return !WalletMenu.LocksCamera(__instance);
        }
    }

    [HarmonyPatch(typeof(IncrementalTools), "ServerCharge")]
    internal static class FundingCharge
    {
        private static bool Prefix(NetworkConnectionToClient conn, PlayerController controller, int cents, int seenCents, string reason)
        {
            // Returning false skips ServerCharge entirely. The postfix still runs, with __result
            // left at false.
            return Funding.BeforeCharge(conn, controller, cents, seenCents, reason);
        }

        private static void Postfix(bool __result)
        {
            Funding.Charged(__result);
        }
    }

    internal static class FundingNet
    {
        /// <summary>
        /// Sentinel display name sent with steam id ulong.MaxValue; FundingProbe recognises the
        /// pair as a join request, not a real account.
        /// </summary>
        internal const string Probe = "SeparateWallets/funding/1?";

        /// <summary>
        /// Server side: connections that announced support, mapped to the steam id of their player
        /// at join time.
        /// </summary>
        internal static readonly Dictionary<NetworkConnectionToClient, ulong> Participants =
            new Dictionary<NetworkConnectionToClient, ulong>();
        /// <summary>
        /// Client-side state: last feedback line, the latest snapshot, whether any snapshot
        /// arrived, and the pledge draft. probes and nextProbe pace at most five probes, three
        /// seconds apart.
        /// </summary>
        internal static string Feedback = "";
        internal static FundingState View;
        internal static bool Ready;
        internal static int Draft;
        private static int probes;
        private static float nextProbe;

        internal static void Codecs()
        {
            // Field order must match between each writer and its reader, or every later field is
            // misread.
            Writer<FundingVote>.write = (writer, vote) =>
            {
                writer.WriteUInt(vote.Id);
                writer.WriteUInt(vote.Revision);
                writer.WriteInt(vote.Cents);
                writer.WriteByte(vote.Action);
            };
            Reader<FundingVote>.read = reader => new FundingVote
            {
                Id = reader.ReadUInt(),
                Revision = reader.ReadUInt(),
                Cents = reader.ReadInt(),
                Action = reader.ReadByte()
            };
            Writer<FundingState>.write = (writer, state) =>
            {
                writer.WriteUInt(state.Id);
                writer.WriteUInt(state.Revision);
                writer.WriteInt(state.Price);
                writer.WriteInt(state.Gap);
                writer.WriteInt(state.Left);
                writer.WriteInt(state.Mine);
                writer.WriteBool(state.Buyer);
                writer.WriteDouble(state.Deadline);
                writer.WriteString(state.Name);
                writer.WriteString(state.Item);
                writer.WriteString(state.Notice);
            };
            Reader<FundingState>.read = reader => new FundingState
            {
                Id = reader.ReadUInt(),
                Revision = reader.ReadUInt(),
                Price = reader.ReadInt(),
                Gap = reader.ReadInt(),
                Left = reader.ReadInt(),
                Mine = reader.ReadInt(),
                Buyer = reader.ReadBool(),
                Deadline = reader.ReadDouble(),
                Name = reader.ReadString(),
                Item = reader.ReadString(),
                Notice = reader.ReadString()
            };
        }

        internal static void StartServer()
        {
            // Clears leftover participants and any request before registering the vote handler;
            // the true argument makes Mirror require authenticated connections.
            StopServer();
            NetworkServer.ReplaceHandler<FundingVote>(Funding.Respond, true);
        }

        internal static void StopServer()
        {
            Participants.Clear();
            Funding.Active = null;
        }

        internal static void StartClient()
        {
            ResetClient();
            NetworkClient.ReplaceHandler<FundingState>(Receive, true);
        }

        internal static void ResetClient()
        {
            // Id 0 in the default View means no request is shown.
            View = default(FundingState);
            Draft = 0;
            Ready = false;
            probes = 0;
            nextProbe = 0f;
            Feedback = "";
        }

        internal static bool Supports(NetworkConnectionToClient conn)
        {
            return conn != null && Participants.ContainsKey(conn);
        }

        internal static bool Online(ulong id)
        {
            // A player counts as online only while some participant connection with that id still
            // controls a player with the same id.
            foreach (KeyValuePair<NetworkConnectionToClient, ulong> participant in Participants)
            {
                PlayerController player;
                if (participant.Value == id && Wallets.Eligible(participant.Key, out player) && player.steamId == id)
                    return true;
            }
            return false;
        }

        // Announces funding support to the server a few times until it answers.
        internal static void TickClient()
        {
            // Waits until the finance manager has spawned on this client and the local balance is
            // known; stops after a reply sets Ready or after five probes.
            if (Ready || probes >= 5 || Time.unscaledTime < nextProbe || !NetworkClient.ready
                || NetworkClient.localPlayer == null || FinanceManager.instance == null
                || FinanceManager.instance.netId == 0u
                || !NetworkClient.spawned.ContainsKey(FinanceManager.instance.netId))
                return;

            PlayerController player = NetworkClient.localPlayer.GetComponent<PlayerController>();
            if (player != null && player.balanceKnown)
            {
                probes++;
                nextProbe = Time.unscaledTime + 3f;
                // The sentinel id and name reach the server through the normal command, where
                // FundingProbe intercepts them.
                FinanceManager.instance.CmdRequestAccount(ulong.MaxValue, Probe, null);
            }
        }

        internal static void Join(NetworkConnectionToClient conn)
        {
            PlayerController player;
            if (!Wallets.Eligible(conn, out player))
                return;

            ulong steamId;
            // When the connection's steam id cannot be read, the controller's id is accepted; when
            // it can be read, it must match.
            if (!MyNetworkManager.TryGetSteamId(conn, out steamId) || steamId == player.steamId)
            {
                Participants[conn] = player.steamId;
                Push(conn, "");
            }
        }

        internal static void Leave(NetworkConnectionToClient conn)
        {
            Funding.Leave(conn);
            Participants.Remove(conn);
        }

        internal static void Broadcast(string notice = "")
        {
            // Sends over a snapshot of the keys, so a change to Participants during the loop
            // cannot break the enumeration.
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(Participants.Keys))
                Push(conn, notice);
        }

        internal static void Push(NetworkConnectionToClient conn, string notice = "")
        {
            ulong id;
            // Skips connections that never joined or are not ready for messages.
            if (!Participants.TryGetValue(conn, out id) || !conn.isReady)
                return;

            Funding active = Funding.Active;
            FundingState state = new FundingState { Notice = notice };
            if (active != null)
            {
                state.Id = active.Id;
                state.Revision = active.Revision;
                state.Price = active.Price;
                state.Gap = active.Gap;
                state.Left = active.Remaining;
                // TryGetValue leaves Mine at zero when this participant has no pledge.
                active.Pledges.TryGetValue(id, out state.Mine);
                state.Deadline = active.Deadline;
                state.Buyer = conn == active.Buyer;
                state.Name = active.BuyerName;
                state.Item = active.Item;
            }
            conn.Send(state);
        }

        internal static void Receive(FundingState state)
        {
            // Going from revision 3 to 4, or to another request, clears the draft and old
            // feedback. A notice clears the draft too, so the player re-enters an amount.
            bool changed = state.Id != View.Id || state.Revision != View.Revision;
            // Only a new non-zero Id counts as a newly opened request and triggers the invitation
            // line.
            bool opened = state.Id != 0u && state.Id != View.Id;
            if (changed || !string.IsNullOrEmpty(state.Notice))
                Draft = 0;
            if (changed)
                Feedback = "";

            Ready = true;
            View = state;
            if (opened)
            {
                Announce(state.Name + " needs " + Money.ExactGrouped(state.Gap) + " for " + state.Item + ". Press "
                    + Plugin.BudgetKey.Value.ToString() + " and choose Crew funding to contribute.");
            }
            if (!string.IsNullOrEmpty(state.Notice))
                Announce(state.Notice);
        }

        // Shows the line in the text chat plugin when it is installed.
        private static void Announce(string line)
        {
            // Feedback is always updated. The line also goes to the text chat plugin's view, found
            // by reflection, only when that plugin is loaded.
            Feedback = line;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("crack.textchat", out info) || info.Instance == null)
                return;

            Type viewType = AccessTools.TypeByName("CrackTextChat.ChatView");
            Component view = viewType == null ? null : info.Instance.GetComponent(viewType);
            if (view != null)
                AccessTools.Method(view.GetType(), "Add").Invoke(view, new object[] { "Crew funding", line, true });
        }

        internal static void Submit(byte action, int cents = 0)
        {
            // The vote echoes the viewed Id and Revision, so the server can reject it if the
            // request moved on.
            if (Ready && View.Id != 0u && NetworkClient.ready)
            {
                NetworkClient.Send(new FundingVote
                {
                    Id = View.Id,
                    Revision = View.Revision,
                    Action = action,
                    Cents = cents
                });
            }
        }
    }

    [HarmonyPatch(typeof(FinanceManager), "UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient")]
    internal static class FundingProbe
    {
        private static bool Prefix(ulong steamId, string displayName, NetworkConnectionToClient sender)
        {
            // Only the exact sentinel pair is intercepted; every other account request reaches the
            // game unchanged.
            if (!GameMode.IsIncremental || steamId != ulong.MaxValue || displayName != FundingNet.Probe)
                return true;

            FundingNet.Join(sender);
            // Returning false keeps the game from handling the sentinel as a real account.
            return false;
        }
    }

    [HarmonyPatch(typeof(SaveManager), "ParseWorld")]
    internal static class LoadFreeBudget
    {
        private static void Postfix(string json, WorldSaveData __result)
        {
            IncrementalWorldSaveData incremental = __result as IncrementalWorldSaveData;
            if (incremental != null)
            {
                // Parses the same save JSON a second time to read the extra free-budget field; a
                // failed parse passes null to Restore.
                WalletWorldSaveData saved = JsonUtility.FromJson<WalletWorldSaveData>(json);
                FreeBudget.Restore(incremental.finance, saved != null ? saved.separateWalletsFreeBudget : null);
            }
        }
    }

    internal static class MoneyRules
    {
        /// <summary>
        /// Each limit is the room left before that balance would overflow int, so no share can push
        /// a wallet past int.MaxValue.
        /// </summary>
        internal static int Divide(int cents, IReadOnlyList<int> balances, int start, int[] shares, out int lastExtra)
        {
            int[] limits = new int[balances.Count];
            for (int i = 0; i < limits.Length; i++)
                limits[i] = int.MaxValue - Math.Max(0, balances[i]);
            return DivideByCapacity(cents, limits, start, shares, out lastExtra);
        }

        // Splits cents evenly, starting at start, capping each share at its limit; returns what is left over.
        internal static int DivideByCapacity(int cents, IReadOnlyList<int> limits, int start, int[] shares, out int lastExtra)
        {
            lastExtra = -1;
            List<int> open = new List<int>(limits.Count);
            for (int i = 0; i < limits.Count; i++)
            {
                // Rotates the order so start is first; it decides who receives the remainder
                // cents. Zero or negative limits never get a share.
                int index = (start + i) % limits.Count;
                if (limits[index] > 0)
                    open.Add(index);
            }

            int left = cents;
            while (left > 0 && open.Count > 0)
            {
                int even = left / open.Count;
                bool capped = false;
                // Walks backwards so RemoveAt keeps the remaining indices valid. Capping changes
                // left, so the next round recomputes the even share.
                for (int i = open.Count - 1; i >= 0; i--)
                {
                    int index = open[i];
                    int limit = limits[index];
                    if (limit <= even)
                    {
                        shares[index] = limit;
                        left -= shares[index];
                        open.RemoveAt(i);
                        capped = true;
                    }
                }

                if (!capped)
                {
                    // The first `extra` open entries in rotated order get one more cent. With 11
                    // cents over three open entries and start 1, indexes 1 and 2 get 4, index 0
                    // gets 3, and lastExtra is 2.
                    int extra = left % open.Count;
                    for (int i = 0; i < open.Count; i++)
                    {
                        int index = open[i];
                        shares[index] = even + (i < extra ? 1 : 0);
                        if (i < extra)
                            lastExtra = index;
                    }
                    left = 0;
                }
            }
            // Non-zero only when every entry hit its limit before all cents were placed.
            return left;
        }

        internal static bool TryReadAmount(string text, out int cents)
        {
            cents = 0;
            // A comma is accepted as the decimal point. At most 16 characters, one point, two
            // decimals and digits only, so "12,5" gives 1250, while "1.999" and "-3" fail.
            string value = (text ?? "").Trim().Replace(',', '.');
            if (value.Length == 0 || value.Length > 16)
                return false;

            int point = value.IndexOf('.');
            if (point >= 0 && (value.Length - point - 1 > 2 || value.LastIndexOf('.') != point))
                return false;

            foreach (char ch in value)
            {
                if ((ch < '0' || ch > '9') && ch != '.')
                    return false;
            }

            decimal amount;
            // Amounts at or below zero, or above int.MaxValue/100, are rejected; with at most two
            // decimals, multiplying by 100 is exact.
            if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)
                || amount <= decimal.Zero || amount > int.MaxValue / 100m)
                return false;

            cents = (int)(amount * 100m);
            return cents > 0;
        }
    }

    internal static class OfflineWallets
    {
        internal static bool IsLocalHost
        {
            get
            {
                // True only on a host whose local player is the identity of the server's local
                // connection.
                return NetworkServer.active && NetworkServer.localConnection != null && NetworkClient.localPlayer != null
                    && NetworkServer.localConnection.identity == NetworkClient.localPlayer;
            }
        }

        // Collects the ids of everyone connected; returns a message when wallets cannot be claimed now.
        private static string ReadRoster(HashSet<ulong> connected, out PlayerController host)
        {
            host = null;
            if (!GameMode.IsIncremental || !IsLocalHost || !Wallets.Eligible(NetworkServer.localConnection, out host))
                return "Only the session host can claim an offline wallet.";

            if (SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping || FinanceManager.instance == null || !host.balanceKnown)
                return "Wallets are loading. Try again in a moment.";

            connected.Add(host.steamId);
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
            {
                if (conn == null)
                    continue;

                PlayerController player = conn.identity != null ? conn.identity.GetComponent<PlayerController>() : null;
                // Both the controller's id and the connection's steam id are recorded. A
                // connection with neither aborts, so a player still joining is not shown as
                // offline.
                bool known = player != null && Wallets.PersonalId(player.steamId);
                if (known)
                    connected.Add(player.steamId);

                ulong steamId;
                if (MyNetworkManager.TryGetSteamId(conn, out steamId) && Wallets.PersonalId(steamId))
                    connected.Add(steamId);
                else if (!known)
                    return "A player is joining. Check again when they finish connecting.";
            }
            return "";
        }

        internal static string List(List<Offer> offers)
        {
            offers.Clear();
            HashSet<ulong> connected = new HashSet<ulong>();
            PlayerController host;
            string message = ReadRoster(connected, out host);
            if (message.Length != 0)
                return message;

            foreach (FinanceManager.PlayerAccount account in FinanceManager.instance.GetSaveData().accounts)
            {
                // Offers only personal ids with a positive balance and nobody connected under
                // them, sorted by id for a stable list.
                if (account != null && Wallets.PersonalId(account.steamId) && account.balance > 0 && !connected.Contains(account.steamId))
                    offers.Add(new Offer(account));
            }
            offers.Sort((a, b) => a.Id.CompareTo(b.Id));
            return "";
        }

        internal static string Claim(Offer offer)
        {
            // The roster is read again at claim time, since players may have joined after the list
            // was built.
            HashSet<ulong> connected = new HashSet<ulong>();
            PlayerController host;
            string message = ReadRoster(connected, out host);
            if (message.Length != 0)
                return message;

            if (offer == null || !Wallets.PersonalId(offer.Id) || connected.Contains(offer.Id))
                return "This wallet is no longer available to claim.";

            FinanceManager finance = FinanceManager.instance;
            FinanceManager.PlayerAccount account = finance.GetAccount(offer.Id);
            // Must be the same account object with the balance unchanged since listing, or the
            // claim stops so the host can review the new amount.
            if (account != offer.Account || offer.Cents <= 0 || account.balance != offer.Cents)
                return "The wallet changed. Select it again to review the new balance.";

            FinanceManager.PlayerAccount own = finance.GetAccount(host.steamId);
            if (own == null)
                return "Your wallet is still loading.";

            // Only full claims are allowed; the long sum catches overflow of the host's wallet.
            if ((long)own.balance + offer.Cents > int.MaxValue)
                return "Your wallet has too little room for the full balance.";

            int claimed = Wallets.Move(finance, offer.Id, host.steamId, offer.Cents, offer.Account.displayName, Wallets.Display(host), null);
            if (claimed != offer.Cents)
                return "Check both balances before trying again.";

            return "Claimed " + Money.ExactGrouped(claimed) + " from " + offer.Name + ".";
        }

        internal sealed class Offer
        {
            internal readonly FinanceManager.PlayerAccount Account;
            internal readonly int Cents;

            internal ulong Id
            {
                get { return Account.steamId; }
            }

            internal string Name
            {
                get { return !string.IsNullOrWhiteSpace(Account.displayName) ? Account.displayName : "Player"; }
            }

            /// <summary>
            /// Snapshots the balance at listing time; Claim compares against it.
            /// </summary>
            internal Offer(FinanceManager.PlayerAccount account)
            {
                Account = account;
                Cents = account.balance;
            }
        }
    }

    [HarmonyPatch(typeof(GameMenu), "Open")]
    internal static class OpenPauseMenu
    {
        private static void Postfix(GameMenu __instance, CanvasGroup ____mainPanel, ref CanvasGroup[] ____panels)
        {
            // Builds the panels only once per menu, on the first open in the incremental mode.
            if (!GameMode.IsIncremental || !__instance.IsOpen || ____mainPanel == null)
                return;

            WalletMenu menu = __instance.GetComponent<WalletMenu>();
            if (menu != null)
                return;

            menu = __instance.gameObject.AddComponent<WalletMenu>();
            try
            {
                CanvasGroup walletPanel = menu.Build(__instance, ____mainPanel);
                CanvasGroup budgetPanel = menu.BuildBudgetPanel();
                // The private panel array is resized only after both panels are built, so a build
                // failure leaves it unchanged and DiscardIncompleteMenu removes the partial menu.
                Array.Resize(ref ____panels, ____panels.Length + 2);
                ____panels[____panels.Length - 2] = walletPanel;
                ____panels[____panels.Length - 1] = budgetPanel;
            }
            catch (Exception e)
            {
                menu.DiscardIncompleteMenu();
                Plugin.Log.LogError("Could not build the Wallet menu. " + e);
            }
        }
    }
}
