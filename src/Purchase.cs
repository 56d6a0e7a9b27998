/*
 * Prefixes on the five IncrementalTools buy handlers put the shop, method and a copy of the
 * arguments into a per-thread Current. The finalizer restores the previous value, so nested or
 * throwing calls unwind correctly. Purchases can then be compared and replayed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;

namespace SeparateWallets;

/// Records the shop purchase in progress so it can be matched and replayed.
[HarmonyPatch]
internal sealed class Purchase
{
    [ThreadStatic] internal static Purchase Current;
    [ThreadStatic] private static ToolPurchaseOption currentOption;
    internal readonly IncrementalTools Shop;
    internal readonly ToolPurchaseOption Option;
    private readonly MethodInfo method;
    private readonly object[] args;

    private Purchase(IncrementalTools shop, MethodBase target, object[] args)
    {
        Shop = shop;
        method = (MethodInfo)target;
        this.args = (object[])args.Clone();
        // Only OnBuy takes the option, which WithOption must have set around the checkout; other
        // handlers get null.
        Option = target.Name == "OnBuy" ? currentOption : null;
    }

    internal static void WithOption(ToolPurchaseOption option, Action checkout)
    {
        ToolPurchaseOption old = currentOption;
        currentOption = option;
        try { checkout(); }
        finally { currentOption = old; }
    }

    internal void Replay()
    {
        // With an option, its replay hook wraps the call, and WithOption sets the option again so
        // the re-entered OnBuy prefix captures it.
        if (Option == null) { method.Invoke(Shop, args); return; }
        Option.ReplayWithOption(() => WithOption(Option, () => method.Invoke(Shop, args)));
    }

    internal bool Matches(Purchase other)
    {
        // Option keys compare equal when both are null; only the first two arguments are compared.
        return other != null && Shop == other.Shop && method == other.method
            && string.Equals(Option?.Key, other.Option?.Key, StringComparison.Ordinal)
            && object.Equals(args[0], other.args[0]) && object.Equals(args[1], other.args[1]);
    }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(IncrementalTools), "OnBuy");
        yield return AccessTools.Method(typeof(IncrementalTools), "OnBuyUpgrade");
        yield return AccessTools.Method(typeof(IncrementalTools), "OnBuyLift");
        yield return AccessTools.Method(typeof(IncrementalTools), "OnBuyCollector");
        yield return AccessTools.Method(typeof(IncrementalTools), "OnBuyDepot");
    }

    private static void Prefix(IncrementalTools __instance, MethodBase __originalMethod, object[] __args, out Purchase __state)
    {
        __state = Current;
        Current = new Purchase(__instance, __originalMethod, __args);
    }
    private static void Finalizer(Purchase __state) { Current = __state; }
}
