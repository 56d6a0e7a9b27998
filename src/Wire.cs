/*
 * Defines the custom Mirror messages and runs the wallet transfer protocol between client and
 * server. On the client, UpdateClient probes the host up to three times with CapabilityQuery until
 * a reply confirms support. After that, Submit sends one numbered WalletSendV1 at a time and
 * resends it every 4 seconds until OnReply gets a reply with the same number. On the server,
 * OnSend keeps each connection's last reply: a repeated number gets the same answer and an older
 * one gets Stale. Transfer checks both players before moving cents through Wallets.Move, and the
 * start, stop and Forget steps also reset the funding and free-budget subsystems.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace SeparateWallets
{
    /// <summary>
    /// Sent as a single byte in WalletReplyV1; Available with Number 0 is the capability answer.
    /// </summary>
    internal enum Decision : byte
    {
        Available,
        Sent,
        InvalidAmount,
        Funds,
        RecipientGone,
        Full,
        Busy,
        Stale,
        Unknown
    }

    internal struct FundingState : NetworkMessage
    {
        internal uint Id, Revision;
        internal int Price, Gap, Left, Mine;
        internal bool Buyer;
        internal double Deadline;
        internal string Name, Item, Notice;
    }

    internal struct FundingVote : NetworkMessage
    {
        internal uint Id, Revision;
        internal int Cents;
        internal byte Action;
        internal const byte Confirm = 1, Withdraw = 2, Cancel = 3;
    }

    internal struct FreeBudgetRate : NetworkMessage
    {
        internal byte Percent;
    }

    internal struct FreeBudgetState : NetworkMessage
    {
        internal byte Percent;
        internal int Marked;
        internal bool Reply;
    }

    internal struct WalletSendV1 : NetworkMessage
    {
        internal uint Number;
        internal uint Recipient;
        internal int Cents;
    }

    internal struct WalletReplyV1 : NetworkMessage
    {
        internal uint Number;
        internal Decision Status;
    }

    internal static class Wire
    {
        // Sent as the display name of an account request; a host running this
        // plugin answers it instead of handling it as a normal request.
        internal const string CapabilityQuery = "SeparateWallets/transfer/1?";

        /// <summary>
        /// Maximum capability probes per client session; ResetClient sets the count back to zero.
        /// </summary>
        const int Probes = 3;

        internal static string Feedback { get; private set; } = "";
        internal static uint LastSuccess { get; private set; }
        /// <summary>
        /// A host counts as supported when this process is itself the server, or once a probe reply
        /// has set confirmed.
        /// </summary>
        internal static bool HostSupportsWallets => Plugin.Installed && (NetworkServer.active || confirmed);
        internal static bool Waiting => pending.HasValue;
        internal static bool ProbeFinished => probes >= Probes && Time.unscaledTime >= nextProbe;

        static bool confirmed;
        static float nextProbe; static int probes;
        /// <summary>
        /// sequence numbers this session's requests; pending holds the one unanswered request, if
        /// any.
        /// </summary>
        static uint sequence; static WalletSendV1? pending;
        static string pendingName = ""; static float retryAt;
        /// <summary>
        /// Server side: the last reply sent on each connection, kept to replay duplicates; cleared
        /// on start and stop, and per connection by Forget.
        /// </summary>
        static readonly Dictionary<NetworkConnectionToClient, WalletReplyV1> processed = new Dictionary<NetworkConnectionToClient, WalletReplyV1>();

        /// <summary>
        /// Hand-written codecs send Number and Recipient as uints, then Cents as an int, and the
        /// reply's Decision as one byte; write and read order must match.
        /// </summary>
        internal static void InstallCodecs()
        {
            Writer<WalletSendV1>.write = (writer, message) =>
            {
                writer.WriteUInt(message.Number);
                writer.WriteUInt(message.Recipient);
                writer.WriteInt(message.Cents);
            };
            Reader<WalletSendV1>.read = reader => new WalletSendV1
            {
                Number = reader.ReadUInt(),
                Recipient = reader.ReadUInt(),
                Cents = reader.ReadInt()
            };
            Writer<WalletReplyV1>.write = (writer, message) =>
            {
                writer.WriteUInt(message.Number);
                writer.WriteByte((byte)message.Status);
            };
            Reader<WalletReplyV1>.read = reader => new WalletReplyV1
            {
                Number = reader.ReadUInt(),
                Status = (Decision)reader.ReadByte()
            };
        }

        internal static void StartServer()
        {
            processed.Clear();
            FundingNet.StartServer();
            FreeBudgetNet.StartServer();
            NetworkServer.ReplaceHandler<WalletSendV1>(OnSend, true);
        }

        internal static void StartClient()
        {
            ResetClient();
            FundingNet.StartClient();
            FreeBudgetNet.StartClient();
            NetworkClient.ReplaceHandler<WalletReplyV1>(OnReply, true);
        }

        internal static void ResetClient()
        {
            FundingNet.ResetClient();
            FreeBudgetNet.ResetClient();
            confirmed = false; probes = 0; nextProbe = 0; sequence = 0;
            pending = null; pendingName = ""; Feedback = ""; LastSuccess = 0;
        }

        internal static void StopServer()
        {
            processed.Clear();
            FundingNet.StopServer();
            FreeBudgetNet.StopServer();
        }
        internal static void Forget(NetworkConnectionToClient connection)
        {
            processed.Remove(connection);
            FundingNet.Leave(connection);
            FreeBudgetNet.Leave(connection);
        }

        internal static void Shutdown()
        {
            // Removes the handlers for every message type declared here, plus FreeBudgetRelease,
            // then resets both server and client state.
            NetworkServer.UnregisterHandler<FreeBudgetRate>();
            NetworkServer.UnregisterHandler<FreeBudgetRelease>();
            NetworkClient.UnregisterHandler<FreeBudgetState>();
            NetworkServer.UnregisterHandler<FundingVote>();
            NetworkClient.UnregisterHandler<FundingState>();
            NetworkServer.UnregisterHandler<WalletSendV1>();
            NetworkClient.UnregisterHandler<WalletReplyV1>();
            StopServer(); ResetClient();
        }

        internal static void UpdateClient()
        {
            if (!NetworkClient.isConnected || !NetworkClient.ready || NetworkClient.localPlayer == null) return;
            float now = Time.unscaledTime;
            if (!HostSupportsWallets && probes < Probes && now >= nextProbe)
            {
                var finance = FinanceManager.instance;
                // The probe waits for the spawned finance object and a known local balance; these
                // early returns do not use up a probe attempt.
                if (finance == null || finance.netId == 0 || !NetworkClient.spawned.ContainsKey(finance.netId)) return;
                var p = NetworkClient.localPlayer.GetComponent<PlayerController>();
                if (p == null || !p.balanceKnown) return;
                probes++; nextProbe = now + 3;
                // ulong.MaxValue is the Crew id, which CapabilityProbe on the host checks together
                // with the query name.
                finance.CmdRequestAccount(ulong.MaxValue, CapabilityQuery, null);
            }
            if (pending.HasValue && now >= retryAt)
            {
                // The resend keeps the same Number, so the server answers from processed instead
                // of transferring twice.
                retryAt = now + 4;
                NetworkClient.Send(pending.Value, Channels.Reliable);
            }
        }

        internal static void Submit(PlayerController target, int cents)
        {
            // Only one transfer may be outstanding; calls made while one is pending, or with
            // invalid input, are ignored without feedback.
            if (!HostSupportsWallets || Waiting || !NetworkClient.ready || target == null || cents <= 0) return;
            // Numbers only increase within a session, so at uint.MaxValue none is left and a
            // reconnect, which zeroes sequence, is needed.
            if (sequence == uint.MaxValue) { Feedback = "Reconnect to start a new transfer session."; return; }
            var request = new WalletSendV1 { Number = ++sequence, Recipient = target.netId, Cents = cents };
            pendingName = Wallets.Display(target); pending = request; Feedback = "Sending…";
            retryAt = Time.unscaledTime + 4; NetworkClient.Send(request, Channels.Reliable);
        }

        internal static void ClearFeedback() { if (!Waiting) Feedback = ""; }

        static void OnReply(WalletReplyV1 reply)
        {
            // Submit never uses Number 0 (the first request is 1), so this pair marks the
            // capability answer.
            if (reply.Number == 0 && reply.Status == Decision.Available) { confirmed = true; return; }
            if (!pending.HasValue || pending.Value.Number != reply.Number) return;
            int cents = pending.Value.Cents; pending = null;
            switch (reply.Status)
            {
                case Decision.Sent:
                    LastSuccess = reply.Number;
                    Feedback = "Sent " + Money.ExactGrouped(cents) + " to " + pendingName + "."; break;
                case Decision.Funds: Feedback = "Your balance is too low for that amount."; break;
                case Decision.Full: Feedback = "That amount would exceed the recipient’s wallet limit."; break;
                case Decision.RecipientGone: Feedback = "That player is no longer available."; break;
                case Decision.Busy: Feedback = "The game is loading. Try again in a moment."; break;
                case Decision.InvalidAmount: Feedback = "Enter a positive amount in dollars and cents."; break;
                // Stale, Unknown and any other status land here, because the outcome of the
                // request is unclear.
                default: Feedback = "Check your balance before sending again."; break;
            }
        }

        static void OnSend(NetworkConnectionToClient conn, WalletSendV1 request)
        {
            if (conn == null || !conn.isAuthenticated) return;
            if (processed.TryGetValue(conn, out var previous))
            {
                // A number at or below the last one handled is not run again: the same number
                // replays the stored decision and a lower one gets Stale.
                if (request.Number <= previous.Number)
                {
                    var duplicate = new WalletReplyV1
                    {
                        Number = request.Number,
                        Status = request.Number == previous.Number ? previous.Status : Decision.Stale
                    };
                    conn.Send(duplicate, Channels.Reliable);
                    return;
                }
            }

            // Store the result before sending so client retries can replay the
            // exact outcome. An exception leaves the outcome as Unknown.
            var reply = new WalletReplyV1 { Number = request.Number, Status = Decision.Unknown };
            processed[conn] = reply;
            try { reply.Status = Transfer(conn, request); }
            catch (Exception ex) { Plugin.Log.LogError("Transfer outcome could not be confirmed: " + ex); }
            processed[conn] = reply;
            conn.Send(reply, Channels.Reliable);
        }

        static Decision Transfer(NetworkConnectionToClient connection, WalletSendV1 m)
        {
            // Busy is returned outside incremental mode, during a load or egg swap, or before the
            // finance manager exists; the client shows it as a try-again message.
            if (!GameMode.IsIncremental || SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping
                || FinanceManager.instance == null) return Decision.Busy;
            if (m.Number == 0 || m.Cents <= 0) return Decision.InvalidAmount;
            // The recipient is looked up by netId and must be an eligible player whose own
            // connection holds that object, and it must not be the sender.
            if (!Wallets.Eligible(connection, out var sender)
                || !NetworkServer.spawned.TryGetValue(m.Recipient, out var recipientObject)
                || recipientObject == null
                || !Wallets.Eligible(recipientObject.connectionToClient, out var recipient)
                || recipientObject != recipient.netIdentity || recipient.steamId == sender.steamId) return Decision.RecipientGone;
            ulong networkSender = 0;
            // When the network manager can map the connection to an id, that id must match the
            // sender player's id; otherwise the request is refused as RecipientGone.
            if (MyNetworkManager.TryGetSteamId(connection, out networkSender) && networkSender != sender.steamId)
                return Decision.RecipientGone;
            if (!sender.balanceKnown || !recipient.balanceKnown) return Decision.Busy;
            var finance = FinanceManager.instance;
            int senderBefore = finance.GetAccount(sender.steamId)?.balance ?? 0;
            int recipientBefore = finance.GetAccount(recipient.steamId)?.balance ?? 0;
            // The amount Funding.Held reports for the sender can't be sent: a balance of 500 with
            // 200 held allows at most 300.
            if (senderBefore - Funding.Held(sender.steamId) < m.Cents) return Decision.Funds;
            // The long cast keeps the sum from overflowing while the recipient is checked against
            // int.MaxValue.
            if ((long)recipientBefore + m.Cents > int.MaxValue) return Decision.Full;
            // Move lets this transfer past the shared-transfer guard once; a moved amount that
            // differs from the request is reported as Unknown instead of Sent.
            if (Wallets.Move(finance, sender.steamId, recipient.steamId, m.Cents, Wallets.Display(sender), Wallets.Display(recipient)) != m.Cents)
                return Decision.Unknown;
            return Decision.Sent;
        }
    }
}
