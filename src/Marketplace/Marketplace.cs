/*
 * Defines the records the marketplace passes between clients and the server (item stacks,
 * listings, history entries and per-player accounts), each with a Write/Read pair that serializes
 * it field by field into a ZPackage in a fixed order. ItemRecord moves items in and out of the
 * game: FromItem captures an inventory item as a detached record, and ToItemData rebuilds a live
 * item from the prefab registered in ObjectDB. Rpc holds the message names and binds them to the
 * MarketServer and MarketClient handlers. Loc looks up UI and message text by key in an English or
 * Polish table, falling back to English and then to the key itself. ListingView and HistoryView
 * pair a record with an ItemData and a display name for the UI.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Marketplace
{
    // --- a single item stack ------------------------------------------------

    public class ItemRecord
    {
        /// <summary>
        /// Write puts this first and Read consumes and discards it, so every other field must keep
        /// the same position in both methods.
        /// </summary>
        private const int Version = 1;

        /// <summary>
        /// Prefab is the name looked up in ObjectDB. It is empty when FromItem saw no drop prefab,
        /// and then PrefabExists returns false and ToItemData returns null.
        /// </summary>
        public string Prefab    = "";
        public int    Stack     = 1;
        public int    Quality   = 1;
        public int    Variant;
        public float  Durability;
        public long   CrafterID;
        public string CrafterName = "";
        public int    WorldLevel;
        /// <summary>
        /// Clone, FromItem and ToItemData each copy this dictionary instead of sharing it, so
        /// editing one record's data never changes another record or a game item.
        /// </summary>
        public Dictionary<string, string> CustomData = new Dictionary<string, string>();

        /// <summary>
        /// The order of these calls is the wire format, and Read must mirror it exactly because
        /// nothing in the package marks where one field ends. A null CrafterName or a null custom
        /// value goes out as an empty string, so it comes back from Read as "" rather than null.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Version);
            pkg.Write(Prefab);
            pkg.Write(Stack);
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(Durability);
            pkg.Write(CrafterID);
            pkg.Write(CrafterName ?? "");
            pkg.Write(WorldLevel);
            // The count goes out before the pairs so that Read knows how many key/value strings to
            // consume.
            pkg.Write(CustomData.Count);
            foreach (KeyValuePair<string, string> kv in CustomData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }

        /// <summary>
        /// Reads fields in exactly the order Write produces them. The version int is read only to
        /// step past it.
        /// </summary>
        public static ItemRecord Read(ZPackage pkg)
        {
            ItemRecord r = new ItemRecord();
            pkg.ReadInt(); // version, reserved for later changes
            r.Prefab    = pkg.ReadString();
            r.Stack     = pkg.ReadInt();
            r.Quality   = pkg.ReadInt();
            r.Variant   = pkg.ReadInt();
            r.Durability = pkg.ReadSingle();
            r.CrafterID = pkg.ReadLong();
            r.CrafterName = pkg.ReadString();
            r.WorldLevel = pkg.ReadInt();
            // A count of zero or less skips the loop and leaves CustomData as the empty dictionary
            // from the constructor.
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string k = pkg.ReadString();
                // Assigning through the indexer means a key that appears twice keeps its last
                // value instead of throwing, as Add would.
                r.CustomData[k] = pkg.ReadString();
            }
            return r;
        }

        /// <summary>
        /// MemberwiseClone copies every field shallowly. Strings are immutable, so sharing them is
        /// harmless, but CustomData gets its own copy so the two records stay independent. Only the
        /// stack size differs: cloning a record of 20 with Clone(5) gives an otherwise identical
        /// record of 5.
        /// </summary>
        public ItemRecord Clone(int stack)
        {
            ItemRecord r = (ItemRecord)this.MemberwiseClone();
            r.CustomData = new Dictionary<string, string>(CustomData);
            r.Stack = stack;
            return r;
        }

        /// <summary>
        /// The amount is passed separately from item.m_stack, so a record can describe part of a
        /// stack. For example, an item holding 30 can be captured with amount 10. The source item
        /// itself is not modified.
        /// </summary>
        public static ItemRecord FromItem(ItemDrop.ItemData item, int amount)
        {
            ItemRecord r = new ItemRecord();
            // With no drop prefab the record gets an empty Prefab, which PrefabExists and
            // ToItemData both treat as unknown.
            r.Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            r.Stack = amount;
            r.Quality = item.m_quality;
            r.Variant = item.m_variant;
            r.Durability = item.m_durability;
            r.CrafterID = item.m_crafterID;
            r.CrafterName = item.m_crafterName ?? "";
            r.WorldLevel = item.m_worldLevel;
            // When the item has no custom data, the record keeps its empty default dictionary
            // instead of null, so Write can always read its Count.
            if (item.m_customData != null)
            {
                r.CustomData = new Dictionary<string, string>(item.m_customData);
            }
            return r;
        }

        /// <summary>
        /// Checks the same three conditions ToItemData needs: ObjectDB is loaded, the name is
        /// non-empty, and the prefab carries an ItemDrop. A true result therefore means ToItemData
        /// will not return null for lack of a prefab.
        /// </summary>
        public static bool PrefabExists(string prefab)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            return go != null && go.GetComponent<ItemDrop>() != null;
        }

        // rebuilds an ItemData from the prefab, then applies the stored values.
        public ItemDrop.ItemData ToItemData()
        {
            // Any missing step returns null instead of throwing: ObjectDB not yet loaded, a name
            // ObjectDB does not know, or a prefab without an ItemDrop. Callers must handle a null
            // item.
            if (ObjectDB.instance == null)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Prefab);
            if (prefab == null)
            {
                return null;
            }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return null;
            }

            // Cloning the prefab's template supplies every property the record does not store. The
            // stored per-instance values then overwrite the clone, and the prefab's own m_itemData
            // is left untouched.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            // Setting the drop prefab lets FromItem turn this item back into a record with the
            // same Prefab name, since FromItem reads m_dropPrefab.name.
            data.m_dropPrefab = prefab;
            data.m_stack = Stack;
            data.m_quality = Quality;
            data.m_variant = Variant;
            data.m_durability = Durability;
            data.m_crafterID = CrafterID;
            data.m_crafterName = CrafterName;
            data.m_worldLevel = WorldLevel;
            // The item gets its own dictionary, so later changes to the item do not leak back into
            // the record.
            data.m_customData = new Dictionary<string, string>(CustomData);
            // Forced to false so a rebuilt item always starts unequipped, whatever the template
            // carries.
            data.m_equipped = false;
            return data;
        }
    }

    // --- listings and mailbox ------------------------------------------------

    public class Listing
    {
        public long   Id;
        public long   SellerId;
        public string SellerName = "";
        /// <summary>
        /// The unit price is an int, while Account.Balance and the HistoryEntry amounts are longs.
        /// </summary>
        public int    Price; // per item
        public long   CreatedTicks;
        public ItemRecord Item;

        /// <summary>
        /// The listing header is written first and the nested item last, which matches Read. Item
        /// must be non-null here because Item.Write is called on it directly.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Id);
            pkg.Write(SellerId);
            pkg.Write(SellerName ?? "");
            pkg.Write(Price);
            pkg.Write(CreatedTicks);
            Item.Write(pkg);
        }

        public static Listing Read(ZPackage pkg)
        {
            Listing l = new Listing();
            l.Id = pkg.ReadLong();
            l.SellerId = pkg.ReadLong();
            l.SellerName = pkg.ReadString();
            l.Price = pkg.ReadInt();
            l.CreatedTicks = pkg.ReadLong();
            // The nested record starts with its own version int, so the item portion reads the
            // same as a standalone ItemRecord.
            l.Item = ItemRecord.Read(pkg);
            return l;
        }
    }

    public class HistoryEntry
    {
        /// <summary>
        /// Write stores the kind as its integer value and Read casts it back, so renumbering or
        /// reordering HistoryKind members would change the meaning of entries that are already
        /// serialized.
        /// </summary>
        public HistoryKind Kind;
        /// <summary>
        /// Account.AddHistory overwrites this with the current UTC time, so any value a caller sets
        /// before adding the entry is lost.
        /// </summary>
        public long   Ticks;
        public long   Amount;    // coins received / paid
        public long   Fee;
        public string Prefab = ""; // for items
        public int    Stack;     // for items
        public string Other = ""; // who else took part

        /// <summary>
        /// Same rule as the other records: Read must follow this exact order. A null Prefab or
        /// Other goes out as an empty string.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write((int)Kind);
            pkg.Write(Ticks);
            pkg.Write(Amount);
            pkg.Write(Fee);
            pkg.Write(Prefab ?? "");
            pkg.Write(Stack);
            pkg.Write(Other ?? "");
        }

        public static HistoryEntry Read(ZPackage pkg)
        {
            HistoryEntry h = new HistoryEntry();
            h.Kind = (HistoryKind)pkg.ReadInt();
            h.Ticks = pkg.ReadLong();
            h.Amount = pkg.ReadLong();
            h.Fee = pkg.ReadLong();
            h.Prefab = pkg.ReadString();
            h.Stack = pkg.ReadInt();
            h.Other = pkg.ReadString();
            return h;
        }
    }

    // --- per player state ----------------------------------------------------

    public class Account
    {
        /// <summary>
        /// Cap on stored history. AddHistory trims the oldest entries beyond it.
        /// </summary>
        public const int MaxHistory = 50;

        public string Name = "";
        public long   Balance;           // coins stored on the server
        /// <summary>
        /// Mailbox items are whole records, each keeping its own stack size.
        /// </summary>
        public List<ItemRecord> Items = new List<ItemRecord>();   // mailbox
        public List<HistoryEntry> History = new List<HistoryEntry>();

        /// <summary>
        /// True only when there is no positive balance, no mailbox item and no history. A balance
        /// of zero or below counts as empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return Balance <= 0 && Items.Count == 0 && History.Count == 0; }
        }

        /// <summary>
        /// Stamps the entry with the current UTC time and puts it at index 0, so History is ordered
        /// newest first. With 50 entries already stored, the insert makes 51 and RemoveRange(50, 1)
        /// drops the oldest. The entry object itself is stored, not a copy.
        /// </summary>
        public void AddHistory(HistoryEntry h)
        {
            h.Ticks = DateTime.UtcNow.Ticks;
            History.Insert(0, h);
            if (History.Count > MaxHistory)
            {
                History.RemoveRange(MaxHistory, History.Count - MaxHistory);
            }
        }
    }

    // --- network messages ----------------------------------------------------

    /// <summary>
    ///  Names of the messages exchanged between clients and the server,
    ///  and their registration.
    /// </summary>
    internal static class Rpc
    {
        /// <summary>
        /// Requests a client sends. Register binds each of these to a MarketServer handler.
        /// </summary>
        public const string RequestData = "Marketplace_RequestData";
        public const string Create      = "Marketplace_Create";
        public const string Buy         = "Marketplace_Buy";
        public const string Cancel      = "Marketplace_Cancel";
        public const string Claim       = "Marketplace_Claim";
        public const string Deposit     = "Marketplace_Deposit";
        public const string Withdraw    = "Marketplace_Withdraw";

        /// <summary>
        /// Replies and notices from the server. Register binds each of these to a MarketClient
        /// handler.
        /// </summary>
        public const string Data    = "Marketplace_Data";
        public const string Result  = "Marketplace_Result";
        public const string Deliver = "Marketplace_Deliver";
        public const string Changed = "Marketplace_Changed";

        /// <summary>The physical coins item, used for deposit/withdraw.</summary>
        public const string CoinsPrefab = "Coins";

        /// <summary>The localisation token the coins item uses.</summary>
        public const string CoinsName = "$item_coins";

        /// <summary>
        /// Registers the server and client handlers together on every instance. The type argument
        /// fixes the payload that senders must match: Cancel carries a long, Deposit and Withdraw
        /// an int, RequestData, Claim and Changed nothing, and the rest a ZPackage. If the routed
        /// RPC system does not exist yet, the method returns having registered nothing.
        /// </summary>
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            rpc.Register(RequestData, MarketServer.RPC_RequestData);
            rpc.Register<ZPackage>(Create, MarketServer.RPC_Create);
            rpc.Register<ZPackage>(Buy, MarketServer.RPC_Buy);
            rpc.Register<long>(Cancel, MarketServer.RPC_Cancel);
            rpc.Register(Claim, MarketServer.RPC_Claim);
            rpc.Register<int>(Deposit, MarketServer.RPC_Deposit);
            rpc.Register<int>(Withdraw, MarketServer.RPC_Withdraw);

            rpc.Register<ZPackage>(Data, MarketClient.RPC_Data);
            rpc.Register<ZPackage>(Result, MarketClient.RPC_Result);
            rpc.Register<ZPackage>(Deliver, MarketClient.RPC_Deliver);
            rpc.Register(Changed, MarketClient.RPC_Changed);
        }

        /// <summary>
        ///  Session id of the marketplace host.
        ///  On the server this is its own session id.
        /// </summary>
        public static long ServerId()
        {
            // Returns 0 when networking is not running, and also on a client that has no server
            // peer.
            if (ZNet.instance == null)
            {
                return 0;
            }
            if (ZNet.instance.IsServer())
            {
                // On the host the marketplace target is the host itself, so its own session id is
                // returned.
                return ZDOMan.GetSessionID();
            }
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer == null ? 0 : peer.m_uid;
        }
    }

    // --- localisation ---------------------------------------------------------

    internal static class Loc
    {
        /// <summary>
        /// The English table is the reference set. Loc.T uses it whenever a key is missing from the
        /// selected language. Entries with {0} or {1} are string.Format templates, and some also
        /// contain Unity rich-text color tags.
        /// </summary>
        static readonly Dictionary<string, string> En = new Dictionary<string, string>()
        {
            { "title", "MARKETPLACE" },
            { "tab_buy", "BUY" },
            { "tab_sell", "SELL" },
            { "tab_mine", "MY LISTINGS" },
            { "tab_mail", "MAILBOX" },
            { "tab_bank", "BANK" },
            { "hdr_inventory", "Inventory" },
            { "hdr_balance", "Balance" },
            { "connecting", "Connecting to the marketplace…" },
            { "search", "Search item or seller…" },
            { "sort_new", "Sort: newest" },
            { "sort_cheap", "Sort: cheapest" },
            { "sort_expensive", "Sort: most expensive" },
            { "sort_name", "Sort: name" },
            { "pick", "Select an entry from the list on the left." },
            { "loading", "Loading listings…" },
            { "no_match", "Nothing matches your search." },
            { "no_listings", "There are no listings yet.\nList something in the SELL tab!" },
            { "nothing_to_sell", "You have nothing that can be listed.\nEquipped items and coins are skipped." },
            { "no_own", "You have no active listings." },
            { "mail_empty_list", "Your mailbox is empty.\nItems from cancelled and expired listings end up here." },
            { "no_history", "No transactions yet." },
            { "your_listing", "Your listing" },
            { "expires_in", "expires in {0}" },
            { "trader_value", "Trader value: {0} / pc" },
            { "seller", "Seller: {0}" },
            { "price_each", "Price per piece: <color=#FFD27A>{0}</color> coins" },
            { "available", "Available: {0} pcs" },
            { "remaining", "Remaining: {0} pcs" },
            { "listed_ago", "Listed {0} ago" },
            { "expires_in_cap", "Expires in {0}" },
            { "no_expiry", "Does not expire" },
            { "in_inventory", "In inventory: {0} pcs" },
            { "my_listings_count", "Your listings: {0} / {1}" },
            { "expires_after", "Listing expires after {0} h" },
            { "never_expires", "Listings never expire" },
            { "qty", "Amount:" },
            { "price", "Price / pc:" },
            { "max", "Max" },
            { "missing_mod", "<color=#FF7766>This item comes from a mod you do not have installed.</color>" },
            { "quality", "lvl {0}" },
            { "mail_title", "Your mailbox" },
            {
                "mail_desc",
                "Items from cancelled and expired listings, and purchases that could not be delivered, wait here.\n\n" +
                "\"Collect all\" moves them to your inventory. Whatever does not fit is dropped next to you."
            },
            { "mail_items", "Items: {0}" },
            { "total_buy", "Total: {0} coins" },
            { "pay_split", "From balance {0}, from inventory {1}" },
            { "total_sell", "You will receive: {0} coins" },
            { "total_sell_fee", "Total {0}, fee {1}% – you receive {2}" },
            { "btn_own", "This is your listing" },
            { "btn_poor", "Not enough coins" },
            { "btn_buy", "Buy for {0}" },
            { "btn_need_price", "Enter a price" },
            { "btn_max_price", "Max {0} / pc" },
            { "btn_sell", "List for sale" },
            { "btn_cancel", "Cancel listing" },
            { "btn_collect", "Collect all" },
            { "btn_wait", "Waiting for server…" },
            { "bank_title", "Marketplace bank" },
            {
                "bank_desc",
                "Coins in your balance are stored on the server, not in your inventory — you cannot lose them on death. " +
                "Sale income lands here and purchases are paid from here first."
            },
            { "bank_balance", "Balance: <color=#FFD27A>{0}</color> coins" },
            { "bank_inventory", "In inventory: {0} coins" },
            { "bank_amount", "Coins:" },
            { "btn_deposit", "Deposit" },
            { "btn_withdraw", "Withdraw" },
            { "btn_deposit_all", "Deposit all" },
            { "btn_withdraw_all", "Withdraw all" },
            { "h_deposit", "Deposit" },
            { "h_withdraw", "Withdrawal" },
            { "h_sale", "Sale: {0}" },
            { "h_purchase", "Purchase: {0}" },
            { "h_to", "to {0}" },
            { "h_from", "from {0}" },
            { "h_fee", "fee {0}" },
            { "ago", "{0} ago" },
            { "span_d", "{0} d {1} h" },
            { "span_h", "{0} h {1} min" },
            { "span_m", "{0} min" },
            { "inv_full_drop", "Inventory full — some items were dropped next to you" },
            { "unknown_prefab", "Unknown item {0} — missing mod?" },
            { "hud_prefix", "Marketplace: {0}" },
            // client side
            { "c_no_player", "No character." },
            { "c_no_server", "Not connected to the marketplace server." },
            { "c_busy", "Wait for the server to respond." },
            { "c_item_gone", "This item is no longer in your inventory." },
            { "c_unequip", "Unequip this item first." },
            { "c_cannot_list", "This item cannot be listed." },
            { "c_bad_amount", "Invalid amount." },
            { "c_need_price", "Enter a price (at least 1 coin)." },
            { "c_max_price", "The maximum price is {0} coins per piece." },
            { "c_total_high", "The total price is too high." },
            { "c_remove_failed", "Could not take the item from your inventory." },
            { "c_own", "This is your listing." },
            { "c_poor", "Not enough coins ({0} needed)." },
            { "c_no_coins_inv", "You do not have that many coins in your inventory." },
            { "c_no_balance", "You do not have that many coins in your balance." },
            { "c_no_space", "Not enough inventory space for {0} coins (room for {1})." },
            // server side
            { "s_raw", "{0}" },
            { "s_unresolved_item", "The server could not identify your character — the item was returned." },
            { "s_unresolved_coins", "The server could not identify your character — your coins were returned." },
            { "s_bad_amount", "Invalid amount." },
            { "s_unknown_item", "The server does not know this item (mod missing on the server?)." },
            { "s_blocked", "This item cannot be listed on the marketplace." },
            { "s_bad_price", "The price must be between 1 and {0} coins." },
            { "s_total_high", "The total price is too high." },
            { "s_limit", "Listing limit reached ({0})." },
            { "s_create_failed", "{0} The item was returned to you." },
            { "s_listed", "Listed: {0} for {1} coins each." },
            { "s_gone", "This listing is no longer available." },
            { "s_own", "You cannot buy your own listing." },
            { "s_amount_changed", "The available amount has changed." },
            { "s_price_changed", "The listing price has changed." },
            { "s_no_funds", "Not enough coins: {0} needed, {1} in your balance." },
            { "s_buy_failed_deposit", "{0} The coins you paid stay in your marketplace balance." },
            { "s_bought", "Bought: {0} for {1} coins." },
            { "s_sold", "{0} bought {1} from you. +{2} coins added to your marketplace balance." },
            { "s_not_found", "Listing not found." },
            { "s_cancelled", "Listing cancelled: {0}." },
            { "s_mail_empty", "Your mailbox is empty." },
            { "s_claimed", "Mailbox contents collected." },
            {
                "s_expired",
                "Your listing expired: {0}. The item is waiting in your marketplace mailbox."
            },
            { "s_deposited", "Deposited {0} coins. Balance: {1}." },
            { "s_withdrawn", "Withdrew {0} coins. Balance: {1}." },
            { "s_withdraw_too_much", "You only have {0} coins in your balance." },
        };

        /// <summary>
        /// Polish table. It has no "s_raw" entry, so in Polish that key is served from the English
        /// table.
        /// </summary>
        static readonly Dictionary<string, string> Pl = new Dictionary<string, string>()
        {
            { "title", "TARGOWISKO" },
            { "tab_buy", "KUPUJ" },
            { "tab_sell", "SPRZEDAJ" },
            { "tab_mine", "MOJE OFERTY" },
            { "tab_mail", "SKRZYNKA" },
            { "tab_bank", "BANK" },
            { "hdr_inventory", "Ekwipunek" },
            { "hdr_balance", "Saldo" },
            { "connecting", "Łączenie z targowiskiem…" },
            { "search", "Szukaj przedmiotu lub sprzedawcy…" },
            { "sort_new", "Sortuj: najnowsze" },
            { "sort_cheap", "Sortuj: najtańsze" },
            { "sort_expensive", "Sortuj: najdroższe" },
            { "sort_name", "Sortuj: nazwa" },
            { "pick", "Wybierz pozycję z listy po lewej." },
            { "loading", "Wczytywanie ofert…" },
            { "no_match", "Nic nie pasuje do wyszukiwania." },
            { "no_listings", "Na targowisku nie ma jeszcze żadnych ofert.\nWystaw coś w zakładce SPRZEDAJ!" },
            { "nothing_to_sell", "Nie masz w ekwipunku nic, co można wystawić.\nZałożone przedmioty i monety są pomijane." },
            { "no_own", "Nie masz aktywnych ofert." },
            { "mail_empty_list", "Skrzynka jest pusta.\nTrafiają tu przedmioty z wycofanych i wygasłych ofert." },
            { "no_history", "Brak transakcji." },
            { "your_listing", "Twoja oferta" },
            { "expires_in", "wygasa za {0}" },
            { "trader_value", "Wartość u kupca: {0} / szt." },
            { "seller", "Sprzedawca: {0}" },
            { "price_each", "Cena za sztukę: <color=#FFD27A>{0}</color> monet" },
            { "available", "Dostępne: {0} szt." },
            { "remaining", "Pozostało: {0} szt." },
            { "listed_ago", "Wystawiono {0} temu" },
            { "expires_in_cap", "Wygasa za {0}" },
            { "no_expiry", "Bez terminu ważności" },
            { "in_inventory", "W ekwipunku: {0} szt." },
            { "my_listings_count", "Twoje oferty: {0} / {1}" },
            { "expires_after", "Oferta wygasa po {0} h" },
            { "never_expires", "Oferty nie wygasają" },
            { "qty", "Ilość:" },
            { "price", "Cena / szt.:" },
            { "max", "Max" },
            { "missing_mod", "<color=#FF7766>Ten przedmiot pochodzi z moda, którego nie masz zainstalowanego.</color>" },
            { "quality", "poz. {0}" },
            { "mail_title", "Twoja skrzynka" },
            {
                "mail_desc",
                "Czekają tu przedmioty z wycofanych i wygasłych ofert oraz zakupy, których nie dało się dostarczyć.\n\n" +
                "„Odbierz wszystko” przenosi je do ekwipunku. Czego nie zmieścisz, wyląduje na ziemi obok Ciebie."
            },
            { "mail_items", "Przedmioty: {0}" },
            { "total_buy", "Razem: {0} monet" },
            { "pay_split", "Z salda {0}, z ekwipunku {1}" },
            { "total_sell", "Za całość dostaniesz: {0} monet" },
            { "total_sell_fee", "Razem {0}, prowizja {1}% – dostaniesz {2}" },
            { "btn_own", "To Twoja oferta" },
            { "btn_poor", "Za mało monet" },
            { "btn_buy", "Kup za {0}" },
            { "btn_need_price", "Podaj cenę" },
            { "btn_max_price", "Maks. {0} / szt." },
            { "btn_sell", "Wystaw na sprzedaż" },
            { "btn_cancel", "Wycofaj ofertę" },
            { "btn_collect", "Odbierz wszystko" },
            { "btn_wait", "Czekam na serwer…" },
            { "bank_title", "Bank targowiska" },
            {
                "bank_desc",
                "Monety na saldzie są przechowywane na serwerze, nie w ekwipunku — nie stracisz ich po śmierci. " +
                "Tu trafia zarobek ze sprzedaży i stąd w pierwszej kolejności płacisz za zakupy."
            },
            { "bank_balance", "Saldo: <color=#FFD27A>{0}</color> monet" },
            { "bank_inventory", "W ekwipunku: {0} monet" },
            { "bank_amount", "Monety:" },
            { "btn_deposit", "Wpłać" },
            { "btn_withdraw", "Wypłać" },
            { "btn_deposit_all", "Wpłać wszystko" },
            { "btn_withdraw_all", "Wypłać wszystko" },
            { "h_deposit", "Wpłata" },
            { "h_withdraw", "Wypłata" },
            { "h_sale", "Sprzedaż: {0}" },
            { "h_purchase", "Zakup: {0}" },
            { "h_to", "dla {0}" },
            { "h_from", "od {0}" },
            { "h_fee", "prowizja {0}" },
            { "ago", "{0} temu" },
            { "span_d", "{0} d {1} h" },
            { "span_h", "{0} h {1} min" },
            { "span_m", "{0} min" },
            { "inv_full_drop", "Ekwipunek pełny — część rzeczy leży na ziemi obok Ciebie" },
            { "unknown_prefab", "Nie znam przedmiotu {0} — brak moda?" },
            { "hud_prefix", "Targowisko: {0}" },
            { "c_no_player", "Brak postaci." },
            { "c_no_server", "Brak połączenia z serwerem targowiska." },
            { "c_busy", "Poczekaj na odpowiedź serwera." },
            { "c_item_gone", "Tego przedmiotu nie ma już w ekwipunku." },
            { "c_unequip", "Najpierw zdejmij ten przedmiot." },
            { "c_cannot_list", "Tego przedmiotu nie da się wystawić." },
            { "c_bad_amount", "Nieprawidłowa ilość." },
            { "c_need_price", "Podaj cenę (co najmniej 1 moneta)." },
            { "c_max_price", "Maksymalna cena to {0} monet za sztukę." },
            { "c_total_high", "Łączna cena jest zbyt wysoka." },
            { "c_remove_failed", "Nie udało się zabrać przedmiotu z ekwipunku." },
            { "c_own", "To Twoja oferta." },
            { "c_poor", "Masz za mało monet (potrzeba {0})." },
            { "c_no_coins_inv", "Nie masz tylu monet w ekwipunku." },
            { "c_no_balance", "Nie masz tylu monet na saldzie." },
            { "c_no_space", "Brak miejsca w ekwipunku na {0} monet (zmieści się {1})." },
            { "s_unresolved_item", "Serwer nie rozpoznał Twojej postaci — przedmiot wrócił do ekwipunku." },
            { "s_unresolved_coins", "Serwer nie rozpoznał Twojej postaci — monety wróciły." },
            { "s_bad_amount", "Nieprawidłowa ilość." },
            { "s_unknown_item", "Serwer nie zna tego przedmiotu (brak moda na serwerze?)." },
            { "s_blocked", "Tego przedmiotu nie można wystawić na targowisku." },
            { "s_bad_price", "Cena musi wynosić od 1 do {0} monet." },
            { "s_total_high", "Łączna cena jest zbyt wysoka." },
            { "s_limit", "Osiągnięto limit ofert ({0})." },
            { "s_create_failed", "{0} Przedmiot wrócił do Ciebie." },
            { "s_listed", "Wystawiono: {0} po {1} monet/szt." },
            { "s_gone", "Ta oferta jest już nieaktualna." },
            { "s_own", "Nie możesz kupić własnej oferty." },
            { "s_amount_changed", "Dostępna ilość się zmieniła." },
            { "s_price_changed", "Cena oferty się zmieniła." },
            { "s_no_funds", "Za mało monet: potrzeba {0}, na saldzie masz {1}." },
            { "s_buy_failed_deposit", "{0} Wpłacone monety zostały na Twoim saldzie targowiska." },
            { "s_bought", "Kupiono: {0} za {1} monet." },
            { "s_sold", "{0} kupił(a) od Ciebie {1}. +{2} monet na Twoim saldzie targowiska." },
            { "s_not_found", "Nie znaleziono tej oferty." },
            { "s_cancelled", "Wycofano ofertę: {0}." },
            { "s_mail_empty", "Skrzynka jest pusta." },
            { "s_claimed", "Odebrano zawartość skrzynki." },
            {
                "s_expired",
                "Twoja oferta wygasła: {0}. Przedmiot czeka w skrzynce targowiska."
            },
            { "s_deposited", "Wpłacono {0} monet. Saldo: {1}." },
            { "s_withdrawn", "Wypłacono {0} monet. Saldo: {1}." },
            { "s_withdraw_too_much", "Na saldzie masz tylko {0} monet." },
        };

        /// <summary>
        /// Uses the Polish table only when Plugin.Language is set and its value is Polish;
        /// otherwise English. A key missing from the chosen table is looked up in English, and a
        /// key missing there too comes back as itself. For example, T("s_raw") in Polish returns
        /// "{0}" taken from the English table.
        /// </summary>
        public static string T(string key)
        {
            Dictionary<string, string> table = Plugin.Language != null && Plugin.Language.Value == MarketLanguage.Polish ? Pl : En;
            string value;
            if (table.TryGetValue(key, out value))
            {
                return value;
            }
            return En.TryGetValue(key, out value) ? value : key;
        }

        /// <summary>
        /// Formats the translated template with the given arguments. Any string argument that
        /// starts with '@' is first expanded as a nested message, so a whole translated sentence
        /// can fill a placeholder of another message.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string text = T(key);
            if (args == null || args.Length == 0)
            {
                return text;
            }

            object[] fixedArgs = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                string s = args[i] as string;
                // The length check means a lone "@" passes through as literal text, while
                // "@s_bad_amount" becomes the translated "Invalid amount." text.
                fixedArgs[i] = s != null && s.Length > 1 && s[0] == '@' ? Nested(s.Substring(1)) : args[i];
            }
            // string.Format throws when a placeholder index has no matching argument or the
            // template is malformed. The catch then returns the unformatted template instead of
            // failing.
            try
            {
                return string.Format(text, fixedArgs);
            }
            catch
            {
                return text;
            }
        }

        /// <summary>"key|arg0|arg1" resolved in one go, used when a message embeds a whole sentence.</summary>
        static string Nested(string spec)
        {
            // The first part is the key and the remaining parts become string arguments. For
            // example, "s_bad_price|5000" resolves to T("s_bad_price", "5000"), which gives "The
            // price must be between 1 and 5000 coins.". Arguments cannot themselves contain '|'.
            string[] parts = spec.Split('|');
            if (parts.Length == 1)
            {
                return T(parts[0]);
            }
            object[] args = new object[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                // Every argument stays a string, so numbers appear exactly as written in the spec.
                // A part that starts with '@' is expanded again by T, which allows nesting to more
                // than one level.
                args[i - 1] = parts[i];
            }
            return T(parts[0], args);
        }
    }

    // --- UI helpers ------------------------------------------------------------

    internal class ListingView
    {
        /// <summary>
        /// Holds a listing together with an ItemData and display name for the UI, so these do not
        /// have to be rebuilt from the record on each use.
        /// </summary>
        public Listing Data;
        public ItemDrop.ItemData Item;
        public string DisplayName;
    }

    internal class HistoryView
    {
        /// <summary>
        /// The history counterpart of ListingView: it holds an entry with an ItemData and the item
        /// name to show for it.
        /// </summary>
        public HistoryEntry Data;
        public ItemDrop.ItemData Item;
        public string ItemName;
    }
}
