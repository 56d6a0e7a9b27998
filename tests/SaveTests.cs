/*
 * Checks saving and loading. A world save keeps each player's free budget, and its preview totals
 * the balances; a world saved without the plug-in has its crew reserve paid out on load. The tests
 * also cover the host claiming an absent player's wallet, SaveJson splicing extra fields into the
 * world text and FreeBudget.Restore bounding each row. Claim refusals are also driven in-process
 * against the shared host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SeparateWallets.Tests;

public class SaveTests
{
    [Fact]
    public void AWorldSaveCarriesEachFreeBudgetAndTheSlotPreviewSumsBalances()
    {
        using var host = Peer.Host(out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        bob.Send("key F8", "click Free Budget");
        // Bob's free budget starts at 10%, and he raises it to 30%.
        bob.Screen("10%");
        bob.Send("slide Income percentage 30", "click Apply rate");
        bob.Screen("Rate saved.");
        host.Send("sale Alice 2000 Reason_Sold");
        // The 2000-cent sale is split 1000 each, and 30% of Bob's 1000 is 300 cents, shown as
        // $3.00.
        bob.Screen("$3.00");
        // The $20.00 preview is both balances added, 1000 + 1000 cents.
        Assert.Contains("saved two: preview $20.00", host.Run("save two"));
        Assert.Contains("separateWalletsFreeBudget", File.ReadAllText(Path.Combine(host.Folder, "saves", "two.json")));
        bob.Send("slide Income percentage 50", "click Apply rate");
        bob.Screen("50%");
        // A new sale and a 50% rate change things after the save, so the load must bring back 30%
        // and $3.00.
        host.Send("sale Alice 2000 Reason_Sold", "load two");
        string[] loaded = bob.Screen("30%");
        Assert.Contains("$3.00", loaded);
    }

    [Fact]
    public void TheCrewReserveOfAWorldSavedWithoutThePluginIsPaidOut()
    {
        string folder = Peer.NewFolder();
        using (var plain = Peer.HostIn(folder, out _, "--no-plugin"))
        {
            plain.Run("sale Alice 1001 Reason_Sold");
            // Without the plug-in the 1001-cent sale stays in one shared balance, previewed as
            // $10.01.
            Assert.Contains("saved crew: preview $10.01", plain.Run("save crew"));
        }
        using var host = Peer.HostIn(folder, out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        host.Run("load crew");
        // The reserve of 1001 cents is split between Alice and Bob as $5.01 and $5.00, so only
        // "$5.0" is matched; the crew account ends at 0.
        bob.Screen("balance: $5.0");
        Assert.Contains("account 18446744073709551615 Crew 0", host.Run("accounts"));
        host.Screen("balance: $5.0");
    }

    [Fact]
    public void TheHostClaimsAnOfflineWallet()
    {
        using var host = Peer.Host(out int port);
        // This isn't a using declaration, because bob is disposed to make him leave and is then
        // reassigned when he rejoins.
        var bob = Peer.Join(port, "Bob", "1002");
        host.Send("sale Bob 1500 Reason_CashIn");
        bob.Send("key F8");
        Assert.DoesNotContain("[Offline wallets]", bob.Screen("$15.00"));
        bob.Dispose();
        host.WaitFor("Bob left");
        host.Send("key F8", "click Offline wallets", "click Bob");
        host.Screen("Move the full $15.00 from Bob to your wallet?");
        bob = Peer.Join(port, "Bob", "1002");
        // Bob rejoining while his wallet is selected cancels the pending confirmation.
        host.Screen("The selected wallet changed or its owner rejoined. Select again to claim.");
        // Counting the lines first lets the wait skip the earlier "Bob left".
        int left = host.Lines.Length;
        bob.Dispose();
        host.WaitFor("Bob left", left);
        host.Screen("[$15.00   Bob]");
        host.Send("click Bob", "click Confirm claim");
        host.Screen("Claimed $15.00 from Bob.");
        Assert.Contains("account 1002 Bob 0", host.Run("accounts"));
    }

    /// <summary>
    /// The fields go before the world's closing brace, with a comma only when both objects have
    /// members; an empty fields object leaves the world unchanged.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1}", "{\"b\":2}", "{\"a\":1,\"b\":2}")]
    [InlineData("{\n  \"a\": 1\n}", "{\n  \"b\": 2\n}", "{\n  \"a\": 1,\"b\": 2\n}")]
    [InlineData("{}", "{\"b\":2}", "{\"b\":2}")]
    [InlineData("{\"a\":1}", "{ }", "{\"a\":1}")]
    public void SaveTextSplicesTheExtraFieldsIntoTheWorld(string world, string fields, string spliced) =>
        Assert.Equal(spliced, SaveJson.AppendFields(world, fields));

    [Fact]
    public void SaveTextRefusesWhatIsNotAnObject() =>
        Assert.Throws<FormatException>(() => SaveJson.AppendFields("[]", "{\"b\":2}"));

    [Fact]
    public void RestoreClampsRowsToTheirAccounts()
    {
        var player = new FinanceManager.PlayerAccount { steamId = 5, balance = 200 };
        var crew = new FinanceManager.PlayerAccount { steamId = ulong.MaxValue, balance = 50 };
        var untouched = new FinanceManager.PlayerAccount { steamId = 6, balance = 900 };
        var finance = new FinanceSaveData { accounts = new List<FinanceManager.PlayerAccount> { player, crew, untouched } };
        FreeBudget.Restore(finance, new[]
        {
            new FreeBudgetAllowance { playerId = 5, percent = 40, cents = 999, hundredths = 150 },
            new FreeBudgetAllowance { playerId = ulong.MaxValue, percent = 5, cents = -3, hundredths = -1 },
            new FreeBudgetAllowance { playerId = 6, percent = 101, cents = 10 }
        });
        // Percent 40 is kept, the 999 cents are cut to the 200-cent balance, and hundredths are
        // cut to 99.
        Assert.Equal((40, 200, 99), (FreeBudget.For(player).percent, FreeBudget.For(player).cents, FreeBudget.For(player).hundredths));
        // The crew row ends at 100 percent whatever it held, with negative cents and hundredths
        // raised to 0.
        Assert.Equal((100, 0, 0), (FreeBudget.For(crew).percent, FreeBudget.For(crew).cents, FreeBudget.For(crew).hundredths));
        // A percent above 100 makes the row ignored, so the account keeps the default 10% and 0
        // cents.
        Assert.Equal((10, 0), (FreeBudget.For(untouched).percent, FreeBudget.For(untouched).cents));
    }
}

[Collection("engine")]
public class OfflineClaimTests
{
    [Fact]
    public void AClaimIsRefusedWhenTheWalletChangedOrItsOwnerReturned()
    {
        // Start does nothing after its first call, so the in-process tests share one host and its
        // accounts.
        InProcessHost.Start();
        FinanceManager finance = FinanceManager.instance;
        // Dave has an account but no player, so his wallet is offered as offline; here List
        // returns an empty message.
        finance.Credit(4004, 800, "Dave", "Reason_CashIn", false);
        var offers = new List<OfflineWallets.Offer>();
        Assert.Equal("", OfflineWallets.List(offers));
        OfflineWallets.Offer dave = offers.Find(offer => offer.Id == 4004);

        // One more cent changes the balance after the offer was taken, so the claim is refused.
        finance.Credit(4004, 1, "Dave", "Reason_CashIn", false);
        Assert.Equal("The wallet changed. Select it again to review the new balance.", OfflineWallets.Claim(dave));
        OfflineWallets.List(offers);
        dave = offers.Find(offer => offer.Id == 4004);
        // Once Dave is a connected player, his wallet can no longer be claimed.
        InProcessHost.AddPlayer(4004, "Dave");
        Assert.Equal("This wallet is no longer available to claim.", OfflineWallets.Claim(dave));
        // 800 + 1 = 801 shows that neither refused claim moved any money.
        Assert.Equal(801, finance.GetAccount(4004).balance);
    }
}
