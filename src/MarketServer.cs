/*
 * Runs a server-side marketplace in which players list item stacks at a per-unit price, buy from
 * other players out of a coin balance, and collect returned or bought items from a per-player mail
 * pile. Every RPC handler first checks that it runs on the server and calls EnsureLoaded to read
 * the per-world save once. It then resolves the sender to a player id before touching the shared
 * Listings and Accounts collections. Changes are persisted through Save, and most money and item
 * events go to the audit log. The sender gets a Result key plus a fresh SendData snapshot, and
 * BroadcastChanged announces listing changes to everyone. Tick returns expired listings to their
 * sellers, and Unload saves and clears state so the next world loads afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
#pragma warning disable CS0618

namespace Marketplace
{
    internal static class MarketServer
    {
        /// <summary>
        /// Guards the one-time load and also gates Save and Tick, so nothing is written or expired
        /// before the per-world file has been read.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Persisted in the save so listing ids keep rising across restarts; RPC_Create
        /// post-increments it, so the first listing of a new world gets id 1.
        /// </summary>
        private static long _nextId = 1;
        /// <summary>
        /// Both paths stay null until EnsureLoaded sets them, and Save and Audit return early while
        /// they are empty.
        /// </summary>
        private static string _path;
        private static string _logPath;

        /// <summary>
        /// Kept in insertion order; Find and CountListings scan it linearly.
        /// </summary>
        private static readonly List<Listing> Listings = new List<Listing>();
        /// <summary>
        /// Keyed by player id; each account holds a coin balance, the mail pile of items waiting
        /// for delivery, and a history list.
        /// </summary>
        private static readonly Dictionary<long, Account> Accounts = new Dictionary<long, Account>();

        /// <summary>
        /// Written first in every save; the loader reads history lists only when this is 2 or
        /// higher, so version 1 files still load, just without history.
        /// </summary>
        private const int SaveVersion = 2; // 2 = account history added
        /// <summary>
        /// Only RPC_Deposit checks this cap; coins deposited through RPC_Buy are not compared
        /// against it.
        /// </summary>
        private const int MaxDeposit = 10000000;

        /// <summary>
        /// False when no network instance exists, so every handler and EnsureLoaded do nothing
        /// there.
        /// </summary>
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---------- persistence ----------

        public static void EnsureLoaded()
        {
            if (_loaded || !IsServer) return;
            // Set before reading, so a failed load is not retried; because it stays true, the next
            // Save writes the empty state over the unreadable file, which is why the catch keeps a
            // copy first.
            _loaded = true;
            Listings.Clear();
            Accounts.Clear();
            _nextId = 1;

            string world = ZNet.instance.GetWorldName();
            // Characters that are invalid in file names become underscores, so a world name
            // containing '/' still maps to one file in the Marketplace folder.
            if (string.IsNullOrEmpty(world)) world = "world";
            foreach (char c in Path.GetInvalidFileNameChars())
                world = world.Replace(c, '_');

            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Marketplace");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, world + ".dat");
            _logPath = Path.Combine(dir, world + ".log");

            // With no save file the marketplace starts empty, with _nextId at 1.
            if (!File.Exists(_path))
            {
                Plugin.Log.LogInfo("New marketplace for world " + world);
                return;
            }
            try
            {
                // The read order must match Save exactly: version, next id, listing count and
                // listings, account count, then per account its id, name, balance, items and
                // (version 2 and up) history.
                ZPackage pkg = new ZPackage(File.ReadAllBytes(_path));
                int ver = pkg.ReadInt();
                _nextId = pkg.ReadLong();
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) Listings.Add(Listing.Read(pkg));
                int m = pkg.ReadInt();
                for (int i = 0; i < m; i++)
                {
                    long pid = pkg.ReadLong();
                    Account a = new Account();
                    a.Name = pkg.ReadString();
                    a.Balance = pkg.ReadLong();
                    int k = pkg.ReadInt();
                    for (int j = 0; j < k; j++) a.Items.Add(ItemRecord.Read(pkg));
                    if (ver >= 2)
                    {
                        int h = pkg.ReadInt();
                        for (int j = 0; j < h; j++) a.History.Add(HistoryEntry.Read(pkg));
                    }
                    // If the file holds the same player id twice, the later entry replaces the
                    // earlier one.
                    Accounts[pid] = a;
                }
                Plugin.Log.LogInfo("Marketplace loaded: " + Listings.Count + " listings, " + Accounts.Count + " accounts.");
            }
            catch (Exception e)
            {
                // Keep a copy of the unreadable file instead of discarding it, and start empty, not from part of it.
                Listings.Clear();
                Accounts.Clear();
                // The local-time stamp keeps earlier broken copies from being overwritten, except
                // by a second failure within the same second.
                string broken = _path + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Plugin.Log.LogError("Could not load " + _path + " — copy saved as " + broken + ". " + e);
                // A failed copy is ignored; loading still finishes with empty state.
                try { File.Copy(_path, broken, true); } catch { }
            }
        }

        /// <summary>
        /// Rewrites the whole marketplace on every call, so each handler pays one full file write
        /// per change.
        /// </summary>
        private static void Save()
        {
            // Refuse until we have loaded the real file — otherwise a save on an
            // unloaded state would be written over the server's actual marketplace.
            if (!_loaded || string.IsNullOrEmpty(_path)) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(SaveVersion);
                pkg.Write(_nextId);
                pkg.Write(Listings.Count);
                foreach (Listing l in Listings) l.Write(pkg);
                // The account count has to precede the entries, so empty accounts are counted out
                // first; they are skipped and therefore vanish on the next load.
                int n = 0;
                foreach (var kv in Accounts) if (!kv.Value.IsEmpty) n++;
                pkg.Write(n);
                foreach (var kv in Accounts)
                {
                    Account a = kv.Value;
                    if (a.IsEmpty) continue;
                    pkg.Write(kv.Key);
                    // A null name is written as an empty string so the loader's ReadString always
                    // has a value to read.
                    pkg.Write(a.Name ?? "");
                    pkg.Write(a.Balance);
                    pkg.Write(a.Items.Count);
                    foreach (ItemRecord r in a.Items) r.Write(pkg);
                    pkg.Write(a.History.Count);
                    foreach (HistoryEntry h in a.History) h.Write(pkg);
                }
                // Write to a temp file and swap, so a crash mid-write can't corrupt
                // the save, and keep the previous copy as .bak.
                string tmp = _path + ".tmp";
                File.WriteAllBytes(tmp, pkg.GetArray());
                // The .bak file holds the save as it was before this write replaces it.
                if (File.Exists(_path)) File.Copy(_path, _path + ".bak", true);
                File.Copy(tmp, _path, true);
                // If anything above throws, the .tmp file stays behind and is simply overwritten
                // by the next save.
                File.Delete(tmp);
            }
            catch (Exception e)
            {
                // In-memory state keeps the change after a failed write, and the next successful
                // Save includes it.
                Plugin.Log.LogError("Marketplace save error: " + e);
            }
        }

        // Plain-text audit log, one line per money/item event (listings, sales, deposits,
        // withdrawals, cancellations, expiries).
        private static void Audit(string who, long pid, string what)
        {
            // Events that arrive before EnsureLoaded has set the path are dropped rather than
            // logged.
            if (string.IsNullOrEmpty(_logPath)) return;
            try
            {
                // Each line is a UTC timestamp with a Z suffix, the player name, the id in
                // parentheses and the event text, separated by pipes; write errors are swallowed
                // so logging never aborts a trade.
                File.AppendAllText(_logPath,
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z | " + who + " (" + pid + ") | " + what + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Clearing _loaded lets EnsureLoaded read a different world's file next time; _path keeps
        /// its old value, but Save refuses to run until the next load anyway.
        /// </summary>
        public static void Unload()
        {
            if (_loaded) Save();
            _loaded = false;
            Listings.Clear();
            Accounts.Clear();
        }

        // ---------- helpers ----------

        private static Account Acc(long pid, string name)
        {
            // Accounts are created on demand, and an account that is created but stays empty is
            // not saved.
            if (!Accounts.TryGetValue(pid, out Account a))
            {
                a = new Account();
                Accounts[pid] = a;
            }
            // An empty name leaves the stored name unchanged.
            if (!string.IsNullOrEmpty(name)) a.Name = name; // keep name fresh for peer lookup
            return a;
        }

        // Trusted identity: for the local (host) player use the session id, else resolve from ZDO/peer.
        private static bool Resolve(long sender, out long pid, out string name)
        {
            pid = 0; name = "";
            // RPCs the host sends to itself carry its own session id and have no peer entry, so
            // the local player supplies the identity.
            if (sender == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                pid = Player.m_localPlayer.GetPlayerID();
                name = Player.m_localPlayer.GetPlayerName();
                return pid != 0;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The player id stored on the character's ZDO is preferred, and the peer's own id is
            // the fallback when the ZDO is missing or holds 0.
            if (zdo != null) pid = zdo.GetLong(ZDOVars.s_playerID, 0L);
            if (pid == 0) pid = peer.m_playerID;
            name = peer.m_playerName ?? "";
            // A result of 0 counts as unresolved, and callers reject the request.
            return pid != 0;
        }

        /// <summary>
        /// Reverse of Resolve: returns the routing id of an online player, found by the same
        /// ZDO-then-peer rule so ids match, or 0 when the player is not connected.
        /// </summary>
        private static long FindPeerOf(long pid)
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == pid) return ZDOMan.GetSessionID();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                long id = 0;
                ZDO zdo = ZDOMan.instance.GetZDO(p.m_characterID);
                if (zdo != null) id = zdo.GetLong(ZDOVars.s_playerID, 0L);
                if (id == 0) id = p.m_playerID;
                if (id == pid) return p.m_uid;
            }
            return 0;
        }

        /// <summary>
        /// Sends a success flag, a message key and its arguments as strings, with null arguments
        /// becoming empty strings, to one target.
        /// </summary>
        private static void Result(long target, bool ok, string key, params object[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(key);
            pkg.Write(args.Length);
            foreach (object a in args) pkg.Write(a == null ? "" : a.ToString());
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc.Result, pkg);
        }

        private static void BroadcastChanged()
        {
            // Carries no data; each client receiving it has to request a snapshot itself.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc.Changed);
        }

        /// <summary>
        /// Deliver packet layout is coins, item count (0 or 1), then the item; used where nothing
        /// was recorded in an account.
        /// </summary>
        private static void SendBack(long target, long coins, ItemRecord item)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(coins);
            pkg.Write(item != null ? 1 : 0);
            if (item != null) item.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc.Deliver, pkg);
        }

        /// <summary>
        /// Sends the whole mail pile in one Deliver packet and empties it; nothing is sent when
        /// there is no account or the pile is empty.
        /// </summary>
        private static void DeliverItems(long pid, long target)
        {
            if (!Accounts.TryGetValue(pid, out Account a) || a.Items.Count == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(0L);            // no coins
            pkg.Write(a.Items.Count);
            foreach (ItemRecord r in a.Items) r.Write(pkg);
            a.Items.Clear();
            Save(); // persist the items are gone from the mail pile
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc.Deliver, pkg);
        }

        private static bool IsBlocked(string prefab)
        {
            // Coins can never be listed, since they are the currency held as balance.
            if (prefab == Rpc.CoinsPrefab) return true;
            string b = Plugin.BlockedItems.Value;
            if (string.IsNullOrEmpty(b)) return false;
            // The config value is a comma list, trimmed and compared case-insensitively, so "Wood,
            // stone" blocks the prefab "Stone".
            foreach (string s in b.Split(','))
                if (string.Equals(s.Trim(), prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Each listing counts once, whatever its stack size.
        /// </summary>
        private static int CountListings(long pid)
        {
            int n = 0;
            foreach (Listing l in Listings) if (l.SellerId == pid) n++;
            return n;
        }

        private static Listing Find(long id)
        {
            foreach (Listing l in Listings) if (l.Id == id) return l;
            return null;
        }

        /// <summary>
        /// Uses the item's shared display name when ObjectDB knows the prefab, else the prefab
        /// name; for example prefab Wood with stack 5 and no ObjectDB gives "Wood x5".
        /// </summary>
        private static string Label(ItemRecord r)
        {
            string name = r.Prefab;
            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(r.Prefab);
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null)
                    name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            }
            return name + " x" + r.Stack;
        }

        // ---------- RPC handlers (server only) ----------

        public static void RPC_RequestData(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            // An unresolved sender gets no reply at all.
            if (!Resolve(sender, out long pid, out string name)) return;
            SendData(sender, pid);
        }

        /// <summary>
        /// Snapshot layout: the player's id, four config values, the server's current UTC ticks,
        /// every listing, then only the target's balance, mail items and history, sent as zeros
        /// when the player has no account.
        /// </summary>
        private static void SendData(long target, long pid)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(pid);
            pkg.Write(Plugin.FeePercent.Value);
            pkg.Write(Plugin.MaxListingsPerPlayer.Value);
            pkg.Write(Plugin.ExpireHours.Value);
            pkg.Write(Plugin.MaxPricePerUnit.Value);
            pkg.Write(DateTime.UtcNow.Ticks);
            pkg.Write(Listings.Count);
            foreach (Listing l in Listings) l.Write(pkg);
            Accounts.TryGetValue(pid, out Account a);
            pkg.Write(a != null ? a.Balance : 0L);
            pkg.Write(a != null ? a.Items.Count : 0);
            if (a != null) foreach (ItemRecord r in a.Items) r.Write(pkg);
            pkg.Write(a != null ? a.History.Count : 0);
            if (a != null) foreach (HistoryEntry h in a.History) h.Write(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc.Data, pkg);
        }

        public static void RPC_Create(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();

            ItemRecord rec;
            int price;
            try
            {
                // A packet that fails to parse leaves no item record, so there is nothing to hand
                // back.
                rec = ItemRecord.Read(pkg);
                price = pkg.ReadInt();
            }
            catch (Exception e)
            {
                // Nothing was written yet, so nothing can be lost — just reject cleanly.
                Plugin.Log.LogWarning("Corrupted listing packet from " + sender + ": " + e.Message);
                return;
            }

            if (!Resolve(sender, out long pid, out string name))
            {
                // Without a resolved player there is no account to hold the item, so it goes
                // straight back in a Deliver packet.
                SendBack(sender, 0, rec);
                Result(sender, false, "s_unresolved_item");
                return;
            }

            string error = null;
            // Checks run in order and the first failure wins; the total check uses long math, so
            // price 1000000 with stack 3000 gives 3000000000, which exceeds int.MaxValue and is
            // rejected instead of overflowing.
            if (rec.Stack < 1) error = "@s_bad_amount";
            else if (!ItemRecord.PrefabExists(rec.Prefab)) error = "@s_unknown_item";
            else if (IsBlocked(rec.Prefab)) error = "@s_blocked";
            else if (price < 1 || price > Plugin.MaxPricePerUnit.Value) error = "@s_bad_price|" + Plugin.MaxPricePerUnit.Value;
            else if ((long)price * rec.Stack > int.MaxValue) error = "@s_total_high";
            else if (CountListings(pid) >= Plugin.MaxListingsPerPlayer.Value) error = "@s_limit|" + Plugin.MaxListingsPerPlayer.Value;

            if (error != null)
            {
                // Send the item back through the mail account — never lose it.
                Acc(pid, name).Items.Add(rec);
                DeliverItems(pid, sender);
                Result(sender, false, "s_create_failed", error);
                SendData(sender, pid);
                return;
            }

            Listing l = new Listing();
            l.Id = _nextId++;
            l.SellerId = pid;
            l.SellerName = name;
            l.Price = price;
            // UTC creation time is what Tick compares against the expiry cutoff.
            l.CreatedTicks = DateTime.UtcNow.Ticks;
            l.Item = rec;
            Listings.Add(l);
            // Saved before the audit line and the replies, so the listing is on disk before anyone
            // is told about it.
            Save();
            Audit(name, pid, "LIST #" + l.Id + " " + rec.Prefab + " x" + rec.Stack + " @ " + price);
            Result(sender, true, "s_listed", Label(rec), price);
            SendData(sender, pid);
            BroadcastChanged();
        }

        public static void RPC_Buy(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            EnsureLoaded();

            long id;
            int amount, expectedPrice, depositCoins;
            try
            {
                id = pkg.ReadLong();
                amount = pkg.ReadInt();
                expectedPrice = pkg.ReadInt();
                depositCoins = pkg.ReadInt();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Corrupted buy packet from " + sender + ": " + e.Message);
                return;
            }
            if (depositCoins < 0) depositCoins = 0; // a negative value must never become a withdrawal

            if (!Resolve(sender, out long pid, out string name))
            {
                // Not authenticated: nothing has been credited, so give the coins straight back.
                if (depositCoins > 0) SendBack(sender, depositCoins, null);
                Result(sender, false, "s_unresolved_coins");
                return;
            }

            Account acc = Acc(pid, name);

            // Step 1: deposit
            if (depositCoins > 0)
            {
                // The deposit is credited before any validation, so a failed purchase leaves the
                // coins in the balance.
                acc.Balance += depositCoins;
                HistoryEntry he = new HistoryEntry();
                he.Kind = HistoryKind.Deposit;
                he.Amount = depositCoins;
                acc.AddHistory(he);
                Audit(name, pid, "DEPOSIT " + depositCoins + " (for purchase) | balance " + acc.Balance);
            }

            // Step 2: validate the purchase
            Listing l = Find(id);
            string error = null;
            if (l == null) error = "@s_gone";
            else if (l.SellerId == pid) error = "@s_own";
            else if (amount < 1 || amount > l.Item.Stack) error = "@s_amount_changed";
            else if (l.Price != expectedPrice) error = "@s_price_changed";
            else if (acc.Balance < (long)l.Price * amount) error = "@s_no_funds|" + ((long)l.Price * amount) + "|" + acc.Balance;

            if (error != null)
            {
                Save(); // deposit persists even if you cancel
                if (depositCoins > 0) Result(sender, false, "s_buy_failed_deposit", error);
                else Result(sender, false, "s_raw", error);
                SendData(sender, pid);
                return;
            }

            // Total uses long math; for example price 50 times amount 5 gives 250.
            long total = (long)l.Price * amount;
            ItemRecord bought = l.Item.Clone(amount);
            l.Item.Stack -= amount;
            // A partial buy leaves the remainder listed under the same id and price; the listing
            // is removed only once its stack reaches zero.
            if (l.Item.Stack <= 0) Listings.Remove(l);

            // The fee is rounded down: a total of 250 at FeePercent 5 gives 12.5, so the fee is 12
            // and the seller receives 238; the fee is credited to nobody.
            long fee = (long)Math.Floor(total * (Plugin.FeePercent.Value / 100.0));
            acc.Balance -= total;
            // The bought item passes through the buyer's mail pile, which is saved, before
            // DeliverItems sends it.
            acc.Items.Add(bought);
            HistoryEntry hp = new HistoryEntry();
            hp.Kind = HistoryKind.Purchase;
            hp.Amount = -total;
            hp.Prefab = bought.Prefab;
            hp.Stack = amount;
            hp.Other = l.SellerName;
            acc.AddHistory(hp);

            // Creates the seller's account if needed, so offline sellers are still credited.
            Account seller = Acc(l.SellerId, l.SellerName);
            seller.Balance += total - fee;           // fee is the gold (coin) sink
            HistoryEntry hs = new HistoryEntry();
            hs.Kind = HistoryKind.Sale;
            hs.Amount = total - fee;
            hs.Fee = fee;
            hs.Prefab = bought.Prefab;
            hs.Stack = amount;
            hs.Other = name;
            seller.AddHistory(hs);

            Save();
            Audit(name, pid, "BUY #" + l.Id + " " + bought.Prefab + " x" + amount + " from " + l.SellerName + " (" + l.SellerId + ") for " + total + " fee " + fee + " | buyer balance " + acc.Balance + " | seller balance " + seller.Balance);

            DeliverItems(pid, sender);
            Result(sender, true, "s_bought", Label(bought), total);
            SendData(sender, pid);

            // Online sellers get a sale notice, and also a fresh snapshot when they are a
            // different peer from the buyer.
            long sellerPeer = FindPeerOf(l.SellerId);
            if (sellerPeer != 0)
            {
                Result(sellerPeer, true, "s_sold", name, Label(bought), total - fee);
                if (sellerPeer != sender) SendData(sellerPeer, l.SellerId);
            }
            BroadcastChanged();
        }

        /// <summary>
        /// Only the listing's seller can cancel, and the whole remaining stack goes back through
        /// the mail pile.
        /// </summary>
        public static void RPC_Cancel(long sender, long id)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out long pid, out string name)) return;

            Listing l = Find(id);
            // A missing listing and someone else's listing get the same reply.
            if (l == null || l.SellerId != pid)
            {
                Result(sender, false, "s_not_found");
                SendData(sender, pid);
                return;
            }
            Listings.Remove(l);
            Acc(pid, name).Items.Add(l.Item);
            Save();
            Audit(name, pid, "CANCEL #" + l.Id + " " + l.Item.Prefab + " x" + l.Item.Stack);
            DeliverItems(pid, sender);
            Result(sender, true, "s_cancelled", Label(l.Item));
            SendData(sender, pid);
            BroadcastChanged();
        }

        public static void RPC_Claim(long sender)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (!Resolve(sender, out long pid, out string name)) return;
            if (!Accounts.TryGetValue(pid, out Account a) || a.Items.Count == 0)
            {
                // An empty mail pile is still a valid answer, so resend the data.
                Result(sender, false, "s_mail_empty");
                SendData(sender, pid);
                return;
            }
            DeliverItems(pid, sender);
            Result(sender, true, "s_claimed");
            SendData(sender, pid);
        }

        /// <summary>
        /// Zero or negative amounts are dropped silently, with no refund and no reply.
        /// </summary>
        public static void RPC_Deposit(long sender, int amount)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (amount <= 0) return;
            if (!Resolve(sender, out long pid, out string name))
            {
                SendBack(sender, amount, null); // coins were taken client-side; return them
                Result(sender, false, "s_unresolved_coins");
                return;
            }
            // Amounts over the cap go back in full, with nothing credited.
            if (amount > MaxDeposit)
            {
                SendBack(sender, amount, null);
                Result(sender, false, "s_bad_amount");
                return;
            }
            Account a = Acc(pid, name);
            a.Balance += amount;
            HistoryEntry h = new HistoryEntry();
            h.Kind = HistoryKind.Deposit;
            h.Amount = amount;
            a.AddHistory(h);
            Save();
            Audit(name, pid, "DEPOSIT " + amount + " | balance " + a.Balance);
            Result(sender, true, "s_deposited", amount, a.Balance);
            SendData(sender, pid);
        }

        public static void RPC_Withdraw(long sender, int amount)
        {
            if (!IsServer) return;
            EnsureLoaded();
            if (amount <= 0) return;
            if (!Resolve(sender, out long pid, out string name)) return;
            Account a = Acc(pid, name);
            // A balance equal to the amount is enough to withdraw it.
            if (a.Balance < amount)
            {
                Result(sender, false, "s_withdraw_too_much", a.Balance);
                SendData(sender, pid);
                return;
            }
            a.Balance -= amount;
            HistoryEntry h = new HistoryEntry();
            h.Kind = HistoryKind.Withdraw;
            h.Amount = -amount;
            a.AddHistory(h);
            Save();
            Audit(name, pid, "WITHDRAW " + amount + " | balance " + a.Balance);
            // Coins are sent only after the reduced balance has been saved.
            SendBack(sender, amount, null);
            Result(sender, true, "s_withdrawn", amount, a.Balance);
            SendData(sender, pid);
        }

        // ---------- expiry ----------

        public static void Tick()
        {
            // Does nothing before a load, which means always on clients, and expiry is switched
            // off when ExpireHours is 0 or less.
            if (!_loaded || Plugin.ExpireHours.Value <= 0) return;
            // With ExpireHours 48, any listing created 48 hours or more before now is expired.
            long cutoff = DateTime.UtcNow.Ticks - TimeSpan.FromHours(Plugin.ExpireHours.Value).Ticks;
            bool changed = false;
            // The loop runs backwards so that RemoveAt does not shift unvisited listings into
            // already-checked positions.
            for (int i = Listings.Count - 1; i >= 0; i--)
            {
                Listing l = Listings[i];
                if (l.CreatedTicks <= cutoff)
                {
                    // Expired items stay in the seller's mail pile even when the seller is online;
                    // an online seller gets only a notice and has to claim the items.
                    Acc(l.SellerId, l.SellerName).Items.Add(l.Item);
                    Listings.RemoveAt(i);
                    changed = true;
                    Audit(l.SellerName, l.SellerId, "EXPIRE #" + l.Id + " " + l.Item.Prefab + " x" + l.Item.Stack);
                    long peer = FindPeerOf(l.SellerId);
                    if (peer != 0) Result(peer, false, "s_expired", Label(l.Item));
                    // offline sellers keep the item in their mail pile
                }
            }
            // One save and one broadcast per tick, however many listings expired.
            if (changed)
            {
                Save();
                BroadcastChanged();
            }
        }
    }
}
