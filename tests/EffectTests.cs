/*
 * Tests how necklace status effects and a necklace in the utility slot change a character's body
 * armor, the damage it takes and its crouch speed. Each check spawns a fresh character on a new
 * GameObject, gives it the named status effects, calls the game method and reads the result. The
 * tests run in the "plugin" collection, so the plug-in has already been started once by the shared
 * fixture.
 */
using UnityEngine;
using Xunit;

[Collection("plugin")]
public class EffectTests
{
    private static T Spawn<T>(params string[] effects) where T : Character
    {
        var character = new GameObject().AddComponent<T>();
        foreach (var effect in effects) character.m_seman.AddStatusEffect(effect);
        return character;
    }

    /// <summary>
    /// Only the name and armor are set, so the check depends on these two fields alone.
    /// </summary>
    private static ItemDrop.ItemData Item(string name, float armor) => new() { m_shared = { m_name = name, m_armor = armor } };

    [Fact]
    public void Only_a_necklace_in_the_utility_slot_adds_its_armor()
    {
        var player = Spawn<Player>();
        player.m_chestItem = Item("ArmorChest", 10);
        Assert.Equal(10, player.GetBodyArmor());
        player.m_utilityItem = Item("TorcGoldTrader", 4);
        Assert.Equal(14, player.GetBodyArmor());
        // The same 4 armor in the same slot counts for the trader torc (10 + 4 = 14) but not for a
        // Wishbone, so the total falls back to the chest's 10.
        player.m_utilityItem = Item("Wishbone", 4);
        Assert.Equal(10, player.GetBodyArmor());
    }

    private static float DamageTaken(Character character)
    {
        // The return value is the health lost from a single 100-point hit, so it reads directly as
        // the percentage of the hit that got through.
        float health = character.health;
        character.RPC_Damage(0, new HitData { m_damage = 100 });
        return health - character.health;
    }

    [Fact]
    public void Boar_effects_reduce_a_players_damage_and_multiply()
    {
        Assert.Equal(95, DamageTaken(Spawn<Player>("boar_bronze_necklace_power")), 3);
        Assert.Equal(90, DamageTaken(Spawn<Player>("boar_silver_necklace_power")), 3);
        Assert.Equal(85, DamageTaken(Spawn<Player>("boar_gold_necklace_power")), 3);
        // Two effects multiply rather than add: 100 × 0.95 × 0.9 = 85.5, not the 85 that adding 5%
        // and 10% would give.
        Assert.Equal(85.5, DamageTaken(Spawn<Player>("boar_bronze_necklace_power", "boar_silver_necklace_power")), 3);
        // A plain Character rather than a Player keeps the full 100 even with the gold effect.
        Assert.Equal(100, DamageTaken(Spawn<Character>("boar_gold_necklace_power")));
    }

    private static float CrouchSpeed(params string[] effects)
    {
        var player = Spawn<Player>(effects);
        player.m_crouching = true;
        player.UpdateWalking(0.5f);
        return player.m_currentSpeed;
    }

    [Fact]
    public void Shadow_effects_raise_the_crouch_speed_and_the_first_tier_found_wins()
    {
        Assert.Equal(2.3, CrouchSpeed("shadow_bronze_necklace_power"), 3);
        Assert.Equal(2.6, CrouchSpeed("shadow_silver_necklace_power"), 3);
        Assert.Equal(3, CrouchSpeed("shadow_gold_necklace_power"), 3);
        // With no effects the crouch speed stays at its base of 2.
        Assert.Equal(2, CrouchSpeed());
        // The gold effect is added first, yet the result is bronze's 2.3.
        Assert.Equal(2.3, CrouchSpeed("shadow_gold_necklace_power", "shadow_bronze_necklace_power"), 3);
    }
}
