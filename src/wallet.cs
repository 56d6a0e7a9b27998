/*
 * Patches the game's finance and sale code so each player keeps a separate wallet in Incremental
 * mode, while native mode keeps the stock behavior. Calls.Replace is the shared transpiler helper:
 * it swaps calls and insists on an exact match count. Account lookups, the transfer mode check,
 * balance publishing and every server credit are redirected to wallet logic. Origins remembers who
 * dropped an item. Through thread-static state set around recycler and automation code, it lets
 * TrySeller decide whom a sale credit pays. Other patches cap the rescue budget, total all
 * balances for the slot preview, and hide stock HUD gain lines when the host supports wallets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets {
    internal static class Calls {
        /// <summary>
        /// Turns each call to original into a direct call to replacement, so replacement must be
        /// static and take the instance, if any, as its first argument. The count is checked only
        /// after the last instruction is yielded, so a mismatch throws while Harmony reads the
        /// sequence.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Replace(
            IEnumerable<CodeInstruction> code,
            MethodInfo original,
            MethodInfo replacement,
            int expected = 1) {
            var matches = 0;
            foreach (var instruction in code) {
                if (instruction.Calls(original)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    matches++;
                }
                yield return instruction;
            }
            if (matches != expected)
                throw new InvalidOperationException(
                    "Expected " + expected + " call(s) to " + original.Name
                    + ", found " + matches + ".");
        }
    }

    // Account identity. Incremental keys accounts by the raw player id;
    // native mode keeps the original key.
    [HarmonyPatch]
    static class AccountLookup {
        /// <summary>
        /// Bound to a delegate so native mode can still compute the stock key.
        /// </summary>
        static readonly MethodInfo Key = AccessTools.Method(typeof(FinanceManager), "AccountKey");
        static readonly Func<ulong, ulong> NativeKey = (Func<ulong, ulong>)
            Delegate.CreateDelegate(typeof(Func<ulong, ulong>), Key);

        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(FinanceManager), "GetAccount");
            yield return AccessTools.Method(typeof(FinanceManager), "GetOrCreateAccount");
        }

        /// <summary>
        /// In Incremental the raw id is the key itself, so account rows are keyed by player id.
        /// </summary>
        static ulong AccountFor(ulong id) {
            return GameMode.IsIncremental ? id : NativeKey(id);
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            return Calls.Replace(instructions, Key,
                AccessTools.Method(typeof(AccountLookup), "AccountFor"));
        }
    }

    // ServerTransfer's mode check is replaced by the wallets' own transfer guard.
    [HarmonyPatch(typeof(FinanceManager), "ServerTransfer")]
    static class TransferGuard {
        /// <summary>
        /// Each IsIncremental getter call in ServerTransfer becomes a call to
        /// Wallets.SharedTransferGuard, and exactly one such call is expected.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            return Calls.Replace(instructions,
                AccessTools.PropertyGetter(typeof(GameMode), nameof(GameMode.IsIncremental)),
                AccessTools.Method(typeof(Wallets), "SharedTransferGuard"));
        }
    }

    // Incremental never publishes the shared reserve row as a balance.
    // Native mode keeps the original.
    [HarmonyPatch(typeof(FinanceManager), "PublishBalance")]
    static class PublishPersonalBalance {
        /// <summary>
        /// Returning false skips publishing. Null accounts fall through to the stock method.
        /// </summary>
        static bool Prefix(FinanceManager.PlayerAccount account) {
            return !GameMode.IsIncremental || account == null || account.steamId != ulong.MaxValue;
        }
    }

    // Server credit chokepoint: every credit is routed by the wallets first.
    [HarmonyPatch(typeof(FinanceManager), "Credit")]
    static class Credit {
        /// <summary>
        /// Returning false from RouteCredit skips the stock credit. steamId and displayName are
        /// passed by ref, so routing can change who the stock method credits.
        /// </summary>
        static bool Prefix(FinanceManager __instance, ref ulong steamId, int amount,
                           ref string displayName, string reason, bool notifyClient) {
            return Wallets.RouteCredit(__instance, ref steamId, amount, ref displayName, reason, notifyClient);
        }
    }

    internal static class Origins {
        internal sealed class Seller {
            internal readonly PlayerController Controller;
            internal readonly ulong Id;
            internal readonly string Name;
            /// <summary>
            /// Captures id and name at drop time, so a later payout still uses them even if the
            /// controller is gone.
            /// </summary>
            internal Seller(PlayerController player) {
                Controller = player;
                Id = player.steamId;
                Name = Wallets.Display(player);
            }
        }

        // Items remembered with the player who dropped them.
        internal static readonly ConditionalWeakTable<HeldItem, Seller> Drops =
            new ConditionalWeakTable<HeldItem, Seller>();

        // Reason keys may carry a suffix after U+001F; the part before it
        // names the reason.
        [ThreadStatic]
        internal static int Automation;
        /// <summary>
        /// Set only while a recycler coroutine step runs. TrySeller pays recycled credits to it.
        /// </summary>
        [ThreadStatic]
        internal static Seller RecycleSeller;
        /// <summary>
        /// payee and seller start out unchanged. It returns false while Automation is non-zero,
        /// which means inside an automatic collector payout. A recycled reason pays RecycleSeller
        /// when one is set. Otherwise it returns true only for a personal id with one of the listed
        /// reasons. Bot sales may carry a suffix, but the other three reasons must match exactly.
        /// </summary>
        internal static bool TrySeller(ulong id, string name, string reason,
                                       out ulong payee, out string seller) {
            payee = id;
            seller = name;
            if (Automation != 0) return false;
            if (HasKey(reason, "Reason_Recycled")) {
                if (RecycleSeller == null) return false;
                payee = RecycleSeller.Id;
                seller = RecycleSeller.Name;
                return true;
            }
            return Wallets.PersonalId(id) && (
                reason == "Reason_CashIn"
                || reason == "Reason_Deposit_Payout"
                || reason == "Reason_Shredder_Payout"
                || HasKey(reason, "Reason_BotSold"));
        }

        /// <summary>
        /// Example: key Reason_BotSold matches itself, or itself followed by U+001F and any suffix,
        /// but not Reason_BotSoldX.
        /// </summary>
        static bool HasKey(string reason, string key) {
            return reason == key || (reason != null && reason.StartsWith(key + "\u001f", StringComparison.Ordinal));
        }
    }

    [HarmonyPatch]
    static class AutomaticCollectorPayout {
        static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.Method(typeof(CollectorDepot), "ServerPayMine");
            yield return AccessTools.Method(typeof(IncrementalCollector), "Unreachable");
        }
        /// <summary>
        /// Counts nesting instead of setting a flag. The finalizer restores the saved count even
        /// when the method throws, so nested or failing calls leave the counter as they found it.
        /// </summary>
        static void Prefix(out int __state) {
            __state = Origins.Automation;
            Origins.Automation++;
        }
        static void Finalizer(int __state) {
            Origins.Automation = __state;
        }
    }

    [HarmonyPatch(typeof(HeldItem), nameof(HeldItem.Drop), new Type[] { typeof(Vector3) })]
    static class RememberDropper {
        // Remember who dropped an item so a later recycler sale pays them.
        static void Prefix(HeldItem __instance) {
            if (!NetworkServer.active || !GameMode.IsIncremental) return;
            var items = Origins.Drops;
            // Any earlier dropper is removed first, because Add throws on an existing key and a
            // drop with no personal holder must leave no entry.
            items.Remove(__instance);
            if (__instance.Holder == null) return;
            var player = __instance.Holder.Player;
            var controller = player != null ? player.playerController : null;
            if (controller != null && Wallets.PersonalId(controller.steamId))
                items.Add(__instance, new Origins.Seller(controller));
        }
    }

    [HarmonyPatch(typeof(ToolRecycler), "ServerTake")]
    static class RecyclerSource {
        /// <summary>
        /// Swaps the payee for the remembered dropper when the item has one whose controller still
        /// exists. __state carries the seller to Postfix either way.
        /// </summary>
        static void Prefix(HeldItem item, ref PlayerController payee, out Origins.Seller __state) {
            __state = null;
            if (GameMode.IsIncremental && item != null
                && Origins.Drops.TryGetValue(item, out __state)
                && __state.Controller != null) payee = __state.Controller;
        }

        /// <summary>
        /// ServerTake returns a coroutine. Wrapping it keeps RecycleSeller set during each of its
        /// steps, not only during the first call.
        /// </summary>
        static void Postfix(Origins.Seller __state, ref System.Collections.IEnumerator __result) {
            if (GameMode.IsIncremental && __result != null)
                __result = Run(__result, __state);
        }

        /// <summary>
        /// Sets RecycleSeller only around each MoveNext and restores the previous value before
        /// yielding, so code running between steps never sees it. Disposing the inner enumerator
        /// when the wrapper ends runs its cleanup.
        /// </summary>
        static System.Collections.IEnumerator Run(
            System.Collections.IEnumerator inner, Origins.Seller owner) {
            try {
                while (true) {
                    var previous = Origins.RecycleSeller;
                    bool more;
                    try {
                        Origins.RecycleSeller = owner;
                        more = inner.MoveNext();
                    } finally {
                        Origins.RecycleSeller = previous;
                    }
                    if (!more) break;
                    yield return inner.Current;
                }
            } finally {
                (inner as IDisposable)?.Dispose();
            }
        }
    }

    // The rescue budget is the crew's cash, capped so that it and all tanks
    // together still fit an int.
    [HarmonyPatch(typeof(IncrementalFreeTools), nameof(IncrementalFreeTools.CrewMoney))]
    static class RescueBudget {
        /// <summary>
        /// Example: crew cash of 2,000,000,000 with tanks at 500,000,000 gives int.MaxValue −
        /// 500,000,000 = 1,647,483,647. A negative tank total counts as 0, and zero cash returns 0
        /// directly.
        /// </summary>
        static bool Prefix(ref int __result) {
            if (!GameMode.IsIncremental || !Mirror.NetworkServer.active) return true;
            int c = Wallets.CrewCash();
            __result = c == 0
                ? 0
                : Math.Min(c, int.MaxValue - Math.Max(0, IncrementalTank.ServerAllTanksCents()));
            return false;
        }
    }

    // The slot preview shows the sum of every account's balance, clamped to
    // the int range.
    [HarmonyPatch(typeof(SaveManager), "BuildSlotMeta")]
    static class SlotPreview {
        static void Postfix(FinanceSaveData finance, SlotSaveMeta __result) {
            if (!GameMode.IsIncremental || __result == null || finance?.accounts == null) return;
            // Summed in long so many large balances cannot overflow. A negative total shows as 0.
            long total = 0;
            foreach (var account in finance.accounts)
                if (account != null) total += account.balance;
            __result.balanceCents = (int)Math.Max(0L, Math.Min((long)int.MaxValue, total));
        }
    }

    // With a host that supports separate wallets, Incremental skips the
    // stock HUD gain lines. Native colonies keep the original lines.
    [HarmonyPatch]
    static class PersonalHudGains {
        static IEnumerable<MethodBase> TargetMethods() {
            foreach (var name in new[] { "OnMySaleSending", "OnCashedIn", "OnBonus" })
                yield return AccessTools.Method(typeof(IncrementalStatusHud), name);
        }
        /// <summary>
        /// Returns false, which skips the stock line, only in Incremental with a wallet-capable
        /// host.
        /// </summary>
        static bool Prefix() {
            return !GameMode.IsIncremental || !Wire.HostSupportsWallets;
        }
    }
}
