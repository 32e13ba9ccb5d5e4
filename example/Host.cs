/*
 * Runs the plugin without the game. The constructor sets the config folder, builds the GUI root
 * and event system, registers the item prefabs with localized names and creates the plugin last.
 * Login swaps in a fresh server-side set of game singletons and a player whose inventory comes
 * from _characters, so a character keeps its items across logins. Run parses a text command into
 * Key, Click, Type, Give, Wait or Config, most of which step a frame so the plugin reacts before
 * Screen or Inv read the result. Screen and Focus walk _gui's active objects in the same
 * depth-first order, so for fields not inside a button, a printed (n) is the field Focus(n) picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Marketplace.Example
{
    /// <summary>
    ///  Does the game's part for the plugin on the stand-ins: loads it, starts the world "Midgard"
    ///  as a listen server for one character at a time, runs frames, passes keys, clicks and typing
    ///  to the window, and prints the window as text.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Also names the save and audit files, which the tests find as Midgard.dat and Midgard.log
        /// in the plugin's config subfolder.
        /// </summary>
        public const string World = "Midgard";
        private const float FrameTime = 0.02f;

        /// <summary>
        /// _gui is the root registered as GUIManager.CustomGUIFront; Click, Focus and Screen look
        /// only beneath it. All three objects live until Dispose.
        /// </summary>
        private readonly GameObject _gui, _events, _plugin;
        private readonly List<GameObject> _prefabs = new List<GameObject>();
        /// <summary>
        /// Maps a character name to its inventory. It outlives Logout, so a character who logs in
        /// again gets the same inventory object and no second starting kit; its count also sets the
        /// session ID.
        /// </summary>
        private readonly Dictionary<string, Inventory> _characters = new Dictionary<string, Inventory>();
        private GameObject _world, _player;

        public Host(string configPath)
        {
            // Set first so the plugin, created last, takes its config folder from here; the tests
            // pass a fresh folder for each test.
            Paths.ConfigPath = configPath;
            _gui = new GameObject("CustomGUIFront", typeof(RectTransform));
            GUIManager.CustomGUIFront = _gui;
            _events = new GameObject("EventSystem", typeof(EventSystem));

            // the item table: prefab, name, max stack, max quality, trader value
            Item("Coins", "Coins", 999, 1, 0, "Shiny gold coins.");
            Item("Wood", "Wood", 50, 1, 0, "Plain wood, good for building.");
            Item("Stone", "Stone", 50, 1, 0, "A heavy grey stone.");
            Item("Iron", "Iron", 30, 1, 0, "Smelted iron bars.");
            Item("Amber", "Amber", 20, 1, 5, "A yellow gem. Traders like it.");
            Item("Ruby", "Ruby", 20, 1, 20, "A red gem, worth a lot to traders.");
            Item("SwordIron", "Iron sword", 1, 4, 0, "A sword of iron.");

            _plugin = new GameObject("BepInEx_Manager", typeof(Plugin));
        }

        /// <summary>
        /// Registers an item. The English name and description go into Localization under "item_"
        /// plus the lowercased prefab name, and the prefab's shared data refers to them with a
        /// leading "$". For "SwordIron" the token is item_swordiron and m_name is
        /// "$item_swordiron", the form the tests' Count uses to find items.
        /// </summary>
        private void Item(string prefab, string english, int maxStack, int maxQuality, int value, string description)
        {
            string token = "item_" + prefab.ToLowerInvariant();
            Localization.instance.AddWord(token, english);
            Localization.instance.AddWord(token + "_description", description);
            GameObject go = new GameObject(prefab, typeof(ItemDrop));
            go.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.SharedData
            {
                m_name = "$" + token, m_description = "$" + token + "_description",
                m_maxStackSize = maxStack, m_maxQuality = maxQuality, m_value = value
            };
            _prefabs.Add(go);
        }

        public static long PlayerId(string name)
        {
            ulong h = 14695981039346656037UL; // FNV-1a, so a character keeps its id across restarts
            foreach (char c in name) h = (h ^ c) * 1099511628211UL;
            // Shifting by two leaves at most 62 bits, so the cast is never negative, and adding 1
            // keeps every id above zero.
            return (long)(h >> 2) + 1;
        }

        /// <summary>Runs one frame.</summary>
        private void Frame() => Engine.Step(FrameTime);

        public void Login(string name)
        {
            Logout();
            ZNet.m_isServer = true;
            ZNet.m_worldName = World;
            // Taken before the character is added: the first login gets 100, a second new
            // character 101, and the first one logging in again 102, so each login has its own
            // session ID.
            ZNet.m_sessionID = 100 + _characters.Count;
            _world = new GameObject("_GameMain", typeof(ZNet), typeof(ObjectDB), typeof(MessageHud), typeof(Chat),
                typeof(Menu), typeof(InventoryGui), typeof(Game));
            ObjectDB.instance.m_items.AddRange(_prefabs);
            Menu.m_visible = false;

            bool known = _characters.TryGetValue(name, out Inventory inv);
            if (!known) _characters[name] = inv = new Inventory();
            _player = new GameObject(name, typeof(Player));
            Player p = _player.GetComponent<Player>();
            p.m_playerID = PlayerId(name);
            p.m_playerName = name;
            p.m_inventory = inv;
            // Only a new character gets the starting kit of 200 coins, 50 wood, 40 stone, 10 amber
            // and an iron sword; the sword is the last item added, and marking it equipped keeps
            // it out of the sell list.
            if (!known)
            {
                Give("Coins", 200); Give("Wood", 50); Give("Stone", 40); Give("Amber", 10);
                Give("SwordIron", 1);
                inv.GetAllItems().Last().m_equipped = true;
            }
            Frame();
        }

        /// <summary>Leaves the world: ZNet goes, as when the game returns to the menu.</summary>
        public void Logout()
        {
            if (_world != null) UnityEngine.Object.Destroy(_world);
            if (_player != null) UnityEngine.Object.Destroy(_player);
            _world = _player = null;
        }

        public void Dispose()
        {
            Logout();
            UnityEngine.Object.Destroy(_plugin);
            UnityEngine.Object.Destroy(_gui);
            UnityEngine.Object.Destroy(_events);
            foreach (GameObject go in _prefabs) UnityEngine.Object.Destroy(go);
            // Dropped items sit in the static s_dropped list; destroying and clearing them keeps
            // them out of the next host's Inv after a restart.
            foreach (ItemDrop drop in ItemDrop.s_dropped) UnityEngine.Object.Destroy(drop.gameObject);
            ItemDrop.s_dropped.Clear();
        }

        public void Key(KeyCode key)
        {
            Engine.Press(key);
            Frame();
        }

        /// <summary>
        /// Adds count copies of an item to the local player, looking the prefab up
        /// case-insensitively. The template's item data is cloned so each gift is a separate item;
        /// the outcome is reported as text rather than thrown, and no frame runs.
        /// </summary>
        public string Give(string prefab, int count)
        {
            if (Player.m_localPlayer == null) return "No character: login first.";
            GameObject go = _prefabs.FirstOrDefault(p => string.Equals(p.name, prefab, StringComparison.OrdinalIgnoreCase));
            if (go == null) return "No item " + prefab + ". Items: " + string.Join(", ", _prefabs.Select(p => p.name));
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = count;
            return Player.m_localPlayer.GetInventory().AddItem(item) ? "Added " + count + " " + go.name + "." : "No room for " + count + " " + go.name + ".";
        }

        /// <summary>
        /// Steps in 0.1 s slices until the total reaches the request, rounding up: Wait(0.25) steps
        /// at t = 0, 0.1 and 0.2, so 0.3 s pass; zero or a negative value runs nothing.
        /// </summary>
        public void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.1f) Engine.Step(0.1f);
        }

        /// <summary>Changes a setting as the in-game configuration manager does.</summary>
        public string Config(string key, string value)
        {
            ConfigEntryBase entry = Plugin.Instance.Config.Entries.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return "No setting " + key + ".";
            // The value goes in as the text a config file would hold; the frame lets the plugin
            // react, and reading the value back shows what the entry kept.
            entry.SetSerializedValue(value);
            Frame();
            return entry.Key + " = " + entry.GetSerializedValue();
        }

        // ---- the window -------------------------------------------------------------

        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

        private static string Label(Button b)
        {
            Text t = b.GetComponentInChildren<Text>(true);
            return t == null ? "" : Plain(t.text);
        }

        /// <summary>
        /// A button counts as a list row when any ancestor, starting at its parent, has a
        /// ScrollRect.
        /// </summary>
        private static bool IsRow(Transform t)
        {
            for (Transform p = t.parent; p != null; p = p.parent)
                if (p.GetComponent<ScrollRect>() != null) return true;
            return false;
        }

        /// <summary>
        /// Lazily yields every T on active objects, parent before children and children in order;
        /// an inactive object hides its whole subtree.
        /// </summary>
        private static IEnumerable<T> Visible<T>(Transform t) where T : Component
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            T own = t.GetComponent<T>();
            if (own != null) yield return own;
            for (int i = 0; i < t.childCount; i++)
                foreach (T c in Visible<T>(t.GetChild(i))) yield return c;
        }

        /// <summary>
        /// Presses a visible button by its label, ignoring case. Buttons outside scroll lists come
        /// first, since OrderBy is stable and false sorts before true, and an exact label beats a
        /// prefix: "click BUY" hits the BUY tab even where a "Buy for 70" button also matches by
        /// prefix.
        /// </summary>
        public string Click(string text)
        {
            // An empty label would match every button by prefix, so it is refused; Run turns the
            // exception into a "Bad command" line.
            if (text.Length == 0) throw new ArgumentException("TEXT is missing");
            List<Button> buttons = Visible<Button>(_gui.transform).OrderBy(b => IsRow(b.transform)).ToList();
            Button hit = buttons.FirstOrDefault(b => string.Equals(Label(b), text, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => Label(b).StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (hit == null) return "No visible button or row \"" + text + "\".";
            if (!hit.interactable) return "\"" + Label(hit) + "\" can't be clicked now.";
            hit.onClick.Invoke();
            Frame();
            return "Clicked \"" + Label(hit) + "\".";
        }

        /// <summary>Clicks into the n-th visible input field, counted from 1 as the screen shows them.</summary>
        public InputField Focus(int n)
        {
            // Counts in Visible's depth-first order; null when fewer than n fields are active.
            InputField field = Visible<InputField>(_gui.transform).Skip(n - 1).FirstOrDefault();
            // Focus is what the window test relies on to keep F7 from closing the window while a
            // field is being typed into.
            if (field != null) field.ActivateInputField();
            return field;
        }

        /// <summary>
        /// Replaces the field's whole text, so "type 2 " with nothing after it empties the field,
        /// then leaves the field as Enter would and runs a frame.
        /// </summary>
        public string Type(int n, string text)
        {
            InputField field = Focus(n);
            if (field == null) return "No input field " + n + ".";
            field.text = text;
            field.DeactivateInputField(); // Enter
            Frame();
            return "Typed \"" + text + "\" into field " + n + ".";
        }

        /// <summary>The open window as text, then the HUD messages shown since the last print.</summary>
        public string Screen()
        {
            StringBuilder sb = new StringBuilder();
            // Passed by reference through Print's recursion so field numbers keep counting across
            // siblings and subtrees.
            int fields = 0;
            Print(_gui.transform, sb, ref fields);
            if (sb.Length == 0) sb.AppendLine("(no window open)");
            if (MessageHud.instance != null)
            {
                foreach (string m in MessageHud.instance.m_shown) sb.AppendLine("HUD " + m);
                // Cleared after printing, so each HUD message appears in one Screen result only.
                MessageHud.instance.m_shown.Clear();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Prints one line per visible element, checking in this order: input field, list-row
        /// button, other button, text. The first three return without visiting their children, so a
        /// button's own label is not printed again as text; only the remaining objects recurse.
        /// </summary>
        private static void Print(Transform t, StringBuilder sb, ref int fields)
        {
            if (!t.gameObject.activeInHierarchy) return;
            InputField field = t.GetComponent<InputField>();
            Button button = t.GetComponent<Button>();
            Text text = t.GetComponent<Text>();
            if (field != null)
            {
                string shown = field.text.Length > 0 ? field.text : "<" + ((Text)field.placeholder).text + ">";
                sb.AppendLine("(" + ++fields + ") " + shown);
                return;
            }
            if (button != null && IsRow(t))
            {
                // A row lists all its non-empty texts joined by " | ", e.g. "  - Wood | x20  ·
                // Your listing | 3", which the tests take apart with Split(" | ").
                IEnumerable<string> texts = Visible<Text>(t).Where(s => s.text.Length > 0).Select(s => Plain(s.text));
                sb.AppendLine("  - " + string.Join(" | ", texts));
                return;
            }
            if (button != null)
            {
                sb.AppendLine("[" + Label(button) + "]" + (button.interactable ? "" : " (off)"));
                return;
            }
            if (text != null && text.text.Length > 0) sb.AppendLine(Plain(text.text));
            for (int i = 0; i < t.childCount; i++) Print(t.GetChild(i), sb, ref fields);
        }

        /// <summary>
        /// Lists the local character's items in grid order with localized names, then each item
        /// lying on the ground, then whether the game menu is open.
        /// </summary>
        public string Inv()
        {
            StringBuilder sb = new StringBuilder();
            if (Player.m_localPlayer == null) sb.AppendLine("No character.");
            else
            {
                sb.AppendLine("Inventory of " + Player.m_localPlayer.GetPlayerName() + ":");
                foreach (ItemDrop.ItemData it in Player.m_localPlayer.GetInventory().GetAllItemsInGridOrder())
                    sb.AppendLine("  " + Localization.instance.Localize(it.m_shared.m_name) + " x" + it.m_stack + (it.m_equipped ? " (equipped)" : ""));
            }
            foreach (ItemDrop drop in ItemDrop.s_dropped.Where(d => d != null))
                sb.AppendLine("On the ground: " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack);
            sb.Append("Game menu: " + (Menu.IsVisible() ? "open" : "closed"));
            return sb.ToString();
        }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Run(string line)
        {
            // The first word picks the command; rest is the text after it, trimmed. For "type 1
            // ston" the words are type, 1, ston and rest is "1 ston", so Type gets field 1 and
            // "ston"; for "config BlockedItems " Config gets an empty value.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
            try
            {
                // An empty line has no first word and ends in the IndexOutOfRangeException
                // handler; an unknown word falls through to the command list.
                switch (words[0].ToLowerInvariant())
                {
                    case "login": Login(rest); return "Playing " + rest + " in " + World + ".";
                    case "key": Key(Enum.Parse<KeyCode>(rest, true)); return "Pressed " + rest + ".";
                    case "click": return Click(rest);
                    case "type": return Type(int.Parse(words[1]), rest.Substring(words[1].Length).Trim());
                    case "give": return Give(words[1], int.Parse(words[2]));
                    case "wait": Wait(float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)); return "Waited " + words[1] + " s.";
                    case "config": return Config(words[1], rest.Substring(words[1].Length).Trim());
                    case "screen": return Screen();
                    case "inv": return Inv();
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is InvalidCastException)
            {
                // Only parse, argument, index and cast failures become a "Bad command" line; any
                // other exception reaches the caller.
                return "Bad command: " + line + " (" + e.Message + ")";
            }
            return "Commands: login NAME, key KEY, click TEXT, type N TEXT, give ITEM COUNT, wait SECONDS, config KEY VALUE, screen, inv, quit";
        }
    }
}
