/*
 * Checks how income is shared, both through separate host and client processes and through direct
 * calls to MoneyRules and Origins. The processes cover crew splits, whole seller payments, the HUD
 * and rescue money; the direct calls cover division and seller rules.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SeparateWallets.Tests;

/// <summary>
/// The "engine" collection keeps these tests from running in parallel with the in-process tests,
/// since the Origins fields set below are static.
/// </summary>
[Collection("engine")]
public class MoneyTests
{
    [Fact]
    public void IncomeIsSplitAmongTheCrewAndSellersArePaidWhole()
    {
        using var host = Peer.Host(out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        using var carol = Peer.Join(port, "Carol", "1003");
        host.Run("sale Alice 1001 Reason_Sold");
        // 1001 cents over three accounts is 333 each with 2 left over, so the first two accounts
        // get one extra cent.
        Assert.Equal(new[] { "account 1001 Alice 334", "account 1002 Bob 334", "account 1003 Carol 333" }, host.Run("accounts"));
        host.Run("sale Alice 1001 Reason_Sold");
        host.Run("sale Bob 500 Reason_CashIn");
        host.Run("sale Carol 300 Reason_BotSold|Drill");
        host.Run("payout Alice 300");
        host.Run("unreachable Bob 3");
        host.Run("give Bob Drill");
        bob.Send("drop");
        host.WaitFor("Bob dropped Drill");
        host.Run("recycle Carol");
        host.WaitFor("[recycler] Drill recycled");
        // The totals mix split crew income with whole payments to the sellers behind the cash-in,
        // bot sale and recycle steps.
        Assert.Equal(new[] { "account 1001 Alice 769", "account 1002 Bob 3768", "account 1003 Carol 1068" }, host.Run("accounts"));
    }

    [Fact]
    public void TheHudSkipsGainsOnlyWhenTheHostSupportsWallets()
    {
        using (var host = Peer.Host(out int port))
        using (var bob = Peer.Join(port, "Bob", "1002"))
        {
            bob.Send("key F8");
            bob.Screen("Choose a player");
            host.Send("sale Bob 100 Reason_CashIn", "sale Bob 100 Reason_Sold");
            // $1.50 is the whole $1.00 cash-in plus Bob's half of the $1.00 sale; with wallets the
            // client's HUD prints no gain lines.
            bob.Screen("balance: $1.50");
            Assert.DoesNotContain(bob.Lines, line => line.StartsWith("[hud]"));
        }
        using (var host = Peer.Host(out int port, "--no-plugin"))
        using (var bob = Peer.Join(port, "Bob", "1002"))
        {
            host.Send("sale Bob 100 Reason_CashIn");
            // Without the plug-in on the host, the client's HUD reports the gain itself.
            bob.WaitFor("[hud] cashed in +$1.00");
        }
    }

    [Fact]
    public void RescueMoneyIsTheCrewsCashCappedSoTheTanksFit()
    {
        using var host = Peer.Host(out _);
        Assert.Contains("crew money 0", host.Run("rescue"));
        host.Run("sale Alice 1000 Reason_CashIn");
        Assert.Contains("crew money 1000", host.Run("rescue"));
        host.Run("tank 2147483000");
        // 2147483647 minus the 2147483000 in tanks leaves room for 647 cents, so the rescue money
        // is capped there.
        Assert.Contains("crew money 647", host.Run("rescue"));
    }

    [Fact]
    public void TheEvenSplitRotatesTheExtraCentAndCapsEachShare()
    {
        int[] shares = new int[3];
        // The third argument is the start index. 11 = 3×3 + 2, so the two extra cents go to
        // indices 1 and 2, lastExtra is 2, and 0 is returned because nothing is left over.
        Assert.Equal(0, MoneyRules.DivideByCapacity(11, new[] { 100, 100, 100 }, 1, shares, out int lastExtra));
        Assert.Equal(new[] { 3, 4, 4 }, shares);
        Assert.Equal(2, lastExtra);

        shares = new int[3];
        // Capacities cap each share: index 0 stops at 2, index 1 gets nothing, and index 2 takes
        // the other 8; no extra cent is handed out, so lastExtra is -1.
        Assert.Equal(0, MoneyRules.DivideByCapacity(10, new[] { 2, 0, 100 }, 0, shares, out lastExtra));
        Assert.Equal(new[] { 2, 0, 8 }, shares);
        Assert.Equal(-1, lastExtra);

        shares = new int[2];
        // Each balance has room for 1 cent below int.MaxValue, so 7 cents pay 1 and 1, and the 5
        // that don't fit are returned.
        Assert.Equal(5, MoneyRules.Divide(7, new[] { int.MaxValue - 1, int.MaxValue - 1 }, 0, shares, out _));
        Assert.Equal(new[] { 1, 1 }, shares);
    }

    [Fact]
    public void TheSellerRulesPickWhoIsPaidWhole()
    {
        Assert.True(Origins.TrySeller(7, "Bob", "Reason_CashIn", out ulong payee, out _));
        Assert.Equal(7ul, payee);
        Assert.True(Origins.TrySeller(7, "Bob", "Reason_BotSold\u001fDrill", out _, out _));
        Assert.False(Origins.TrySeller(7, "Bob", "Reason_BotSoldDrill", out _, out _));
        // The crew's id, ulong.MaxValue, is not a seller.
        Assert.False(Origins.TrySeller(ulong.MaxValue, "Crew", "Reason_CashIn", out _, out _));
        Assert.False(Origins.TrySeller(7, "Bob", "Reason_Sold", out _, out _));
        Assert.False(Origins.TrySeller(7, "Bob", "Reason_Recycled\u001fDrill", out _, out _));

        var dropper = new GameObject("Carol").AddComponent<PlayerController>();
        dropper.steamId = 9;
        dropper.steamName = "Carol";
        // With RecycleSeller set, the dropper rather than the caller is paid for a recycled item.
        Origins.RecycleSeller = new Origins.Seller(dropper);
        try
        {
            Assert.True(Origins.TrySeller(7, "Bob", "Reason_Recycled\u001fDrill", out payee, out string seller));
            Assert.Equal((9ul, "Carol"), (payee, seller));
            Origins.Automation = 1;
            // With Automation set, a cash-in is no longer paid whole, yet payee is still filled
            // in.
            Assert.False(Origins.TrySeller(7, "Bob", "Reason_CashIn", out payee, out _));
            Assert.Equal(7ul, payee);
        }
        finally
        {
            // These fields are static, so they are reset even when an assertion fails.
            Origins.RecycleSeller = null;
            Origins.Automation = 0;
        }
    }
}
