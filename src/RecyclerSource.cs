/*
 * The prefix swaps the payee for the recorded dropper if that controller is not null. The postfix
 * wraps the coroutine so each step runs with RecycleSeller set to that dropper.
 */
using System;
using System.Collections;
using HarmonyLib;
using Mirror;

namespace SeparateWallets;

/// Credits a recycled tool to the player who dropped it.
[HarmonyPatch(typeof(ToolRecycler), "ServerTake")]
internal static class RecyclerSource
{
    private static void Prefix(HeldItem item, ref PlayerController payee, out Origins.Seller __state)
    {
        __state = null;
        if (GameMode.IsIncremental && item != null
            && Origins.Drops.TryGetValue(item, out __state) && __state.Controller != null)
            payee = __state.Controller;
    }

    private static void Postfix(Origins.Seller __state, ref IEnumerator __result)
    {
        // Wraps even with no dropper; RecycleSeller is then null during steps, so TrySeller
        // declines recycled payouts.
        if (GameMode.IsIncremental && __result != null) __result = Run(__result, __state);
    }

    private static IEnumerator Run(IEnumerator inner, Origins.Seller owner)
    {
        try
        {
            Origins.Seller old = Origins.RecycleSeller;
            bool more;
            try
            {
                Origins.RecycleSeller = owner;
                more = inner.MoveNext();
            }
            finally { Origins.RecycleSeller = old; }
            // Each MoveNext runs inside the swap, but each yield happens outside it, so code
            // running between steps sees the previous seller.
            while (more)
            {
                yield return inner.Current;
                old = Origins.RecycleSeller;
                try
                {
                    Origins.RecycleSeller = owner;
                    more = inner.MoveNext();
                }
                finally { Origins.RecycleSeller = old; }
            }
        }
        finally { (inner as IDisposable)?.Dispose(); }
    }
}
