/*
 * Works out who is paid for a sale. It uses a per-thread recycle seller, set during recycler
 * steps, and a weak table that maps dropped items to their droppers. A nonzero automation counter
 * turns off personal payouts. TrySeller uses the payout reason to decide whether a personal wallet
 * is credited, and whose.
 */
using System;
using System.Runtime.CompilerServices;

namespace SeparateWallets;

/// Preserves CRACK Multiplayer's recycler and dropped-tool origin metadata.
internal static class Origins
{
    [ThreadStatic] internal static int Automation;
    [ThreadStatic] internal static Seller RecycleSeller;
    internal static readonly ConditionalWeakTable<HeldItem, Seller> Drops = new ConditionalWeakTable<HeldItem, Seller>();
    internal sealed class Seller
    {
        internal readonly PlayerController Controller;
        internal readonly ulong Id;
        internal readonly string Name;
        internal Seller(PlayerController player)
        {
            Controller = player;
            Id = player.steamId;
            Name = Wallets.Display(player);
        }
    }

    internal static bool TrySeller(ulong id, string name, string reason, out ulong payee, out string seller)
    {
        payee = id;
        seller = name;
        // A nonzero automation depth returns false, with payee and seller left as the id and name
        // passed in.
        if (Automation != 0) return false;
        if (HasKey(reason, "Reason_Recycled"))
        {
            if (RecycleSeller == null) return false;
            payee = RecycleSeller.Id;
            seller = RecycleSeller.Name;
            return true;
        }
        return Wallets.PersonalId(id)
            && (reason == "Reason_CashIn" || reason == "Reason_Deposit_Payout"
                || reason == "Reason_Shredder_Payout" || HasKey(reason, "Reason_BotSold"));
    }

    private static bool HasKey(string reason, string key)
    {
        // A reason matches its key exactly, or as the key followed by a \x1f separator and further
        // text.
        return reason == key || reason?.StartsWith(key + "\x1f", System.StringComparison.Ordinal) == true;
    }
}
