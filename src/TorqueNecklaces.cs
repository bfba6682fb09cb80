/*
 * Creates a set of neck items from one asset bundle, registers five clan skills and one
 * server-synced lock setting, then applies every Harmony patch in the assembly. Each item's shared
 * name goes into a static set during Awake, and a body-armor patch reads that set to add the
 * utility slot item's armor. Other patches scale incoming player damage or crouch speed according
 * to active status effects. Connection patches run a version handshake per peer: each new
 * connection registers and fires the check, and the server refuses peer info from unvalidated
 * peers. Disconnects prune the validated list, and a mismatch message is appended to the
 * connect-error panel. A file watcher reloads the config whenever the file changes on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jewelcrafting;
using HarmonyLib;
using UnityEngine;
using ServerSync;
using System.Collections.Generic;
using JetBrains.Annotations;
using System.Runtime.CompilerServices;
using TMPro;
using System.Runtime.ExceptionServices;

namespace TorqueNecklaces
{
    /// <summary>
    /// Jewelcrafting must be present and loaded first, because Awake calls its API for the gem
    /// table name and to mark jewelry.
    /// </summary>
    [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class TorqueNecklacesPlugin : BaseUnityPlugin
    {
        internal const string ModName = "TorqueNecklaces";

        /// <summary>
        /// Sent in the handshake, where peers compare it by exact string equality. It is also given
        /// to ServerSync as both the current and the minimum version.
        /// </summary>
        internal const string ModVersion = "2.3.0";

        internal const string Author = "Telralix";

        private const string ModGUID = "Telralix.TorqueNecklaces";

        private readonly Harmony _harmony = new Harmony(ModGUID);

        private static string ConfigFileName = "Telralix.TorqueNecklaces.cfg";

        /// <summary>
        /// Built from the same name the watcher filters on. The reload handler checks this exact
        /// path before reloading.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

        /// <summary>
        /// Filled by the version handler on a mismatch and appended to the connect-error panel text
        /// by the connect-error patch.
        /// </summary>
        internal static string ConnectionError = "";

        public static readonly ManualLogSource TorqueNecklacesLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

        /// <summary>
        /// Every entry bound through the config helper is registered here. The lock entry added in
        /// Awake decides whether synced values may be changed locally.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        /// <summary>
        /// Holds shared item names (m_name), not prefab names. It is filled in Awake and read by
        /// the body-armor patch on every call, and duplicate names collapse into one entry.
        /// </summary>
        public static readonly HashSet<string> armorNecklaces = new HashSet<string>();

        public static readonly HashSet<string> upgradeableJewelry = new HashSet<string>();

        /// <summary>
        /// Runs once when the plugin loads. Every item is built and its name recorded before the
        /// Harmony patches and the config watcher are started at the end.
        /// </summary>
        public void Awake()
        {

            LocalizationManager.Localizer.Load();
            // The helper appends the synced suffix to the description and hands the entry to
            // ServerSync, with On as the default.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On, "If on, the configuration is locked and can be changed by server admins only.");
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            // Each block loads a prefab by name from the same bundle, sets its crafting station
            // and costs, marks it as jewelry and records its shared name for the armor patch.
            var TorcGoldBronzeBoarNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldBoar");
            // Unlike every other recipe here, this one needs the Jewelcrafting gem table at level
            // 3 rather than the forge at level 1.
            TorcGoldBronzeBoarNecklace.Crafting.Add(Jewelcrafting.API.GetGemcuttersTable().name, 3);
            // Caps the station level that higher-quality upgrades can demand at 3. No other item
            // sets this.
            TorcGoldBronzeBoarNecklace.MaximumRequiredStationLevel = 3;
            TorcGoldBronzeBoarNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeBoarNecklace.RequiredItems.Add("Coins", 1000);
            // Upgrades cost half the base recipe for this item: 5 Silver against 10, and 500 Coins
            // against 1000.
            TorcGoldBronzeBoarNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeBoarNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeBoarNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeBoarNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeBoarNecklace.Prefab);

            // Silver tier costs 10 Silver and 20 Coins to craft, but 50 Coins per upgrade, which
            // is more coins than the craft itself.
            var TorcSilverBronzeBoarNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverBoar");
            TorcSilverBronzeBoarNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeBoarNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeBoarNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeBoarNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeBoarNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeBoarNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeBoarNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeBoarNecklace.Prefab);

            // Bronze tier swaps Silver for Bronze: 10 to craft and 5 to upgrade, with 50 Coins for
            // both.
            var TorcBronzeBronzeBoarNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeBoar");
            TorcBronzeBronzeBoarNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeBoarNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeBoarNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeBoarNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeBoarNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeBoarNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeBoarNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeBoarNecklace.Prefab);

            // The remaining gold items use the forge at level 1. The gem-table recipe belongs to
            // the boar gold item alone.
            var TorcGoldBronzeDeerNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldDeer");
            TorcGoldBronzeDeerNecklace.Crafting.Add("forge", 1);
            TorcGoldBronzeDeerNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeDeerNecklace.RequiredItems.Add("Coins", 1000);
            TorcGoldBronzeDeerNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeDeerNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeDeerNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeDeerNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeDeerNecklace.Prefab);

            var TorcSilverBronzeDeerNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverDeer");
            TorcSilverBronzeDeerNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeDeerNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeDeerNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeDeerNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeDeerNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeDeerNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeDeerNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeDeerNecklace.Prefab);

            var TorcBronzeBronzeDeerNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeDeer");
            TorcBronzeBronzeDeerNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeDeerNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeDeerNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeDeerNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeDeerNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeDeerNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeDeerNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeDeerNecklace.Prefab);

            var TorcGoldBronzeShadowNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldShadow");
            TorcGoldBronzeShadowNecklace.Crafting.Add("forge", 1);
            TorcGoldBronzeShadowNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeShadowNecklace.RequiredItems.Add("Coins", 1000);
            TorcGoldBronzeShadowNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeShadowNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeShadowNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeShadowNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeShadowNecklace.Prefab);

            var TorcSilverBronzeShadowNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverShadow");
            TorcSilverBronzeShadowNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeShadowNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeShadowNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeShadowNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeShadowNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeShadowNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeShadowNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeShadowNecklace.Prefab);

            var TorcBronzeBronzeShadowNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeShadow");
            TorcBronzeBronzeShadowNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeShadowNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeShadowNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeShadowNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeShadowNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeShadowNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeShadowNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeShadowNecklace.Prefab);

            var TorcGoldBronzeTrollNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldTroll");
            TorcGoldBronzeTrollNecklace.Crafting.Add("forge", 1);
            TorcGoldBronzeTrollNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeTrollNecklace.RequiredItems.Add("Coins", 1000);
            TorcGoldBronzeTrollNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeTrollNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeTrollNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeTrollNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeTrollNecklace.Prefab);

            var TorcSilverBronzeTrollNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverTroll");
            TorcSilverBronzeTrollNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeTrollNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeTrollNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeTrollNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeTrollNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeTrollNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeTrollNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeTrollNecklace.Prefab);

            var TorcBronzeBronzeTrollNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeTroll");
            TorcBronzeBronzeTrollNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeTrollNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeTrollNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeTrollNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeTrollNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeTrollNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeTrollNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeTrollNecklace.Prefab);

            // Wolf and basic blocks follow the same bronze, silver and gold cost pattern as the
            // other animals. Only their order of creation differs.
            var TorcBronzeBronzeWolfNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeWolf");
            TorcBronzeBronzeWolfNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeWolfNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeWolfNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeWolfNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeWolfNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeWolfNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeWolfNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeWolfNecklace.Prefab);

            var TorcGoldBronzeWolfNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldWolf");
            TorcGoldBronzeWolfNecklace.Crafting.Add("forge", 1);
            TorcGoldBronzeWolfNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeWolfNecklace.RequiredItems.Add("Coins", 1000);
            TorcGoldBronzeWolfNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeWolfNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeWolfNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeWolfNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeWolfNecklace.Prefab);

            var TorcSilverBronzeWolfNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverWolf");
            TorcSilverBronzeWolfNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeWolfNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeWolfNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeWolfNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeWolfNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeWolfNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeWolfNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeWolfNecklace.Prefab);

            var TorcBronzeBronzeBasicNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeBasic");
            TorcBronzeBronzeBasicNecklace.Crafting.Add("forge", 1);
            TorcBronzeBronzeBasicNecklace.RequiredItems.Add("Bronze", 10);
            TorcBronzeBronzeBasicNecklace.RequiredItems.Add("Coins", 50);
            TorcBronzeBronzeBasicNecklace.RequiredUpgradeItems.Add("Bronze", 5);
            TorcBronzeBronzeBasicNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcBronzeBronzeBasicNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcBronzeBronzeBasicNecklace.Prefab);
            AddArmorNecklace(TorcBronzeBronzeBasicNecklace.Prefab);

            var TorcGoldBronzeBasicNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldBasic");
            TorcGoldBronzeBasicNecklace.Crafting.Add("forge", 1);
            TorcGoldBronzeBasicNecklace.RequiredItems.Add("Silver", 10);
            TorcGoldBronzeBasicNecklace.RequiredItems.Add("Coins", 1000);
            TorcGoldBronzeBasicNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcGoldBronzeBasicNecklace.RequiredUpgradeItems.Add("Coins", 500);
            TorcGoldBronzeBasicNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcGoldBronzeBasicNecklace.Prefab);
            AddArmorNecklace(TorcGoldBronzeBasicNecklace.Prefab);

            var TorcSilverBronzeBasicNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverBasic");
            TorcSilverBronzeBasicNecklace.Crafting.Add("forge", 1);
            TorcSilverBronzeBasicNecklace.RequiredItems.Add("Silver", 10);
            TorcSilverBronzeBasicNecklace.RequiredItems.Add("Coins", 20);
            TorcSilverBronzeBasicNecklace.RequiredUpgradeItems.Add("Silver", 5);
            TorcSilverBronzeBasicNecklace.RequiredUpgradeItems.Add("Coins", 50);
            TorcSilverBronzeBasicNecklace.CraftAmount = 1;
            API.MarkJewelry(TorcSilverBronzeBasicNecklace.Prefab);
            AddArmorNecklace(TorcSilverBronzeBasicNecklace.Prefab);

            // The trader items get no recipe, station or jewelry mark here. They are only added to
            // the armor set, so they still add their armor when worn in the utility slot.
            var TorcBronzeBronzeTraderNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcBronzeTrader");
            AddArmorNecklace(TorcBronzeBronzeTraderNecklace.Prefab);

            var TorcSilverBronzeTraderNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcSilverTrader");
            AddArmorNecklace(TorcSilverBronzeTraderNecklace.Prefab);

            var TorcGoldBronzeTraderNecklace = new ItemManager.Item("tq_torq_necklaces_bundle", "TorcGoldTrader");
            AddArmorNecklace(TorcGoldBronzeTraderNecklace.Prefab);

            // Declare necklace clan skills
            var BronzeShadowSkill = new SkillManager.Skill("Shadow Clan", "teq_shadow_clan_icon.png");
            // Each skill is built from a name and an icon file. Only the English description is
            // set here, while both the French name and the French description are supplied.
            BronzeShadowSkill.Description.English("Shadow Clan Skill.");
            BronzeShadowSkill.Name.French("Clan de l'Ombre.");
            BronzeShadowSkill.Description.French("Votre ascension dans le clan de l'Ombre.");
            // Lets the skill's settings be adjusted through configuration. Each of the five skills
            // sets this.
            BronzeShadowSkill.Configurable = true;

            var BronzeBoarSkill = new SkillManager.Skill("Boar Clan", "teq_boar_clan_icon.png");
            BronzeBoarSkill.Description.English("Boar Clan Skill.");
            BronzeBoarSkill.Name.French("Clan du Sanglier.");
            BronzeBoarSkill.Description.French("Votre ascension dans le clan du Sanglier.");
            BronzeBoarSkill.Configurable = true;

            var BronzeDeerSkill = new SkillManager.Skill("Deer Clan", "teq_deer_clan_icon.png");
            BronzeDeerSkill.Description.English("Deer Clan Skill.");
            BronzeDeerSkill.Name.French("Clan du Cerf.");
            BronzeDeerSkill.Description.French("Votre ascension dans le clan du Cerf.");
            BronzeDeerSkill.Configurable = true;

            var BronzeWolfSkill = new SkillManager.Skill("Wolf Clan", "teq_wolf_clan_icon.png");
            BronzeWolfSkill.Description.English("Wolf Clan Skill.");
            BronzeWolfSkill.Name.French("Clan du Loup.");
            BronzeWolfSkill.Description.French("Votre ascension dans le clan du Loup.");
            BronzeWolfSkill.Configurable = true;

            var BronzeTrollSkill = new SkillManager.Skill("Troll Clan", "teq_troll_clan_icon.png");
            BronzeTrollSkill.Description.English("Troll Clan Skill.");
            BronzeTrollSkill.Name.French("Clan du Troll.");
            BronzeTrollSkill.Description.French("Votre ascension dans le clan du Troll.");
            BronzeTrollSkill.Configurable = true;

            // Apply every Harmony patch of the assembly.
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Picks up every class marked with HarmonyPatch in this assembly: the nested armor,
            // damage and sneak patches as well as the connection patches outside this class.
            _harmony.PatchAll(assembly);
            // Starts watching the config file so that edits made on disk are reloaded while the
            // game runs.
            SetupWatcher();
        }

        private void OnDestroy()
        {
            // Writes the current config values back to the file when the plugin object is
            // destroyed.
            Config.Save();
        }

        private void SetupWatcher()
        {
            // Filters on the config file name. With IncludeSubdirectories on, same-named files in
            // subfolders of the config folder also raise events.
            FileSystemWatcher watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            // Marshals the watcher events onto the main thread through the BepInEx helper, so
            // Config.Reload does not run on a thread-pool thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            // Change, create and rename events all arrive here. If the file is not at the expected
            // path, for example after being renamed away, nothing is reloaded.
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                TorqueNecklacesLogger.LogDebug("ReadConfigValues called");
                // Rereads every bound entry from disk. Any exception, such as a malformed value,
                // is caught and logged rather than escaping the watcher callback.
                Config.Reload();
            }
            catch
            {
                TorqueNecklacesLogger.LogError($"There was an issue loading your {ConfigFileName}");
                TorqueNecklacesLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        #region ConfigOptions

        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        private static ConfigEntry<Toggle> _recipeIsActiveConfig = null!;

        /// <summary>
        /// Stored in the config as On or Off. The explicit 1 and 0 fix their numeric values.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// The object must carry an ItemDrop component, or the lookup fails with a null reference.
        /// The key is the shared name the armor patch compares, so any item with a matching shared
        /// name counts.
        /// </summary>
        public static void AddArmorNecklace(GameObject necklace)
        {
            // Add the necklace to this hashset
            armorNecklaces.Add(necklace.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /** Utility function binding a config entry and registering it with ServerSync.
        */
        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            // For example, "If on, the configuration is locked..." gets " [Synced with Server]"
            // appended when synchronizedSetting is true. Acceptable values and tags are carried
            // over unchanged.
            ConfigDescription extendedDescription =
                new ConfigDescription(
                    description.Description +
                    (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            // If the file already holds a value for this group and name, Bind returns that value
            // instead of the default.
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // The flag decides whether this entry's value follows the server's or stays local.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps a plain string description in a ConfigDescription and forwards to the full helper.
        /// </summary>
        private ConfigEntry<T> config<T>(string group, string name, T value, string description,
            bool synchronizedSetting = true) =>
            config(group, name, value, new ConfigDescription(description), synchronizedSetting);

        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order = null;
            [UsedImplicitly] public bool? Browsable = null;
            [UsedImplicitly] public string? Category = null;
            [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer = null;
        }

        #endregion
        #region Harmony functions

        // Add the utility necklace's armor to the player's body armor.
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static class ApplyUtilityArmor
        {
            /// <summary>
            /// Runs after the game's own body armor sum and adds the utility item's armor on top,
            /// but only when that item's shared name is in the set. For example, body armor 40 plus
            /// a listed necklace with armor 6 gives 46. An empty slot adds nothing.
            /// </summary>
            private static void Postfix(Player __instance, ref float __result)
            {
                ItemDrop.ItemData utilityItem = __instance.m_utilityItem;
                if (utilityItem != null && armorNecklaces.Contains(utilityItem.m_shared.m_name))
                {
                    __result += utilityItem.GetArmor();
                }
            }
        }

        // Reduce Bronze-tier necklace receiving damage
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private class ReduceDamageTakenBronze
        {
            /// <summary>
            /// Runs before the damage RPC is processed, so scaling the hit here lowers what the
            /// player takes. ApplyModifier multiplies the hit's damage, so with 0.95 a 100-damage
            /// hit becomes 95.
            /// </summary>
            [UsedImplicitly]
            private static void Prefix(Character __instance, HitData hit)
            {
                // The effect is checked first, then the type. Non-player characters carrying the
                // effect still take full damage.
                if (__instance.m_seman.HaveStatusEffect("boar_bronze_necklace_power") &&
                    __instance is Player)
                {
                    hit.ApplyModifier(0.95f);
                }
            }
        }

        // Reduce Silver-tier necklace receiving damage
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private class ReduceDamageTakenSilver
        {
            /// <summary>
            /// All three tier prefixes patch the same method and each applies its own factor. If
            /// several boar effects are active at once, they multiply: bronze and silver together
            /// give 0.95 × 0.9 = 0.855.
            /// </summary>
            [UsedImplicitly]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance.m_seman.HaveStatusEffect("boar_silver_necklace_power") &&
                    __instance is Player)
                {
                    hit.ApplyModifier(0.9f);
                }
            }
        }

        // Reduce Gold-tier necklace receiving damage
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private class ReduceDamageTakenGold
        {
            /// <summary>
            /// Gold tier gives the largest cut, so 100 damage becomes 85.
            /// </summary>
            [UsedImplicitly]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance.m_seman.HaveStatusEffect("boar_gold_necklace_power") &&
                    __instance is Player)
                {
                    hit.ApplyModifier(0.85f);
                }
            }
        }

        /// <summary>
        /// Rewrites UpdateWalking so every read of the crouch speed field becomes a call returning
        /// that speed scaled by the active shadow effect.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        public class IncreaseSneakSpeed
        {
            /// <summary>
            /// Resolved once when the class initialises. The transpiler matches instructions that
            /// load this field.
            /// </summary>
            private static FieldInfo field_m_crouchSpeed = AccessTools.Field(typeof(Character), "m_crouchSpeed");

            private static MethodInfo method_CrouchSpeed = AccessTools.Method(typeof(IncreaseSneakSpeed), nameof(IncreaseSneakSpeed.CrouchSpeed));

            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
                instructions.Select(instruction =>
                {
                    // Swapping ldfld for call keeps the stack balanced. ldfld pops the Character
                    // reference and pushes a float, and the static CrouchSpeed(Character) pops the
                    // same reference and pushes a float. Instructions that do not load this field
                    // pass through unchanged.
                    if (instruction.LoadsField(field_m_crouchSpeed))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = method_CrouchSpeed;
                    }

                    return instruction;
                });

            /// <summary>
            /// Bronze is tested before silver, and silver before gold, so only the first matching
            /// effect counts. With bronze and gold both active, a crouch speed of 2 becomes 2.3,
            /// not 3. With no shadow effect, the field value is returned as is.
            /// </summary>
            public static float CrouchSpeed(Character __instance)
            {
                if (__instance.m_seman.HaveStatusEffect("shadow_bronze_necklace_power"))
                {
                    return __instance.m_crouchSpeed * 1.15f;
                }
                else if (__instance.m_seman.HaveStatusEffect("shadow_silver_necklace_power"))
                {
                    return __instance.m_crouchSpeed * 1.3f;
                }
                else if (__instance.m_seman.HaveStatusEffect("shadow_gold_necklace_power"))
                {
                    return __instance.m_crouchSpeed * 1.5f;
                }
                else return __instance.m_crouchSpeed;
            }
        }

        #endregion
    }
    /// <summary>
    /// A shortcut with no main key never counts as pressed. Keys not listed as modifiers do not
    /// block a match.
    /// </summary>
    public static class KeyboardExtensions
    {
        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held. With no
        /// modifiers, All is true, so the main key alone decides.
        /// </summary>
        public static bool IsKeyDown(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }

        /// <summary>
        /// Same rule as IsKeyDown, but true on every frame the main key stays held.
        /// </summary>
        public static bool IsKeyHeld(this KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    public static class RegisterAndCheckVersion
    {
        /// <summary>
        /// Runs on both sides for every new connection. It registers the handler under the same
        /// name it then invokes with the local version, so each side checks the version the other
        /// sends.
        /// </summary>
        private static void Prefix(ZNetPeer peer, ref ZNet __instance)
        {
            TorqueNecklacesPlugin.TorqueNecklacesLogger.LogDebug("Registering version RPC handler");
            // Registered before the invoke, so this side is ready to answer the other side's own
            // version message on this connection.
            peer.m_rpc.Register<ZPackage>("TorqueNecklaces_VersionCheck", RpcHandlers.RPC_TorqueNecklaces_Version);
            TorqueNecklacesPlugin.TorqueNecklacesLogger.LogInfo("Invoking version check");
            ZPackage zpackage = new ZPackage();
            zpackage.Write(TorqueNecklacesPlugin.ModVersion);
            peer.m_rpc.Invoke("TorqueNecklaces_VersionCheck", zpackage);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    public static class VerifyClient
    {
        /// <summary>
        /// On the server, peer info from a connection that has not passed the version check is
        /// refused. Returning false skips the game's RPC_PeerInfo and sends the peer a version
        /// error. Clients and validated peers proceed normally.
        /// </summary>
        private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
        {
            if (!__instance.IsServer() || RpcHandlers.ValidatedPeers.Contains(rpc)) return true;
            TorqueNecklacesPlugin.TorqueNecklacesLogger.LogWarning(
                "Peer (" + rpc.m_socket.GetHostName() +
                ") never sent version or couldn't due to previous disconnect, disconnecting");
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original. The routed request
        /// carries an empty package addressed to the server's peer id.
        /// </summary>
        static void Postfix(ZNet __instance)
        {
            // asks server for configs
            ZPackage package = new ZPackage();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TorqueNecklacesRequestAdminSync", package);
        }
    }

    // show TorqueNecklaces version check error on connection panel error message
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    public class ShowConnectionError
    {
        /// <summary>
        /// The text is changed only while the failure panel is showing. Auto-size font bounds are
        /// set to 15 and 25, and the stored mismatch message is appended on a new line.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            if (__instance.m_connectionFailedPanel.activeSelf)
            {
                __instance.m_connectionFailedError.fontSizeMax = 25f;
                __instance.m_connectionFailedError.fontSizeMin = 15f;
                __instance.m_connectionFailedError.text += "\n" + TorqueNecklacesPlugin.ConnectionError;
            }
        }
    }

    // remove any disconnected peers from the validated list
    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    public static class RemoveDisconnectedPeerFromVerified
    {
        /// <summary>
        /// Server only: the peer's connection is dropped from the validated list before the game
        /// disconnects it, so a reconnect must pass the version check again.
        /// </summary>
        private static void Prefix(ZNetPeer peer, ref ZNet __instance)
        {
            if (!__instance.IsServer()) return;

            TorqueNecklacesPlugin.TorqueNecklacesLogger.LogInfo("Peer (" + peer.m_rpc.m_socket.GetHostName() + ") disconnected, removing from validated list");
            RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
        }
    }
}
