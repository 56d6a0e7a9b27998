/*
 * Defines the network messages for wallet transfers, free budget and funding, and runs the client
 * and server sides of the transfer protocol in Wire. A client first checks whether the host
 * supports wallets: it sends up to three account requests carrying CapabilityQuery, three seconds
 * apart, and treats a reply with Number 0 and status Available as confirmation. After that, the
 * client keeps at most one transfer in flight, numbered by a sequence that only rises, and resends
 * it every four seconds until a reply with the same number arrives. The server caches the last
 * reply for each connection, so a resent request gets the same answer rather than a second debit.
 * Start, Reset, Stop and Shutdown clear this state between sessions.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Mirror;
using UnityEngine;

namespace SeparateWallets;

internal struct FreeBudgetRate : NetworkMessage
{
    internal byte Percent;
}

internal struct FreeBudgetRelease : NetworkMessage { }

internal struct FreeBudgetState : NetworkMessage
{
    internal byte Percent;
    internal int Marked;
    internal bool Reply;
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
    internal const byte Confirm = 1, Withdraw = 2, Cancel = 3;
    internal uint Id, Revision;
    internal int Cents;
    internal byte Action;
}

/// <summary>
/// Sent as one byte. A byte value that is not listed falls to the default message in OnReply.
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

// These transfers are strictly peer-to-peer: neither wallet may be the shared Crew account.
internal struct WalletSendV1 : NetworkMessage
{
    /// <summary>
    /// Per-session sequence number that starts at 1. Transfer rejects 0 as invalid.
    /// </summary>
    internal uint Number;
    /// <summary>
    /// The netId of the target player object, not a steamId. The server resolves it through its
    /// spawned objects.
    /// </summary>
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
    internal const string CapabilityQuery = "SeparateWallets/transfer/1?";
    private static bool confirmed;
    private static float nextProbe;
    private static int probes;
    private static uint sequence;
    private static WalletSendV1? pending;
    private static string pendingName = "";
    private static float retryAt;

    /// <summary>
    /// The host always qualifies. A pure client qualifies only after a capability reply has
    /// arrived.
    /// </summary>
    internal static bool HostSupportsWallets
    {
        get { return Plugin.Installed && (NetworkServer.active || confirmed); }
    }

    internal static bool Waiting
    {
        get { return pending.HasValue; }
    }

    internal static bool ProbeFinished
    {
        // Becomes true once three probes have gone out and the last three-second wait has run out
        // with no confirmation.
        get { return probes >= 3 && Time.unscaledTime >= nextProbe; }
    }

    internal static uint LastSuccess { get; private set; }
    internal static string Feedback { get; private set; } = "";

    internal static void InstallCodecs()
    {
        // Writers and readers must keep the same field order: Number, Recipient, Cents, and for
        // replies Number, then Status as a byte.
        Writer<WalletSendV1>.write = static (w, m) => { w.WriteUInt(m.Number); w.WriteUInt(m.Recipient); w.WriteInt(m.Cents); };
        Reader<WalletSendV1>.read = static r => new WalletSendV1 { Number = r.ReadUInt(), Recipient = r.ReadUInt(),
            Cents = r.ReadInt() };
        Writer<WalletReplyV1>.write = static (w, m) => { w.WriteUInt(m.Number); w.WriteByte((byte)m.Status); };
        Reader<WalletReplyV1>.read = static r => new WalletReplyV1 { Number = r.ReadUInt(),
            Status = (Decision)r.ReadByte() };
    }

    internal static void StartServer()
    {
        // Clearing the cache here stops sequence numbers from an earlier session being answered as
        // Stale or replayed.
        processed.Clear();
        FundingNet.StartServer();
        FreeBudgetNet.StartServer();
        NetworkServer.ReplaceHandler<WalletSendV1>(OnSend);
    }

    internal static void StartClient()
    {
        ResetClient();
        FundingNet.StartClient();
        FreeBudgetNet.StartClient();
        NetworkClient.ReplaceHandler<WalletReplyV1>(OnReply);
    }

    internal static void ResetClient()
    {
        FundingNet.ResetClient();
        FreeBudgetNet.ResetClient();
        confirmed = false;
        probes = 0;
        nextProbe = 0;
        // Resetting to 0 makes the next Submit use Number 1. This matches a server whose cache
        // entry was dropped by Forget or StartServer.
        sequence = 0;
        pending = null;
        pendingName = "";
        Feedback = "";
        LastSuccess = 0;
    }

    internal static void StopServer()
    {
        processed.Clear();
        FundingNet.StopServer();
        FreeBudgetNet.StopServer();
    }

    internal static void Forget(NetworkConnectionToClient c)
    {
        processed.Remove(c);
        FundingNet.Leave(c);
        FreeBudgetNet.Leave(c);
    }

    internal static void Shutdown()
    {
        NetworkServer.UnregisterHandler<FreeBudgetRate>();
        NetworkServer.UnregisterHandler<FreeBudgetRelease>();
        NetworkClient.UnregisterHandler<FreeBudgetState>();
        NetworkServer.UnregisterHandler<FundingVote>();
        NetworkClient.UnregisterHandler<FundingState>();
        NetworkServer.UnregisterHandler<WalletSendV1>();
        NetworkClient.UnregisterHandler<WalletReplyV1>();
        StopServer();
        ResetClient();
    }

    internal static void UpdateClient()
    {
        if (!NetworkClient.isConnected || !NetworkClient.ready || NetworkClient.localPlayer == null)
        {
            return;
        }
        float now = Time.unscaledTime;
        // A probe is counted only after the finance manager is spawned and the local balance is
        // known, so early frames don't use up the three attempts.
        if (!HostSupportsWallets && probes < 3 && now >= nextProbe)
        {
            FinanceManager manager = FinanceManager.instance;
            if (manager == null || manager.netId == 0 || !NetworkClient.spawned.ContainsKey(manager.netId))
            {
                return;
            }
            PlayerController local = NetworkClient.localPlayer.GetComponent<PlayerController>();
            if (local == null || !local.balanceKnown)
            {
                return;
            }
            probes++;
            nextProbe = now + 3f;
            manager.CmdRequestAccount(ulong.MaxValue, CapabilityQuery, null);
        }
        // Resends carry the same Number, so the server replays its cached reply instead of moving
        // money twice.
        if (pending.HasValue && now >= retryAt)
        {
            retryAt = now + 4f;
            NetworkClient.Send(pending.Value);
        }
    }

    internal static void Submit(PlayerController target, int cents)
    {
        if (!HostSupportsWallets || Waiting)
        {
            return;
        }
        if (!NetworkClient.ready || target == null || cents <= 0)
        {
            return;
        }
        // Stops before the sequence would wrap back to 0, which Transfer rejects and the server
        // cache would answer as Stale.
        if (sequence == uint.MaxValue)
        {
            Feedback = "Reconnect to start a new transfer session.";
            return;
        }
        WalletSendV1 message = new() { Number = ++sequence, Recipient = target.netId, Cents = cents };
        pendingName = Wallets.Display(target);
        pending = message;
        Feedback = "Sending…";
        retryAt = Time.unscaledTime + 4f;
        NetworkClient.Send(message);
    }

    internal static void ClearFeedback()
    {
        if (!Waiting)
        {
            Feedback = "";
        }
    }

    private static void OnReply(WalletReplyV1 reply)
    {
        // This is the capability confirmation, not a transfer reply.
        if (reply.Number == 0 && reply.Status == Decision.Available)
        {
            confirmed = true;
            return;
        }
        // Late replies for older numbers, such as a Stale answer to an earlier resend, are
        // ignored.
        if (!pending.HasValue || pending.Value.Number != reply.Number)
        {
            return;
        }
        int sent = pending.Value.Cents;
        pending = null;
        switch (reply.Status)
        {
            case Decision.Sent:
                LastSuccess = reply.Number;
                Feedback = "Sent " + Money.ExactGrouped(sent) + " to " + pendingName + ".";
                break;
            case Decision.Funds:
                Feedback = "Your balance is too low for that amount.";
                break;
            case Decision.Full:
                Feedback = "That amount would exceed the recipient’s wallet limit.";
                break;
            case Decision.RecipientGone:
                Feedback = "That player is no longer available.";
                break;
            case Decision.Busy:
                Feedback = "The game is loading. Try again in a moment.";
                break;
            case Decision.InvalidAmount:
                Feedback = "Enter a positive amount in dollars and cents.";
                break;
            // Stale and Unknown both land here, because the result of the transfer is uncertain.
            default:
                Feedback = "Check your balance before sending again.";
                break;
        }
    }

    /// <summary>
    /// Maps each connection to its last reply. Forget removes the entry when that connection
    /// leaves.
    /// </summary>
    private static readonly Dictionary<NetworkConnectionToClient, WalletReplyV1> processed = new();

    private static void OnSend(NetworkConnectionToClient conn, WalletSendV1 request)
    {
        if (conn == null || !conn.isAuthenticated)
        {
            return;
        }
        // Cache the outcome, including ambiguity, before the balance mutation can be interrupted.
        if (processed.TryGetValue(conn, out WalletReplyV1 previous) && request.Number <= previous.Number)
        {
            conn.Send(request.Number == previous.Number ? previous :
                new WalletReplyV1 { Number = request.Number, Status = Decision.Stale });
            return;
        }
        WalletReplyV1 reply = new() { Number = request.Number, Status = Decision.Unknown };
        processed[conn] = reply;
        try
        {
            reply.Status = Transfer(conn, request);
        }
        catch (Exception exception)
        {
            // If an exception is thrown, the status stays Unknown in the cache. Every resend then
            // gets Unknown instead of trying the transfer again.
            Plugin.Log.LogError("Transfer outcome could not be confirmed: " + exception);
        }
        processed[conn] = reply;
        conn.Send(reply);
    }

    private static Decision Transfer(NetworkConnectionToClient connection, WalletSendV1 m)
    {
        // The checks run in order: game state, amount, sender, recipient, claimed steamId, known
        // balances, funds, then the recipient's limit. The first check that fails decides the
        // reply.
        if (!GameMode.IsIncremental || SaveManager.LoadInProgress || IncrementalEggSwap.ServerSwapping ||
            FinanceManager.instance == null)
        {
            return Decision.Busy;
        }
        if (m.Number == 0 || m.Cents <= 0)
        {
            return Decision.InvalidAmount;
        }
        if (!Wallets.Eligible(connection, out PlayerController source))
        {
            return Decision.RecipientGone;
        }
        // The recipient must be a different eligible player whose own player object is the spawned
        // identity named by the netId.
        if (!NetworkServer.spawned.TryGetValue(m.Recipient, out NetworkIdentity identity) || identity == null ||
            !Wallets.Eligible(identity.connectionToClient, out PlayerController target) ||
            !ReferenceEquals(identity, target.netIdentity) || target.steamId == source.steamId)
        {
            return Decision.RecipientGone;
        }
        if (MyNetworkManager.TryGetSteamId(connection, out ulong claimed) && claimed != source.steamId)
        {
            return Decision.RecipientGone;
        }
        if (!source.balanceKnown || !target.balanceKnown)
        {
            return Decision.Busy;
        }
        FinanceManager finance = FinanceManager.instance;
        int before = finance.GetAccount(source.steamId)?.balance ?? 0;
        int recipient = finance.GetAccount(target.steamId)?.balance ?? 0;
        // Money held by Funding cannot be spent. Example: a balance of 1000 with 300 held leaves
        // 700, so a send of 800 returns Funds.
        if (before - Funding.Held(source.steamId) < m.Cents)
        {
            return Decision.Funds;
        }
        // The sum is done in long to avoid overflow. Example: a recipient at int.MaxValue minus 50
        // cannot receive 100.
        if ((long)recipient + m.Cents > int.MaxValue)
        {
            return Decision.Full;
        }
        int moved = Wallets.Move(finance, source.steamId, target.steamId, m.Cents, Wallets.Display(source),
            Wallets.Display(target));
        // Any amount other than the full request is reported as Unknown, never as Sent.
        return moved == m.Cents ? Decision.Sent : Decision.Unknown;
    }
}
