/*
 * Builds an in-game wallet overlay entirely from code at runtime and keeps it in step with static
 * network state. It has a transfer screen, a host-only offline-wallet claim screen, a free-budget
 * screen and a separate crew-funding panel. Build creates a hidden screen-space canvas holding the
 * main card and its three tab bodies, and returns the main panel's CanvasGroup. BuildBudgetPanel
 * must run afterwards to add the funding panel, and ToggleWallet only opens the wallet once that
 * panel exists. Panels are displayed by invoking the host menu's Show method by reflection. The UI
 * is polled rather than event-driven: Update re-renders the funding panel every frame and
 * refreshes the main card at most every 0.2 s, reading Wire, FreeBudgetNet, FundingNet and
 * OfflineWallets each time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SeparateWallets;

public sealed class WalletMenu : MonoBehaviour
{
    /// <summary>
    /// Sets how many rows each page shows in both the player list and the offline list, and sizes
    /// the row arrays. Rows sit at y = 168 + 38 * row, so a fifth row would reach y 320–354 and
    /// overlap the amount controls that start at y 330.
    /// </summary>
    private const int PageSize = 4;
    /// <summary>
    /// Design size of both cards in canvas units. Fit derives the on-screen scale from these
    /// numbers, so they must match the sizeDelta given to each card.
    /// </summary>
    private const float CardWidth = 504, CardHeight = 482;

    private static readonly Color Ink = new Color32(21, 32, 38, 255);
    private static readonly Color Paper = new Color32(237, 239, 225, 255);
    private static readonly Color Muted = new Color32(172, 187, 180, 255);
    private static readonly Color Surface = new Color32(53, 69, 73, 255);
    private static readonly Color Lime = new Color32(208, 233, 135, 255);
    private static readonly Color Teal = new Color32(75, 117, 107, 255);
    /// <summary>
    /// Looked up once by name through Harmony's AccessTools. Every panel in this class, main and
    /// funding, is displayed by invoking it on the game menu with that panel's CanvasGroup.
    /// </summary>
    private static readonly MethodInfo Show = AccessTools.Method(typeof(PanelMenu), "Show");

    private enum WalletTab { Transfers, Offline, FreeBudget }

    private GameMenu menu;
    private CanvasGroup panel;
    private RectTransform screenRoot, card;
    private TMP_FontAsset font;
    private Button back, send, previous, next;
    private readonly Button[] rows = new Button[PageSize];
    private readonly TMP_Text[] rowText = new TMP_Text[PageSize];
    private TMP_InputField amount;
    private TMP_Text balance, status, pageLabel, empty;
    private PlayerController local;
    private readonly List<PlayerController> others = new();
    /// <summary>
    /// selected holds the recipient's netId, with 0 meaning no recipient. seenSuccess copies
    /// Wire.LastSuccess so Refresh can tell when a new transfer has succeeded.
    /// </summary>
    private uint selected, seenSuccess;
    /// <summary>
    /// A draftRate of -1 means the free-budget slider has no unsaved edit, so the current or
    /// pending rate is shown instead.
    /// </summary>
    private int page, draftRate = -1;
    /// <summary>
    /// Unscaled time before which Update skips the main card's Refresh, limiting it to about five
    /// refreshes per second.
    /// </summary>
    private float nextRefresh;

    private RectTransform freeBody;
    private Button freeEntry, freeApply, freeRelease;
    private Slider freeRate;
    private TMP_Text rateValue, markedValue, freeStatus;

    private CanvasGroup budgetPanel;
    /// <summary>
    /// Set by OpenWallet and never cleared here, so IsVisible also requires the menu to be open and
    /// the overlay root active in the hierarchy.
    /// </summary>
    private static WalletMenu visibleMenu;
    internal static bool IsVisible => visibleMenu != null && visibleMenu.menu.IsOpen
        && visibleMenu.screenRoot != null && visibleMenu.screenRoot.gameObject.activeInHierarchy;
    private RectTransform budgetCard, funded;
    private TMP_Text subject, progress, countdown, myBudget, feedback;
    private Slider pledge;
    private Button commit, cancelBudget;
    private TMP_Text commitText;
    private Button budgetClose;
    private RectTransform sendBody, offlineBody;
    private Button offlineEntry, claim, older, newer;
    private readonly Button[] offlineRows = new Button[PageSize];
    private readonly TMP_Text[] offlineNames = new TMP_Text[PageSize];
    private TMP_Text offlinePageLabel, claimStatus, claimOwner;
    private readonly List<OfflineWallets.Offer> offers = new();
    /// <summary>
    /// Offline offer the host has picked. RefreshOffline keeps it only while a listed offer has the
    /// same Account object and the same cents.
    /// </summary>
    private OfflineWallets.Offer selection;
    private int offlinePage;
    /// <summary>
    /// Result text from the last claim or selection change. It is shown until the next pick, page
    /// change or tab switch clears it.
    /// </summary>
    private string claimFeedback = "";

    /// <summary>
    /// Creates the overlay hierarchy. The root canvas comes first and stays inactive, then the main
    /// panel, the card header, the transfer body, and finally the offline and free-budget bodies.
    /// Those last two must exist before ShowWalletTab or Refresh run, because both touch them
    /// unconditionally. The returned CanvasGroup is the object later passed to Show.
    /// </summary>
    internal CanvasGroup Build(GameMenu owner, CanvasGroup mainPanel)
    {
        menu = owner;
        font = TMP_Settings.defaultFontAsset;
        // When TextMesh Pro has no default font, borrows the font of any text in the game's main
        // panel. If that also yields null, Label leaves each text's own font unchanged.
        if (font == null)
            font = mainPanel.GetComponentInChildren<TMP_Text>(true)?.font;

        var rootObject = new GameObject("Separate Wallets UI",
            typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        screenRoot = (RectTransform)rootObject.transform;
        var overlay = rootObject.GetComponent<Canvas>();
        overlay.renderMode = RenderMode.ScreenSpaceOverlay;
        // Canvas sorting orders are 16-bit, so this places the overlay just below the highest
        // possible order, above other overlay canvases.
        overlay.sortingOrder = short.MaxValue - 1;
        // Keep the panel crisp instead of scaling a 0.5x-rendered texture up on full-screen canvases.
        overlay.pixelPerfect = true;
        // The root stays inactive until OpenWallet activates it; HideOverlay deactivates it again.
        rootObject.SetActive(false);

        var panelRoot = Node(screenRoot, "Separate Wallets");
        Stretch(panelRoot);
        panel = panelRoot.gameObject.AddComponent<CanvasGroup>();
        panelRoot.gameObject.SetActive(false);
        Fill(panelRoot, new Color32(10, 17, 20, 225));

        card = Node(panelRoot, "Transfer");
        // Centre anchors and pivot make anchoredPosition an offset from the screen centre, which
        // is what Fit writes.
        card.anchorMin = card.anchorMax = card.pivot = new(.5f, .5f);
        card.sizeDelta = new Vector2(CardWidth, CardHeight);
        Fill(card, Ink);
        Fill(Box(card, "Accent", 0, 0, CardWidth, 4), Lime);

        MakeText(card, "Wallet", 24, 17, 109, 44, 34, Paper, FontStyles.Bold, TextAlignmentOptions.Left);
        back = MakeButton(card, "Close", GoBack, 406, 23, 74, 34, Surface, Paper);

        MakeText(card, "YOUR BALANCE", 24, 76, 170, 28, 16, Muted, FontStyles.Bold);
        balance = MakeText(card, "", 190, 68, 290, 42, 28, Lime, FontStyles.Bold, TextAlignmentOptions.Right);
        Fill(Box(card, "Divider", 24, 117, 456, 1), Surface);

        sendBody = Node(card, "Transfers");
        Stretch(sendBody);
        MakeText(sendBody, "Send to", 24, 129, 122, 32, 22, Paper, FontStyles.Bold);
        MakeButton(sendBody, "Crew funding", OpenFunding, 150, 129, 166, 32, Surface, Paper);
        previous = MakeButton(sendBody, "‹", () => ChangePage(-1), 331, 129, 34, 30, Surface, Paper);
        pageLabel = MakeText(sendBody, "", 366, 129, 77, 30, 14, Muted, FontStyles.Normal,
            TextAlignmentOptions.Center);
        next = MakeButton(sendBody, "›", () => ChangePage(1), 446, 129, 34, 30, Surface, Paper);

        empty = MakeText(sendBody, "No other players are connected.", 24, 168, 456, 48,
            18, Muted, FontStyles.Normal, TextAlignmentOptions.Left);
        for (int row = 0; row < rows.Length; row++)
        {
            // A C# for loop reuses one variable across iterations. Without this copy, every row's
            // lambda would read the final value PageSize and select past the visible rows.
            int pageRow = row;
            rows[row] = MakeButton(sendBody, "Player", () => Select(pageRow),
                24, 168 + 38 * row, 456, 34, Surface, Paper);
            rowText[row] = rows[row].GetComponentInChildren<TMP_Text>(true);
            rowText[row].alignment = TextAlignmentOptions.Left;
            rowText[row].margin = new Vector4(12, 0, 12, 0);
        }

        MakeText(sendBody, "Amount", 24, 330, 360, 28, 18, Muted, FontStyles.Bold);
        amount = MakeAmount(sendBody);
        send = MakeButton(sendBody, "Send money", Send, 323, 363, 157, 48, Lime, Ink);
        status = MakeText(sendBody, "", 24, 422, 456, 45, 16, Muted, FontStyles.Normal,
            TextAlignmentOptions.Left);
        status.textWrappingMode = TextWrappingModes.Normal;

        // Typing drops the previous transfer's feedback and refreshes at once rather than on the
        // 0.2 s tick, so the send button and hint follow each keystroke.
        amount.onValueChanged.AddListener(_ => { Wire.ClearFeedback(); Refresh(); });

        BuildOfflineMenu();
        BuildFreeBudgetMenu();
        return panel;
    }

    internal void HideOverlay()
    {
        if (screenRoot != null) screenRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// The overlay root is a separate GameObject, not a child of this component's object, so it has
    /// to be destroyed explicitly or it would outlive the menu.
    /// </summary>
    private void OnDestroy()
    {
        if (screenRoot != null)
            Destroy(screenRoot.gameObject);
    }

    /// <summary>
    /// Disabling first stops Update from running in the rest of this frame, because Unity defers
    /// Destroy until the end of the frame.
    /// </summary>
    internal void DiscardIncompleteMenu()
    {
        enabled = false;
        HideOverlay();
        Destroy(this);
    }

    /// <summary>
    /// Activates the overlay and records it as the visible menu. It hides the cursor when a gamepad
    /// is active, shows the panel through the game menu and resets to the Transfers tab. Refresh
    /// runs before focus is set so the player list is current: focus goes to the first player row
    /// if any player is listed, otherwise to Close.
    /// </summary>
    private void OpenWallet()
    {
        screenRoot.gameObject.SetActive(true);
        visibleMenu = this;
        Cursor.visible = !ActiveInput.UsingGamepad;
        Show.Invoke(menu, new object[] { panel });
        ShowWalletTab(WalletTab.Transfers);
        Fit(card);
        Refresh();
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(others.Count > 0 ? rows[0].gameObject : back.gameObject);
    }

    /// <summary>
    /// Does nothing while the overlay root is inactive. The funding panel takes priority whenever
    /// it is interactable and is rendered every frame so its countdown stays live. The main card is
    /// refitted every frame, so screen-size changes apply at once, but its content refresh is
    /// throttled and only runs in GameMode.IsIncremental.
    /// </summary>
    private void Update()
    {
        if (menu == null || screenRoot == null || !screenRoot.gameObject.activeSelf) return;
        if (menu.IsOpen && budgetPanel != null && budgetPanel.isActiveAndEnabled
            && budgetPanel.interactable)
        { RenderBudget(); return; }
        if (!GameMode.IsIncremental || !menu.IsOpen || !panel.isActiveAndEnabled
            || !panel.interactable) return;
        Fit(card);
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.2f;
        Refresh();
    }

    /// <summary>
    /// Prefers a whole-number scale, capped by a target of one step per 800 px of height, and falls
    /// back to a fractional scale only when the card does not fit at 1×. A 24-unit margin is kept.
    /// At 1920×1080: fit = min(1896/504, 1056/482) ≈ 2.19 and target = 1, so scale = 1. At
    /// 3840×2160: fit ≈ 4.43 and target = 3, so scale = 3. At 480×400: fit ≈ 0.78, which is used
    /// directly.
    /// </summary>
    private void Fit(RectTransform window)
    {
        Rect area = screenRoot.rect;
        float fit = Mathf.Min((area.width - 24) / CardWidth, (area.height - 24) / CardHeight);
        float target = Mathf.Max(1, Mathf.RoundToInt(area.height / 800f));
        float scale = fit >= 1 ? Mathf.Min(target, Mathf.Floor(fit)) : Mathf.Max(.01f, fit);
        window.localScale = Vector3.one * scale;
        // These lines compute where the centred card's edge lands and nudge it by the fractional
        // remainder, so the edge falls on a whole unit and the pixel-perfect canvas does not blur
        // it.
        float width = area.width - CardWidth * scale, height = area.height - CardHeight * scale;
        float x = width * .5f, y = height * .5f;
        window.anchoredPosition = new Vector2(Mathf.Round(x) - x, Mathf.Round(y) - y);
    }

    /// <summary>
    /// Sorts players by seat index and breaks ties on netId, so the order stays the same between
    /// refreshes even when indices repeat.
    /// </summary>
    private static int BySeat(PlayerController a, PlayerController b)
    {
        int order = a.index.CompareTo(b.index);
        return order != 0 ? order : a.netId.CompareTo(b.netId);
    }

    /// <summary>
    /// Central redraw for the main card. It returns early before Build has created the field and
    /// button. Otherwise it always updates the local player, the offline-tab entry and the balance.
    /// For the free-budget and offline tabs it then delegates and returns, so the player list is
    /// only rebuilt while the transfer tab is showing.
    /// </summary>
    private void Refresh()
    {
        if (amount == null || send == null) return;
        // Runs once each time Wire.LastSuccess changes. It empties the amount without notifying
        // listeners, because the onValueChanged handler would otherwise clear the success
        // feedback.
        if (seenSuccess != Wire.LastSuccess)
        {
            seenSuccess = Wire.LastSuccess;
            amount.SetTextWithoutNotify("");
        }

        local = NetworkClient.localPlayer
            ? NetworkClient.localPlayer.GetComponent<PlayerController>() : null;
        bool host = OfflineWallets.IsLocalHost;
        // If this client stops being the host while the offline tab is open, the view falls back
        // to Transfers.
        if (offlineBody.gameObject.activeSelf && !host) ShowWalletTab(WalletTab.Transfers);
        offlineEntry.gameObject.SetActive(host && sendBody.gameObject.activeSelf);
        offlineEntry.interactable = !Wire.Waiting;
        bool known = local != null && local.balanceKnown;
        balance.text = known ? Money.ExactGrouped(local.balanceCents) : "…";
        if (freeBody.gameObject.activeSelf) { RefreshFreeBudget(); return; }
        if (offlineBody.gameObject.activeSelf) { RefreshOffline(); return; }

        others.Clear();
        if (local != null && GameManager.instance != null)
        {
            foreach (var candidate in GameManager.instance.players)
            {
                // Skips null entries, the local controller itself and any other controller that
                // shares the local steamId.
                if (candidate == null || candidate == local || candidate.steamId == local.steamId) continue;
                if (!Wallets.PersonalId(candidate.steamId)) continue;
                // Lists only objects this client has spawned, so the netId kept in selected always
                // refers to a live network object.
                if (candidate.netId == 0 || !NetworkClient.spawned.ContainsKey(candidate.netId)) continue;
                others.Add(candidate);
            }
        }
        others.Sort(BySeat);
        // Drops the selection when the chosen recipient is no longer in the filtered list.
        if (FindSelected() == null) selected = 0;

        // Ceiling division with a minimum of one page: 0 players give 1 page, 4 give 1, and 5 give
        // 2.
        int pages = Math.Max(1, (others.Count + PageSize - 1) / PageSize);
        // Clamping here also brings the page back into range when the list shrinks while a later
        // page is showing.
        page = Mathf.Clamp(page, 0, pages - 1);
        pageLabel.text = (page + 1) + " / " + pages;
        previous.interactable = !Wire.Waiting && page > 0;
        next.interactable = !Wire.Waiting && page + 1 < pages;
        empty.gameObject.SetActive(others.Count == 0);
        for (int row = 0; row < PageSize; row++)
        {
            int index = page * PageSize + row;
            bool visible = index < others.Count;
            rows[row].gameObject.SetActive(visible);
            if (!visible) continue;
            var player = others[index];
            rows[row].interactable = !Wire.Waiting;
            // Seat indices are zero-based, so 1 is added for display.
            rowText[row].text = (player.index + 1) + "   " + Wallets.Display(player);
            SetColors(rows[row], player.netId == selected ? Teal : Surface);
        }

        // Send requires host support, no pending request, a recipient, and an amount that parses
        // and does not exceed a known balance. Until the balance is known, hasFunds stays false.
        amount.interactable = !Wire.Waiting && Wire.HostSupportsWallets;
        bool validAmount = MoneyRules.TryReadAmount(amount.text, out int cents);
        bool hasFunds = validAmount && known && cents <= local.balanceCents;
        send.interactable = Wire.HostSupportsWallets && !Wire.Waiting && selected != 0 && hasFunds;
        // Hints are chosen in priority order: missing host support, then feedback from Wire, an
        // empty list, no recipient, a blank amount, an invalid amount, and insufficient funds.
        // Only when all of these pass does it show the summary of the pending transfer.
        if (!Wire.HostSupportsWallets)
            status.text = Wire.ProbeFinished
                ? "The host needs Separate Wallets for transfers."
                : "Checking the host’s wallet settings…";
        else if (Wire.Feedback.Length > 0) status.text = Wire.Feedback;
        else if (others.Count == 0) status.text = "";
        else if (selected == 0) status.text = "Choose a player to receive your transfer.";
        else if (string.IsNullOrWhiteSpace(amount.text)) status.text = "Enter an amount, for example 12.50.";
        else if (!validAmount) status.text = "Enter a positive amount with up to two decimal places.";
        else if (!hasFunds) status.text = "Your balance is too low for this transfer.";
        else status.text = "Send " + Money.ExactGrouped(cents) + " to " + Wallets.Display(FindSelected()) + ".";
    }

    /// <summary>
    /// Searches the whole filtered list, not just the current page, and returns null when nothing
    /// is selected or the recipient has left.
    /// </summary>
    private PlayerController FindSelected() {
        if (selected != 0)
            foreach (var player in others)
                if (player != null && player.netId == selected) return player;
        return null;
    }

    /// <summary>
    /// Converts a visible row to a list index; for example, page 1, row 2 gives index 6. Clicks are
    /// ignored while a transfer is pending.
    /// </summary>
    private void Select(int row)
    {
        int index = page * PageSize + row;
        if (Wire.Waiting || index >= others.Count || others[index] == null) return;
        selected = others[index].netId;
        Wire.ClearFeedback();
        Refresh();
    }

    /// <summary>
    /// The selection is cleared on every page turn, so a recipient is only ever chosen from the
    /// page in view. The page bound itself is enforced by Refresh's clamp.
    /// </summary>
    private void ChangePage(int step)
    {
        if (Wire.Waiting) return;
        page += step;
        selected = 0;
        Wire.ClearFeedback();
        Refresh();
    }

    /// <summary>
    /// The amount is parsed again here, but the balance is not rechecked; that check only gates the
    /// button's interactable state. Refresh runs straight away so the controls pick up any state
    /// change made by Submit.
    /// </summary>
    private void Send()
    {
        var receiver = FindSelected();
        if (receiver != null && MoneyRules.TryReadAmount(amount.text, out int cents))
            Wire.Submit(receiver, cents);
        Refresh();
    }

    /// <summary>
    /// The RectMask2D viewport, inset by 12 and 4 units, clips long input. The field is single-line
    /// and capped at 16 characters. Rich text is off, so typed tags appear as literal text.
    /// </summary>
    private TMP_InputField MakeAmount(RectTransform parent)
    {
        var box = Box(parent, "Amount", 24, 363, 282, 48);
        var backing = Fill(box, Paper);
        var field = box.gameObject.AddComponent<TMP_InputField>();
        field.targetGraphic = backing;
        var viewport = Node(box, "Text viewport");
        Stretch(viewport, 12, 4);
        viewport.gameObject.AddComponent<RectMask2D>();
        var placeholder = Label(viewport, "0.00", 22, Surface, FontStyles.Normal,
            TextAlignmentOptions.Left);
        var input = Label(viewport, "", 22, Ink, FontStyles.Normal, TextAlignmentOptions.Left);
        field.textViewport = viewport;
        field.textComponent = input;
        field.placeholder = placeholder;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.characterLimit = 16;
        field.richText = false;
        field.customCaretColor = true;
        field.caretColor = Ink;
        return field;
    }

    /// <summary>
    /// The backing image is white so the ColorBlock tints apply exactly. Each button's GameObject
    /// is named after its label text.
    /// </summary>
    private Button MakeButton(RectTransform parent, string text, UnityAction click,
        float x, float y, float width, float height, Color background, Color foreground)
    {
        var box = Box(parent, text, x, y, width, height);
        var backing = Fill(box, Color.white);
        var button = box.gameObject.AddComponent<Button>();
        button.targetGraphic = backing;
        SetColors(button, background);
        button.onClick.AddListener(click);
        Label(box, text, 19, foreground, FontStyles.Bold, TextAlignmentOptions.Center);
        return button;
    }

    /// <summary>
    /// Derives every state colour from the normal colour. For example, disabled is 55% of the way
    /// toward Ink, so disabled buttons fade into the card background.
    /// </summary>
    private static void SetColors(Button button, Color normal)
    {
        var colors = button.colors;
        colors.normalColor = normal;
        colors.highlightedColor = Color.Lerp(normal, Color.white, .16f);
        colors.selectedColor = Color.Lerp(normal, Color.white, .10f);
        colors.pressedColor = Color.Lerp(normal, Color.black, .16f);
        colors.disabledColor = Color.Lerp(normal, Ink, .55f);
        colors.fadeDuration = .08f;
        colors.colorMultiplier = 1;
        button.colors = colors;
    }

    private TMP_Text MakeText(RectTransform parent, string text, float x, float y,
        float width, float height, float size, Color color,
        FontStyles style = FontStyles.Normal,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        return Label(Box(parent, "Label", x, y, width, height), text, size, color, style, alignment);
    }

    /// <summary>
    /// Labels default to no wrapping with an ellipsis on overflow. raycastTarget is off, so a
    /// button's label never takes the pointer hit meant for the button's image.
    /// </summary>
    private TextMeshProUGUI Label(RectTransform parent, string text, float size, Color color,
        FontStyles style, TextAlignmentOptions alignment)
    {
        var rect = Node(parent, "Text"); Stretch(rect);
        var label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) label.font = font;
        label.fontSize = size; label.fontStyle = style; label.alignment = alignment;
        label.color = color; label.richText = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis; label.raycastTarget = false;
        label.text = text;
        return label;
    }

    /// <summary>
    /// Each new node takes the parent's layer. SetParent with false keeps the new node's local
    /// values instead of preserving its world position.
    /// </summary>
    private static RectTransform Node(RectTransform parent, string name)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// Positions a box from the parent's top-left corner, with y measured downward. For example,
    /// Box(card, …, 24, 117, …) sits 24 units right of and 117 units below the card's top-left
    /// corner, hence the negated y.
    /// </summary>
    private static RectTransform Box(RectTransform parent, string name, float x, float y,
        float width, float height)
    {
        var rect = Node(parent, name);
        rect.anchorMin = rect.anchorMax = rect.pivot = new(0, 1);
        rect.sizeDelta = new(width, height);
        rect.anchoredPosition = new(x, -y);
        return rect;
    }

    /// <summary>
    /// Fills the parent, inset on the left and right by horizontal and on the top and bottom by
    /// vertical.
    /// </summary>
    private static void Stretch(RectTransform rect, float horizontal = 0, float vertical = 0)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = new(horizontal, vertical);
        rect.offsetMax = new(-horizontal, -vertical);
    }

    private static Image Fill(RectTransform rect, Color color)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    /// <summary>
    /// Adds the Free Budget header button to the card and a hidden body holding a whole-number
    /// 0–100 slider. Slider edits only set draftRate; nothing is sent until Apply is pressed.
    /// </summary>
    private void BuildFreeBudgetMenu()
    {
        freeEntry = MakeButton(card, "Free Budget", OpenFreeBudget,
            136, 23, 132, 34, Surface, Paper);
        freeBody = Node(card, "Free Budget");
        Stretch(freeBody);
        freeBody.gameObject.SetActive(false);
        MakeText(freeBody, "Free Budget", 24, 127, 456, 34,
            24, Paper, FontStyles.Bold, TextAlignmentOptions.Left);
        MakeText(freeBody, "Available to the crew", 24, 173, 246, 30,
            18, Muted);
        markedValue = MakeText(freeBody, "", 276, 169, 204, 36,
            24, Lime, FontStyles.Bold, TextAlignmentOptions.Right);
        MakeText(freeBody, "Share of future earnings", 24, 220, 318, 32,
            19, Paper);
        rateValue = MakeText(freeBody, "", 350, 217, 130, 36,
            24, Lime, FontStyles.Bold, TextAlignmentOptions.Right);
        freeRate = MakeSlider(freeBody, "Income percentage", 262, 100,
            wholeNumbers: true);
        // RefreshFreeBudget writes the slider with SetValueWithoutNotify, so only user drags reach
        // this listener and refreshing cannot loop back into it.
        freeRate.onValueChanged.AddListener(value =>
        {
            draftRate = Mathf.RoundToInt(value);
            RefreshFreeBudget();
        });
        MakeText(freeBody,
            "0% stops new contributions. Existing holdings stay available until spent or released.",
            24, 318, 456, 50, 17, Muted).textWrappingMode = TextWrappingModes.Normal;

        freeStatus = MakeText(freeBody, "", 24, 371, 456, 28,
            16, Muted);
        freeStatus.textWrappingMode = TextWrappingModes.Normal;
        freeRelease = MakeButton(freeBody, "Release holdings", delegate
        {
            FreeBudgetNet.SubmitRelease();
            RefreshFreeBudget();
        }, 24, 406, 240, 42, Surface, Paper);
        freeApply = MakeButton(freeBody, "Apply rate", delegate
        {
            FreeBudgetNet.Submit(draftRate);
            // The draft is discarded only when Submit leaves a pending rate (non-negative). If the
            // submit did not go through, the user's chosen value stays on the slider.
            if (FreeBudgetNet.PendingRate >= 0) draftRate = -1;
            RefreshFreeBudget();
        }, 278, 406, 202, 42, Lime, Ink);
    }

    private void OpenFreeBudget()
    {
        ShowWalletTab(WalletTab.FreeBudget);
        Refresh();
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(freeRate.interactable
                ? freeRate.gameObject : back.gameObject);
    }

    /// <summary>
    /// The slider shows a pending rate first, then the local draft, then the current rate; before
    /// the state is known it shows 10. Apply is enabled only for a draft that differs from the
    /// current rate. While nothing is pending or applicable, the status line shows
    /// FreeBudgetNet.Feedback.
    /// </summary>
    private void RefreshFreeBudget()
    {
        bool known = FreeBudgetNet.Ready;
        bool waiting = FreeBudgetNet.Waiting;
        int current = FreeBudgetNet.View.Percent;
        int shown = FreeBudgetNet.PendingRate >= 0
            ? FreeBudgetNet.PendingRate : draftRate >= 0 ? draftRate
            : (known ? current : 10);
        freeRate.SetValueWithoutNotify(shown);
        freeRate.interactable = known && !waiting;
        freeApply.interactable = known && !waiting && draftRate >= 0 && draftRate != current;
        freeRelease.interactable = known && !waiting && FreeBudgetNet.View.Marked > 0;
        rateValue.text = known ? shown + "%" : "…";
        markedValue.text = known ? Money.ExactGrouped(FreeBudgetNet.View.Marked) : "…";
        if (!known)
            freeStatus.text = "Waiting for a host with Separate Wallets 0.4.2 or later.";
        else if (waiting)
            freeStatus.text = FreeBudgetNet.PendingRelease ? "Releasing holdings…" : "Saving rate…";
        else if (freeApply.interactable)
            freeStatus.text = "Current rate " + current + "%";
        else freeStatus.text = FreeBudgetNet.Feedback;
    }

    /// <summary>
    /// Reports true only while the wallet is visible and the given camera belongs to the local
    /// player.
    /// </summary>
    internal static bool LocksCamera(PlayerCamera camera)
    {
        if (!IsVisible || NetworkClient.localPlayer == null) return false;
        var player = NetworkClient.localPlayer.GetComponent<PlayerController>();
        return player != null && player.player != null && player.player.GetCamera() == camera;
    }

    /// <summary>
    /// Ignored without a game menu, a ready client or a local player, and while a key is being
    /// rebound. It is also ignored while any TMP input field is focused, so typing cannot toggle
    /// it. A visible wallet is closed along with the whole menu. Otherwise it closes the upgrade
    /// and bot panels, and opens the menu only if the local player has a player object and the game
    /// is not over.
    /// </summary>
    internal static void ToggleWallet()
    {
        var menu = GameMenu.instance;
        if (menu == null || !NetworkClient.ready || NetworkClient.localPlayer == null
            || KeybindPanel.IsRebinding) return;
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null)
        {
            var field = EventSystem.current.currentSelectedGameObject
                .GetComponent<TMP_InputField>();
            if (field != null && field.isFocused) return;
        }
        if (IsVisible)
        {
            menu.Close();
            return;
        }
        if (UpgradePanel.Instance != null && UpgradePanel.Instance.IsOpen)
            UpgradePanel.Instance.CloseToGame();
        if (BotPanel.Instance != null && BotPanel.Instance.IsOpen)
            BotPanel.Instance.CloseToGame();
        if (!menu.IsOpen)
        {
            var self = NetworkClient.localPlayer.GetComponent<PlayerController>();
            if (self?.player == null || GameEndController.IsGameOver) return;
            menu.Open();
        }
        var wallet = menu.GetComponent<WalletMenu>();
        // The wallet opens only after both Build and BuildBudgetPanel have run on this menu.
        if (wallet != null && wallet.budgetPanel != null) wallet.OpenWallet();
    }

    /// <summary>
    /// Shows the funding panel in place of the main panel and renders it immediately, without
    /// waiting for the next Update.
    /// </summary>
    private void OpenFunding()
    {
        Show.Invoke(menu, new object[] { budgetPanel });
        RenderBudget();
        Focus(budgetClose);
    }

    /// <summary>
    /// Depends on Build having run, because it parents into screenRoot and binds menu.Close. The
    /// panel copies the main card's size and styling, so Fit treats both cards the same way.
    /// </summary>
    internal CanvasGroup BuildBudgetPanel()
    {
        var panelRoot = Node(screenRoot, "Crew funding");
        Stretch(panelRoot);
        budgetPanel = panelRoot.gameObject.AddComponent<CanvasGroup>();
        panelRoot.gameObject.SetActive(false);
        Fill(panelRoot, new Color32(10, 17, 20, 225));

        budgetCard = Node(panelRoot, "Funding");
        budgetCard.anchorMin = budgetCard.anchorMax = budgetCard.pivot = new(.5f, .5f);
        budgetCard.sizeDelta = new Vector2(CardWidth, CardHeight);
        Fill(budgetCard, Ink);
        Fill(Box(budgetCard, "Accent", 0, 0, CardWidth, 4), Lime);
        MakeText(budgetCard, "Crew funding", 24, 14, 245, 48,
            32, Paper, FontStyles.Bold);
        MakeButton(budgetCard, "Back", OpenWallet, 278, 22, 108, 34, Surface, Paper);
        budgetClose = MakeButton(budgetCard, "Close", menu.Close, 396, 22, 84, 34, Surface, Paper);
        subject = MakeText(budgetCard, "", 24, 72, 456, 56,
            22, Paper, FontStyles.Bold);
        subject.textWrappingMode = TextWrappingModes.Normal;
        progress = MakeText(budgetCard, "", 24, 139, 456, 34, 19, Paper);
        var track = Box(budgetCard, "Funding progress", 24, 183, 456, 14);
        Fill(track, Surface);
        // The fill bar's anchors are rewritten by RenderBudget, so its width represents the funded
        // fraction of the track.
        funded = Node(track, "Confirmed contributions"); Fill(funded, Lime);
        countdown = MakeText(budgetCard, "", 24, 205, 456, 31, 16, Muted);
        myBudget = MakeText(budgetCard, "", 24, 256, 456, 36, 20, Paper);
        pledge = MakeSlider(budgetCard, "Pledge amount", 298, 1, wholeNumbers: false);
        // The slider runs from 0 to 1 as a fraction of the pledge limit and is converted to cents,
        // rounding half up. For example, 0.5 of a 1001-cent limit gives floor(500.5 + 0.5) = 501.
        pledge.onValueChanged.AddListener(value =>
        { FundingNet.Draft = (int)Math.Floor(value * PledgeLimit() + 0.5); RenderBudget(); });
        commit = MakeButton(budgetCard, "Confirm pledge", SubmitPledge,
            24, 352, 259, 42, Lime, Ink);
        commitText = commit.GetComponentInChildren<TMP_Text>(true);
        cancelBudget = MakeButton(budgetCard, "Cancel request", () => FundingNet.Submit(FundingVote.Cancel, 0),
            292, 352, 188, 42, Surface, Paper);
        feedback = MakeText(budgetCard, "", 24, 399, 456, 72, 16, Muted);
        feedback.textWrappingMode = TextWrappingModes.Normal;
        return budgetPanel;
    }

    private Slider MakeSlider(RectTransform parent, string name, float y,
        int maximum, bool wholeNumbers)
    {
        var box = Box(parent, name, 24, y, 456, 42);
        Fill(box, new Color32(32, 49, 52, 255));
        Fill(Box(box, "Track", 10, 18, 436, 6), Teal);
        var area = Node(box, "Handle area"); Stretch(area, 10);
        var handle = Node(area, "Handle");
        handle.sizeDelta = new(18, -10);
        var backing = Fill(handle, Lime);
        var slider = box.gameObject.AddComponent<Slider>();
        slider.handleRect = handle;
        slider.targetGraphic = backing; slider.minValue = 0; slider.maxValue = maximum;
        slider.wholeNumbers = wholeNumbers;
        return slider;
    }

    /// <summary>
    /// Returns the smaller of the remaining gap and the local balance, never below zero. It uses
    /// the same bound as RenderBudget's maximum, so a draft maps back to the same slider position.
    /// </summary>
    private static int PledgeLimit()
    {
        var local = NetworkClient.localPlayer != null
            ? NetworkClient.localPlayer.GetComponent<PlayerController>() : null;
        return Math.Max(0, Math.Min(FundingNet.View.Left, local != null ? local.balanceCents : 0));
    }

    /// <summary>
    /// The single commit button toggles between two actions: it withdraws an existing pledge, and
    /// otherwise confirms the current draft.
    /// </summary>
    private void SubmitPledge()
    {
        if (FundingNet.View.Mine > 0) FundingNet.Submit(FundingVote.Withdraw, 0);
        else FundingNet.Submit(FundingVote.Confirm, FundingNet.Draft);
    }

    /// <summary>
    /// Called every frame while the funding panel is interactive. The remaining seconds are rounded
    /// up and floored at 0; for example, 75.2 s becomes 76 and reads "1:16". The bar fills to 1 −
    /// Left/Gap, so a Gap of 2000 with 500 left shows 75%. A request Id of 0 means no active
    /// request, and every field is then blanked.
    /// </summary>
    private void RenderBudget()
    {
        Fit(budgetCard);
        var view = FundingNet.View;
        bool has = view.Id != 0;
        int seconds = (int)Math.Max(0, Math.Ceiling(view.Deadline - NetworkTime.time));
        subject.text = has ? view.Name + " · " + view.Item : "No active funding request";
        progress.text = has ? Money.ExactGrouped(view.Left) + " left of "
            + Money.ExactGrouped(view.Gap) + " needed" : "";
        funded.anchorMin = Vector2.zero;
        funded.anchorMax = new(has && view.Gap > 0 ? 1 - (float)view.Left / view.Gap : 0, 1);
        funded.offsetMin = funded.offsetMax = Vector2.zero;
        countdown.text = has ? "Price " + Money.ExactGrouped(view.Price) + "    ·    "
            + (seconds / 60) + ":" + (seconds % 60).ToString("00") + " left" : "";
        var local = NetworkClient.localPlayer != null
            ? NetworkClient.localPlayer.GetComponent<PlayerController>() : null;
        int balance = local != null ? Math.Max(0, local.balanceCents) : 0;
        int draft = FundingNet.Draft;
        // Only non-buyers pledge; the buyer sees the cancel button instead.
        pledge.gameObject.SetActive(has && !view.Buyer);
        // A committed pledge is removed by unconfirming it, not by moving the slider.
        pledge.interactable = seconds > 0 && view.Mine == 0;
        int maximum = Math.Min(balance, view.Left);
        // The handle sits at 0 once a pledge is committed or when there is nothing to pledge. This
        // guard also avoids dividing by a zero maximum.
        pledge.SetValueWithoutNotify(view.Mine > 0 || maximum <= 0 ? 0 : (float)draft / maximum);
        myBudget.text = !has ? "" : view.Buyer
            ? "Your share: " + Money.ExactGrouped(view.Price - view.Gap)
            : view.Mine > 0 ? "Your confirmed pledge: " + Money.ExactGrouped(view.Mine)
            : (view.Left > 0 ? (100.0 * draft / view.Left).ToString("0.##") : "0") + "% of remaining · " + Money.ExactGrouped(draft);
        commit.gameObject.SetActive(has && !view.Buyer); commitText.text = view.Mine > 0 ? "Unconfirm pledge" : "Confirm pledge";
        // Before the deadline, a committed pledge can always be withdrawn, but a new pledge needs
        // a positive draft that is within the balance.
        commit.interactable = seconds > 0 && (view.Mine > 0 || (draft > 0 && draft <= balance));
        cancelBudget.gameObject.SetActive(has && view.Buyer);
        cancelBudget.interactable = seconds > 0;
        // Feedback is chosen in priority order: host readiness, then an over-balance draft, then
        // FundingNet's own message.
        feedback.text = !FundingNet.Ready ? "Waiting for a host running Separate Wallets 0.3.0 or later."
            : has && !view.Buyer && view.Mine == 0 && draft > balance
            ? "Your wallet has " + Money.ExactGrouped(balance) + ". Choose a smaller pledge."
            : FundingNet.Feedback;
    }

    /// <summary>
    /// The entry button starts hidden; Refresh shows it only for the host on the transfer tab. Its
    /// click handler checks host status and pending transfers again, because the button can remain
    /// visible between refreshes.
    /// </summary>
    private void BuildOfflineMenu()
    {
        offlineEntry = MakeButton(card, "Offline wallets", delegate
        {
            if (!OfflineWallets.IsLocalHost || Wire.Waiting) return;
            ShowWalletTab(WalletTab.Offline);
            Refresh();
            Focus(offers.Count == 0 ? back : offlineRows[0]);
        }, 274, 23, 126, 34, Surface, Paper);
        offlineEntry.gameObject.SetActive(false);

        offlineBody = Node(card, "Offline wallets");
        Stretch(offlineBody);
        offlineBody.gameObject.SetActive(false);
        MakeText(offlineBody, "Offline wallets", 24, 129, 280, 32,
            22, Paper, FontStyles.Bold);
        older = MakeButton(offlineBody, "‹", () => PageOffline(-1), 331, 129, 34, 30, Surface, Paper);
        offlinePageLabel = MakeText(offlineBody, "", 366, 129, 77, 30,
            14, Muted, FontStyles.Normal, TextAlignmentOptions.Center);
        newer = MakeButton(offlineBody, "›", () => PageOffline(1), 446, 129, 34, 30, Surface, Paper);
        for (int i = 0; i < PageSize; i++)
        {
            // The loop variable is copied so each row's lambda keeps its own index, for the same
            // reason as in the transfer rows.
            int row = i;
            offlineRows[i] = MakeButton(offlineBody, "Wallet", () => PickOffline(row),
                24, 168 + 38 * i, 456, 34, Surface, Paper);
            offlineNames[i] = offlineRows[i].GetComponentInChildren<TMP_Text>(true);
        }
        claimOwner = MakeText(offlineBody, "", 24, 322, 456, 32, 17, Paper);
        claim = MakeButton(offlineBody, "Confirm claim", ConfirmClaim,
            24, 359, 456, 43, Lime, Ink);
        claimStatus = MakeText(offlineBody, "", 24, 409, 456, 65, 17, Muted);
        claimStatus.textWrappingMode = TextWrappingModes.Normal;
    }

    private static void Focus(Button button)
    {
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(button.gameObject);
    }

    /// <summary>
    /// On the transfer tab this button closes the whole menu. On the other tabs it returns to
    /// Transfers and focuses the button that opened the tab. The target is read before
    /// ShowWalletTab, because that call hides freeBody and would change the result.
    /// </summary>
    private void GoBack()
    {
        if (sendBody.gameObject.activeSelf) { menu.Close(); return; }
        Button target = freeBody.gameObject.activeSelf ? freeEntry : offlineEntry;
        ShowWalletTab(WalletTab.Transfers);
        Refresh();
        Focus(target);
    }

    /// <summary>
    /// Every tab switch resets the offline selection, feedback and page. The offline entry's
    /// visibility is not set here; Refresh handles it because it depends on host status.
    /// </summary>
    private void ShowWalletTab(WalletTab tab)
    {
        selection = null; claimFeedback = ""; offlinePage = 0;
        bool transfers = tab == WalletTab.Transfers;
        back.GetComponentInChildren<TMP_Text>(true).text = transfers ? "Close" : "Back";
        sendBody.gameObject.SetActive(transfers);
        freeEntry.gameObject.SetActive(transfers);
        offlineBody.gameObject.SetActive(tab == WalletTab.Offline);
        freeBody.gameObject.SetActive(tab == WalletTab.FreeBudget);
    }

    /// <summary>
    /// The page is not bounded here; RefreshOffline clamps it.
    /// </summary>
    private void PageOffline(int step) { offlinePage += step; selection = null; claimFeedback = ""; RefreshOffline(); }

    private void PickOffline(int row)
    {
        int index = offlinePage * PageSize + row;
        if (index >= offers.Count) return;
        selection = offers[index];
        claimFeedback = "";
        RefreshOffline();
    }

    /// <summary>
    /// OfflineWallets.List fills offers and returns error text, which is empty when there is no
    /// error. A selection survives only if an offer with the same Account object and the same cents
    /// is still listed. Otherwise it is cleared with a notice, so the confirm prompt never quotes
    /// an amount that has changed.
    /// </summary>
    private void RefreshOffline()
    {
        string error = OfflineWallets.List(offers);
        if (selection != null && !offers.Exists(o => ReferenceEquals(o.Account, selection.Account)
            && o.Cents == selection.Cents))
        { selection = null; claimFeedback = "The selected wallet changed or its owner rejoined. Select again to claim."; }
        int pages = Math.Max(1, (offers.Count + PageSize - 1) / PageSize);
        offlinePage = Mathf.Clamp(offlinePage, 0, pages - 1);
        older.interactable = offlinePage > 0; newer.interactable = offlinePage + 1 < pages;
        offlinePageLabel.text = (offlinePage + 1) + " / " + pages;
        for (int row = 0; row < PageSize; row++)
        {
            int index = offlinePage * PageSize + row;
            offlineRows[row].gameObject.SetActive(index < offers.Count);
            if (index >= offers.Count) continue;
            var offer = offers[index];
            offlineNames[row].text = Money.ExactGrouped(offer.Cents) + "   " + offer.Name;
            SetColors(offlineRows[row], ReferenceEquals(selection?.Account, offer.Account) ? Teal : Surface);
        }
        claim.interactable = selection != null;
        claimOwner.text = selection == null ? "" : "Account " + selection.Id + "   " + selection.Name;
        // Status is chosen in priority order: a list error, then claim feedback, then the confirm
        // prompt for the selection, then the empty-list or selection hint.
        if (error.Length > 0) claimStatus.text = error;
        else if (claimFeedback.Length > 0) claimStatus.text = claimFeedback;
        else if (selection != null) claimStatus.text = "Move the full " + Money.ExactGrouped(selection.Cents)
            + " from " + selection.Name + " to your wallet?";
        else claimStatus.text = offers.Count == 0 ? "No offline wallets have money to claim."
            : "Select a wallet to review its balance.";
    }

    /// <summary>
    /// The selection is cleared before claiming, so the claim button disables on the next refresh.
    /// The string returned by Claim becomes the feedback that RefreshOffline displays.
    /// </summary>
    private void ConfirmClaim()
    {
        var offer = selection;
        selection = null;
        if (offer == null) return;
        claimFeedback = OfflineWallets.Claim(offer);
        Refresh();
    }
}
