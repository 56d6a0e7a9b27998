/*
 * Stand-in for the host game's own types (global namespace): its mode, accounts and finance
 * manager, players, menus, shop, items, payouts, HUD, saves and network manager. It keeps the
 * signatures, parameter names and call counts that the plug-in's patches bind to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class GameMode
{
    /// The session's mode, chosen by the host and sent to joining clients.
    public static bool IsIncremental { get; set; } = true;
}

public static class Money
{
    public static string ExactGrouped(int cents)
    {
        long abs = Math.Abs((long)cents);
        return (cents < 0 ? "-$" : "$") + (abs / 100).ToString("N0", CultureInfo.InvariantCulture) + "." + (abs % 100).ToString("00");
    }
}

public static class LocalizationManager
{
    private static readonly Dictionary<string, string> names = new()
    {
        ["Item_Drill"] = "Drill", ["Item_Laser"] = "Laser", ["Item_Speed"] = "Speed Upgrade",
        ["Item_Lift"] = "Lift", ["Item_Collector"] = "Collector", ["Item_Depot"] = "Depot"
    };
    public static string Get(string key) => names.TryGetValue(key, out string name) ? name : key;
}

public static class KeybindPanel { public static bool IsRebinding; }
public static class GameEndController { public static bool IsGameOver; }
public static class ActiveInput { public static bool UsingGamepad; }
public static class IncrementalEggSwap { public static bool ServerSwapping; }

public sealed class UpgradePanel : MonoBehaviour
{
    public static UpgradePanel Instance;
    public bool IsOpen;
    public void CloseToGame() => IsOpen = false;
}

public sealed class BotPanel : MonoBehaviour
{
    public static BotPanel Instance;
    public bool IsOpen;
    public void CloseToGame() => IsOpen = false;
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// The players this peer knows.
    public readonly List<PlayerController> players = new();
    private void Awake() => instance = this;
}

public sealed class PlayerController : NetworkBehaviour
{
    public ulong steamId;
    public string steamName;
    public int index;
    public int balanceCents;
    public bool balanceKnown;
    public Player player;
    public HeldItem held;

    /// The player's command to drop the held tool.
    public void CmdDrop() => NetworkClient.Send(new DropCommand());
}

public sealed class Player : MonoBehaviour
{
    public PlayerController playerController;
    public PlayerCamera GetCamera() => GetComponent<PlayerCamera>();
}

public sealed class PlayerCamera : MonoBehaviour
{
    public float turn;
    private void LateUpdate() => UpdateRotation();
    /// Turns by the frame's mouse movement.
    public void UpdateRotation() => turn += Mouse.current.delta.x;
}

/// Hides the OS cursor during play; the game draws its own pickaxe cursor.
public sealed class PickaxeCursor : MonoBehaviour
{
    private void LateUpdate() => UnityEngine.Cursor.visible = false;
}

public abstract class PanelMenu : MonoBehaviour
{
    protected abstract CanvasGroup[] Panels { get; }

    /// Activates that panel and hides the others.
    protected void Show(CanvasGroup panel)
    {
        foreach (CanvasGroup other in Panels)
        {
            other.gameObject.SetActive(other == panel);
            other.interactable = other == panel;
        }
    }
}

/// The pause menu; Escape opens and closes it.
public sealed class GameMenu : PanelMenu
{
    public static GameMenu instance;
    private CanvasGroup _mainPanel;
    private CanvasGroup[] _panels;
    public bool IsOpen { get; private set; }
    protected override CanvasGroup[] Panels => _panels;

    private void Awake()
    {
        instance = this;
        var main = new GameObject("Pause", typeof(RectTransform), typeof(CanvasGroup));
        main.transform.SetParent(transform, false);
        main.SetActive(false);
        var title = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
        title.transform.SetParent(main.transform, false);
        title.GetComponent<TextMeshProUGUI>().text = "Paused";
        var resume = new GameObject("Resume", typeof(RectTransform), typeof(Button));
        resume.transform.SetParent(main.transform, false);
        resume.GetComponent<Button>().onClick.AddListener(Close);
        var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        label.transform.SetParent(resume.transform, false);
        label.GetComponent<TextMeshProUGUI>().text = "Resume";
        _mainPanel = main.GetComponent<CanvasGroup>();
        _panels = new[] { _mainPanel };
    }

    private void Update()
    {
        if (!Keyboard.current[Key.Escape].wasPressedThisFrame) return;
        if (IsOpen) Close();
        else Open();
    }

    public void Open()
    {
        IsOpen = true;
        Show(_mainPanel);
    }

    public void Close()
    {
        IsOpen = false;
        foreach (CanvasGroup panel in _panels) panel.gameObject.SetActive(false);
    }
}

public sealed class FinanceManager : NetworkBehaviour
{
    [Serializable]
    public class PlayerAccount
    {
        public ulong steamId;
        public string displayName;
        public int balance;
    }

    public static FinanceManager instance;
    private List<PlayerAccount> accounts = new();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// The game's own mapping: in incremental the whole crew shares the account ulong.MaxValue.
    public static ulong AccountKey(ulong steamId) => GameMode.IsIncremental ? ulong.MaxValue : steamId;

    private PlayerAccount Find(ulong key) => accounts.Find(account => account.steamId == key);

    public PlayerAccount GetAccount(ulong steamId) => Find(AccountKey(steamId));

    public PlayerAccount GetOrCreateAccount(ulong steamId, string displayName)
    {
        ulong key = AccountKey(steamId);
        PlayerAccount account = Find(key);
        if (account == null)
            accounts.Add(account = new PlayerAccount { steamId = key, displayName = key == ulong.MaxValue ? "Crew" : displayName });
        return account;
    }

    public void Credit(ulong steamId, int amount, string displayName, string reason, bool notifyClient)
    {
        PlayerAccount account = GetOrCreateAccount(steamId, displayName);
        SetBalance(account, (int)Math.Min(int.MaxValue, (long)account.balance + amount));
        PublishBalance(account);
        if (!notifyClient) return;
        foreach (PlayerController player in GameManager.instance.players)
            if (player.steamId == steamId) player.netIdentity.connectionToClient?.Send(new HudGain { Cents = amount, Reason = reason });
    }

    public bool Debit(ulong steamId, int amount)
    {
        PlayerAccount account = GetAccount(steamId);
        if (account == null || amount < 0 || account.balance < amount) return false;
        SetBalance(account, account.balance - amount);
        PublishBalance(account);
        return true;
    }

    /// The game refuses transfers in incremental; returns the cents moved.
    public int ServerTransfer(ulong fromSteamId, ulong toSteamId, int cents, string fromName, string toName)
    {
        if (GameMode.IsIncremental) return 0;
        PlayerAccount from = GetAccount(fromSteamId);
        PlayerAccount to = GetOrCreateAccount(toSteamId, toName);
        if (from == null || from == to || cents <= 0 || from.balance < cents || (long)to.balance + cents > int.MaxValue) return 0;
        SetBalance(from, from.balance - cents);
        SetBalance(to, to.balance + cents);
        PublishBalance(from);
        PublishBalance(to);
        return cents;
    }

    public void SetBalance(PlayerAccount account, int cents) => account.balance = cents;

    /// Sets the balance of the players whose key is that account.
    private void PublishBalance(PlayerAccount account)
    {
        foreach (PlayerController player in GameManager.instance.players)
            if (GetAccount(player.steamId) == account)
            {
                player.balanceCents = account.balance;
                player.balanceKnown = true;
            }
    }

    /// A command: it travels to the host, which runs the user code with the calling connection.
    public void CmdRequestAccount(ulong steamId, string displayName, NetworkConnectionToClient sender = null) =>
        NetworkClient.Send(new RequestAccount { SteamId = steamId, Name = displayName });

    /// <summary>
    /// The host's RequestAccount handler calls this with the connection the message came from, and
    /// sender is never read. In Mirror the weaver moves a [Command]'s body into such a UserCode_
    /// method and passes the calling connection as sender.
    /// </summary>
    public void UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient(ulong steamId, string displayName,
        NetworkConnectionToClient sender) => PublishBalance(GetOrCreateAccount(steamId, displayName));

    public FinanceSaveData GetSaveData() => new FinanceSaveData { accounts = accounts };

    /// A load adopts the loaded account objects themselves and publishes each player's.
    internal void Adopt(FinanceSaveData data)
    {
        accounts = data.accounts ?? new List<PlayerAccount>();
        foreach (PlayerController player in GameManager.instance.players)
            PublishBalance(GetOrCreateAccount(player.steamId, player.steamName));
    }
}

[Serializable] public class WorldSaveData { }
[Serializable] public class IncrementalWorldSaveData : WorldSaveData { public FinanceSaveData finance; }
[Serializable] public class FinanceSaveData { public List<FinanceManager.PlayerAccount> accounts; }
[Serializable] public class SlotSaveMeta { public int balanceCents; }

public sealed class SaveManager : MonoBehaviour
{
    public static bool LoadInProgress;

    public WorldSaveData CollectWorld() => GameMode.IsIncremental
        ? new IncrementalWorldSaveData { finance = FinanceManager.instance.GetSaveData() } : new WorldSaveData();

    /// The game's preview is the crew's shared balance.
    public SlotSaveMeta BuildSlotMeta(FinanceSaveData finance) => new SlotSaveMeta
    {
        balanceCents = finance?.accounts?.Find(account => account.steamId == ulong.MaxValue)?.balance ?? 0
    };

    public WorldSaveData ParseWorld(string json) => JsonUtility.FromJson<IncrementalWorldSaveData>(json);

    /// Saves to saves/<slot>.json and returns the slot's preview.
    public SlotSaveMeta Save(string slot)
    {
        WorldSaveData world = CollectWorld();
        Directory.CreateDirectory("saves");
        File.WriteAllText(Path.Combine("saves", slot + ".json"), JsonUtility.ToJson(world, true));
        return BuildSlotMeta((world as IncrementalWorldSaveData)?.finance);
    }

    public void Load(string slot)
    {
        LoadInProgress = true;
        try
        {
            if (ParseWorld(File.ReadAllText(Path.Combine("saves", slot + ".json"))) is IncrementalWorldSaveData world && world.finance != null)
                FinanceManager.instance.Adopt(world.finance);
        }
        finally { LoadInProgress = false; }
    }
}

/// The shop: a player's buy command runs one of these handlers on the host.
public sealed class IncrementalTools : MonoBehaviour
{
    public static IncrementalTools Instance;
    public static readonly (string kind, string key, int cents)[] Prices =
    {
        ("tool", "Item_Drill", 5000), ("tool", "Item_Laser", 20000), ("upgrade", "Item_Speed", 3000),
        ("lift", "Item_Lift", 8000), ("collector", "Item_Collector", 12000), ("depot", "Item_Depot", 15000)
    };
    private int upgradeLevel = 1;

    private void Awake() => Instance = this;

    /// The item's index for a kind and a name, or -1.
    public static int Find(string kind, string name) =>
        Array.FindIndex(Prices, p => p.kind == kind && string.Equals(LocalizationManager.Get(p.key), name, StringComparison.OrdinalIgnoreCase));

    public void OnBuy(NetworkConnectionToClient conn, int item, int seenCents) => Sell(conn, item, seenCents, "Reason_ToolBought", "");
    public void OnBuyUpgrade(NetworkConnectionToClient conn, int item, int seenCents) =>
        Sell(conn, item, seenCents, "Reason_UpgradeBought", "\u001f" + upgradeLevel);
    public void OnBuyLift(NetworkConnectionToClient conn, int item, int seenCents) => Sell(conn, item, seenCents, "Reason_LiftBought", "");
    public void OnBuyCollector(NetworkConnectionToClient conn, int item, int seenCents) => Sell(conn, item, seenCents, "Reason_CollectorBought", "");
    public void OnBuyDepot(NetworkConnectionToClient conn, int item, int seenCents) => Sell(conn, item, seenCents, "Reason_DepotBought", "");

    /// A player's buy command; it travels to the host.
    public static void CmdBuy(string kind, int item, int seenCents) =>
        NetworkClient.Send(new BuyCommand { Kind = kind, Item = item, Seen = seenCents });

    /// Runs the handler of a buy command.
    public void Buy(NetworkConnectionToClient conn, string kind, int item, int seenCents)
    {
        switch (kind)
        {
            case "tool": OnBuy(conn, item, seenCents); break;
            case "upgrade": OnBuyUpgrade(conn, item, seenCents); break;
            case "lift": OnBuyLift(conn, item, seenCents); break;
            case "collector": OnBuyCollector(conn, item, seenCents); break;
            case "depot": OnBuyDepot(conn, item, seenCents); break;
        }
    }

    private void Sell(NetworkConnectionToClient conn, int item, int seenCents, string reason, string detail)
    {
        PlayerController controller = conn?.identity != null ? conn.identity.GetComponent<PlayerController>() : null;
        var (kind, key, cents) = Prices[item];
        string name = LocalizationManager.Get(key);
        if (!ServerCharge(conn, controller, cents, seenCents, reason + "\u001f@" + key + detail))
        {
            Console.WriteLine($"[shop] {controller?.steamName} could not buy {name}");
            return;
        }
        if (kind == "upgrade") upgradeLevel++;
        if (kind == "tool") controller.held = new HeldItem { name = name, value = cents / 2, Holder = new ItemHolder { Player = controller.player } };
        Console.WriteLine($"[shop] {controller.steamName} bought {name} for {Money.ExactGrouped(cents)}");
    }

    /// Refuses a changed price, otherwise debits the buyer.
    public bool ServerCharge(NetworkConnectionToClient conn, PlayerController controller, int cents, int seenCents, string reason) =>
        controller != null && cents == seenCents && FinanceManager.instance.Debit(controller.steamId, cents);
}

public sealed class ItemHolder
{
    public Player Player;
}

public sealed class HeldItem
{
    public static HeldItem LastDropped;
    public string name;
    public int value;
    public ItemHolder Holder;

    public void Drop(Vector3 position)
    {
        if (Holder?.Player != null) Holder.Player.playerController.held = null;
        Console.WriteLine($"[item] {Holder?.Player?.playerController.steamName} dropped {name}");
        Holder = null;
        LastDropped = this;
    }
}

public static class ToolRecycler
{
    /// A coroutine that the host runs: it credits the item's value to the payee.
    public static IEnumerator ServerTake(HeldItem item, PlayerController payee)
    {
        yield return null;
        FinanceManager.instance.Credit(payee.steamId, item.value, payee.steamName, "Reason_Recycled\u001f" + item.name, true);
        Console.WriteLine($"[recycler] {item.name} recycled");
    }
}

public static class CollectorDepot
{
    public static void ServerPayMine(PlayerController owner, int cents) =>
        FinanceManager.instance.Credit(owner.steamId, cents, owner.steamName, "Reason_Deposit_Payout", true);
}

public static class IncrementalCollector
{
    public static void Unreachable(PlayerController owner, int cents) =>
        FinanceManager.instance.Credit(owner.steamId, cents, owner.steamName, "Reason_Shredder_Payout", true);
}

public static class IncrementalTank
{
    public static int Cents;
    public static int ServerAllTanksCents() => Cents;
}

public static class IncrementalFreeTools
{
    /// The game's crew money for its rescue check: the shared account's balance.
    public static int CrewMoney() => FinanceManager.instance?.GetAccount(ulong.MaxValue)?.balance ?? 0;
}

/// Prints the gains the host notifies this player of.
public sealed class IncrementalStatusHud : MonoBehaviour
{
    public static IncrementalStatusHud instance;
    private void Awake() => instance = this;

    internal void Show(int cents, string reason)
    {
        if (reason == "Reason_CashIn") OnCashedIn(cents);
        else if (reason != null && reason.StartsWith("Reason_Bonus")) OnBonus(cents);
        else OnMySaleSending(cents);
    }

    private void OnMySaleSending(int cents) => Console.WriteLine("[hud] sale +" + Money.ExactGrouped(cents));
    private void OnCashedIn(int cents) => Console.WriteLine("[hud] cashed in +" + Money.ExactGrouped(cents));
    private void OnBonus(int cents) => Console.WriteLine("[hud] bonus +" + Money.ExactGrouped(cents));
}

internal struct Hello : NetworkMessage { internal ulong SteamId; internal string Name; }
internal struct Welcome : NetworkMessage { internal bool Incremental; }
internal struct Spawn : NetworkMessage
{
    internal uint NetId;
    internal bool Player, Owned, Known;
    internal ulong SteamId;
    internal string Name;
    internal int Index, Balance;
}
internal struct Despawn : NetworkMessage { internal uint NetId; }
internal struct RequestAccount : NetworkMessage { internal ulong SteamId; internal string Name; }
internal struct HudGain : NetworkMessage { internal int Cents; internal string Reason; }
internal struct BuyCommand : NetworkMessage { internal string Kind; internal int Item, Seen; }
internal struct DropCommand : NetworkMessage { }
internal struct PlayerState : NetworkMessage { internal uint NetId; internal int Balance; internal bool Known; }

/// Starts and stops host and client, seats and spawns players, and keeps their state on every peer.
public sealed class MyNetworkManager : NetworkManager
{
    public static MyNetworkManager singleton;
    private static readonly Dictionary<NetworkConnectionToClient, ulong> steamIds = new();
    private readonly Dictionary<uint, (int, bool)> sent = new();

    /// <summary>
    /// Every message's writer and reader is registered by hand, so both must list the fields in the
    /// same order. In Mirror the weaver generates these for NetworkMessage structs.
    /// </summary>
    static MyNetworkManager()
    {
        Writer<Hello>.write = (w, m) => { w.WriteULong(m.SteamId); w.WriteString(m.Name); };
        Reader<Hello>.read = r => new Hello { SteamId = r.ReadULong(), Name = r.ReadString() };
        Writer<Welcome>.write = (w, m) => w.WriteBool(m.Incremental);
        Reader<Welcome>.read = r => new Welcome { Incremental = r.ReadBool() };
        Writer<Spawn>.write = (w, m) =>
        {
            w.WriteUInt(m.NetId); w.WriteBool(m.Player); w.WriteBool(m.Owned); w.WriteBool(m.Known);
            w.WriteULong(m.SteamId); w.WriteString(m.Name); w.WriteInt(m.Index); w.WriteInt(m.Balance);
        };
        Reader<Spawn>.read = r => new Spawn
        {
            NetId = r.ReadUInt(), Player = r.ReadBool(), Owned = r.ReadBool(), Known = r.ReadBool(),
            SteamId = r.ReadULong(), Name = r.ReadString(), Index = r.ReadInt(), Balance = r.ReadInt()
        };
        Writer<Despawn>.write = (w, m) => w.WriteUInt(m.NetId);
        Reader<Despawn>.read = r => new Despawn { NetId = r.ReadUInt() };
        Writer<RequestAccount>.write = (w, m) => { w.WriteULong(m.SteamId); w.WriteString(m.Name); };
        Reader<RequestAccount>.read = r => new RequestAccount { SteamId = r.ReadULong(), Name = r.ReadString() };
        Writer<HudGain>.write = (w, m) => { w.WriteInt(m.Cents); w.WriteString(m.Reason); };
        Reader<HudGain>.read = r => new HudGain { Cents = r.ReadInt(), Reason = r.ReadString() };
        Writer<BuyCommand>.write = (w, m) => { w.WriteString(m.Kind); w.WriteInt(m.Item); w.WriteInt(m.Seen); };
        Reader<BuyCommand>.read = r => new BuyCommand { Kind = r.ReadString(), Item = r.ReadInt(), Seen = r.ReadInt() };
        Writer<PlayerState>.write = (w, m) => { w.WriteUInt(m.NetId); w.WriteInt(m.Balance); w.WriteBool(m.Known); };
        Reader<PlayerState>.read = r => new PlayerState { NetId = r.ReadUInt(), Balance = r.ReadInt(), Known = r.ReadBool() };
        Writer<DropCommand>.write = (w, m) => { };
        Reader<DropCommand>.read = r => default;
    }

    private void Awake() => singleton = this;

    /// A joining client's steam id, which authenticated it.
    public static bool TryGetSteamId(NetworkConnectionToClient conn, out ulong steamId)
    {
        steamId = 0;
        return conn != null && steamIds.TryGetValue(conn, out steamId);
    }

    /// Hosts a session on 127.0.0.1 and returns its port.
    public int StartHost(int port, ulong steamId, string name)
    {
        port = NetworkServer.Listen(port);
        NetworkServer.Disconnected += OnServerDisconnect;
        NetworkServer.ReplaceHandler<Hello>(OnHello, false);
        NetworkServer.ReplaceHandler<RequestAccount>((conn, m) =>
            FinanceManager.instance.UserCode_CmdRequestAccount__UInt64__String__NetworkConnectionToClient(m.SteamId, m.Name, conn));
        NetworkServer.ReplaceHandler<BuyCommand>((conn, m) => IncrementalTools.Instance.Buy(conn, m.Kind, m.Item, m.Seen));
        NetworkServer.ReplaceHandler<DropCommand>((conn, m) => conn.identity?.GetComponent<PlayerController>().held?.Drop(Vector3.zero));
        OnStartServer();
        NetworkClient.ConnectHost();
        NetworkClient.ready = true;
        RegisterClientHandlers();
        OnStartClient();
        NetworkConnectionToClient local = NetworkServer.localConnection;
        local.isAuthenticated = local.isReady = true;
        steamIds[local] = steamId;
        SpawnPlayer(local, steamId, name);
        return port;
    }

    /// Joins a session: the client sends its steam id and name.
    public void StartClient(string address, int port, ulong steamId, string name)
    {
        NetworkClient.Connect(address, port);
        NetworkClient.Disconnected += () => { Console.WriteLine("[net] the host closed the session"); StopClient(); };
        RegisterClientHandlers();
        OnStartClient();
        NetworkClient.Send(new Hello { SteamId = steamId, Name = name });
    }

    public void StopClient()
    {
        if (!NetworkClient.isConnected) return;
        OnStopClient();
        NetworkClient.Disconnect();
    }

    public void StopHost()
    {
        StopClient();
        OnStopServer();
        NetworkServer.Shutdown();
    }

    public override void OnStartServer()
    {
        var finance = new GameObject("FinanceManager", typeof(NetworkIdentity));
        NetworkServer.Spawn(finance.GetComponent<NetworkIdentity>());
        finance.AddComponent<FinanceManager>();
    }

    private void RegisterClientHandlers()
    {
        NetworkClient.ReplaceHandler<HudGain>(m => IncrementalStatusHud.instance?.Show(m.Cents, m.Reason));
        NetworkClient.ReplaceHandler<Welcome>(m => { GameMode.IsIncremental = m.Incremental; NetworkClient.ready = true; });
        NetworkClient.ReplaceHandler<Spawn>(OnSpawn);
        NetworkClient.ReplaceHandler<PlayerState>(m =>
        {
            if (!NetworkClient.spawned.TryGetValue(m.NetId, out NetworkIdentity identity)) return;
            PlayerController player = identity.GetComponent<PlayerController>();
            player.balanceCents = m.Balance;
            player.balanceKnown = m.Known;
        });
        NetworkClient.ReplaceHandler<Despawn>(m =>
        {
            if (!NetworkClient.spawned.Remove(m.NetId, out NetworkIdentity identity)) return;
            GameManager.instance.players.Remove(identity.GetComponent<PlayerController>());
            Destroy(identity.gameObject);
        });
    }

    public override void OnStartClient() { }
    public override void OnStopClient() { }
    public override void OnStopServer() { }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        steamIds.Remove(conn);
        if (conn.identity == null) return;
        PlayerController player = conn.identity.GetComponent<PlayerController>();
        NetworkServer.spawned.Remove(conn.identity.netId);
        GameManager.instance.players.Remove(player);
        Broadcast(_ => new Despawn { NetId = conn.identity.netId });
        Destroy(conn.identity.gameObject);
        Console.WriteLine($"[net] {player.steamName} left");
    }

    private void OnHello(NetworkConnectionToClient conn, Hello hello)
    {
        if (conn.isAuthenticated) return;
        conn.isAuthenticated = conn.isReady = true;
        steamIds[conn] = hello.SteamId;
        conn.Send(new Welcome { Incremental = GameMode.IsIncremental });
        conn.Send(new Spawn { NetId = FinanceManager.instance.netId });
        foreach (PlayerController other in GameManager.instance.players) conn.Send(SpawnOf(other, false));
        SpawnPlayer(conn, hello.SteamId, hello.Name);
    }

    private void SpawnPlayer(NetworkConnectionToClient conn, ulong steamId, string name)
    {
        int seat = 0;
        while (GameManager.instance.players.Any(p => p.index == seat)) seat++;
        PlayerController player = CreatePlayer(steamId, name, seat, conn == NetworkServer.localConnection);
        player.netIdentity.connectionToClient = conn;
        NetworkServer.Spawn(player.netIdentity);
        conn.identity = player.netIdentity;
        sent[player.netId] = (0, false);
        Broadcast(to => SpawnOf(player, to == conn));
        Console.WriteLine($"[net] {name} joined");
        if (conn == NetworkServer.localConnection) FinanceManager.instance.CmdRequestAccount(steamId, name);
    }

    private static PlayerController CreatePlayer(ulong steamId, string name, int seat, bool local)
    {
        var body = new GameObject("Player " + name, typeof(NetworkIdentity));
        PlayerController controller = body.AddComponent<PlayerController>();
        controller.steamId = steamId;
        controller.steamName = name;
        controller.index = seat;
        controller.player = body.AddComponent<Player>();
        controller.player.playerController = controller;
        if (local)
        {
            body.AddComponent<PlayerCamera>();
            NetworkClient.localPlayer = controller.netIdentity;
        }
        GameManager.instance.players.Add(controller);
        return controller;
    }

    private static Spawn SpawnOf(PlayerController player, bool owned) => new Spawn
    {
        NetId = player.netId, Player = true, Owned = owned, Known = player.balanceKnown,
        SteamId = player.steamId, Name = player.steamName, Index = player.index, Balance = player.balanceCents
    };

    /// Sends each joined remote client its message.
    private static void Broadcast<T>(Func<NetworkConnectionToClient, T> message) where T : struct, NetworkMessage
    {
        foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values.ToList())
            if (conn.isReady && conn != NetworkServer.localConnection) conn.Send(message(conn));
    }

    private void OnSpawn(Spawn m)
    {
        NetworkIdentity identity;
        if (!m.Player)
        {
            var finance = new GameObject("FinanceManager", typeof(NetworkIdentity));
            identity = finance.GetComponent<NetworkIdentity>();
            finance.AddComponent<FinanceManager>();
        }
        else
        {
            PlayerController player = CreatePlayer(m.SteamId, m.Name, m.Index, m.Owned);
            player.balanceCents = m.Balance;
            player.balanceKnown = m.Known;
            identity = player.netIdentity;
            if (m.Owned) Console.WriteLine($"[net] joined as {m.Name}");
        }
        identity.netId = m.NetId;
        NetworkClient.spawned[m.NetId] = identity;
        if (m.Owned) FinanceManager.instance.CmdRequestAccount(m.SteamId, m.Name);
    }

    /// The players' state reaches every client.
    private void LateUpdate()
    {
        if (!NetworkServer.active) return;
        foreach (PlayerController player in GameManager.instance.players)
        {
            var state = (player.balanceCents, player.balanceKnown);
            if (sent.TryGetValue(player.netId, out var last) && last == state) continue;
            sent[player.netId] = state;
            Broadcast(_ => new PlayerState { NetId = player.netId, Balance = state.balanceCents, Known = state.balanceKnown });
        }
    }
}
