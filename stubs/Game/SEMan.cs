// Stand-in for the game's SEMan: a character's status effects (kept by the hash of their name, such as Wet)
// and the hooks through which effects change jumps, sprinting and falls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<int> m_statusEffects = new List<int>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    // True when the effect was not on before.
    public bool AddStatusEffect(int nameHash)
    {
        if (m_statusEffects.Contains(nameHash)) return false;
        m_statusEffects.Add(nameHash);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Contains(nameHash);

    // None of the effects in this world (being wet) changes these; the hooks keep a cost from going below zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        if (damage < 0f) damage = 0f;
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir, bool minZero = true)
    {
        if (minZero && drain < 0f) drain = 0f;
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }
}
