/*
 * Sets up a Valheim marketplace mod by binding client and server settings, installing its Harmony
 * patches and driving per-frame work. On a server, Update calls MarketServer.Tick after more than
 * 30 seconds of accumulated frame time. On clients it forwards each frame to MarketUI and opens or
 * closes the window from the hotkey and Escape. The patches register RPCs and load server data
 * when a game starts, and they reset server, client and UI state when the network object is
 * destroyed. They also skip the game menu's update while the window is open, and on the frame it
 * closes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using UnityEngine;

namespace Marketplace
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "jalvazo.valheim.marketplace";
        public const string PluginName = "Marketplace";
        public const string PluginVersion = "1.1.0";

        public static Plugin Instance;
        public static ManualLogSource Log;

        public static ConfigEntry<KeyCode> Hotkey;
        public static ConfigEntry<MarketLanguage> Language;
        public static ConfigEntry<int> FeePercent;
        public static ConfigEntry<int> MaxListingsPerPlayer;
        public static ConfigEntry<int> ExpireHours;
        public static ConfigEntry<int> MaxPricePerUnit;
        public static ConfigEntry<string> BlockedItems;

        private Harmony _harmony;
        private float _serverTick;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Hotkey = Config.Bind("1 - Client", "Hotkey", KeyCode.F7, "Key that opens and closes the marketplace window.");
            Language = Config.Bind("1 - Client", "Language", MarketLanguage.English, "Language of the marketplace window: English or Polish.");
            // Subscribing here lets a language change reach the window through MarketUI.Rebuild
            // while the game runs.
            Language.SettingChanged += (_, __) => MarketUI.Rebuild();

            FeePercent = Config.Bind("2 - Server", "FeePercent", 0, new ConfigDescription(
                "Percentage deducted from the seller on every sale (0 = no fee). Fee coins are removed from the economy.", new AcceptableValueRange<int>(0, 50)));
            MaxListingsPerPlayer = Config.Bind("2 - Server", "MaxListingsPerPlayer", 25, new ConfigDescription(
                "How many listings one player can have at the same time.", new AcceptableValueRange<int>(1, 500)));
            ExpireHours = Config.Bind("2 - Server", "ExpireHours", 168, new ConfigDescription(
                "After how many real-time hours an unsold listing returns to the seller's mailbox. 0 = never.", new AcceptableValueRange<int>(0, 8760)));
            MaxPricePerUnit = Config.Bind("2 - Server", "MaxPricePerUnit", 100000, new ConfigDescription(
                "Highest allowed price for a single piece.", new AcceptableValueRange<int>(1, 1000000)));
            BlockedItems = Config.Bind("2 - Server", "BlockedItems", "", new ConfigDescription(
                "Comma-separated prefab names that cannot be listed, e.g. \"DragonEgg,Wishbone\". Coins are always blocked."));

            _harmony = new Harmony(PluginGUID);
            // Only the patch methods declared in the Patches class are applied, not every patch in
            // the assembly.
            _harmony.PatchAll(typeof(Patches));
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void Update()
        {
            // server-side housekeeping
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                _serverTick += Time.deltaTime;
                // Resetting to zero drops the overshoot. At 60 fps (about 0.0167 s per frame) the
                // tick fires after roughly 1,801 frames, so the interval runs slightly over 30
                // seconds.
                if (_serverTick > 30f)
                {
                    _serverTick = 0f;
                    MarketServer.Tick();
                }
            }

            // A headless server has no UI, so it stops here after the housekeeping above.
            if (GUIManager.IsHeadless()) return;

            MarketUI.Update();

            // Without a local player, such as after logging out, an open window is closed and
            // input is ignored.
            if (Player.m_localPlayer == null)
            {
                if (MarketUI.IsOpen) MarketUI.Close();
                return;
            }

            bool hotkey = ZInput.GetKeyDown(Hotkey.Value);
            bool escape = ZInput.GetKeyDown(KeyCode.Escape);

            if (MarketUI.IsOpen)
            {
                // Escape always closes the window, but the hotkey is ignored while a text field
                // has focus, so typing that key does not close it. The return stops the same press
                // from reopening the window below.
                if (escape || (hotkey && !MarketUI.IsTyping)) MarketUI.Close();
                return;
            }

            if (hotkey && CanOpen())
                MarketUI.Open();
        }

        /// <summary>
        /// Refuses to open while chat, console, text input, menu, map or trader UI is up, or while
        /// the player is dead. An open inventory is hidden instead of blocking, so a true result
        /// can have that side effect.
        /// </summary>
        private static bool CanOpen()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            if (Player.m_localPlayer.IsDead()) return false;
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            return true;
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    internal static class Patches
    {
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void GameStart()
        {
            // RPCs are registered on every machine, but market data is loaded only where this
            // instance is the server.
            Rpc.Register();
            if (ZNet.instance != null && ZNet.instance.IsServer())
                MarketServer.EnsureLoaded();
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNetDestroy()
        {
            MarketServer.Unload();
            MarketClient.Reset();
            if (MarketUI.IsOpen) MarketUI.Close();
        }

        // skip the game menu while the window is open or was closed this frame
        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        private static bool MenuUpdate() => !MarketUI.IsOpen && MarketUI.ClosedFrame != Time.frameCount;
    }
}
