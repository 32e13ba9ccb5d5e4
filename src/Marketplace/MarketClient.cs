/*
 * Client side of a marketplace that runs over routed RPCs. RPC_Data fills a cached snapshot of
 * server settings, listings, mail items, history and account balance. The action methods check
 * their input against that cache, take goods or coins out of the inventory first, set a short busy
 * window and send a request to the server. Replies come back through RPC_Result (a status
 * message), RPC_Changed (refetch while the window is open) and RPC_Deliver (items and coins put
 * into the inventory). BusyUntil is shared by every action and is cleared by both RPC_Data and
 * RPC_Result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Marketplace
{
    internal static class MarketClient
    {
        /// <summary>
        /// Set true only after RPC_Data has read a whole package; Reset and a failed read clear it.
        /// </summary>
        public static bool HasData;
        /// <summary>
        /// Filled from each data push; Buy compares it with a listing's SellerId to refuse buying
        /// one's own listing.
        /// </summary>
        public static long MyId;
        public static int FeePercent;
        public static int MaxListings;
        public static int ExpireHours;
        /// <summary>
        /// Used by CreateListing until the first data push replaces it with the server's value.
        /// </summary>
        public static int MaxPrice = 100000;
        public static long ServerNowTicks;
        /// <summary>
        /// Stamps when ServerNowTicks arrived, using realtimeSinceStartup rather than the scaled
        /// Time.time used by BusyUntil.
        /// </summary>
        public static float ReceivedAt;
        /// <summary>
        /// Coins held in the server-side account, kept apart from inventory coins; Buy spends this
        /// first and Withdraw checks against this cached value.
        /// </summary>
        public static long Balance;

        /// <summary>
        /// These three lists are cleared and rebuilt by every RPC_Data; nothing else adds to them.
        /// </summary>
        public static readonly List<ListingView> Listings = new List<ListingView>();
        public static readonly List<ListingView> MailItems = new List<ListingView>();
        public static readonly List<HistoryView> History = new List<HistoryView>();

        // Duplication guard against rapid double-clicks. Unlike a plain flag it
        // can never strand the client, since it times itself out. It is also
        // cleared by a result RPC and by the bulk data push.
        public static float BusyUntil;

        public static bool Busy
        {
            // For example, an action at Time.time 12.0 sets BusyUntil to 17.0, so Busy stays true
            // until 17.0 unless a reply clears it sooner.
            get { return Time.time < BusyUntil; }
        }

        // Whether a request can reach the server; checked before goods leave the inventory.
        private static bool Connected
        {
            // A server id of 0 is treated as having no server to send to.
            get { return ZRoutedRpc.instance != null && Rpc.ServerId() != 0; }
        }

        /// <summary>
        /// Clears cached lists, balance and the busy window, but leaves MyId, fee, limits and
        /// MaxPrice as they were.
        /// </summary>
        public static void Reset()
        {
            HasData = false;
            Listings.Clear();
            MailItems.Clear();
            History.Clear();
            Balance = 0;
            BusyUntil = 0f;
        }

        private static void Send(string method, params object[] args)
        {
            // Without a connection the request is silently dropped. Cancel, Claim and Withdraw
            // call this without checking Connected first, so in that case nothing is sent and Busy
            // holds until it times out.
            if (!Connected) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc.ServerId(), method, args);
        }

        public static void RequestData()
        {
            Send(Rpc.RequestData);
        }

        // Localized item name; quality is shown explicitly for tiered items.
        public static string DisplayName(ItemDrop.ItemData item, string fallback)
        {
            // A null item (an unresolvable record) shows the caller's fallback text, which is the
            // prefab name in MakeView.
            if (item == null) return fallback;
            string s = Localization.instance.Localize(item.m_shared.m_name);
            if (item.m_shared.m_maxQuality > 1)
                s += " · " + Loc.T("quality", item.m_quality);
            return s;
        }

        private static ListingView MakeView(Listing l)
        {
            // ToItemData may give null, in which case DisplayName falls back to the record's
            // prefab name.
            ListingView v = new ListingView { Data = l, Item = l.Item.ToItemData() };
            v.DisplayName = DisplayName(v.Item, l.Item.Prefab);
            return v;
        }

        public static int CountCoins()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return 0;
            // Counts by shared item name, so every coin stack in the inventory is included.
            return p.GetInventory().CountItems(Rpc.CoinsName, -1);
        }

        // Total number of coins the player's inventory could still hold
        // (empty slots times stack size plus the headroom left in partial
        // stacks). Withdraw refuses to act if this is below the amount.
        public static long CoinCapacity()
        {
            Player p = Player.m_localPlayer;
            if (p == null || ObjectDB.instance == null) return 0;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Rpc.CoinsPrefab);
            if (prefab == null) return 0;
            // Reads the stack size from the coin prefab, clamped to at least 1 so a zero size
            // cannot zero the capacity.
            int maxStack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            Inventory inv = p.GetInventory();
            // Example: 3 empty slots with max stack 999 and one partial stack of 400 gives 3*999 +
            // 599 = 3596.
            long cap = (long)inv.GetEmptySlots() * maxStack;
            foreach (ItemDrop.ItemData coins in inv.GetAllItems())
            {
                if (coins.m_shared.m_name == Rpc.CoinsName && coins.m_stack < maxStack)
                    cap += maxStack - coins.m_stack;
            }
            return cap;
        }

        public static string CreateListing(ItemDrop.ItemData item, int amount, int price)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (!Connected) return Loc.T("c_no_server");
            Inventory inv = p.GetInventory();
            // The item reference must still be in the inventory, since the UI may hold a stale
            // one.
            if (item == null || !inv.ContainsItem(item)) return Loc.T("c_item_gone");
            if (p.IsItemEquiped(item)) return Loc.T("c_unequip");
            if (item.m_dropPrefab == null) return Loc.T("c_cannot_list");
            if (amount < 1 || amount > item.m_stack) return Loc.T("c_bad_amount");
            if (price < 1) return Loc.T("c_need_price");
            if (price > MaxPrice) return Loc.T("c_max_price", MaxPrice);
            // Example: price 100000 times amount 30000 is 3,000,000,000, which exceeds
            // int.MaxValue, so the listing is refused.
            if ((long)price * amount > int.MaxValue) return Loc.T("c_total_high");

            // The record is taken before removal, while the item still has its full data and
            // stack.
            ItemRecord rec = ItemRecord.FromItem(item, amount);
            // A whole-stack listing removes the item object itself; a partial one removes only
            // amount from that stack.
            bool removed = amount >= item.m_stack
                ? inv.RemoveItem(item)
                : inv.RemoveItem(item, amount);
            // BusyUntil is set only after removal succeeds, so a failed removal leaves the client
            // free to retry.
            if (!removed) return Loc.T("c_remove_failed");

            ZPackage pkg = new ZPackage();
            rec.Write(pkg);
            pkg.Write(price);
            BusyUntil = Time.time + 5f;
            Send(Rpc.Create, pkg);
            return null;
        }

        public static string Buy(ListingView v, int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (!Connected) return Loc.T("c_no_server");
            if (v.Data.SellerId == MyId) return Loc.T("c_own");
            if (amount < 1 || amount > v.Data.Item.Stack) return Loc.T("c_bad_amount");
            long total = (long)v.Data.Price * amount;
            if (total > int.MaxValue) return Loc.T("c_total_high");
            int coins = CountCoins();
            // Account balance and inventory coins together must cover the total.
            if (Balance + coins < total) return Loc.T("c_poor", total);

            // Example: total 500 with balance 200 takes 300 from the inventory; with balance 800
            // it takes 0 and the server debits the account.
            int fromInventory = (int)Math.Max(0, total - Balance);
            if (fromInventory > 0)
                p.GetInventory().RemoveItem(Rpc.CoinsName, fromInventory);

            ZPackage pkg = new ZPackage();
            // Field order here must match the server's read order: id, amount, unit price,
            // inventory coins.
            pkg.Write(v.Data.Id);
            pkg.Write(amount);
            pkg.Write(v.Data.Price);
            pkg.Write(fromInventory);
            BusyUntil = Time.time + 5f;
            Send(Rpc.Buy, pkg);
            return null;
        }

        public static string Cancel(ListingView v)
        {
            // No player or connection check here; only the listing id is sent.
            if (Busy) return Loc.T("c_busy");
            BusyUntil = Time.time + 5f;
            Send(Rpc.Cancel, v.Data.Id);
            return null;
        }

        public static string Claim()
        {
            if (Busy) return Loc.T("c_busy");
            BusyUntil = Time.time + 5f;
            Send(Rpc.Claim);
            return null;
        }

        public static string Deposit(int amount)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (!Connected) return Loc.T("c_no_server");
            if (amount < 1) return Loc.T("c_bad_amount");
            // Coins are removed locally before the request, as in Buy and CreateListing.
            if (CountCoins() < amount) return Loc.T("c_no_coins_inv");
            // Not capacity-checked: coins move from the inventory into the account.
            p.GetInventory().RemoveItem(Rpc.CoinsName, amount);
            BusyUntil = Time.time + 5f;
            Send(Rpc.Deposit, amount);
            return null;
        }

        public static string Withdraw(int amount)
        {
            if (Player.m_localPlayer == null) return Loc.T("c_no_player");
            if (Busy) return Loc.T("c_busy");
            if (amount < 1) return Loc.T("c_bad_amount");
            if (Balance < amount) return Loc.T("c_no_balance");
            // Check for free inventory space before asking the server.
            long capacity = CoinCapacity();
            // Both amount and capacity go into the message so the player sees the shortfall.
            if (capacity < amount) return Loc.T("c_no_space", amount, capacity);
            BusyUntil = Time.time + 5f;
            Send(Rpc.Withdraw, amount);
            return null;
        }

        // ---- RPC handlers (run on the client that received them) ----

        public static void RPC_Data(long sender, ZPackage pkg)
        {
            // Reads must follow the server's write order: settings, listings, balance, mail items,
            // history.
            try
            {
                MyId = pkg.ReadLong();
                FeePercent = pkg.ReadInt();
                MaxListings = pkg.ReadInt();
                ExpireHours = pkg.ReadInt();
                MaxPrice = pkg.ReadInt();
                ServerNowTicks = pkg.ReadLong();
                ReceivedAt = Time.realtimeSinceStartup;

                Listings.Clear();
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++)
                    Listings.Add(MakeView(Listing.Read(pkg)));

                Balance = pkg.ReadLong();

                MailItems.Clear();
                int m = pkg.ReadInt();
                for (int i = 0; i < m; i++)
                {
                    // Synthetic negative ids so these never collide with real
                    // marketplace listing ids, and can never match one.
                    Listing synth = new Listing { Id = -1 - i, Item = ItemRecord.Read(pkg) };
                    MailItems.Add(MakeView(synth));
                }

                History.Clear();
                int h = pkg.ReadInt();
                for (int i = 0; i < h; i++)
                {
                    HistoryView hv = new HistoryView();
                    hv.Data = HistoryEntry.Read(pkg);
                    // Entries without a prefab keep a null Item and ItemName.
                    if (!string.IsNullOrEmpty(hv.Data.Prefab))
                    {
                        ItemRecord rec = new ItemRecord { Prefab = hv.Data.Prefab, Stack = hv.Data.Stack };
                        hv.Item = rec.ToItemData();
                        // Example: a stack of 20 shows as the localized name followed by " x20",
                        // or the prefab name if it cannot be resolved.
                        hv.ItemName = (hv.Item != null ? Localization.instance.Localize(hv.Item.m_shared.m_name) : hv.Data.Prefab) + " x" + hv.Data.Stack;
                    }
                    History.Add(hv);
                }

                HasData = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Error reading marketplace data: " + e);
                // Any read error wipes all cached lists so the UI never shows a partly filled
                // snapshot.
                Reset(); // no half-read lists
            }
            // Runs whether or not the read succeeded, so the busy window is released and the UI
            // refreshed either way.
            BusyUntil = 0f;
            MarketUI.OnDataChanged();
        }

        public static void RPC_Result(long sender, ZPackage pkg)
        {
            // Cleared before reading, so even a malformed result releases the busy window.
            BusyUntil = 0f;
            bool ok = pkg.ReadBool();
            string key = pkg.ReadString();
            int count = pkg.ReadInt();
            object[] a = new object[count];
            // Every argument arrives as a string, whatever its original type.
            for (int i = 0; i < count; i++) a[i] = pkg.ReadString();

            // Translated on the receiving client, in its own language.
            string text = Localization.instance.Localize(Loc.T(key, a));
            MarketUI.SetStatus(text, ok);
            // The HUD line appears only when the market window is closed, since an open window
            // shows the status itself.
            if (MessageHud.instance != null && !MarketUI.IsOpen)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("hud_prefix", text));
        }

        public static void RPC_Changed(long sender)
        {
            // The change signal carries no payload; only clients with the window open fetch fresh
            // data.
            if (MarketUI.IsOpen) RequestData();
        }

        public static void RPC_Deliver(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // With no character the package is not read and its contents are only logged.
                Plugin.Log.LogError("Marketplace delivery without a character — items lost!");
                return;
            }

            bool dropped = false;
            long coins = pkg.ReadLong();
            // Coins are given before items, and any drop from either sets the single overflow
            // message below.
            if (coins > 0) dropped |= GiveCoins(p, coins);

            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                ItemRecord rec = ItemRecord.Read(pkg);
                ItemDrop.ItemData item = rec.ToItemData();
                if (item == null)
                {
                    Plugin.Log.LogError("Unknown marketplace prefab: " + rec.Prefab + " x" + rec.Stack);
                    MarketUI.SetStatus(Loc.T("unknown_prefab", rec.Prefab), false);
                    // An unresolvable record is skipped; the remaining records in the package are
                    // still given.
                    continue;
                }
                dropped |= Give(p, item);
            }

            if (dropped)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("inv_full_drop"));
            MarketUI.OnInventoryChanged();
        }

        private static bool GiveCoins(Player p, long amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Rpc.CoinsPrefab);
            // Without the coin prefab nothing is given and no drop is reported.
            if (prefab == null) return false;
            ItemDrop.ItemData proto = prefab.GetComponent<ItemDrop>().m_itemData;
            int maxStack = Math.Max(1, proto.m_shared.m_maxStackSize);
            bool dropped = false;
            while (amount > 0)
            {
                // Example: 2500 coins with max stack 999 are given as 999, 999 and 502.
                int stack = (int)Math.Min(amount, maxStack);
                ItemDrop.ItemData coins = proto.Clone();
                coins.m_dropPrefab = prefab;
                coins.m_stack = stack;
                dropped |= Give(p, coins);
                amount -= stack;
            }
            return dropped;
        }

        private static bool Give(Player p, ItemDrop.ItemData item)
        {
            // Split into pieces no larger than the item's max stack; whatever
            // doesn't fit in the inventory is dropped in front of the player.
            int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
            bool dropped = false;
            int left = item.m_stack;
            while (left > 0)
            {
                // Earlier pieces are clones; the last piece reuses the original object. Example:
                // stack 250 with max 100 gives clone 100, clone 100, then the original set to 50.
                ItemDrop.ItemData piece = left > maxStack ? item.Clone() : item;
                piece.m_stack = Math.Min(left, maxStack);
                left -= piece.m_stack;
                Inventory inv = p.GetInventory();
                // If the item either can't fit or fails to add, it is dropped rather than lost.
                if (!inv.CanAddItem(piece, -1) || !inv.AddItem(piece))
                {
                    // Drops land 0.7 units in front of the player and 1 unit up.
                    Vector3 pos = p.transform.position + p.transform.forward * 0.7f + Vector3.up;
                    ItemDrop.DropItem(piece, piece.m_stack, pos, Quaternion.identity);
                    dropped = true;
                }
            }
            return dropped;
        }
    }
}
