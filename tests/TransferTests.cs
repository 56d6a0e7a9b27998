/*
 * Checks transfers three ways: through the wallet menu between a host and a client, through the
 * amount parser directly, and through the host's request handling in this process. In that last
 * test, a resent request, an older request and a missing recipient each get their own answer.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

namespace SeparateWallets.Tests;

public class TransferTests
{
    [Fact]
    public void PlayersSendMoneyThroughTheWallet()
    {
        using var host = Peer.Host(out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        host.Send("sale Alice 1000 Reason_CashIn", "key F8", "type 10.01", "click Bob");
        string[] low = host.Screen("Your balance is too low for this transfer.");
        // $10.01 is one cent above Alice's $10.00, so the send button stays off.
        Assert.Contains("[Send money] (off)", low);
        host.Send("type 2.50", "click Send money");
        string[] sent = host.Screen("Sent $2.50 to Bob.");
        // A sent transfer clears the amount field and leaves 1000 − 250 = 750 cents.
        Assert.Contains("<>", sent);
        Assert.Contains("balance: $7.50", sent);
        bob.Send("key F8", "click Alice", "type 1", "click Send money");
        // Bob keeps 250 − 100 = 150 cents, and Alice's 750 + 100 shows as $8.50.
        Assert.Contains("balance: $1.50", bob.Screen("Sent $1.00 to Alice."));
        host.Screen("balance: $8.50");
        host.Send("sale Bob 2147483000 Reason_CashIn", "type 7", "click Send money");
        // Bob's balance becomes 2147483150, leaving 2147483647 − 2147483150 = 497 cents of room,
        // less than the 700 sent.
        host.Screen("That amount would exceed the recipient’s wallet limit.");
    }

    [Theory]
    [InlineData("12,5", 1250)]
    [InlineData(" 0.01 ", 1)]
    [InlineData("21474836.47", int.MaxValue)]
    [InlineData("21474836.48", 0)]
    [InlineData("12.505", 0)]
    [InlineData("1.2.3", 0)]
    [InlineData("-3", 0)]
    [InlineData("0", 0)]
    [InlineData("abc", 0)]
    [InlineData("", 0)]
    [InlineData("12345678901234567", 0)]
    public void TheAmountParserTakesDollarsAndCents(string text, int cents)
    {
        // Failure always leaves read at 0. 21474836.47 is int.MaxValue cents and one cent more is
        // refused, as are a third decimal, zero and negatives; a comma counts as the decimal
        // point.
        Assert.Equal(cents > 0, MoneyRules.TryReadAmount(text, out int read));
        Assert.Equal(cents, read);
    }
}

/// The host's side of transfers, run in this process on the stand-ins with the plug-in loaded.
[Collection("engine")]
public class TransferServerTests
{
    [Fact]
    public void AResentRequestGetsTheStoredAnswerAndAnOlderOneIsStale()
    {
        InProcessHost.Start();
        PlayerController bob = InProcessHost.AddPlayer(2002, "Bob");
        FinanceManager.instance.Credit(2001, 1000, "Alice", "Reason_CashIn", false);
        var replies = new List<WalletReplyV1>();
        // Replies sent to this process's client are collected here.
        NetworkClient.ReplaceHandler<WalletReplyV1>(replies.Add);

        foreach (uint number in new uint[] { 5, 5, 4 })
            NetworkClient.Send(new WalletSendV1 { Number = number, Recipient = bob.netId, Cents = 300 });
        NetworkClient.Send(new WalletSendV1 { Number = 6, Recipient = 999, Cents = 300 });
        // Three frames let the server handle the four requests and the client receive the replies.
        InProcessHost.Frames(3);

        Assert.Equal(new[] { (5u, Decision.Sent), (5u, Decision.Sent), (4u, Decision.Stale), (6u, Decision.RecipientGone) },
            replies.Select(reply => (reply.Number, reply.Status)));
        // 1000 − 300 = 700 shows the resent request was answered from storage without moving money
        // again.
        Assert.Equal(700, FinanceManager.instance.GetAccount(2001).balance);
        Assert.Equal(300, FinanceManager.instance.GetAccount(2002).balance);
    }
}
