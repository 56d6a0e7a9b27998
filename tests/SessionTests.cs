/*
 * Checks the client side of a session. The F8 wallet menu takes over the pointer and camera, and
 * balances stay personal with the plug-in. A host without the plug-in keeps one shared balance and
 * refuses transfers, and native mode leaves income unsplit.
 */
using System.Linq;
using Xunit;

namespace SeparateWallets.Tests;

public class SessionTests
{
    [Fact]
    public void ClientLearnsTheHostSupportsWalletsAndTheMenuHoldsCameraAndFocus()
    {
        using var host = Peer.Host(out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        bob.Send("key F8");
        string[] open = bob.Screen("Choose a player to receive your transfer.");
        Assert.Contains("[1   Alice]", open);
        Assert.Contains("pointer: shown", open);
        // Looking while the menu is open must not turn the camera, and F8 typed into the focused
        // amount field must not close the menu.
        bob.Send("look 5", "type 12", "key F8");
        string[] focused = bob.Screen("<12>");
        Assert.Contains("camera: 0", focused);
        // Escape closes the menu and gives back the camera and pointer.
        bob.Send("key Escape", "look 5");
        string[] closed = bob.Screen("camera: 5");
        Assert.DoesNotContain("Wallet", closed);
        Assert.Contains("pointer: hidden", closed);
        bob.Send("key F8");
        bob.Screen("Wallet");
        bob.Send("key F8");
        Assert.DoesNotContain("Wallet", bob.Screen("camera: 5"));
    }

    [Fact]
    public void EachPlayerKeepsAPersonalBalanceOnlyWithThePlugin()
    {
        using var host = Peer.Host(out int port);
        using var bob = Peer.Join(port, "Bob", "1002");
        host.Send("sale Bob 700 Reason_CashIn");
        bob.Screen("balance: $7.00");
        Assert.Contains("balance: $0.00", host.Screen());
        // Personal balances here create no crew account with id ulong.MaxValue.
        Assert.DoesNotContain(host.Run("accounts"), line => line.StartsWith("account 18446744073709551615"));
    }

    [Fact]
    public void AHostWithoutThePluginSharesOneBalanceAndRefusesTransfers()
    {
        using var host = Peer.Host(out int port, "--no-plugin");
        using var bob = Peer.Join(port, "Bob", "1002");
        bob.Send("key F8");
        // The client learns the host lacks the plug-in and shows this instead of a player list.
        bob.Screen("The host needs Separate Wallets for transfers.");
        host.Send("sale Alice 1000 Reason_Sold");
        bob.Screen("balance: $10.00");
    }

    [Fact]
    public void NativeModeKeepsTheGamesMapping()
    {
        using var host = Peer.Host(out int port, "--mode", "native");
        using var bob = Peer.Join(port, "Bob", "1002");
        host.Send("sale Alice 1000 Reason_Sold");
        host.Screen("balance: $10.00");
        // In native mode Alice's whole sale stays with her, and Bob's account stays at 0.
        Assert.Contains("account 1002 Bob 0", host.Run("accounts"));
    }
}
