/*
 * On the server in incremental games, each Drop clears the item's earlier dropper. It then records
 * the current holder, but only when their steamId is a personal wallet id, so a later recycle can
 * pay them.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace SeparateWallets;

[HarmonyPatch(typeof(HeldItem), "Drop", new System.Type[] { typeof(Vector3) })]
internal static class RememberDropper
{
    private static void Prefix(HeldItem __instance)
    {
        if (!NetworkServer.active || !GameMode.IsIncremental) return;
        Origins.Drops.Remove(__instance);
        if (__instance.Holder == null) return;
        Player player = __instance.Holder.Player;
        PlayerController controller = player != null ? player.playerController : null;
        if (controller != null && Wallets.PersonalId(controller.steamId))
            Origins.Drops.Add(__instance, new Origins.Seller(controller));
    }
}
