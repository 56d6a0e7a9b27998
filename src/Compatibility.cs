/*
 * Exposes public checks for other mods: whether personal wallets and tool funding are active, and
 * whether an Endless Containment menu is open. It also runs a tool purchase with a funding option
 * attached.
 */
using HarmonyLib;
using Mirror;
using System;

namespace SeparateWallets
{
    public static class Compatibility
    {
        /// <summary>
        /// Resolved once, on first use. It tries Compatibility.IsMenuOpen and then
        /// FacilityMenu.HasModal, and stays null if neither exists so the check reports false.
        /// </summary>
        private static readonly Lazy<Func<bool>> ContainmentModal = new Lazy<Func<bool>>(() =>
        {
            var type = AccessTools.TypeByName("EndlessContainment.Compatibility");
            var property = type == null ? null : AccessTools.PropertyGetter(type, "IsMenuOpen");
            if (property == null)
            {
                type = AccessTools.TypeByName("EndlessContainment.FacilityMenu");
                property = type == null ? null : AccessTools.PropertyGetter(type, "HasModal");
            }
            return property == null ? null : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), property);
        });

        public static bool PersonalWallets => GameMode.IsIncremental && Wire.HostSupportsWallets;
        /// <summary>
        /// On a host, support on the local connection is enough even when FundingNet.Ready is not
        /// set.
        /// </summary>
        public static bool ToolFundingAvailable => PersonalWallets &&
            (FundingNet.Ready || NetworkServer.active && FundingNet.Supports(NetworkServer.localConnection));

        internal static bool ContainmentMenuOpen => ContainmentModal.Value?.Invoke() ?? false;

        /// <summary>
        /// Runs checkout with the option in effect, then reports whether the active funding has a
        /// pending request for that option. It returns false when no funding is active.
        /// </summary>
        public static bool RunToolPurchase(string optionKey, string itemName, Action<Action> replayWithOption, Action checkout)
        {
            var option = new ToolPurchaseOption(optionKey, itemName, replayWithOption);
            Purchase.WithOption(option, checkout);
            return Funding.Active?.PendingFor(option) ?? false;
        }
    }

    internal sealed class ToolPurchaseOption
    {
        internal readonly string Key;
        internal readonly string ItemName;
        internal readonly Action<Action> ReplayWithOption;
        internal ToolPurchaseOption(string key, string itemName, Action<Action> replayWithOption)
        {
            Key = key;
            ItemName = itemName;
            ReplayWithOption = replayWithOption;
        }
    }
}
