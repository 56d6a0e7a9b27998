/*
 * Marks ServerPayMine and Unreachable as automated payouts by raising Origins.Automation while
 * they run.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace SeparateWallets
{
    [HarmonyPatch]
    internal static class AutomaticCollectorPayout
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CollectorDepot), nameof(CollectorDepot.ServerPayMine));
            yield return AccessTools.Method(typeof(IncrementalCollector), nameof(IncrementalCollector.Unreachable));
        }

        /// <summary>
        /// The saved value is restored by the finalizer, which runs even if the method throws, so
        /// nested calls unwind to the right depth.
        /// </summary>
        private static void Prefix(out int __state)
        {
            __state = Origins.Automation;
            Origins.Automation++;
        }

        private static void Finalizer(int __state) => Origins.Automation = __state;
    }
}
