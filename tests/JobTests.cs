/*
 * Plays each job of the marketplace through the host the way a player would: open the window with
 * F7, click tabs and buttons by label, type into numbered fields, then check the printed screen,
 * item counts, HUD lines and audit log. Every test starts from its own empty config folder, and
 * each new character starts with 200 coins, 50 wood, 40 stone, 10 amber and an equipped sword,
 * which the expected numbers derive from. Changing character with H.Login keeps the same plugin
 * and market, so Bob sees what Alice listed.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Marketplace.Tests
{
    /// <summary>One short test a job, played through the window.</summary>
    public class JobTests : MarketTest
    {
        [Fact]
        public void Window_OpensClosesAndRespectsTheGame()
        {
            H.Login("Alice");
            H.Key(KeyCode.F7);
            // The printed window begins with its title, and while it is open the GUI blocks game
            // input.
            Assert.StartsWith("MARKETPLACE", Screen());
            Assert.True(GUIManager.InputBlocked);
            H.Key(KeyCode.F7);
            Assert.Equal("(no window open)", Screen());
            Assert.False(GUIManager.InputBlocked);

            // Escape closes the window and the game menu stays shut; the next Escape opens it
            H.Key(KeyCode.F7);
            H.Key(KeyCode.Escape);
            Assert.Equal("(no window open)", Screen());
            Assert.False(Menu.IsVisible());
            H.Key(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
            // With the game menu open, F7 opens no window.
            H.Key(KeyCode.F7);
            Assert.Equal("(no window open)", Screen());
            H.Key(KeyCode.Escape);

            // A dead character can't open the window.
            Player.m_localPlayer.m_dead = true;
            H.Key(KeyCode.F7);
            Assert.Equal("(no window open)", Screen());
            Player.m_localPlayer.m_dead = false;

            // F7 leaves the game's own inventory screen closed even when it was open.
            InventoryGui.m_visible = true;
            H.Key(KeyCode.F7);
            Assert.False(InventoryGui.IsVisible());

            // F7 typed into a field does not close the window
            Do("click BUY");
            // Field 1 on the BUY page is the search box; with it focused, F7 counts as typing.
            H.Focus(1);
            H.Key(KeyCode.F7);
            Assert.StartsWith("MARKETPLACE", Screen());
        }

        [Fact]
        public void Browse_SearchesAndSorts()
        {
            H.Login("Alice");
            Do("key F7", "click BUY");
            Assert.Contains("There are no listings yet.", Screen());
            // Alice lists stone at 9, wood at 2 and amber at 5, then Bob lists one wood at 1, so
            // Bob's listing is both the newest and the cheapest.
            Sell("Stone", 10, 9);
            Sell("Wood", 10, 2);
            Sell("Amber", 5, 5);
            H.Login("Bob");
            Do("key F7");
            Sell("Wood", 1, 1);
            Do("click BUY");

            string[] Titles() => Rows().Select(r => r.Split(" | ")[0]).ToArray();
            // The default order is newest first. The sort button names the order in effect and
            // each click moves to the next one, newest, cheapest, most expensive, then name, so
            // clicking "Sort: newest" gives the prices 1, 2, 5, 9.
            Assert.Equal(new[] { "Wood", "Amber", "Wood", "Stone" }, Titles());
            Do("click Sort: newest");
            Assert.Equal(new[] { "Wood", "Wood", "Amber", "Stone" }, Titles());
            Do("click Sort: cheapest");
            Assert.Equal(new[] { "Stone", "Amber", "Wood", "Wood" }, Titles());
            Do("click Sort: most expensive");
            Assert.Equal(new[] { "Amber", "Stone", "Wood", "Wood" }, Titles());
            Do("click Sort: name");

            // The search matches item names and seller names, ignoring case: "ALICE" finds her
            // three listings, and Bob, logged in, sees his own row marked "Your listing" instead
            // of a name.
            Do("type 1 ston");
            Assert.Equal(new[] { "Stone" }, Titles());
            Do("type 1 ALICE");
            Assert.Equal(3, Rows().Count);
            Do("type 1 bob");
            Assert.Equal(new[] { "Wood | x1  ·  Your listing | 1" }, Rows());
            Do("type 1 xyz");
            Assert.Contains("Nothing matches your search.", Screen());
        }

        [Fact]
        public void Sell_ListsPartOfAStack()
        {
            H.Login("Alice");
            Do("key F7", "click SELL");
            string[] offered = Rows().Select(r => r.Split(" | ")[0]).ToArray();
            Assert.Equal(new[] { "Wood", "Stone", "Amber" }, offered); // no coins, no equipped sword

            // With the price field empty, the List button is disabled.
            Do("click Wood", "type 2 ");
            Assert.Contains("[Enter a price] (off)", Screen());
            // 20 of the 50 wood go on sale at 3 each, leaving 30 in the inventory.
            Do("type 1 20", "type 2 3", "click List for sale");
            Assert.Equal(30, Count("Wood"));
            Do("click MY LISTINGS");
            Assert.StartsWith("Wood | x20", Rows().Single());
            Do("click BUY");
            Assert.Equal("Wood | x20  ·  Your listing | 3", Rows().Single());

            // a client that doesn't know its server keeps the item
            ZNet.m_isServer = false;
            Sell("Wood", 5, 3);
            Assert.Contains("Not connected to the marketplace server.", Screen());
            Assert.Equal(30, Count("Wood"));
        }

        [Fact]
        public void Buy_PaysFromBalanceThenCoinsAndPaysTheSellerLessTheFee()
        {
            Do("config FeePercent 15", "login Alice", "key F7");
            Sell("Wood", 20, 7);
            H.Login("Bob");
            // Bob pays 50 of his 200 coins into his balance, then opens Alice's wood and asks for
            // 10 at 7 each.
            Do("key F7", "click BANK", "type 1 50", "click Deposit", "click BUY", "click Wood", "type 2 10");
            // The balance is used up first, all 50 of it, and the other 20 come from Bob's coins,
            // leaving him 130.
            Assert.Contains("Total: 70 coins  ·  From balance 50, from inventory 20", Screen());
            Do("click Buy for 70");
            Assert.Equal(130, Count("Coins"));
            Assert.Equal(60, Count("Wood"));
            Assert.Equal("Wood | x10  ·  Alice | 7", Rows().Single());
            Do("click BANK");
            Assert.Contains("Balance: 0 coins", Screen());
            Assert.StartsWith("Purchase: Wood x10 | from Alice", Rows()[0]);
            Assert.EndsWith("| -70", Rows()[0]);
            // Once the host no longer counts as server, the purchase is refused and Bob's coins
            // stay at 130.
            ZNet.m_isServer = false;
            Do("click BUY", "click Wood", "type 2 1", "click Buy for 7");
            Assert.Contains("Not connected to the marketplace server.", Screen());
            Assert.Equal(130, Count("Coins"));

            H.Login("Alice");
            Do("key F7", "click BANK");
            // 15 % of 70 is 10.5; the fee is rounded down to 10, so Alice is credited 60.
            Assert.Contains("Balance: 60 coins", Screen()); // 70 less 15 %, rounded down
            Assert.StartsWith("Sale: Wood x10 | to Bob  ·  fee 10", Rows().Single());
            Assert.EndsWith("| +60", Rows().Single());
        }

        [Fact]
        public void Cancel_ReturnsTheItemAndRemovesTheListing()
        {
            H.Login("Alice");
            Do("key F7");
            Sell("Wood", 20, 3);
            // Listing 20 left 30 wood; cancelling brings them back to 50 and removes the listing
            // for every buyer.
            Do("click MY LISTINGS", "click Wood", "click Cancel listing");
            Assert.Equal(50, Count("Wood"));
            Assert.Contains("You have no active listings.", Screen());
            H.Login("Bob");
            Do("key F7", "click BUY");
            Assert.Contains("There are no listings yet.", Screen());
        }

        [Fact]
        public void Mailbox_CollectsAndDropsWhatDoesNotFit()
        {
            WriteSave(new Listing[0], new ItemRecord { Prefab = "Stone", Stack = 30 }, new ItemRecord { Prefab = "Iron", Stack = 60 });
            H.Login("Alice");
            Do("key F7", "click MAILBOX");
            // The save put 30 stone and 60 iron in Alice's mailbox before she logged in.
            Assert.Equal(new[] { "Stone | x30", "Iron | x60" }, Rows());
            Do("give Ruby 520"); // 26 slots: one empty slot left
            // 10 stone top her stack of 40 up to its limit of 50 and the other 20 take the one
            // free slot; the iron, 30 a stack, has no room and is dropped as two stacks.
            Do("click Collect all");
            Assert.Equal(70, Count("Stone"));
            Assert.Equal(0, Count("Iron"));
            Assert.Contains("On the ground: Iron x30\nOn the ground: Iron x30", H.Inv());
            Assert.Contains("HUD Center: Inventory full — some items were dropped next to you", Screen());
            Assert.Contains("Your mailbox is empty.", Screen());
        }

        [Fact]
        public void Bank_DepositsAndWithdraws()
        {
            H.Login("Alice");
            Do("key F7", "click BANK", "type 1 50", "click Deposit");
            Assert.Contains("Balance: 50 coins", Screen());
            // Deposit all pays in the 150 coins left after the first deposit.
            Do("click Deposit all");
            Assert.Equal(0, Count("Coins"));
            Do("type 1 30", "click Withdraw");
            Assert.Equal(30, Count("Coins"));
            // Withdraw all takes out the remaining 170.
            Do("click Withdraw all");
            Assert.Equal(200, Count("Coins"));
            Assert.Contains("Balance: 0 coins", Screen());
            // The history is newest first; each row is reduced to its title and its signed amount.
            string[] rows = Rows().Select(r => r.Split(" | ")[0] + " " + r.Split(" | ")[2]).ToArray();
            Assert.Equal(new[] { "Withdrawal -170", "Withdrawal -30", "Deposit +150", "Deposit +50" }, rows);

            // Once the host no longer counts as server, the deposit is refused and the coins stay.
            ZNet.m_isServer = false;
            Do("type 1 10", "click Deposit");
            Assert.Contains("Not connected to the marketplace server.", Screen());
            Assert.Equal(200, Count("Coins"));
        }

        [Fact]
        public void Expiry_ReturnsOldListingsToTheMailbox()
        {
            // The saved listing was created 169 hours ago.
            WriteSave(new[] { Listing("Alice", "Wood", 20, 3, 169) });
            H.Login("Alice");
            H.Wait(31);
            Assert.Contains("HUD TopLeft: Marketplace: Your listing expired: Wood x20. The item is waiting in your marketplace mailbox.", Screen());
            Do("key F7", "click MAILBOX");
            Assert.Equal("Wood | x20", Rows().Single());
            Assert.Contains("EXPIRE #1 Wood x20", AuditLog);

            // The window is closed before the host is rebuilt on the same folder.
            Do("key F7");
            Restart();
            WriteSave(new[] { Listing("Alice", "Wood", 20, 3, 9000) });
            // With ExpireHours 0, set before login, even a 9000-hour-old listing stays on sale.
            Do("config ExpireHours 0", "login Alice");
            H.Wait(31);
            Do("key F7", "click BUY");
            Assert.Equal("Wood | x20  ·  Your listing | 3", Rows().Single());
        }

        [Fact]
        public void Persistence_SurvivesARestartAndAudits()
        {
            WriteSave(new Listing[0], new ItemRecord { Prefab = "Stone", Stack = 5 });
            H.Login("Alice");
            Do("key F7");
            Sell("Wood", 10, 4);
            Do("click BANK", "type 1 20", "click Deposit");
            H.Login("Bob");
            // Bob buys 2 of the 10 wood at 4 each.
            Do("key F7", "click BUY", "click Wood", "type 2 2", "click Buy for 8");
            Restart();

            H.Login("Alice");
            Do("key F7", "click MY LISTINGS");
            Assert.StartsWith("Wood | x8", Rows().Single());
            Do("click MAILBOX");
            Assert.Equal("Stone | x5", Rows().Single());
            Do("click BANK");
            // 20 paid in by Alice plus 8 from Bob's purchase; the two bank rows are that deposit
            // and that sale.
            Assert.Contains("Balance: 28 coins", Screen());
            Assert.Equal(2, Rows().Count);
            // A .bak copy sits beside the save.
            Assert.True(File.Exists(SavePath + ".bak"));

            Do("click MY LISTINGS", "click Wood", "click Cancel listing", "click BANK", "click Withdraw all");
            // Each log line's event name is the first word of its third " | " field. The second
            // DEPOSIT comes from Bob's purchase, which pays his coins in before the BUY.
            string[] events = AuditLog.Split('\n').Where(l => l.Length > 0).Select(l => l.Split(" | ")[2].Split(' ')[0]).ToArray();
            Assert.Equal(new[] { "LIST", "DEPOSIT", "DEPOSIT", "BUY", "CANCEL", "WITHDRAW" }, events);
        }

        [Fact]
        public void Language_SwitchesAnOpenWindowAndTranslatesNestedResults()
        {
            H.Login("Alice");
            Do("key F7", "config Language Polish");
            Assert.StartsWith("TARGOWISKO", Screen());
            Assert.Contains("[KUPUJ]", Screen());
            // With a limit of one listing, the second identical sale is refused in Polish and its
            // 5 wood come back, leaving 45.
            Do("config MaxListingsPerPlayer 1", "click SPRZEDAJ");
            Do("click Wood", "type 1 5", "type 2 1", "click Wystaw na sprzedaż");
            Do("click Wood", "type 1 5", "type 2 1", "click Wystaw na sprzedaż");
            Assert.Contains("Osiągnięto limit ofert (1). Przedmiot wrócił do Ciebie.", Screen());
            Assert.Equal(45, Count("Wood"));
        }
    }
}
