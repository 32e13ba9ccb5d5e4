/*
 * Base for the tests: each instance gets a fresh temporary config folder and a Host on it, and
 * Dispose destroys the host, resets the static flags tests change and deletes the folder. Helpers
 * run host commands, read the printed rows and item counts, restart the host on the same folder,
 * and write save files for the server to load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Marketplace.Example;
using Xunit;

// the plugin's state is static
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Marketplace.Tests
{
    /// <summary>Each test plays the plugin through the host, in a fresh config folder.</summary>
    public abstract class MarketTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so with a GUID-named folder no two tests
        /// share config, save or log.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "marketplace-" + Guid.NewGuid().ToString("N"));
        protected Host H;

        protected MarketTest() { H = new Host(Dir); }

        public void Dispose()
        {
            H.Dispose();
            // Some tests set these statics; resetting them means the next test is not headless and
            // starts with the inventory screen closed.
            GUIManager.Headless = false;
            InventoryGui.m_visible = false;
            Directory.Delete(Dir, true);
        }

        protected string SavePath => Path.Combine(Dir, "Marketplace", Host.World + ".dat");
        protected string AuditLog => File.ReadAllText(Path.Combine(Dir, "Marketplace", Host.World + ".log"));

        /// <summary>Runs host commands; returns what the last one printed.</summary>
        protected string Do(params string[] lines)
        {
            string last = null;
            foreach (string line in lines) last = H.Run(line);
            return last;
        }

        protected string Screen() => H.Screen();

        /// <summary>The visible list rows, each as "title | sub | right".</summary>
        protected List<string> Rows() => Screen().Split('\n').Where(l => l.StartsWith("  - ")).Select(l => l.Substring(4)).ToList();

        /// <summary>
        /// Counts by the "$item_" token Host gives each item, so "Wood" becomes "$item_wood".
        /// </summary>
        protected static int Count(string item) => Player.m_localPlayer.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

        /// <summary>
        /// Same folder, so the config, save and audit log carry over to the new host.
        /// </summary>
        protected void Restart()
        {
            H.Dispose();
            H = new Host(Dir);
        }

        protected void Sell(string item, int amount, int price) =>
            Do("click SELL", "click " + item, "type 1 " + amount, "type 2 " + price, "click List for sale");

        /// <summary>
        /// The seller id comes from Host.PlayerId, so the listing belongs to whoever logs in with
        /// that name; CreatedTicks puts its creation hoursAgo before now.
        /// </summary>
        protected static Listing Listing(string seller, string prefab, int stack, int price, double hoursAgo) => new Listing
        {
            Id = 1, SellerId = Host.PlayerId(seller), SellerName = seller, Price = price,
            CreatedTicks = DateTime.UtcNow.AddHours(-hoursAgo).Ticks, Item = new ItemRecord { Prefab = prefab, Stack = stack }
        };

        /// <summary>Writes a save file as the server does: the listings and Alice's mailbox.</summary>
        protected void WriteSave(Listing[] listings, params ItemRecord[] aliceMail)
        {
            // Written in this order: an int and a long, the listing count and listings, a count of
            // one mailbox, then Alice's id, name, a long and her item count and items, and a
            // closing int.
            ZPackage pkg = new ZPackage();
            pkg.Write(2);
            pkg.Write(100L);
            pkg.Write(listings.Length);
            foreach (Listing l in listings) l.Write(pkg);
            pkg.Write(1);
            pkg.Write(Host.PlayerId("Alice"));
            pkg.Write("Alice");
            pkg.Write(0L);
            pkg.Write(aliceMail.Length);
            foreach (ItemRecord r in aliceMail) r.Write(pkg);
            pkg.Write(0);
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            File.WriteAllBytes(SavePath, pkg.GetArray());
        }
    }
}
