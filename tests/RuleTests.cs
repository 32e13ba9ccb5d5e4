/*
 * Checks the server's rules by calling MarketServer's RPC handlers directly with packages built
 * here, next to window actions, then reads back the HUD, balance, inventory, audit log and the
 * packages sent to remote peers. Refusals must leave the caller's items and coins where they were:
 * given back, kept in the balance, or never taken.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Marketplace.Example;
using Xunit;

namespace Marketplace.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests : MarketTest
    {
        /// <summary>
        /// The host's own session ID, set anew on each login, so requests made with it come from
        /// the logged-in character.
        /// </summary>
        private static long Self => ZDOMan.GetSessionID();

        /// <summary>
        /// Builds a create-listing request: the item record, then the price.
        /// </summary>
        private static ZPackage CreatePacket(string prefab, int stack, int price)
        {
            ZPackage pkg = new ZPackage();
            new ItemRecord { Prefab = prefab, Stack = stack }.Write(pkg);
            pkg.Write(price);
            return new ZPackage(pkg.GetArray()); // read from the start, as received
        }

        /// <summary>
        /// Sends a buy request from the local session: listing id, amount, unit price, and the
        /// coins already paid in.
        /// </summary>
        private static void Buy(long id, int amount, int price, int deposit)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(amount);
            pkg.Write(price);
            pkg.Write(deposit);
            MarketServer.RPC_Buy(Self, new ZPackage(pkg.GetArray()));
        }

        /// <summary>The last package sent to a remote peer under that message, read from its start.</summary>
        private static ZPackage Sent(long peer, string method) =>
            new ZPackage(((ZPackage)ZRoutedRpc.instance.m_sent.Last(s => s.target == peer && s.method == method).parameters[0]).GetArray());

        [Fact]
        public void ListingRefusals_GiveTheItemBack()
        {
            // Amber and Stone are blocked, so the stone offered comes back and all 40 remain.
            Do("config BlockedItems Amber, Stone", "login Alice", "key F7");
            Sell("Stone", 10, 5);
            Assert.Contains("This item cannot be listed on the marketplace. The item was returned to you.", Screen());
            Assert.Equal(40, Count("Stone"));

            // coins are always blocked; the window doesn't offer them, so the packet is sent by hand
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 10);
            // The 10 coins were taken out first, so the refusal that returns them brings the count
            // back to 200.
            MarketServer.RPC_Create(Self, CreatePacket("Coins", 10, 1));
            Assert.Equal(200, Count("Coins"));
            Assert.Contains("This item cannot be listed on the marketplace.", Screen());

            // An empty value clears the block list; then only one listing is allowed.
            Do("config BlockedItems ", "config MaxListingsPerPlayer 1");
            Sell("Wood", 5, 1);
            Sell("Wood", 5, 1);
            Assert.Contains("Listing limit reached (1). The item was returned to you.", Screen());
            // Only the first 5 wood were listed; the second 5 came back.
            Assert.Equal(45, Count("Wood"));

            // the window still holds the old maximum price
            Do("config MaxListingsPerPlayer 5", "config MaxPricePerUnit 10");
            // 50 a unit is over the new maximum of 10, so the amber comes back and only the first
            // wood listing stays.
            Sell("Amber", 5, 50);
            Assert.Contains("The price must be between 1 and 10 coins. The item was returned to you.", Screen());
            Assert.Equal(10, Count("Amber"));
            Do("click MY LISTINGS");
            Assert.Single(Rows());
        }

        [Fact]
        public void BuyRefusals_KeepTheCoinsPaidIn()
        {
            H.Login("Alice");
            Do("key F7");
            Sell("Wood", 20, 5);
            Do("click BUY", "click Wood");
            // The window disables buying one's own listing, so the request is sent by hand and
            // refused.
            Assert.Contains("[This is your listing] (off)", Screen());
            Buy(1, 1, 5, 0);
            Assert.Contains("You cannot buy your own listing.", Screen());

            // a stale window paid 10 coins in for a purchase of 100
            H.Login("Bob");
            Do("key F7");
            // Bob's inventory loses the 10 coins the request says were paid in.
            Player.m_localPlayer.GetInventory().RemoveItem("$item_coins", 10);
            Buy(1, 20, 5, 10);
            // 20 at 5 costs 100, more than the 10 paid in; the 10 stay in Bob's balance, as the
            // bank page shows below.
            Assert.Contains("Not enough coins: 100 needed, 10 in your balance. The coins you paid stay in your marketplace balance.", Screen());
            Buy(99, 1, 5, 0);
            Assert.Contains("This listing is no longer available.", Screen());
            Do("click BANK");
            Assert.Contains("Balance: 10 coins", Screen());
            Assert.Equal(50, Count("Wood"));
        }

        [Fact]
        public void WithdrawRefusals_LeaveTheBalance()
        {
            H.Login("Alice");
            Do("key F7", "click BANK", "click Deposit all");
            // 500 is asked for against a balance of 200.
            MarketServer.RPC_Withdraw(Self, 500);
            Assert.Contains("You only have 200 coins in your balance.", Screen());

            Do("give Stone 1400"); // fills every slot
            // With no slot free none of the 10 coins can be delivered, so the withdrawal is
            // refused and the balance stays 200.
            Do("type 1 10", "click Withdraw");
            Assert.Contains("Not enough inventory space for 10 coins (room for 0).", Screen());
            Assert.Equal(0, Count("Coins"));
            Assert.Contains("Balance: 200 coins", Screen());
        }

        [Fact]
        public void RemotePeers_AreResolvedOrRefunded()
        {
            H.Login("Alice");
            // Carl is a remote peer on session 500 whose character object carries player id 777,
            // so requests from session 500 are credited to 777.
            ZNetPeer carl = new ZNetPeer { m_uid = 500, m_playerName = "Carl", m_characterID = new ZDOID(500, 1) };
            ZNet.instance.m_peers.Add(carl);
            ZDO zdo = new ZDO();
            zdo.Set(ZDOVars.s_playerID, 777);
            ZDOMan.instance.m_objectsByID[carl.m_characterID] = zdo;

            MarketServer.RPC_Deposit(500, 50);
            Assert.Contains("Carl (777) | DEPOSIT 50 | balance 50", AuditLog);
            // The data package sent back to Carl starts with his player id.
            Assert.Equal(777, Sent(500, "Marketplace_Data").ReadLong());

            // nobody behind session 999: coins and item go back
            MarketServer.RPC_Deposit(999, 30);
            // The refund package starts with the returned coins; the result sent after it reports
            // failure with the s_unresolved_coins key.
            Assert.Equal(30, Sent(999, "Marketplace_Deliver").ReadLong());
            ZPackage result = Sent(999, "Marketplace_Result");
            Assert.False(result.ReadBool());
            Assert.Equal("s_unresolved_coins", result.ReadString());
            MarketServer.RPC_Create(999, CreatePacket("Wood", 7, 3));
            ZPackage back = Sent(999, "Marketplace_Deliver");
            // An item refund carries no coins, then one item record.
            Assert.Equal(0L, back.ReadLong());
            Assert.Equal(1, back.ReadInt());
            Assert.Equal("Wood", ItemRecord.Read(back).Prefab);
            result = Sent(999, "Marketplace_Result");
            result.ReadBool();
            Assert.Equal("s_unresolved_item", result.ReadString());

            int sent = ZRoutedRpc.instance.m_sent.Count;
            // A request cut to its first 20 bytes is dropped: no reply and no LIST entry.
            MarketServer.RPC_Create(500, new ZPackage(CreatePacket("Wood", 7, 3).GetArray().Take(20).ToArray()));
            Assert.Equal(sent, ZRoutedRpc.instance.m_sent.Count);
            Assert.DoesNotContain("LIST", AuditLog);
        }

        [Fact]
        public void UnreadableSave_IsCopiedAsideAndTheMarketStartsEmpty()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            // The unreadable save is kept aside, byte for byte, under a name starting with
            // "Midgard.dat.broken-", and the market starts empty.
            File.WriteAllBytes(SavePath, new byte[] { 2, 0, 0, 0, 9 });
            H.Login("Alice");
            Do("key F7", "click BUY");
            Assert.Contains("There are no listings yet.", Screen());
            string broken = Directory.GetFiles(Path.GetDirectoryName(SavePath), Host.World + ".dat.broken-*").Single();
            Assert.Equal(new byte[] { 2, 0, 0, 0, 9 }, File.ReadAllBytes(broken));

            // a save that breaks after its listings: none of it is kept
            Do("key F7");
            Restart();
            WriteSave(new[] { Listing("Alice", "Wood", 20, 3, 1) });
            // Dropping the last 4 bytes removes the closing int WriteSave writes; the listing read
            // before it is discarded too.
            File.WriteAllBytes(SavePath, File.ReadAllBytes(SavePath)[..^4]);
            H.Login("Alice");
            Do("key F7", "click BUY");
            Assert.Contains("There are no listings yet.", Screen());
        }

        [Fact]
        public void HeadlessServer_HasNoWindowButKeepsHouse()
        {
            // With Headless set, F7 opens nothing, yet the 200-hour-old listing still expires and
            // is logged.
            GUIManager.Headless = true;
            WriteSave(new[] { Listing("Alice", "Wood", 20, 3, 200) });
            H.Login("Alice");
            Do("key F7");
            Assert.Equal("(no window open)", Screen());
            H.Wait(31);
            Assert.Contains("EXPIRE #1 Wood x20", AuditLog);
        }
    }
}
