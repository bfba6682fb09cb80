// Stand-ins for the game's own items, status effects, hits and characters: each does the game's plain work.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public float GetArmor() => m_shared.m_armor;

        public class SharedData
        {
            public string m_name = "";
            public float m_armor;
        }
    }
}

public class SEMan
{
    private readonly HashSet<string> m_statusEffects = new();

    public bool HaveStatusEffect(string name) => m_statusEffects.Contains(name);

    // Equipping a necklace gives its status effect in the game; here the host gives and takes them.
    public void AddStatusEffect(string name) => m_statusEffects.Add(name);

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();
}

public class HitData
{
    public float m_damage;

    public void ApplyModifier(float multiplier) => m_damage *= multiplier;
}

public class Character : MonoBehaviour
{
    public SEMan m_seman = new();
    public float health = 1000f;
    public float m_crouchSpeed = 2f;
    public bool m_crouching;
    public float m_currentSpeed;
    public float m_position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => health -= hit.m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        if (!m_crouching) return;
        m_currentSpeed = m_crouchSpeed;
        m_position += m_currentSpeed * dt;
    }
}

public class Player : Character
{
    public ItemDrop.ItemData? m_utilityItem;
    public ItemDrop.ItemData? m_chestItem;
    public ItemDrop.ItemData? m_legItem;

    // The utility slot is not an armour slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => (m_chestItem?.GetArmor() ?? 0f) + (m_legItem?.GetArmor() ?? 0f);
}
