// Stand-in for the game's Skills: a player's skill levels. Only the types that GetSkillDef knows get a skill;
// raising one fills its accumulator by the def's step, and a full accumulator is a level (1 + level/10 needed).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    // The game's own types are all below 1000; other numbers are left for mods.
    public enum SkillType
    {
        None = 0,
        Clubs = 3,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Dodge = 108,
        All = 999,
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        // True when a level was gained.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increaseStep * factor;
            bool up = false;
            while (m_level < 100f && m_accumulator >= NextLevelRequirement())
            {
                m_accumulator -= NextLevelRequirement();
                m_level = Mathf.Min(100f, m_level + 1f);
                up = true;
            }
            return up;
        }

        public float NextLevelRequirement() => 1f + m_level / 10f;
    }

    // The game's skills, one def per type (but None and All).
    public List<SkillDef> m_skills = new List<SkillDef>
    {
        new SkillDef { m_skill = SkillType.Clubs, m_description = "$skill_clubs_description" },
        new SkillDef { m_skill = SkillType.Jump, m_description = "$skill_jump_description" },
        new SkillDef { m_skill = SkillType.Sneak, m_description = "$skill_sneak_description" },
        new SkillDef { m_skill = SkillType.Run, m_description = "$skill_run_description" },
        new SkillDef { m_skill = SkillType.Dodge, m_description = "$skill_dodge_description" },
    };

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private SkillDef GetSkillDef(SkillType type)
    {
        foreach (var def in m_skills)
            if (def.m_skill == type) return def;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        var def = GetSkillDef(skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;

    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All) return;
        GetSkill(skillType)?.Raise(factor);
    }
}
