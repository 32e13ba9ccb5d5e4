/*
 * Builds and drives a marketplace window with five tabs: buying listings, selling inventory items,
 * your own listings, a mailbox and a coin bank with its history. The panel is built once, the
 * first time Open runs, and is then only shown or hidden. Every tab shares one scrolling list and
 * one detail panel. SwitchTab, OnDataChanged and OnInventoryChanged all run RebuildList and then
 * ShowDetail, which ends in UpdateTotals. Update polls the inventory and the Busy flag and
 * refreshes the same parts. Buttons hand their work to MarketClient, and any error string it
 * returns is shown in the status line. Shared static state links the steps: the selection (_selId
 * on listing tabs, _selItem on the Sell tab), _filledFor for fields already prefilled, and
 * _suppress, which mutes field listeners while code writes to them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Marketplace
{
    internal static class MarketUI
    {
        /// <summary>
        /// Set only by Open and Close. Update, OnDataChanged and OnInventoryChanged do nothing
        /// while it is false.
        /// </summary>
        public static bool IsOpen;
        /// <summary>Frame the window was last closed.</summary>
        public static int ClosedFrame = -1;
        /// <summary>
        /// The integer value of each member is its index in _tabs, and Build creates the tab
        /// buttons by casting 0..TabCount-1 to Tab, so this order is the on-screen order.
        /// </summary>
        private enum Tab { Buy, Sell, Mine, Mailbox, Bank }
        /// <summary>
        /// Must equal the number of Tab members (five), because the tab button array and the build
        /// loop are sized by it.
        /// </summary>
        private const int TabCount = 5;

        /// <summary>
        /// These colours are read from GUIManager.Instance on every access, so they need the Jotunn
        /// GUI manager to exist whenever a label is coloured.
        /// </summary>
        private static Color Beige { get { return GUIManager.Instance.ValheimBeige; } }
        private static Color Orange { get { return GUIManager.Instance.ValheimOrange; } }
        private static Color Yellow { get { return GUIManager.Instance.ValheimYellow; } }

        /// <summary>
        /// Row backgrounds: RowBase for normal rows and RowSel for the selected one.
        /// RefreshRowColors swaps between them, and the button ColorBlock tints both further.
        /// </summary>
        private static readonly Color RowBase = new Color(0.32f, 0.22f, 0.12f, 0.55f);
        private static readonly Color RowSel = new Color(0.95f, 0.62f, 0.20f, 0.60f);
        private static readonly Color PanelDark = new Color(0f, 0f, 0f, 0.38f);
        private static readonly Color Grey = new Color(0.75f, 0.72f, 0.66f, 1f);
        private static readonly Color Bad = new Color(1f, 0.45f, 0.38f, 1f);
        private static readonly Color Good = new Color(0.55f, 0.90f, 0.45f, 1f);

        /// <summary>
        /// Kept across Close and Open, so reopening the window returns to the tab that was last
        /// shown.
        /// </summary>
        private static Tab _tab = Tab.Buy;
        private static readonly Button[] _tabs = new Button[TabCount];
        /// <summary>
        /// Key for what the quantity and price fields were last prefilled for, such as "buy:42" or
        /// "sell:&lt;item hash&gt;". An empty string forces the next ShowDetail to overwrite both
        /// fields.
        /// </summary>
        private static string _filledFor = "";

        // layout: a 660 tall woodpanel, list on the left, details on the right
        private const float W = 1000f, H = 660f;
        /// <summary>
        /// All positions are in pixels from the panel's top-left corner, with y growing downward,
        /// because Place anchors everything at the top left.
        /// </summary>
        private const float ListX = 30f, ListY = 146f, ListW = 560f, ListH = 484f;
        /// <summary>
        /// The detail panel starts at 605, which is 15 pixels right of the list's right edge (30 +
        /// 560 = 590).
        /// </summary>
        private const float DetX = 605f, DetW = 365f;

        private static GameObject _root;
        private static Text _status, _coins;
        /// <summary>
        /// Value of Time.time after which Update clears the status text. SetStatus sets it to 8
        /// seconds ahead.
        /// </summary>
        private static float _statusUntil;

        private static GameObject _searchRow;
        private static InputField _search;
        private static Button _sortBtn;
        /// <summary>
        /// Sort mode, cycled 0 to 3 by the sort button: 0 newest first (highest id), 1 cheapest, 2
        /// most expensive, 3 by name.
        /// </summary>
        private static int _sort;

        private static GameObject _scroll;
        private static RectTransform _content;
        private static Text _empty;
        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// long.MinValue means that no listing is selected. No row ever uses that id, because
        /// listing rows carry listing ids, Sell rows 0 and Bank rows -2000000 and below.
        /// </summary>
        private static long _selId = long.MinValue;

        private static GameObject _detailBody;
        private static Text _placeholder;
        private static Image _dIcon;
        private static Text _dName, _dSub, _dDesc, _dInfo, _dTotal;
        private static GameObject _qtyRow, _priceRow, _bankGroup;
        private static InputField _qty, _price, _bankAmount;
        private static Button _action, _depositBtn, _withdrawBtn, _depositAllBtn, _withdrawAllBtn;
        /// <summary>
        /// True while code writes into an input field, so the onValueChanged listeners skip
        /// UpdateTotals during the write.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// Last seen value of MarketClient.Busy. Update calls UpdateTotals only when the flag
        /// flips.
        /// </summary>
        private static bool _lastBusy;

        /// <summary>
        /// Selection on the Sell tab, matched by reference against the current inventory items,
        /// because every Sell row has id 0.
        /// </summary>
        private static ItemDrop.ItemData _selItem;
        private static Sprite _coinSprite;
        /// <summary>
        /// Fingerprint from InventoryHash. A change is how Update notices inventory edits that did
        /// not come through OnInventoryChanged.
        /// </summary>
        private static int _invHash;
        /// <summary>
        /// Countdown in seconds until the next inventory poll in Update, restarted at 0.5.
        /// </summary>
        private static float _invCheck;

        // ---- open / close ---------------------------------------------------------

        public static void Open()
        {
            // With no Jotunn front GUI layer there is nothing to parent the panel to, so the
            // window stays closed and IsOpen stays false.
            if (GUIManager.CustomGUIFront == null) return;
            // Built only on the first open. Later opens reuse the hidden panel until Rebuild
            // destroys it.
            try { if (_root == null) Build(); }
            catch (Exception ex)
            {
                // tear the partial window down so the next open builds it again
                Plugin.Log.LogError("Could not build the marketplace window: " + ex);
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return;
            }
            _root.SetActive(true);
            IsOpen = true;
            // Blocks game input while the window is open. Close releases it only when IsOpen is
            // true, so a second Close does not release it twice.
            GUIManager.BlockInput(true);
            // Shown only until the first data arrives. SwitchTab below also shows "loading" texts
            // in the empty lists.
            if (!MarketClient.HasData) SetStatus(Loc.T("connecting"), true);
            // Re-entering the current tab clears the selection and refills the list and the detail
            // panel from whatever MarketClient already holds.
            SwitchTab(_tab);
            // Asks MarketClient for fresh data after the window is already visible, so the panel
            // shows at once with cached content.
            MarketClient.RequestData();
        }

        public static void Close()
        {
            if (_root != null) _root.SetActive(false);
            // Releases the input block only if Open set it, which keeps BlockInput calls paired.
            if (IsOpen) GUIManager.BlockInput(false);
            IsOpen = false;
            // Stored on every call, even when the window was already closed.
            ClosedFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>Tear the window down and let the next open rebuild it.</summary>
        public static void Rebuild()
        {
            // Remembers whether to reopen. Close runs first so the input block is released before
            // Open sets it again.
            bool open = IsOpen;
            if (open) Close();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            // Row entries point into the destroyed panel. _filledFor is cleared so the new fields
            // are prefilled on the next ShowDetail.
            _rows.Clear();
            _filledFor = "";
            if (open) Open();
        }

        /// <summary>
        /// True only when the selected UI object has an InputField that has keyboard focus. Returns
        /// false when there is no EventSystem or nothing is selected.
        /// </summary>
        public static bool IsTyping
        {
            get
            {
                if (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null) return false;
                InputField f = EventSystem.current.currentSelectedGameObject.GetComponent<InputField>();
                return f != null && f.isFocused;
            }
        }

        public static void Update()
        {
            // Before Build, or while the window is hidden, nothing is refreshed.
            if (!IsOpen || _root == null) return;
            // Carried coins and bank balance are rewritten on every call, so they follow changes
            // that raise no callback. Rich-text colour tags need supportRichText, which Txt turns
            // on.
            _coins.text = Loc.T("hdr_inventory") + ": <color=#FFD27A>" + MarketClient.CountCoins() + "</color>\n" +
                          Loc.T("hdr_balance") + ": <color=#FFD27A>" + MarketClient.Balance + "</color>";
            // Clears the message once its 8 second window has passed.
            if (_status.text.Length > 0 && UnityEngine.Time.time > _statusUntil) _status.text = "";

            // Polls the inventory twice a second instead of hashing every frame. On a change, only
            // the Sell list is rebuilt, but the detail panel is refreshed on every tab, because
            // coin counts and stack limits depend on the inventory.
            _invCheck -= UnityEngine.Time.deltaTime;
            if (_invCheck <= 0f)
            {
                _invCheck = 0.5f;
                int h = InventoryHash();
                if (h != _invHash)
                {
                    _invHash = h;
                    if (_tab == Tab.Sell) RebuildList();
                    ShowDetail();
                }
            }

            // A change in Busy switches the action button between its normal text and "btn_wait",
            // and turns the bank buttons on or off.
            bool busy = MarketClient.Busy;
            if (busy != _lastBusy) { _lastBusy = busy; UpdateTotals(); }
        }

        public static void SetStatus(string text, bool ok)
        {
            // Does nothing until Build has created the status line, so callers may use it before
            // the window was ever opened.
            if (_status == null) return;
            _status.text = text;
            // Successes are shown in yellow and errors in the Bad red.
            _status.color = ok ? Yellow : Bad;
            _statusUntil = UnityEngine.Time.time + 8f;
        }

        /// <summary>
        /// Entry point after MarketClient data changes: tab counts, the list of the current tab,
        /// and then the detail panel, in that order, so ShowDetail sees the selection that
        /// RebuildList kept.
        /// </summary>
        public static void OnDataChanged()
        {
            if (!IsOpen || _root == null) return;
            UpdateTabLabels();
            RebuildList();
            ShowDetail();
        }

        public static void OnInventoryChanged()
        {
            if (!IsOpen || _root == null) return;
            // Syncs the fingerprint first, so the next poll in Update does not rebuild the same
            // list a second time.
            _invHash = InventoryHash();
            if (_tab == Tab.Sell) RebuildList();
            ShowDetail();
        }

        /// <summary>
        /// Fingerprint of the local player's inventory built from each item's stack, grid position
        /// and equipped flag. Without a local player it returns 0. For one unequipped stack of 5 at
        /// (2,1): 17*31 + 5*7 + 2*131 + 1*1031 = 527 + 35 + 262 + 1031 = 1855.
        /// </summary>
        private static int InventoryHash()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            int h = 17;
            // Multiplying by 31 before each item makes the result depend on item order. In C#'s
            // default unchecked context, overflow wraps instead of throwing.
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                h = h * 31 + it.m_stack * 7 + it.m_gridPos.x * 131 + it.m_gridPos.y * 1031 + (it.m_equipped ? 1 : 0);
            return h;
        }

        // ---- build ----------------------------------------------------------------

        private static void Build()
        {
            // Looks up the coin icon once per build. If ObjectDB or the coin prefab is missing,
            // _coinSprite is left unchanged and coin images get that value.
            GameObject coinPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Rpc.CoinsPrefab) : null;
            if (coinPrefab != null) _coinSprite = coinPrefab.GetComponent<ItemDrop>().m_itemData.GetIcon();

            // A W x H wooden panel centred on the screen. Everything below is placed in its
            // top-left coordinates.
            _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, W, H, true);
            _root.name = "Marketplace_Panel";
            Transform p = _root.transform;

            // The title spans the full panel width, 14 pixels from the top.
            Text title = Txt(p, Loc.T("title"), 40, Orange, GUIManager.Instance.NorseBold, TextAnchor.MiddleCenter);
            Place(title.gameObject, 0f, 14f, W, 50f);

            Image coin = Img(p, "CoinsIcon", 700f, 30f, 30f, 30f, Color.white);
            coin.sprite = _coinSprite; coin.preserveAspect = true;
            _coins = Txt(p, "", 15, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(_coins.gameObject, 736f, 20f, 190f, 50f);

            // The X button calls Close directly, so it ends in the same state as any other close.
            Button x = Btn(p, "X", 934f, 24f, 40f, 40f, Close);
            SetBtnText(x, "X");

            // tabs
            float tw = (W - ListX * 2f) / TabCount;
            // Each tab gets (1000 - 2*30) / 5 = 188 pixels: a 180 pixel button followed by an 8
            // pixel gap.
            for (int i = 0; i < TabCount; i++)
            {
                // Copies the loop index into a local, so each lambda captures its own tab.
                // Capturing i directly would give every button the final value 5.
                Tab t = (Tab)i;
                _tabs[i] = Btn(p, "", ListX + i * tw, 72f, tw - 8f, 40f, () => SwitchTab(t));
            }

            // The status line sits between the tab row and the list.
            _status = Txt(p, "", 16, Yellow, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            Place(_status.gameObject, 34f, 116f, 932f, 26f);
            // Keeps the status text from taking clicks meant for the controls under it.
            _status.raycastTarget = false;

            // search row (Buy tab only)
            _searchRow = Group(p, "SearchRow", ListX, ListY, ListW, 34f);
            // The 330 pixel search field and the 220 pixel sort button at x 340 together fill the
            // 560 pixel list width.
            GameObject sf = GUIManager.Instance.CreateInputField(_searchRow.transform,
                new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
                InputField.ContentType.Standard, Loc.T("search"), 16, 330f, 34f);
            Place(sf, 0f, 0f, 330f, 34f);
            _search = sf.GetComponent<InputField>();
            // Each keystroke refilters the list, but only while the Buy tab is active.
            _search.onValueChanged.AddListener(delegate { if (_tab == Tab.Buy) RebuildList(); });

            _sortBtn = Btn(_searchRow.transform, SortLabel(), 340f, 0f, 220f, 34f, delegate
            {
                // Steps through the four sort modes and wraps: 3 goes back to 0.
                _sort = (_sort + 1) % 4;
                SetBtnText(_sortBtn, SortLabel());
                RebuildList();
            });

            // list
            _scroll = GUIManager.Instance.CreateScrollView(p, false, true, 8f, 10f,
                GUIManager.Instance.ValheimScrollbarHandleColorBlock,
                new Color(40f / 255f, 26f / 255f, 16f / 255f, 1f), ListW, ListH);
            // Named so the list object can be found in the hierarchy. Its final size and position
            // are set by Place, and again by SwitchTab.
            _scroll.name = "Marketplace_List";
            Place(_scroll, ListX, ListY, ListW, ListH);
            ScrollRect sr = _scroll.GetComponent<ScrollRect>();
            // Falls back to a ScrollRect further down the hierarchy when the root object has none.
            if (sr == null) sr = _scroll.GetComponentInChildren<ScrollRect>(true);
            sr.scrollSensitivity = 40f;
            sr.horizontal = false;
            // Content is stretched horizontally and pinned to the top with a top pivot, so added
            // rows grow it downward from the top of the view.
            _content = sr.content;
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = new Vector2(0f, 0f);
            // Reuses an existing layout group if there is one. Rows stack with 6 pixel padding and
            // 4 pixel gaps, each row as wide as the content, with its height taken from its
            // LayoutElement.
            VerticalLayoutGroup vlg = _content.GetComponent<VerticalLayoutGroup>();
            if (vlg == null) vlg = _content.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(6, 6, 6, 6);
            vlg.spacing = 4f;
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlWidth = true; vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            // With a preferred-size vertical fit, the content height follows the number of rows.
            // That height is what lets the ScrollRect scroll.
            ContentSizeFitter csf = _content.GetComponent<ContentSizeFitter>();
            if (csf == null) csf = _content.gameObject.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Centred over the list area. RebuildList shows it only when it has a message such as
            // "loading" or "no_listings".
            _empty = Txt(p, "", 18, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            Place(_empty.gameObject, ListX + 30f, ListY + 160f, ListW - 60f, 120f);
            _empty.raycastTarget = false;

            // detail panel
            Image det = Img(p, "Detail", DetX, ListY, DetW, ListH, PanelDark);
            Transform dp = det.transform;
            // Shown by ShowDetail instead of _detailBody when the current tab has nothing to
            // display.
            _placeholder = Txt(dp, Loc.T("pick"), 18, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleCenter);
            Place(_placeholder.gameObject, 20f, 160f, DetW - 40f, 120f);

            // Holds everything that is shown for a selection, so ShowDetail can hide it all at
            // once.
            _detailBody = Group(dp, "Body", 0f, 0f, DetW, ListH);
            Transform db = _detailBody.transform;

            Img(db, "IconBg", 12f, 12f, 68f, 68f, new Color(0, 0, 0, 0.55f));
            _dIcon = Img(db, "Icon", 16f, 16f, 60f, 60f, Color.white);
            _dIcon.preserveAspect = true;

            _dName = Txt(db, "", 21, Orange, GUIManager.Instance.AveriaSerifBold, TextAnchor.UpperLeft);
            Place(_dName.gameObject, 90f, 12f, DetW - 100f, 46f);
            _dSub = Txt(db, "", 15, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_dSub.gameObject, 90f, 58f, DetW - 100f, 24f);

            _dDesc = Txt(db, "", 15, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            // Best fit shrinks long tooltips from 15 down to 10 points before any text is
            // truncated.
            _dDesc.resizeTextForBestFit = true; _dDesc.resizeTextMinSize = 10; _dDesc.resizeTextMaxSize = 15;
            Place(_dDesc.gameObject, 12f, 90f, DetW - 24f, 168f);

            _dInfo = Txt(db, "", 16, Beige, GUIManager.Instance.AveriaSerif, TextAnchor.UpperLeft);
            Place(_dInfo.gameObject, 12f, 262f, DetW - 24f, 72f);

            // quantity
            _qtyRow = Group(db, "QtyRow", 12f, 338f, DetW - 24f, 34f);
            // The quantity row is used on the Buy and Sell tabs only.
            Text ql = Txt(_qtyRow.transform, Loc.T("qty"), 17, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(ql.gameObject, 0f, 0f, 100f, 34f);
            // The minus and plus buttons go through SetQty, which clamps to 1 and the selected
            // stack.
            Btn(_qtyRow.transform, "-", 104f, 0f, 36f, 34f, () => SetQty(GetQty() - 1));
            _qty = Field(_qtyRow.transform, 144f, 0f, 76f, 34f);
            Btn(_qtyRow.transform, "+", 224f, 0f, 36f, 34f, () => SetQty(GetQty() + 1));
            // Max uses MaxQty, which on the Buy tab also limits the quantity to what the player
            // can pay for.
            Btn(_qtyRow.transform, Loc.T("max"), 264f, 0f, 77f, 34f, () => SetQty(MaxQty()));
            // Typed changes update the totals at once. Programmatic writes set _suppress and call
            // UpdateTotals themselves.
            _qty.onValueChanged.AddListener(delegate { if (!_suppress) UpdateTotals(); });
            // When editing ends, the typed value is clamped, and an empty or invalid entry becomes
            // 1.
            _qty.onEndEdit.AddListener(delegate { SetQty(GetQty()); });

            // price (sell only)
            _priceRow = Group(db, "PriceRow", 12f, 378f, DetW - 24f, 34f);
            // The price row is only shown on the Sell tab.
            Text pl = Txt(_priceRow.transform, Loc.T("price"), 17, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(pl.gameObject, 0f, 0f, 104f, 34f);
            _price = Field(_priceRow.transform, 104f, 0f, 156f, 34f);
            _price.onValueChanged.AddListener(delegate { if (!_suppress) UpdateTotals(); });
            Image pc = Img(_priceRow.transform, "Coin", 266f, 3f, 28f, 28f, Color.white);
            pc.sprite = _coinSprite; pc.preserveAspect = true;

            // One total line, shared by Buy and Sell. Best fit shrinks it down to 11 points when
            // the fee text is long.
            _dTotal = Txt(db, "", 16, Yellow, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            _dTotal.resizeTextForBestFit = true; _dTotal.resizeTextMinSize = 11; _dTotal.resizeTextMaxSize = 16;
            Place(_dTotal.gameObject, 12f, 414f, DetW - 24f, 26f);

            // One action button serves Buy, Sell, Mine and Mailbox. OnAction chooses the operation
            // from _tab, and UpdateTotals sets its label and whether it can be clicked.
            _action = Btn(db, "", 12f, 440f, DetW - 24f, 38f, OnAction);

            // bank (deposit / withdraw)
            float bw = (DetW - 24f - 8f) / 2f;
            // Placed at y 330, over the area of the quantity row, price row and action button.
            // ShowDetail shows it only on the Bank tab, where those are hidden. Each button is
            // (365 - 24 - 8) / 2 = 166.5 pixels wide.
            _bankGroup = Group(db, "Bank", 12f, 330f, DetW - 24f, 150f);
            Text ba = Txt(_bankGroup.transform, Loc.T("bank_amount"), 17, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            Place(ba.gameObject, 0f, 0f, 100f, 34f);
            _bankAmount = Field(_bankGroup.transform, 104f, 0f, 200f, 34f);
            Image bc = Img(_bankGroup.transform, "Coin", 310f, 3f, 28f, 28f, Color.white);
            bc.sprite = _coinSprite; bc.preserveAspect = true;
            _bankAmount.onValueChanged.AddListener(delegate { if (!_suppress) UpdateTotals(); });
            // The first pair moves the typed amount. The "all" pair below moves everything
            // BankAction can move.
            _depositBtn = Btn(_bankGroup.transform, Loc.T("btn_deposit"), 0f, 44f, bw, 38f, () => BankAction(true, false));
            _withdrawBtn = Btn(_bankGroup.transform, Loc.T("btn_withdraw"), bw + 8f, 44f, bw, 38f, () => BankAction(false, false));
            _depositAllBtn = Btn(_bankGroup.transform, Loc.T("btn_deposit_all"), 0f, 90f, bw, 38f, () => BankAction(true, true));
            _withdrawAllBtn = Btn(_bankGroup.transform, Loc.T("btn_withdraw_all"), bw + 8f, 90f, bw, 38f, () => BankAction(false, true));

            // Built hidden. Open activates the panel after Build returns.
            _root.SetActive(false);
        }

        // ---- tabs and list --------------------------------------------------------

        private static void SwitchTab(Tab tab)
        {
            _tab = tab;
            // A new tab starts with no selection and with fields that will be prefilled again.
            _selId = long.MinValue; _selItem = null;
            _filledFor = "";
            bool buy = tab == Tab.Buy;
            _searchRow.SetActive(buy);
            // On Buy, the list moves down 42 pixels (146 to 188) and shrinks by 42, which makes
            // room for the 34 pixel search row plus an 8 pixel gap.
            if (buy) Place(_scroll, ListX, 188f, ListW, ListH - 42f);
            else Place(_scroll, ListX, ListY, ListW, ListH);
            // Resyncs the fingerprint so the next poll does not rebuild the list again right after
            // this one.
            _invHash = InventoryHash();
            UpdateTabLabels();
            RebuildList();
            ShowDetail();
        }

        /// <summary>
        /// Adds counts only where they are non-zero. Three own listings give the label "tab_mine
        /// (3)". The active tab's label is orange and the others grey.
        /// </summary>
        private static void UpdateTabLabels()
        {
            int mine = 0;
            // Own listings are those whose SellerId equals MarketClient.MyId. The Sell detail
            // counts them the same way.
            foreach (ListingView v in MarketClient.Listings) if (v.Data.SellerId == MarketClient.MyId) mine++;
            int mail = MarketClient.MailItems.Count;
            SetBtnText(_tabs[(int)Tab.Buy], Loc.T("tab_buy"));
            SetBtnText(_tabs[(int)Tab.Sell], Loc.T("tab_sell"));
            SetBtnText(_tabs[(int)Tab.Mine], mine > 0 ? (Loc.T("tab_mine") + " (" + mine + ")") : Loc.T("tab_mine"));
            SetBtnText(_tabs[(int)Tab.Mailbox], mail > 0 ? (Loc.T("tab_mail") + " (" + mail + ")") : Loc.T("tab_mail"));
            SetBtnText(_tabs[(int)Tab.Bank], Loc.T("tab_bank"));
            for (int i = 0; i < TabCount; i++) SetBtnColor(_tabs[i], i == (int)_tab ? Orange : Grey);
        }

        private static string SortLabel()
        {
            switch (_sort)
            {
                case 1: return Loc.T("sort_cheap");
                case 2: return Loc.T("sort_expensive");
                case 3: return Loc.T("sort_name");
                default: return Loc.T("sort_new");
            }
        }

        /// <summary>
        /// Hides each row before destroying it, because Destroy only takes effect at the end of the
        /// frame and the layout group ignores inactive children. Without that, the old rows would
        /// share a frame with the new ones.
        /// </summary>
        private static void ClearRows()
        {
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject go = _content.GetChild(i).gameObject;
                // Walks backwards so removing children does not shift the indices still to visit.
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            _rows.Clear();
        }

        /// <summary>
        /// Refills the list for the current tab and keeps the selection only if it still appears
        /// among the new rows.
        /// </summary>
        private static void RebuildList()
        {
            if (_content == null) return;
            ClearRows();
            string empty = "";
            // Set when a new row matches the current selection. If none does, the selection is
            // dropped at the end.
            bool sel = false;

            switch (_tab)
            {
                case Tab.Buy:
                {
                    // The query is trimmed and lowercased. An empty query matches every listing.
                    string q = _search.text != null ? _search.text.Trim().ToLowerInvariant() : "";
                    List<ListingView> list = new List<ListingView>();
                    foreach (ListingView v in MarketClient.Listings)
                    {
                        // A listing matches when the query is an ordinal substring of its
                        // lowercased display name or seller name. For example, "bro" matches a
                        // listing named "Bronze".
                        if (q.Length == 0 || v.DisplayName.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0 ||
                            v.Data.SellerName.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0)
                            list.Add(v);
                    }
                    // Newest first means the highest Id first, by comparing b with a.
                    if (_sort == 0) list.Sort(delegate(ListingView a, ListingView b) { return b.Data.Id.CompareTo(a.Data.Id); });
                    else if (_sort == 1) list.Sort(delegate(ListingView a, ListingView b) { return a.Data.Price.CompareTo(b.Data.Price); });
                    else if (_sort == 2) list.Sort(delegate(ListingView a, ListingView b) { return b.Data.Price.CompareTo(a.Data.Price); });
                    else list.Sort(delegate(ListingView a, ListingView b) { return string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase); });
                    // Own listings stay in the Buy list, labelled "your_listing". UpdateTotals
                    // then disables the buy button for them.
                    foreach (ListingView v in list)
                    {
                        bool own = v.Data.SellerId == MarketClient.MyId;
                        // The sub line shows the stack count and the seller, for example "x20  ·
                        // <seller>".
                        string sub = "x" + v.Data.Item.Stack + "  ·  " + (own ? Loc.T("your_listing") : v.Data.SellerName);
                        // Listing rows carry no inventory item, so they are selected by listing id
                        // alone.
                        AddRow(v.Data.Id, null, Icon(v.Item), v.DisplayName, sub, v.Data.Price.ToString(), Yellow, true);
                        if (v.Data.Id == _selId) sel = true;
                    }
                    // "loading" comes before "no_match" or "no_listings", so an empty list is not
                    // reported as empty before any data has arrived.
                    if (!MarketClient.HasData) empty = Loc.T("loading");
                    else if (list.Count == 0) empty = q.Length > 0 ? Loc.T("no_match") : Loc.T("no_listings");
                    break;
                }

                case Tab.Sell:
                {
                    // Lists the local inventory in grid order, filtered by CanSell. Without a
                    // local player, nothing is listed and the "nothing_to_sell" text is shown.
                    Player pl = Player.m_localPlayer;
                    int shown = 0;
                    if (pl != null)
                    {
                        // Trader value is added to the sub line only when it is above zero.
                        foreach (ItemDrop.ItemData it in pl.GetInventory().GetAllItemsInGridOrder())
                        {
                            if (!CanSell(pl, it)) continue;
                            string sub = "x" + it.m_stack;
                            if (it.m_shared.m_value > 0) sub += "  ·  " + Loc.T("trader_value", it.m_shared.m_value);
                            // Every Sell row gets id 0. Selection on this tab works through the
                            // item reference instead.
                            AddRow(0, it, it.GetIcon(), MarketClient.DisplayName(it, it.m_shared.m_name), sub, "", Yellow, false);
                            if (it == _selItem) sel = true;
                            shown++;
                        }
                    }
                    if (shown == 0) empty = Loc.T("nothing_to_sell");
                    break;
                }

                case Tab.Mine:
                {
                    int n = 0;
                    foreach (ListingView v in MarketClient.Listings)
                    {
                        // Skips listings of other sellers, so only own listings show.
                        if (v.Data.SellerId != MarketClient.MyId) continue;
                        string sub = "x" + v.Data.Item.Stack;
                        // The expiry part is left out when ExpiresIn returns "", that is, when
                        // listings never expire.
                        string left = ExpiresIn(v);
                        if (left.Length > 0) sub += "  ·  " + Loc.T("expires_in", left);
                        AddRow(v.Data.Id, null, Icon(v.Item), v.DisplayName, sub, v.Data.Price.ToString(), Yellow, true);
                        if (v.Data.Id == _selId) sel = true;
                        n++;
                    }
                    if (n == 0) empty = Loc.T("no_own");
                    break;
                }

                // Mail rows show no price and can be selected by id. The Collect action claims the
                // whole mailbox whatever row is selected.
                case Tab.Mailbox:
                    foreach (ListingView v in MarketClient.MailItems)
                    {
                        AddRow(v.Data.Id, null, Icon(v.Item), v.DisplayName, "x" + v.Data.Item.Stack, "", Yellow, false);
                        if (v.Data.Id == _selId) sel = true;
                    }
                    // Counts the rows just added to decide whether to show the empty mailbox text.
                    if (_rows.Count == 0) empty = Loc.T("mail_empty_list");
                    break;

                // History rows are display only. Select ignores clicks on this tab.
                case Tab.Bank:
                {
                    int n = 0;
                    foreach (HistoryView h in MarketClient.History)
                    {
                        // Deposits and withdrawals show the coin icon. Sales and purchases show
                        // the item's icon when the item is known.
                        Sprite hIcon = _coinSprite;
                        string title, desc;
                        switch (h.Data.Kind)
                        {
                            case HistoryKind.Deposit: title = Loc.T("h_deposit"); desc = ""; break;
                            case HistoryKind.Withdraw: title = Loc.T("h_withdraw"); desc = ""; break;
                            case HistoryKind.Sale:
                                title = Loc.T("h_sale", h.ItemName);
                                desc = Loc.T("h_to", h.Data.Other);
                                if (h.Data.Fee > 0L) desc += "  ·  " + Loc.T("h_fee", h.Data.Fee);
                                if (h.Item != null) hIcon = Icon(h.Item);
                                break;
                            default:
                                title = Loc.T("h_purchase", h.ItemName);
                                desc = Loc.T("h_from", h.Data.Other);
                                if (h.Item != null) hIcon = Icon(h.Item);
                                break;
                        }
                        // Age is measured against the estimated server clock and clamped at zero,
                        // so a timestamp slightly ahead of that estimate shows as the smallest age
                        // instead of a negative one.
                        string when = Loc.T("ago", Span(TimeSpan.FromTicks(Math.Max(0L, ServerNow() - h.Data.Ticks))));
                        desc = desc.Length > 0 ? (desc + "  ·  " + when) : when;
                        // Non-negative amounts get an explicit "+". Negative ones already carry
                        // "-". For example, 250 becomes "+250", -40 stays "-40", and 0 becomes
                        // "+0".
                        string amount = (h.Data.Amount >= 0L ? "+" : "") + h.Data.Amount;
                        // Ids -2000000, -2000001 and so on keep every history row distinct and far
                        // from real listing ids. Gains are drawn in Good green and losses in Bad
                        // red.
                        AddRow(-2000000 - n, null, hIcon, title, desc, amount, h.Data.Amount >= 0L ? Good : Bad, true);
                        n++;
                    }
                    // There is no selection to keep on this tab, so the check below is skipped.
                    sel = true;
                    if (_rows.Count == 0) empty = MarketClient.HasData ? Loc.T("no_history") : Loc.T("loading");
                    break;
                }
            }

            // A selected listing or item that vanished, for example because it was sold or moved,
            // is cleared, and ShowDetail then shows the placeholder.
            if (!sel) { _selId = long.MinValue; _selItem = null; }
            _empty.text = empty;
            // The overlay text is active only when it has something to say.
            _empty.gameObject.SetActive(empty.Length > 0);
            RefreshRowColors();
        }

        /// <summary>
        /// Rejects null items, items without a drop prefab, equipped items (by either the item flag
        /// or the player's own check) and the coins item itself.
        /// </summary>
        private static bool CanSell(Player p, ItemDrop.ItemData it)
        {
            if (it == null || it.m_dropPrefab == null) return false;      // items that cannot exist again are off
            // Both checks are used, so an item counts as equipped if either one says so.
            if (it.m_equipped || p.IsItemEquiped(it)) return false;
            // Coins are compared by shared name against Rpc.CoinsName.
            if (it.m_shared.m_name == Rpc.CoinsName) return false;
            return true;
        }

        /// <summary>
        /// Returns null for a null item and when GetIcon throws, so such an item shows without an
        /// icon instead of stopping the list build.
        /// </summary>
        private static Sprite Icon(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            try { return it.GetIcon(); } catch { return null; }
        }

        /// <summary>
        /// Builds one 56 pixel row: a background that doubles as the click target, an icon slot, a
        /// clipped title and sub line, and optional right-aligned text with a coin icon.
        /// </summary>
        private static void AddRow(long id, ItemDrop.ItemData item, Sprite icon, string title, string sub, string right, Color rightColor, bool coin)
        {
            // The new object gets every component it needs when it is created, so the GetComponent
            // calls below always find them.
            GameObject go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.layer = LayerMask.NameToLayer("UI");
            go.transform.SetParent(_content, false);
            LayoutElement le = go.GetComponent<LayoutElement>();
            // The vertical layout group reads this LayoutElement, which fixes every row at 56
            // pixels.
            le.minHeight = 56f; le.preferredHeight = 56f;

            Image bg = go.GetComponent<Image>();
            bg.color = RowBase;
            Button rb = go.GetComponent<Button>();
            rb.targetGraphic = bg;
            ColorBlock cb = rb.colors;
            // The button tint multiplies the row colour: 0.78 normally, full brightness under the
            // pointer and 0.6 while pressed.
            cb.normalColor = new Color(0.78f, 0.78f, 0.78f, 1f);
            cb.highlightedColor = Color.white;
            cb.pressedColor = new Color(0.60f, 0.60f, 0.60f, 1f);
            // Setting the selected tint equal to the normal one keeps a clicked row from staying
            // lit by button selection. The selection look comes only from RowSel in
            // RefreshRowColors.
            cb.selectedColor = cb.normalColor;
            cb.fadeDuration = 0.05f;
            rb.colors = cb;
            // Rows take no part in keyboard or controller navigation, like the buttons from Btn.
            rb.navigation = new Navigation { mode = Navigation.Mode.None };

            // The closure captures this Row object, so a click selects exactly the id and item the
            // row was built with.
            Row row = new Row { Bg = bg, Id = id, Item = item };
            _rows.Add(row);
            // Select is the only listener, so a click on a Bank row does nothing.
            rb.onClick.AddListener(delegate { Select(row); });

            Image slot = Img(go.transform, "IconBg", 6f, 6f, 44f, 44f, new Color(0, 0, 0, 0.45f));
            slot.raycastTarget = false;
            if (icon != null)
            {
                Image ic = Img(go.transform, "Icon", 8f, 8f, 40f, 40f, Color.white);
                ic.sprite = icon; ic.preserveAspect = true; ic.raycastTarget = false;
            }

            // title and sub line may get long - clip them so they never draw over the price
            float panelW = 524f;                // the row inside the list
            // Text width is 524 - 60 (icon) - right column - 8. That gives 316 with a coin price,
            // 346 with plain right text, and 456 when there is no right text.
            float rightW = right.Length > 0 ? (coin ? 140f : 110f) : 0f;
            float textW = panelW - 60f - rightW - 8f;
            Text t = Txt(go.transform, title, 17, Beige, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleLeft);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;    // the clip masks control the overflow now, not the text
            Place(t.gameObject, 60f, 5f, textW, 26f); t.raycastTarget = false;
            // AddClip copies the rectangle that Place just set, so it has to run after Place.
            AddClip(t);
            Text s = Txt(go.transform, sub, 14, Grey, GUIManager.Instance.AveriaSerif, TextAnchor.MiddleLeft);
            s.horizontalOverflow = HorizontalWrapMode.Overflow;
            Place(s.gameObject, 60f, 29f, textW, 22f); s.raycastTarget = false;
            AddClip(s);
            if (right.Length > 0)
            {
                // Right-aligned text ends 44 pixels from the right edge when a coin icon follows
                // it, and 10 pixels otherwise.
                Text rt = Txt(go.transform, right, 19, rightColor, GUIManager.Instance.AveriaSerifBold, TextAnchor.MiddleRight);
                PlaceRight(rt.gameObject, coin ? 44f : 10f, 0f, 100f, 56f);
                rt.raycastTarget = false;
                if (coin && _coinSprite != null)
                {
                    Image ci = Img(go.transform, "Coin", 0f, 0f, 28f, 28f, Color.white);
                    // The coin sits 12 pixels from the right edge and 14 pixels down, which
                    // centres 28 pixels in the 56 pixel row.
                    PlaceRight(ci.gameObject, 12f, 14f, 28f, 28f);
                    ci.sprite = _coinSprite; ci.preserveAspect = true; ci.raycastTarget = false;
                }
            }
        }

        /// <summary>Put `t` inside a clipping parent, so it cannot overflow into the text next to it.
        /// Has to run once at build time, after the text has been placed.</summary>
        private static void AddClip(Text t)
        {
            // The wrapper gets a RectMask2D, which clips its children to the wrapper's rectangle.
            GameObject go = new GameObject(t.name + "_Clip", typeof(RectTransform), typeof(RectMask2D));
            go.layer = LayerMask.NameToLayer("UI");
            RectTransform crt = (RectTransform)t.transform;
            go.transform.SetParent(crt.parent, false);
            RectTransform nrt = (RectTransform)go.transform;
            // Copies the text's placement to the wrapper before moving the text, so the wrapper
            // takes the slot the text had.
            nrt.anchorMin = crt.anchorMin; nrt.anchorMax = crt.anchorMax; nrt.pivot = crt.pivot;
            nrt.anchoredPosition = crt.anchoredPosition; nrt.sizeDelta = crt.sizeDelta;
            // With worldPositionStays false, the text keeps its local values. It is then stretched
            // to fill the wrapper, left-pivoted and vertically centred.
            crt.SetParent(nrt, false);
            crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one; crt.pivot = new Vector2(0f, 0.5f);
            crt.anchoredPosition = Vector2.zero; crt.sizeDelta = Vector2.zero;
        }

        private static void Select(Row r)
        {
            if (_tab == Tab.Bank) return;     // no row to select on this tab
            // Stores both the id and the item. On the Sell tab the id is 0 and the item decides.
            // On other tabs the item is null and the id decides.
            _selId = r.Id; _selItem = r.Item;
            RefreshRowColors();
            ShowDetail();
        }

        private static void RefreshRowColors()
        {
            foreach (Row r in _rows)
            {
                // The Sell tab compares item references because all its rows share id 0. Other
                // tabs compare ids.
                bool sel = _tab == Tab.Sell ? (r.Item != null && r.Item == _selItem) : (r.Id == _selId);
                r.Bg.color = sel ? RowSel : RowBase;
            }
        }

        /// <summary>
        /// Finds the selected listing by _selId: in the mailbox on the Mailbox tab, and in all
        /// listings otherwise. Returns null when it is gone or nothing is selected.
        /// </summary>
        private static ListingView SelectedListing()
        {
            List<ListingView> src = _tab == Tab.Mailbox ? MarketClient.MailItems : MarketClient.Listings;
            foreach (ListingView v in src) if (v.Data.Id == _selId) return v;
            return null;
        }

        /// <summary>
        /// Fills the detail panel for the current tab and selection, then recomputes the totals and
        /// buttons through UpdateTotals.
        /// </summary>
        private static void ShowDetail()
        {
            if (_detailBody == null) return;
            // Sell and Bank have no listing to look up. Sell works from _selItem instead.
            ListingView v = (_tab == Tab.Sell || _tab == Tab.Bank) ? null : SelectedListing();
            ItemDrop.ItemData item = _tab == Tab.Sell ? _selItem : (v != null ? v.Item : null);
            // The Mailbox and Bank tabs always show the body, even without a selection. Buy and
            // Mine need a listing, and Sell needs an item.
            bool show = _tab == Tab.Mailbox || _tab == Tab.Bank || (_tab == Tab.Sell ? item != null : v != null);
            _placeholder.gameObject.SetActive(!show);
            _detailBody.SetActive(show);
            // Hiding the body also forgets the prefill key, so selecting the same thing again
            // prefills the fields again.
            if (!show) { _filledFor = ""; return; }

            bool bank = _tab == Tab.Bank;
            // Quantity is used on Buy and Sell, price only on Sell. The bank group replaces the
            // action button and total line on the Bank tab.
            _qtyRow.SetActive(_tab == Tab.Buy || _tab == Tab.Sell);
            _priceRow.SetActive(_tab == Tab.Sell);
            _bankGroup.SetActive(bank);
            _action.gameObject.SetActive(!bank);
            _dTotal.gameObject.SetActive(!bank);

            switch (_tab)
            {
                case Tab.Buy:
                {
                    // The listing's item may be null here. FillItem then shows the "missing_mod"
                    // text without an icon.
                    FillItem(item, v.DisplayName, v.Data.Item.Stack);
                    _dSub.text = Loc.T("seller", v.Data.SellerName);
                    _dInfo.text = Loc.T("price_each", v.Data.Price) + "\n" +
                                  Loc.T("available", v.Data.Item.Stack) + "\n" +
                                  Loc.T("listed_ago", Ago(v));
                    string fk = "buy:" + v.Data.Id;
                    // The quantity is reset to 1 only when a different listing is chosen, so data
                    // refreshes do not overwrite a quantity the player typed.
                    if (_filledFor != fk) { _filledFor = fk; _suppress = true; _qty.text = "1"; _suppress = false; }
                    break;
                }
                case Tab.Sell:
                {
                    FillItem(item, MarketClient.DisplayName(item, item.m_shared.m_name), item.m_stack);
                    _dSub.text = Loc.T("in_inventory", item.m_stack);
                    int mine = 0;
                    foreach (ListingView x in MarketClient.Listings) if (x.Data.SellerId == MarketClient.MyId) mine++;
                    _dInfo.text = (item.m_shared.m_value > 0 ? Loc.T("trader_value", item.m_shared.m_value) + "\n" : "") +
                                  Loc.T("my_listings_count", mine, MarketClient.MaxListings) + "\n" +
                                  (MarketClient.ExpireHours > 0 ? Loc.T("expires_after", MarketClient.ExpireHours) : Loc.T("never_expires"));
                    // The key is the item object's hash code, so the fields keep the player's
                    // edits as long as the same item stays selected.
                    string fk = "sell:" + item.GetHashCode();
                    if (_filledFor != fk)
                    {
                        _filledFor = fk;
                        _suppress = true;
                        // Prefills the whole stack and a price equal to the trader value, at least
                        // 1. An item with value 0 starts at price 1.
                        _qty.text = item.m_stack.ToString();
                        _price.text = Math.Max(1, item.m_shared.m_value).ToString();
                        _suppress = false;
                    }
                    else if (GetQty() > item.m_stack) SetQty(item.m_stack);
                    break;
                }
                case Tab.Mine:
                {
                    FillItem(item, v.DisplayName, v.Data.Item.Stack);
                    _dSub.text = Loc.T("your_listing");
                    string left = ExpiresIn(v);
                    _dInfo.text = Loc.T("price_each", v.Data.Price) + "\n" +
                                  Loc.T("remaining", v.Data.Item.Stack) + "\n" +
                                  (left.Length > 0 ? Loc.T("expires_in_cap", left) : Loc.T("no_expiry"));
                    break;
                }
                case Tab.Mailbox:
                {
                    // Without a selected mail item, a general mailbox text is shown with the icon
                    // hidden.
                    if (v != null) FillItem(item, v.DisplayName, v.Data.Item.Stack);
                    else
                    {
                        _dIcon.sprite = _coinSprite;
                        _dIcon.enabled = false;
                        _dName.text = Loc.T("mail_title");
                        _dDesc.text = Loc.T("mail_desc");
                    }
                    _dSub.text = "";
                    _dInfo.text = Loc.T("mail_items", MarketClient.MailItems.Count);
                    break;
                }
                case Tab.Bank:
                    // The icon is hidden when the coin sprite could not be found at build time.
                    _dIcon.sprite = _coinSprite;
                    _dIcon.enabled = _coinSprite != null;
                    _dName.text = Loc.T("bank_title");
                    _dSub.text = "";
                    _dDesc.text = Loc.T("bank_desc");
                    _dInfo.text = Loc.T("bank_balance", MarketClient.Balance) + "\n" +
                                  Loc.T("bank_inventory", MarketClient.CountCoins());
                    break;
            }
            // Runs last, so the action button reflects the selection and the field values just
            // set.
            UpdateTotals();
        }

        /// <summary>
        /// Shows the name, icon and localized tooltip of an item. A null item shows "missing_mod"
        /// text and no icon.
        /// </summary>
        private static void FillItem(ItemDrop.ItemData item, string name, int stack)
        {
            _dName.text = name;
            if (item == null)
            {
                _dIcon.enabled = false;
                _dDesc.text = Loc.T("missing_mod");
                return;
            }
            Sprite ico = Icon(item);
            _dIcon.sprite = ico;
            _dIcon.enabled = ico != null;
            string tip;
            // Uses the game's full tooltip for this quality, world level and stack size. If
            // building the tooltip throws, it falls back to the plain description. Either text is
            // then localized.
            try { tip = ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, stack, false); }
            catch { tip = item.m_shared.m_description; }
            _dDesc.text = Localization.instance.Localize(tip);
        }

        // ---- quantity and totals --------------------------------------------------

        private static int GetQty()
        {
            // An empty or non-numeric field counts as 1.
            int n;
            return int.TryParse(_qty.text, out n) ? n : 1;
        }

        /// <summary>
        /// On Sell this is the selected stack. Otherwise it is the number the player can pay for
        /// from bank and carried coins together, capped by the listing's stack and never below 1.
        /// </summary>
        private static int MaxQty()
        {
            if (_tab == Tab.Sell) return _selItem == null ? 1 : _selItem.m_stack;
            ListingView v = SelectedListing();
            if (v == null) return 1;
            // For example, a purse of 250 at a price of 30 gives 8. With a stack of 5 the result
            // is 5, and with a purse under 30 it is still 1.
            long purse = MarketClient.Balance + MarketClient.CountCoins();
            // A price of 0 counts as affordable for the whole stack and avoids dividing by zero.
            long affordable = v.Data.Price > 0 ? purse / v.Data.Price : v.Data.Item.Stack;
            return (int)Math.Max(1, Math.Min(affordable, v.Data.Item.Stack));
        }

        /// <summary>
        /// The hard cap for SetQty: the selected stack or listing stack, ignoring what the player
        /// can afford. It is 1 when nothing is selected.
        /// </summary>
        private static int Limit()
        {
            if (_tab == Tab.Sell) return _selItem == null ? 1 : _selItem.m_stack;
            ListingView v = SelectedListing();
            return v == null ? 1 : v.Data.Item.Stack;
        }

        private static void SetQty(int n)
        {
            // For example, 0 becomes 1, and 99 with 12 available becomes 12.
            n = Mathf.Clamp(n, 1, Math.Max(1, Limit()));
            _suppress = true;
            _qty.text = n.ToString();
            _suppress = false;
            UpdateTotals();
        }

        /// <summary>
        /// Recomputes the total line and the action button's label and state, or on the Bank tab
        /// the four bank buttons. Does nothing before Build.
        /// </summary>
        private static void UpdateTotals()
        {
            if (_action == null) return;
            bool busy = MarketClient.Busy;
            string total = "";
            string btn = "";
            bool ok = false;

            switch (_tab)
            {
                case Tab.Buy:
                {
                    ListingView v = SelectedListing();
                    if (v != null)
                    {
                        int n = Mathf.Clamp(GetQty(), 1, v.Data.Item.Stack);
                        // Computed in long, so price times quantity cannot overflow int.
                        long cost = (long)v.Data.Price * n;
                        long bank = MarketClient.Balance;
                        int carried = MarketClient.CountCoins();
                        bool own = v.Data.SellerId == MarketClient.MyId;
                        total = Loc.T("total_buy", cost);
                        // When the bank alone is short but bank plus carried coins cover the cost,
                        // the split is shown. For example, bank 100, carried 80, cost 150 shows
                        // 100 from the bank and 50 from carried coins.
                        if (cost > bank && bank + carried >= cost) total += "  ·  " + Loc.T("pay_split", bank, cost - bank);
                        // Own listings get an explanatory label with the button left disabled. So
                        // does a cost the purse cannot cover.
                        if (own) btn = Loc.T("btn_own");
                        else if (bank + carried < cost) btn = Loc.T("btn_poor");
                        else { btn = Loc.T("btn_buy", cost); ok = true; }
                    }
                    break;
                }
                case Tab.Sell:
                {
                    if (_selItem != null)
                    {
                        int n = Mathf.Clamp(GetQty(), 1, _selItem.m_stack);
                        int per;
                        // An unparseable price counts as 0, which leads to the "btn_need_price"
                        // label.
                        if (!int.TryParse(_price.text, out per)) per = 0;
                        long take = (long)per * n;
                        // The fee is rounded down. 5 percent of 1000 is 50, leaving 950. 5 percent
                        // of 19 is 0.95, which becomes 0.
                        long fee = (long)Math.Floor(take * (MarketClient.FeePercent / 100d));
                        total = MarketClient.FeePercent > 0
                            ? Loc.T("total_sell_fee", take, MarketClient.FeePercent, take - fee)
                            : Loc.T("total_sell", take);
                        if (per < 1) btn = Loc.T("btn_need_price");
                        else if (per > MarketClient.MaxPrice) btn = Loc.T("btn_max_price", MarketClient.MaxPrice);
                        else { btn = Loc.T("btn_sell"); ok = MarketClient.HasData; }
                    }
                    break;
                }
                case Tab.Mine:
                    btn = Loc.T("btn_cancel");
                    // Cancel is offered only while the selected own listing still exists.
                    ok = SelectedListing() != null;
                    break;
                case Tab.Mailbox:
                    btn = Loc.T("btn_collect");
                    // Collect needs no selection, only a non-empty mailbox.
                    ok = MarketClient.MailItems.Count > 0;
                    break;
                case Tab.Bank:
                {
                    // Deposits need 0 < amount <= carried coins. Withdrawals need 0 < amount <=
                    // balance. Everything is off while busy or before the first data.
                    int v = BankAmount();
                    bool go = !busy && MarketClient.HasData;
                    _depositBtn.interactable = go && v > 0 && v <= MarketClient.CountCoins();
                    _withdrawBtn.interactable = go && v > 0 && v <= MarketClient.Balance;
                    _depositAllBtn.interactable = go && MarketClient.CountCoins() > 0;
                    _withdrawAllBtn.interactable = go && MarketClient.Balance > 0;
                    // Returns before the action button and total line, which are hidden on this
                    // tab.
                    return;
                }
            }
            // While a request is pending, every tab shows "btn_wait" and the button cannot be
            // clicked, whatever was decided above.
            if (busy) { btn = Loc.T("btn_wait"); ok = false; }
            _dTotal.text = total;
            SetBtnText(_action, btn);
            _action.interactable = ok;
        }

        /// <summary>
        /// An empty or invalid amount counts as 0, which disables the two amount buttons.
        /// </summary>
        private static int BankAmount()
        {
            int n;
            return int.TryParse(_bankAmount.text, out n) ? n : 0;
        }

        /// <summary>
        /// Moves coins between inventory and bank, shows any error, clears the amount after success
        /// and refreshes the panel.
        /// </summary>
        private static void BankAction(bool deposit, bool all)
        {
            int amount;
            // "Deposit all" sends every carried coin.
            if (deposit) amount = all ? MarketClient.CountCoins() : BankAmount();
            else amount = all ? (int)Math.Min(MarketClient.Balance, Math.Min(MarketClient.CoinCapacity(), int.MaxValue)) : BankAmount();
            // The result is null on success and an error message otherwise.
            string err = deposit ? MarketClient.Deposit(amount) : MarketClient.Withdraw(amount);
            if (err != null) SetStatus(err, false);
            else
            {
                // Clears the amount without running its listener. ShowDetail below refreshes the
                // buttons anyway.
                _suppress = true;
                _bankAmount.text = "";
                _suppress = false;
            }
            // Refreshes the bank texts and buttons after both success and failure.
            ShowDetail();
        }

        /// <summary>
        /// Runs the action of the current tab. On error the message goes to the status line, and
        /// the detail panel is refreshed in every case.
        /// </summary>
        private static void OnAction()
        {
            string error = null;
            switch (_tab)
            {
                case Tab.Buy:
                {
                    ListingView v = SelectedListing();
                    // The quantity is clamped again here, so a typed value outside 1..stack is
                    // never sent.
                    if (v != null) error = MarketClient.Buy(v, Mathf.Clamp(GetQty(), 1, v.Data.Item.Stack));
                    break;
                }
                case Tab.Sell:
                {
                    int per;
                    if (!int.TryParse(_price.text, out per)) per = 0;
                    ItemDrop.ItemData it = _selItem;
                    if (it != null) error = MarketClient.CreateListing(it, Mathf.Clamp(GetQty(), 1, it.m_stack), per);
                    // After a successful listing, the selection is dropped, the fingerprint is
                    // resynced and the Sell list is rebuilt. This also runs when no item was
                    // selected, because error is still null then.
                    if (error == null) { _selItem = null; _invHash = InventoryHash(); RebuildList(); }
                    break;
                }
                case Tab.Mine:
                {
                    ListingView v = SelectedListing();
                    if (v != null) error = MarketClient.Cancel(v);
                    break;
                }
                case Tab.Mailbox:
                    error = MarketClient.Claim();
                    break;
            }
            if (error != null) SetStatus(error, false);
            ShowDetail();
        }

        /// <summary>
        /// Estimates the current server time: the server ticks received last, plus the real time
        /// passed since then. Data received 2.5 seconds ago adds 25,000,000 ticks.
        /// </summary>
        private static long ServerNow()
        {
            return MarketClient.ServerNowTicks +
                   (long)((UnityEngine.Time.realtimeSinceStartup - MarketClient.ReceivedAt) * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Time since the listing was created, clamped at zero and formatted by Span.
        /// </summary>
        private static string Ago(ListingView v)
        {
            return Span(TimeSpan.FromTicks(Math.Max(0L, ServerNow() - v.Data.CreatedTicks)));
        }

        /// <summary>
        /// Time left before the listing expires. Returns "" when ExpireHours is 0 or less, which
        /// callers read as "no expiry".
        /// </summary>
        private static string ExpiresIn(ListingView v)
        {
            if (MarketClient.ExpireHours <= 0) return "";
            // Expiry is the creation time plus ExpireHours. Time already past is clamped to zero,
            // which Span shows as one minute.
            long expires = v.Data.CreatedTicks + TimeSpan.FromHours(MarketClient.ExpireHours).Ticks;
            return Span(TimeSpan.FromTicks(Math.Max(0L, expires - ServerNow())));
        }

        /// <summary>
        /// Formats a duration with the largest unit: days and hours, then hours and minutes, then
        /// whole minutes. For example, 26 h 30 min gives span_d(1, 2), 90 min gives span_h(1, 30),
        /// and 0 gives span_m(1).
        /// </summary>
        private static string Span(TimeSpan s)
        {
            if (s.TotalDays >= 1) return Loc.T("span_d", (int)s.TotalDays, s.Hours);
            if (s.TotalHours >= 1) return Loc.T("span_h", (int)s.TotalHours, s.Minutes);
            return Loc.T("span_m", Math.Max(1, (int)s.TotalMinutes));
        }

        // ---- small UI helpers -----------------------------------------------------

        private class Row
        {
            /// <summary>
            /// The row background that RefreshRowColors recolours.
            /// </summary>
            public Image Bg;
            /// <summary>
            /// Listing id on Buy, Mine and Mailbox rows, 0 on Sell rows, and -2000000 or lower on
            /// Bank rows.
            /// </summary>
            public long Id;
            /// <summary>
            /// Set only for Sell rows, where it identifies the selected stack by reference.
            /// </summary>
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Anchors and pivots the object at its parent's top-left corner. y is measured downward,
        /// so Place(go, 30, 146, w, h) gives anchoredPosition (30, -146).
        /// </summary>
        private static void Place(GameObject go, float x, float y, float w, float h)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Mirror image of Place: measured from the parent's top-right corner, with right as the
        /// distance from the right edge.
        /// </summary>
        private static void PlaceRight(GameObject go, float right, float y, float w, float h)
        {
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 1f); rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-right, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// An empty UI container used to show or hide a group of controls together.
        /// </summary>
        private static GameObject Group(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerMask.NameToLayer("UI");
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            return go;
        }

        /// <summary>
        /// A plain coloured Image, placed like everything else from the top left.
        /// </summary>
        private static Image Img(Transform parent, string name, float x, float y, float w, float h, Color c)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.layer = LayerMask.NameToLayer("UI");
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            Image im = go.GetComponent<Image>();
            im.color = c;
            return im;
        }

        /// <summary>
        /// Creates outlined text through Jotunn at a 100 x 30 size, which callers replace with
        /// Place. Text wraps horizontally and is cut vertically, and rich text is on for the colour
        /// tags in the coin display.
        /// </summary>
        private static Text Txt(Transform parent, string s, int size, Color c, Font font, TextAnchor align)
        {
            GameObject go = GUIManager.Instance.CreateText(
                text: s,
                parent: parent,
                anchorMin: new Vector2(0f, 1f),
                anchorMax: new Vector2(0f, 1f),
                position: Vector2.zero,
                font: font,
                fontSize: size,
                color: c,
                outline: true,
                outlineColor: new Color(0, 0, 0, 0.9f),
                width: 100f,
                height: 30f,
                addContentSizeFitter: false
            );
            // Alignment is set after creation, because the Jotunn call here takes no alignment.
            Text t = go.GetComponent<Text>();
            t.alignment = align;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        /// <summary>
        /// Creates a Jotunn button, moves it with Place to top-left coordinates and attaches the
        /// click handler.
        /// </summary>
        private static Button Btn(Transform parent, string label, float x, float y, float w, float h, UnityAction onClick)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                text: label,
                parent: parent,
                anchorMin: new Vector2(0f, 1f),
                anchorMax: new Vector2(0f, 1f),
                position: Vector2.zero,
                width: w,
                height: h
            );
            Place(go, x, y, w, h);
            Button b = go.GetComponent<Button>();
            b.onClick.AddListener(onClick);
            // stop this button from grabbing controller UI navigation
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            return b;
        }

        /// <summary>
        /// Creates an integer-only input field with centred text.
        /// </summary>
        private static InputField Field(Transform parent, float x, float y, float w, float h)
        {
            GameObject go = GUIManager.Instance.CreateInputField(
                parent: parent,
                anchorMin: new Vector2(0f, 1f),
                anchorMax: new Vector2(0f, 1f),
                position: Vector2.zero,
                contentType: InputField.ContentType.IntegerNumber,
                placeholderText: "",
                fontSize: 17,
                width: w,
                height: h
            );
            Place(go, x, y, w, h);
            InputField inp = go.GetComponent<InputField>();
            // Nine characters keep any typed value within int range (999,999,999 at most), so
            // int.TryParse on the field does not fail because of size.
            inp.characterLimit = 9;
            if (inp.textComponent != null) inp.textComponent.alignment = TextAnchor.MiddleCenter;
            return inp;
        }

        /// <summary>
        /// Sets the label of a button that may use either a legacy Text or a TextMeshPro label,
        /// trying the legacy Text first. Does nothing when neither exists.
        /// </summary>
        private static void SetBtnText(Button b, string s)
        {
            if (b == null) return;
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) { t.text = s; return; }
            TMPro.TMP_Text tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.text = s;
        }

        /// <summary>
        /// Colours a button label the same way SetBtnText finds it. UpdateTabLabels uses this to
        /// mark the active tab.
        /// </summary>
        private static void SetBtnColor(Button b, Color c)
        {
            if (b == null) return;
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) { t.color = c; return; }
            TMPro.TMP_Text tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null) tmp.color = c;
        }
    }
}
