/*
 * The example does the host's part: it hosts or joins a session over loopback, loads the plug-in
 * and the chat stand-in through the mod loader's stand-in, runs frames of 1/30 s in real time and
 * reads a player's and the game's actions from its console, one command a line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using CrackTextChat;
using Mirror;
using SeparateWallets;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Command-line driver: Main sets up the scene and the session, and then paces frames. Execute and
/// Run turn each console line into input, menu actions, shop commands or host-only game events.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Length of one frame in seconds. The pacing loop and the wait command both step time by this
    /// amount, so "wait 1" runs 30 frames.
    /// </summary>
    private const float Frame = 1f / 30;
    /// <summary>
    /// host picks the role and gates the host-only commands. running is cleared only by quit, which
    /// ends the frame loop.
    /// </summary>
    private static bool host, running = true;

    private static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] != "host" && (args[0] != "join" || args.Length < 2 || !args[1].Contains(':')))
        {
            Console.WriteLine("usage: host [--port N] [--name NAME] [--id ID] [--mode incremental|native] [--no-plugin]");
            Console.WriteLine("       join 127.0.0.1:PORT [--name NAME] [--id ID] [--no-plugin]");
            return 2;
        }
        host = args[0] == "host";
        // Returns the word after the first occurrence of the flag. If the flag is absent or is the
        // last argument, it returns the fallback, so "host --port" still listens on "0".
        string Option(string flag, string fallback)
        {
            int at = Array.IndexOf(args, flag);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }
        string name = Option("--name", host ? "Alice" : "Bob");
        // ulong.Parse runs outside Execute's catch, so a non-numeric --id throws and ends the
        // program.
        ulong id = ulong.Parse(Option("--id", host ? "1001" : "1002"));

        // These objects are built before the plug-ins load. Their Awake-set singletons
        // (GameManager.instance, MyNetworkManager.singleton, IncrementalTools.Instance) therefore
        // exist when plug-in Awake runs and when the manager is read below.
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("Game", typeof(GameManager), typeof(SaveManager), typeof(IncrementalTools), typeof(PickaxeCursor),
            typeof(IncrementalStatusHud), typeof(MyNetworkManager));
        new GameObject("Game Menu", typeof(RectTransform), typeof(Canvas), typeof(GameMenu));
        Chainloader.Load(args.Contains("--no-plugin") ? new[] { typeof(ChatPlugin) } : new[] { typeof(Plugin), typeof(ChatPlugin) });

        MyNetworkManager manager = MyNetworkManager.singleton;
        if (host)
        {
            // Only the host chooses the mode. Exactly "native" turns incremental off, and any
            // other value, such as "--mode foo", keeps it on.
            GameMode.IsIncremental = Option("--mode", "incremental") != "native";
            // The port that StartHost returns is printed so that a joining peer can use it.
            int port = manager.StartHost(int.Parse(Option("--port", "0")), id, name);
            Console.WriteLine("listening on 127.0.0.1:" + port);
        }
        else
        {
            string[] address = args[1].Split(':');
            manager.StartClient(address[0], int.Parse(address[1]), id, name);
        }

        var input = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so lines are read on their own thread and handed over through a
        // concurrent queue. When input ends, "quit" is queued, so a piped script ends the session.
        // The background flag keeps this thread from holding the process open.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) input.Enqueue(line);
            input.Enqueue("quit");
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double next = 0;
        while (running)
        {
            // At most one command runs per frame, and blank lines are dropped. Three queued lines
            // run on three successive frames.
            if (input.TryDequeue(out string line) && line.Trim().Length > 0) Execute(line.Trim());
            // A quit handled just above must not be followed by one more frame.
            if (!running) break;
            Engine.RunFrame(Frame);
            // A client stops once its connection is gone, for example after the host quits. The
            // host runs until its own quit.
            if (!host && !NetworkClient.isConnected) break;
            next += Frame;
            // next is the scheduled end of this frame, and the loop sleeps for whatever time
            // remains. When it is behind, next jumps to now instead of catching up. For example,
            // if a frame ends at 0.050 s against a target of 0.033 s, sleep is -16 ms and next
            // becomes 0.050.
            int sleep = (int)((next - clock.Elapsed.TotalSeconds) * 1000);
            if (sleep > 0) Thread.Sleep(sleep);
            else next = clock.Elapsed.TotalSeconds;
        }
        return 0;
    }

    /// <summary>
    /// Echoes the line, then splits it into words and the rest after the first word. "type  hi" has
    /// two spaces, so rest keeps one leading space: " hi". Callers pass a trimmed non-empty line,
    /// so word[0] always exists.
    /// </summary>
    private static void Execute(string line)
    {
        Console.WriteLine("> " + line);
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Length > word[0].Length ? line.Substring(word[0].Length + 1) : "";
        try
        {
            // The listed exceptions become "error:" lines. A missing argument throws
            // IndexOutOfRangeException, and "slide" alone throws an ArgumentException from the
            // empty range. Any other exception escapes and ends the program.
            if (!Run(word[0], word, rest)) Console.WriteLine("error: unknown command " + word[0]);
        }
        catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException
            || e is IndexOutOfRangeException || e is OverflowException || e is System.IO.IOException)
        {
            Console.WriteLine("error: " + e.Message);
        }
    }

    /// <summary>
    /// Returns false only for a word that matches no command. The first switch serves any peer, and
    /// the second serves the host only.
    /// </summary>
    private static bool Run(string command, string[] word, string rest)
    {
        switch (command)
        {
            // Key names are matched case-insensitively. An unknown name throws ArgumentException,
            // which Execute reports.
            case "key": Keyboard.current.Press(Enum.Parse<Key>(word[1], true)); return true;
            case "look": Mouse.current.Move(Number(word[1])); return true;
            case "click": Click(rest); return true;
            case "type":
                // Takes the first interactable input field in hierarchy order. It is selected
                // before its text is set.
                var field = Visible<TMP_InputField>().FirstOrDefault(f => f.interactable) ?? throw new InvalidOperationException("no input field");
                EventSystem.current.SetSelectedGameObject(field.gameObject);
                field.text = rest;
                return true;
            case "slide":
                // Every word between "slide" and the last word forms the slider's object name, and
                // the last word is the value. "slide Music Volume 0.5" sets "Music Volume" to 0.5.
                var slider = Visible<Slider>().FirstOrDefault(s => s.gameObject.name == string.Join(' ', word[1..^1]))
                    ?? throw new InvalidOperationException("no slider " + string.Join(' ', word[1..^1]));
                slider.value = Number(word[^1]);
                return true;
            case "buy":
                // The name is matched against the localized item names, so "buy tool drill" finds
                // index 0. The current price is sent as the seen price for the host to compare.
                int item = IncrementalTools.Find(word[1], string.Join(' ', word[2..]));
                if (item < 0) throw new InvalidOperationException("no such item");
                IncrementalTools.CmdBuy(word[1], item, IncrementalTools.Prices[item].cents);
                return true;
            // Without a local player nothing is sent, but the command still counts as handled.
            case "drop": Local()?.CmdDrop(); return true;
            case "screen": Screen(); return true;
            case "wait":
                // Frames run back to back without sleeping, and seconds are rounded to whole
                // frames. "wait 0.01" rounds 0.3 down to 0 frames. Queued input waits until all of
                // them have run.
                for (int i = (int)Math.Round(Number(word[1]) / Frame); i > 0; i--) Engine.RunFrame(Frame);
                return true;
            case "quit":
                if (host) MyNetworkManager.singleton.StopHost();
                else MyNetworkManager.singleton.StopClient();
                running = false;
                return true;
        }
        // Host-only commands. A case added to the switch below but not to this list reads as
        // unknown.
        if (!new[] { "sale", "payout", "unreachable", "give", "recycle", "tank", "rescue", "save", "load", "accounts", "optionbuy" }.Contains(command))
            return false;
        // A client gets an error line instead of running game events.
        if (!host) throw new InvalidOperationException("only the host can do that");
        FinanceManager finance = FinanceManager.instance;
        switch (command)
        {
            case "sale": finance.Credit(Named(word[1]).steamId, int.Parse(word[2]), Named(word[1]).steamName, word[3].Replace('|', '\u001f'), true); break;
            case "payout": CollectorDepot.ServerPayMine(Named(word[1]), int.Parse(word[2])); break;
            case "unreachable": IncrementalCollector.Unreachable(Named(word[1]), int.Parse(word[2])); break;
            case "give":
                PlayerController holder = Named(word[1]);
                int tool = IncrementalTools.Find("tool", word[2]);
                if (tool < 0) throw new InvalidOperationException("no such tool");
                // The item is worth half its price: a Drill at 5000 is worth 2500. The holder
                // links back to the player so that Drop can clear the held slot.
                holder.held = new HeldItem { name = word[2], value = IncrementalTools.Prices[tool].cents / 2, Holder = new ItemHolder { Player = holder.player } };
                Console.WriteLine($"[item] {holder.steamName} holds {word[2]}");
                break;
            case "recycle":
                // Clearing LastDropped means a second recycle fails until another tool is dropped.
                HeldItem dropped = HeldItem.LastDropped ?? throw new InvalidOperationException("no dropped tool");
                HeldItem.LastDropped = null;
                MyNetworkManager.singleton.StartCoroutine(ToolRecycler.ServerTake(dropped, Named(word[1])));
                break;
            case "tank": IncrementalTank.Cents = int.Parse(word[1]); break;
            case "rescue": Console.WriteLine("crew money " + IncrementalFreeTools.CrewMoney()); break;
            case "save":
                SlotSaveMeta meta = MyNetworkManager.singleton.GetComponent<SaveManager>().Save(word[1]);
                Console.WriteLine($"saved {word[1]}: preview {Money.ExactGrouped(meta.balanceCents)}");
                break;
            case "load":
                MyNetworkManager.singleton.GetComponent<SaveManager>().Load(word[1]);
                Console.WriteLine("loaded " + word[1]);
                break;
            case "accounts":
                foreach (FinanceManager.PlayerAccount account in finance.GetSaveData().accounts)
                    Console.WriteLine($"account {account.steamId} {account.displayName} {account.balance}");
                break;
            case "optionbuy":
                PlayerController buyer = Named(word[1]);
                int option = IncrementalTools.Find("tool", word[2]);
                if (option < 0) throw new InvalidOperationException("no such tool");
                string key = word[3];
                // Two callbacks are passed along. The first receives a replay action, logs it and
                // calls it at once. The second runs the shop's OnBuy as if the buyer had sent the
                // command, with the current price as the seen price.
                bool pending = Compatibility.RunToolPurchase(key, word[2],
                    replay => { Console.WriteLine($"[option] {key} replays"); replay(); },
                    () => IncrementalTools.Instance.OnBuy(buyer.netIdentity.connectionToClient, option, IncrementalTools.Prices[option].cents));
                Console.WriteLine($"optionbuy pending={pending} PersonalWallets={Compatibility.PersonalWallets} ToolFundingAvailable={Compatibility.ToolFundingAvailable}");
                break;
        }
        return true;
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static PlayerController Local() =>
        NetworkClient.localPlayer != null ? NetworkClient.localPlayer.GetComponent<PlayerController>() : null;

    /// <summary>
    /// Names match case-insensitively. When two players share a name, the first in the list wins.
    /// </summary>
    private static PlayerController Named(string name) =>
        GameManager.instance.players.FirstOrDefault(p => string.Equals(p.steamName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("no player " + name);

    /// The objects of the open menus, in hierarchy order.
    private static IEnumerable<GameObject> Menus() => Engine.RootObjects.ToList()
        .Where(root => root.GetComponent<Canvas>() != null && root.activeInHierarchy)
        .SelectMany(root => root.GetComponentsInChildren<Transform>(true)).Select(t => t.gameObject).Where(item => item.activeInHierarchy);

    /// <summary>
    /// Only components on objects active in the hierarchy under an active canvas root, in hierarchy
    /// order.
    /// </summary>
    private static IEnumerable<T> Visible<T>() where T : Component =>
        Menus().Select(item => item.GetComponent<T>()).Where(found => found != null);

    /// <summary>
    /// Uses the first text child, inactive ones included. A button without one has the label "".
    /// </summary>
    private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true)?.text ?? "";

    private static void Click(string label)
    {
        // An exact label wins over a suffix match, and the suffix must follow a space. "click
        // Drill" matches "Buy Drill" but not "BuyDrill". The sort is stable, so ties keep
        // hierarchy order.
        Button button = Visible<Button>().Where(b => b.interactable)
            .OrderBy(b => Label(b) == label ? 0 : 1)
            .FirstOrDefault(b => Label(b) == label || Label(b).EndsWith(" " + label))
            ?? throw new InvalidOperationException("no button " + label);
        EventSystem.current.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
    }

    private static void Screen()
    {
        PlayerController local = Local();
        Console.WriteLine("--- screen");
        // The balance shows "unknown" until the host has published it for this player.
        Console.WriteLine("balance: " + (local != null && local.balanceKnown ? Money.ExactGrouped(local.balanceCents) : "unknown"));
        Console.WriteLine("camera: " + (local?.player?.GetCamera()?.turn ?? 0).ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("pointer: " + (UnityEngine.Cursor.visible ? "shown" : "hidden"));
        // Collects selectables and everything below them. A button's label is printed once, inside
        // the button's brackets, and not again as plain text.
        var inside = new HashSet<GameObject>();
        foreach (GameObject item in Menus())
        {
            // Relies on parents coming before their children. A marked child is marked in turn, so
            // deeper levels are skipped as well.
            if (item.transform.parent != null && inside.Contains(item.transform.parent.gameObject))
            {
                inside.Add(item);
                continue;
            }
            // Button takes precedence over input field, then slider, then plain text. A disabled
            // "Resume" button prints "[Resume] (off)", and a slider at 0.5 prints "{Volume 0.5}".
            string shown = item.GetComponent<Button>() is Button button ? "[" + Label(button) + "]" + (button.interactable ? "" : " (off)")
                : item.GetComponent<TMP_InputField>() is TMP_InputField field ? "<" + field.text + ">"
                : item.GetComponent<Slider>() is Slider slider ? "{" + item.name + " " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + "}"
                : item.GetComponent<TMP_Text>()?.text;
            if (item.GetComponent<Selectable>() != null) inside.Add(item);
            // Objects with no text print nothing.
            if (!string.IsNullOrEmpty(shown)) Console.WriteLine(shown);
        }
        Console.WriteLine("--- end");
    }
}
