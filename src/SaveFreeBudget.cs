/*
 * CollectWorld's postfix attaches a shared-fund snapshot to the incremental save object. ToJson's
 * postfix splices that snapshot's fields into the world JSON, so collection must come before
 * serializing that same object.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SeparateWallets;

/// Adds the shared fund to the incremental world save.
[HarmonyPatch(typeof(SaveManager), "CollectWorld")]
internal static class SaveFreeBudget
{
    private static void Postfix(WorldSaveData __result)
    {
        if (__result is IncrementalWorldSaveData incremental)
            WalletWorldSaveData.Snapshots.Add(incremental, new WalletWorldSaveData {
                separateWalletsFreeBudget = FreeBudget.Capture(incremental.finance)
            });
    }
}

[HarmonyPatch(typeof(JsonUtility), "ToJson", new Type[] { typeof(object), typeof(bool) })]
internal static class WriteFreeBudget
{
    private static void Postfix(object obj, bool prettyPrint, ref string __result)
    {
        if (obj is IncrementalWorldSaveData incremental
            && WalletWorldSaveData.Snapshots.TryGetValue(incremental, out WalletWorldSaveData save))
            __result = SaveJson.AppendFields(__result, JsonUtility.ToJson(save, prettyPrint));
    }
}

internal static class SaveJson
{
    internal static string AppendFields(string world, string fields)
    {
        int start = world.IndexOf('{');
        int end = world.LastIndexOf('}');
        int down = fields.IndexOf('{');
        int up = fields.LastIndexOf('}');
        if (start < 0 || end <= start || down < 0 || up <= down)
            throw new FormatException("Expected JSON objects for the world and additional save fields.");
        string extra = fields.Substring(down + 1, up - down - 1).Trim();
        // An empty extra object leaves the world text unchanged.
        if (extra.Length == 0) return world;
        // Steps back over whitespace before the closing brace and adds a comma only if the world
        // has content, e.g. {"a":1} plus {"b":2} gives {"a":1,"b":2}.
        int last = end - 1;
        while (last > start && char.IsWhiteSpace(world[last])) last--;
        return world.Insert(last + 1, last > start ? "," + extra : extra);
    }
}
