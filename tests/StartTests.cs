/*
 * Checks what starting the plug-in leaves behind. This includes the single config entry, which is
 * bound as ServerSync's locking entry and written to the config file, and the exact set of methods
 * Harmony patched. It also covers the 21 registered necklaces with their recipes and jewelry
 * registration, and the five clan skills with their English and French texts. Each test only reads
 * state the shared fixture created once, so the tests do not depend on each other's order.
 */
using System.Reflection;
using HarmonyLib;
using ItemManager;
using ServerSync;
using SkillManager;
using TorqueNecklaces;
using Xunit;

[Collection("plugin")]
public class StartTests(PluginFixture fixture)
{
    [Fact]
    public void Start_binds_the_synced_locking_entry_and_applies_every_patch()
    {
        var entry = fixture.Plugin.Config.Single().Value;
        Assert.Equal(TorqueNecklacesPlugin.Toggle.On, entry.BoxedValue);
        // ConfigSync is a private static field, so it is read by reflection.
        var configSync = (ConfigSync)typeof(TorqueNecklacesPlugin)
            .GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.Same(entry, configSync.LockingEntry);
        Assert.Contains(
            "[1 - General]\n\n## If on, the configuration is locked and can be changed by server admins only. [Synced with Server]\n" +
            "Lock Configuration = On\n", File.ReadAllText(fixture.ConfigFile));
        // The patched method names are sorted before comparing, so the order in which patches were
        // applied does not matter.
        Assert.Equal(
            ["Disconnect", "GetBodyArmor", "OnNewConnection", "RPC_Damage", "RPC_PeerInfo", "ShowConnectError", "UpdateWalking"],
            Harmony.GetAllPatchedMethods().Select(m => m.Name).Order());
    }

    [Fact]
    public void Awake_registers_the_necklaces_with_their_recipes_and_marks_the_crafted_ones_as_jewelry()
    {
        // ToDictionary throws on a repeated key, so this also checks that prefab names are unique.
        var items = Item.RegisteredItems.ToDictionary(i => i.Prefab.name);
        Assert.Equal(21, items.Count);
        var goldBoar = items["TorcGoldBoar"];
        Assert.Equal([("gemcutters_table", 3)], goldBoar.Crafting.Stations);
        // The gold boar caps its station level at 3, while the bronze wolf below sets no cap.
        Assert.Equal(3, goldBoar.MaximumRequiredStationLevel);
        Assert.Equal([("Silver", 10), ("Coins", 1000)], goldBoar.RequiredItems.Requirements);
        Assert.Equal([("Silver", 5), ("Coins", 500)], goldBoar.RequiredUpgradeItems.Requirements);
        var bronzeWolf = items["TorcBronzeWolf"];
        Assert.Equal([("forge", 1)], bronzeWolf.Crafting.Stations);
        Assert.Null(bronzeWolf.MaximumRequiredStationLevel);
        Assert.Equal([("Bronze", 10), ("Coins", 50)], bronzeWolf.RequiredItems.Requirements);
        Assert.Equal([("Bronze", 5), ("Coins", 50)], bronzeWolf.RequiredUpgradeItems.Requirements);
        // This count adds up with the others: 17 forge items, plus the gold boar at the gemcutters
        // table, plus three traders with no station, makes 21.
        Assert.Equal(17, items.Values.Count(i => i.Crafting.Stations.SequenceEqual([("forge", 1)])));
        string[] traders = ["TorcBronzeTrader", "TorcSilverTrader", "TorcGoldTrader"];
        Assert.All(traders, t => Assert.Empty(items[t].Crafting.Stations));
        // The jewelry list must match every non-trader prefab, in registration order.
        Assert.Equal(items.Values.Where(i => !traders.Contains(i.Prefab.name)).Select(i => i.Prefab),
            Jewelcrafting.API.Jewelry);
    }

    [Fact]
    public void Awake_declares_the_five_configurable_clan_skills_in_english_and_french()
    {
        Assert.Equal(["Shadow Clan", "Boar Clan", "Deer Clan", "Wolf Clan", "Troll Clan"],
            Skill.Skills.Select(s => s.Name.Texts["English"]));
        Assert.All(Skill.Skills, s => Assert.True(s.Configurable));
        // Index 4 is the Troll skill, following the declaration order checked above.
        var troll = Skill.Skills[4];
        Assert.Equal("teq_troll_clan_icon.png", troll.Icon);
        Assert.Equal("Clan du Troll.", troll.Name.Texts["French"]);
        Assert.Equal("Troll Clan Skill.", troll.Description.Texts["English"]);
        Assert.Equal("Votre ascension dans le clan du Troll.", troll.Description.Texts["French"]);
    }
}
