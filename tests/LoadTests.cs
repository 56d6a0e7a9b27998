/*
 * Starts a host in a new folder and checks its load line shows key F8 with no load failures. It
 * then changes that folder's config to F9 and restarts there, expecting the new key in the load
 * line.
 */
using System.IO;
using Xunit;

namespace SeparateWallets.Tests;

public class LoadTests
{
    [Fact]
    public void LoadsWithEveryPatchAndReportsTheConfiguredKey()
    {
        string folder = Peer.NewFolder();
        using (var first = Peer.HostIn(folder, out _))
        {
            first.WaitFor("[Info   :Separate Wallets] Separate Wallets loaded. Wallet key: F8");
            Assert.DoesNotContain(first.Lines, line => line.Contains("could not load"));
        }
        string config = Path.Combine(folder, "BepInEx", "config", "crack.incremental.separatewallets.cfg");
        // If the config line reads differently, Replace changes nothing and the later wait times
        // out.
        File.WriteAllText(config, File.ReadAllText(config).Replace("FundingMenuKey = F8", "FundingMenuKey = F9"));
        using var second = Peer.HostIn(folder, out _);
        second.WaitFor("Separate Wallets loaded. Wallet key: F9");
    }
}
