/*
 * Checks the crew funding rules in process: pledges are validated against the gap, the voter and
 * the revision, held money cannot be debited, and a refused charge ends the request with both
 * balances unchanged. A Harmony prefix that depends on the static refuseCharges flag makes
 * IncrementalTools.ServerCharge fail on demand. The other tests check how FreeBudget.TryPlan
 * splits a gap and rotates the odd cent, and how held cents follow income and spending.
 */
using HarmonyLib;
using Mirror;
using Xunit;

namespace SeparateWallets.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which these need because they share
/// the static engine and host.
/// </summary>
[Collection("engine")]
public class FundingRuleTests
{
    private static bool refuseCharges;

    /// Runs after the plug-in's charge prefix: the shop refuses the charge while refuseCharges is set.
    [HarmonyPriority(Priority.Last)]
    private static bool RefuseCharge(ref bool __result)
    {
        // With the flag set, the prefix skips the charge and reports failure; otherwise it returns
        // true, and the real charge runs and sets the result.
        __result = false;
        return !refuseCharges;
    }

    [Fact]
    public void PledgesAreCheckedHeldMoneyCannotBeSpentAndAFailedChargeIsRefunded()
    {
        InProcessHost.Start();
        PlayerController carol = InProcessHost.AddPlayer(3003, "Carol");
        NetworkConnectionToClient buyer = NetworkServer.localConnection, pledger = carol.netIdentity.connectionToClient;
        FundingNet.Join(pledger);
        InProcessHost.Frames(5);
        FinanceManager finance = FinanceManager.instance;
        // Tops Alice up to exactly 3000 cents whatever she held before; with 500 already there, it
        // credits 2500.
        finance.Credit(2001, 3000 - (finance.GetAccount(2001)?.balance ?? 0), "Alice", "Reason_CashIn", false);
        finance.Credit(3003, 5000, "Carol", "Reason_CashIn", false);

        IncrementalTools.Instance.OnBuy(buyer, 0, 5000);
        Funding request = Funding.Active;
        Assert.Equal(2000, request.Remaining);
        Assert.Equal(3000, Funding.Held(2001));
        Assert.False(finance.Debit(2001, 1));

        // Three votes are rejected: 2001 is more than the 2000 gap, the buyer may not pledge, and
        // a revision ahead of the request's is refused, so no pledge is recorded.
        Vote(pledger, request, 2001);
        Vote(buyer, request, 100);
        Funding.Respond(pledger, new FundingVote { Id = request.Id, Revision = request.Revision + 1, Action = FundingVote.Confirm, Cents = 100 });
        Assert.Empty(request.Pledges);
        Vote(pledger, request, 1500);
        Vote(pledger, request, 100);
        Assert.Equal(1500, Funding.Held(3003));
        // 5000 less the 1500 held leaves 3500 to spend, so a debit of 3501 is refused.
        Assert.False(finance.Debit(3003, 3501));

        new Harmony("tests").Patch(AccessTools.Method(typeof(IncrementalTools), nameof(IncrementalTools.ServerCharge)),
            new HarmonyMethod(typeof(FundingRuleTests), nameof(RefuseCharge)));
        // The withdraw and a 2000 pledge cover the gap and trigger a charge that now fails; the
        // finally block clears the flag, so the still installed patch lets later charges run.
        refuseCharges = true;
        Funding.Respond(pledger, new FundingVote { Id = request.Id, Action = FundingVote.Withdraw });
        try { Vote(pledger, request, 2000); }
        finally { refuseCharges = false; }
        Assert.Null(Funding.Active);
        Assert.Equal((3000, 5000), (finance.GetAccount(2001).balance, finance.GetAccount(3003).balance));
    }

    private static void Vote(NetworkConnectionToClient conn, Funding request, int cents) =>
        Funding.Respond(conn, new FundingVote { Id = request.Id, Revision = request.Revision, Action = FundingVote.Confirm, Cents = cents });

    [Fact]
    public void TheFreeBudgetPlanCoversTheWholeGapAndRotatesTheExtraCent()
    {
        InProcessHost.Start();
        foreach (ulong id in new ulong[] { 5005, 6006 })
        {
            NetworkConnectionToClient conn = InProcessHost.AddPlayer(id, "Crew " + id).netIdentity.connectionToClient;
            FundingNet.Join(conn);
            FreeBudgetNet.Join(conn);
            FinanceManager.instance.Credit(id, 1000, "Crew " + id, "Reason_CashIn", false);
        }
        var payments = new System.Collections.Generic.Dictionary<ulong, int>();
        // 51 cents over two crew is 25 each plus one; starting at 0, the extra goes to 5005, which
        // comes back as next, and the following call starting there gives it to 6006.
        Assert.True(FreeBudget.TryPlan(FinanceManager.instance, 2001, 51, payments, 0, out ulong next));
        Assert.Equal((26, 25, 5005ul), (payments[5005], payments[6006], next));
        payments.Clear();
        Assert.True(FreeBudget.TryPlan(FinanceManager.instance, 2001, 51, payments, next, out next));
        Assert.Equal((25, 26, 6006ul), (payments[5005], payments[6006], next));
        payments.Clear();
        // A plan that cannot cover 201 fails without filling payments or moving next.
        Assert.False(FreeBudget.TryPlan(FinanceManager.instance, 2001, 201, payments, next, out ulong unchanged));
        Assert.Empty(payments);
        Assert.Equal(6006ul, unchanged);
    }

    [Fact]
    public void HeldCentsGrowWithIncomeAndShrinkWithSpending()
    {
        var account = new FinanceManager.PlayerAccount { steamId = 7, balance = 1155 };
        FreeBudget.For(account).hundredths = 40;
        // The asserts show 155 of income adding 15 cents and 50 hundredths: 40 + 50 = 90, with no
        // carry.
        FreeBudget.Earn(account, 155);
        Assert.Equal((15, 90), (FreeBudget.For(account).cents, FreeBudget.For(account).hundredths));

        FreeBudget.For(account).cents = 300;
        account.balance = 600;
        var first = new BudgetMove { MarkedFirst = true };
        FreeBudget.Spent(account, 1000, first);
        Assert.Equal((0, 400, 300), (FreeBudget.For(account).cents, first.Sent, first.MarkedSpent));

        FreeBudget.For(account).cents = 300;
        account.balance = 200;
        var plain = new BudgetMove();
        FreeBudget.Spent(account, 600, plain);
        Assert.Equal((200, 100), (FreeBudget.Marked(account), plain.MarkedSpent));
        // With a negative balance, nothing counts as marked, yet further spending empties the held
        // cents, and MarkedSpent on the reused move goes from 100 to 200.
        account.balance = -5;
        Assert.Equal(0, FreeBudget.Marked(account));
        FreeBudget.Spent(account, 200, plain);
        Assert.Equal((0, 200), (FreeBudget.For(account).cents, plain.MarkedSpent));
        account.balance = -4;
        FreeBudget.Earn(account, 1);
        Assert.Equal(0, FreeBudget.For(account).cents);
    }
}
