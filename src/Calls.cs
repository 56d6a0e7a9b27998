/*
 * Rewrites every call to one method into a static call to another inside a Harmony transpiler. It
 * fails when the number of matches differs from the expected count.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace SeparateWallets
{
    internal static class Calls
    {
        internal static IEnumerable<CodeInstruction> Replace(
            IEnumerable<CodeInstruction> code,
            MethodInfo original,
            MethodInfo replacement,
            int expected = 1)
        {
            int matches = 0;
            foreach (var instruction in code)
            {
                if (instruction.Calls(original))
                {
                    // The opcode is forced to Call because the replacement is static, even where
                    // the original was a virtual call.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    matches++;
                }
                yield return instruction;
            }
            // Checked only after the last instruction is yielded, so the throw surfaces once
            // Harmony has read the whole body.
            if (matches != expected)
                throw new System.InvalidOperationException($"Expected {expected} call(s) to {original.Name}, found {matches}.");
        }
    }
}
