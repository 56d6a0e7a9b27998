/*
 * End-to-end tests that drive a host and a joined peer with console commands such as key, click,
 * slide, buy and sale, then wait for the chat, screen or accounts text each step should produce.
 * Ready pairs the two peers up and funds both before each scenario.
 */
using Xunit;

namespace SeparateWallets.Tests;

public class FundingTests
{
    /// Bob joins the host, and both are paid, once Bob knows the host supports wallets.
    private static Peer Ready(Peer host, int port, string alice, string bobs)
    {
        var bob = Peer.Join(port, "Bob", "1002");
        bob.Send("key F8");
        bob.Screen("Choose a player");
        bob.Send("key F8");
        host.Send("sale Alice " + alice + " Reason_CashIn", "sale Bob " + bobs + " Reason_CashIn");
        // The screen shows whole dollars, so 5000 cents waits for "balance: $50.00"; integer
        // division drops any cents.
        bob.Screen("balance: $" + int.Parse(bobs) / 100 + ".00");
        return bob;
    }

    [Fact]
    public void CrewmatesPledgeTowardAPurchaseTheBuyerCannotAfford()
    {
        using var host = Peer.Host(out int port);
        using var bob = Ready(host, port, "3000", "5000");
        host.Send("buy tool Drill");
        // Being $20.00 short with 3000 cents puts the Drill at 5000, and Alice's 3000 stays held,
        // so her later transfer fails.
        bob.WaitFor("[chat] Crew funding: Alice needs $20.00 for Drill. Press F8 and choose Crew funding to contribute.");
        host.Send("buy upgrade Speed Upgrade");
        host.WaitFor("Another funding request is already open.");
        host.Send("key F8", "click Bob", "type 1", "click Send money");
        host.Screen("Your balance is too low for that amount.");
        bob.Send("key F8", "click Crew funding", "slide Pledge amount 1", "click Confirm pledge");
        bob.WaitFor("[chat] Crew funding: Alice purchased Drill with crew funding.");
        // Bob's pledge closed the 2000 gap, leaving Alice at 0 and Bob at 3000.
        Assert.Equal(new[] { "account 1001 Alice 0", "account 1002 Bob 3000" }, host.Run("accounts"));
    }

    [Fact]
    public void ARequestEndsWhenCanceledExpiredOrTheBuyerLeaves()
    {
        using var host = Peer.Host(out int port);
        var bob = Ready(host, port, "4000", "3000");
        host.Send("buy tool Laser");
        host.WaitFor("The crew needs another $130.00 to afford this purchase.");
        host.Send("buy tool Drill", "key F8", "click Crew funding", "click Cancel request");
        bob.WaitFor("Funding request canceled by the buyer.");
        host.Send("buy tool Drill", "wait 121");
        bob.WaitFor("Funding request expired.");
        bob.Send("buy tool Drill");
        host.WaitFor("Bob needs $20.00 for Drill.");
        // Disposing Bob stands for the buyer leaving while his request is open.
        bob.Dispose();
        host.WaitFor("Funding request canceled. The buyer left.");
    }

    [Fact]
    public void FreeBudgetCoversAShortfallAtOnceAndItsTabChangesTheRate()
    {
        using var host = Peer.Host(out int port);
        using var bob = Ready(host, port, "4600", "5000");
        host.Send("buy tool Drill");
        // 4600 is 400 short of the 5000-cent Drill, and Bob's free budget pays that at once.
        bob.WaitFor("[chat] Crew funding: Alice used $4.00 of crew Free Budget to buy Drill.");
        Assert.Equal(new[] { "account 1001 Alice 0", "account 1002 Bob 4600" }, host.Run("accounts"));
        bob.Send("key F8", "click Free Budget");
        Assert.Contains("{Income percentage 10}", bob.Screen("$1.00"));
        bob.Send("slide Income percentage 25", "click Apply rate");
        bob.Screen("Rate saved.");
        bob.Send("click Release holdings");
        Assert.Contains("$0.00", bob.Screen("Holdings released."));
        host.Send("sale Bob 1000 Reason_CashIn");
        // At the new 25 percent rate, 1000 of income holds 250 cents, shown as $2.50.
        bob.Screen("$2.50");
    }

    [Fact]
    public void OtherPluginsRunToolPurchasesWithAReplayedOption()
    {
        using var host = Peer.Host(out int port);
        using var bob = Ready(host, port, "6000", "5000");
        Assert.Contains("optionbuy pending=False PersonalWallets=True ToolFundingAvailable=True", host.Run("optionbuy Alice Drill gold"));
        // The second call with the same option reports the purchase as pending, and Bob's pledge
        // later replays the gold option.
        Assert.Contains("optionbuy pending=True PersonalWallets=True ToolFundingAvailable=True", host.Run("optionbuy Alice Drill gold"));
        bob.Send("key F8", "click Crew funding", "slide Pledge amount 1", "click Confirm pledge");
        host.WaitFor("[option] gold replays");
        host.WaitFor("Alice purchased Drill with crew funding.");
    }
}
