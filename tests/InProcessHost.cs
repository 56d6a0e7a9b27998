using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;

namespace SeparateWallets.Tests;

/// One session hosted in this process by Alice (2001), with the plug-in loaded through the chainloader.
internal static class InProcessHost
{
    private static bool started;

    internal static void Start()
    {
        lock (typeof(InProcessHost))
        {
            if (started) return;
            started = true;
            new GameObject("Game", typeof(GameManager), typeof(SaveManager), typeof(IncrementalTools), typeof(MyNetworkManager));
            Chainloader.Load(typeof(Plugin));
            MyNetworkManager.singleton.StartHost(0, 2001, "Alice");
            Frames(2);
        }
    }

    /// A joined player on a connection of its own, as the host sees it.
    internal static PlayerController AddPlayer(ulong steamId, string name)
    {
        var conn = new NetworkConnectionToClient { isAuthenticated = true, isReady = true };
        NetworkServer.connections[conn.connectionId] = conn;
        var body = new GameObject(name, typeof(NetworkIdentity));
        PlayerController player = body.AddComponent<PlayerController>();
        player.steamId = steamId;
        player.steamName = name;
        player.balanceKnown = true;
        NetworkServer.Spawn(player.netIdentity);
        player.netIdentity.connectionToClient = conn;
        conn.identity = player.netIdentity;
        GameManager.instance.players.Add(player);
        return player;
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame(1f / 30);
    }
}
