using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyleVel.Shared
{
    // A mod's own skill, known to the game beside its own: the players' Skills can get, level
    // and raise it, the skills list shows it with its icon and description, and its name follows
    // the game's language.
    internal sealed class Skill : IDisposable
    {
        // The game asks GetSkillDef for every skill it makes; the patch answers for ours.
        private static readonly Dictionary<Skills.SkillType, Skill> Known = new Dictionary<Skills.SkillType, Skill>();
        private static Harmony _harmony;

        public readonly Skills.SkillType Type;
        private readonly Skills.SkillDef _def;
        private readonly string _name, _nameKey, _group;

        /// <summary>
        /// The same for an id on every machine and at every start, and above the game's own
        /// types, which stay below 1000.
        /// </summary>
        public static Skills.SkillType TypeFor(string id) =>
            (Skills.SkillType)(1000 + (int)((uint)id.GetStableHashCode() % 1000000u));

        public Skill(string id, string name, string nameToken, string descriptionToken, Sprite icon)
        {
            Type = TypeFor(id);
            _name = name;
            _nameKey = nameToken.TrimStart('$');
            _group = "skill " + id;
            _def = new Skills.SkillDef { m_skill = Type, m_icon = icon, m_description = descriptionToken, m_increaseStep = 1f };
            Known[Type] = this;
            if (_harmony == null)
            {
                _harmony = new Harmony("CyleVel.Shared.Skill");
                _harmony.Patch(AccessTools.Method(typeof(Skills), "GetSkillDef"),
                    postfix: new HarmonyMethod(typeof(Skill), nameof(GetSkillDef)));
            }
            Localization.OnLanguageChange += Name;
            Name();
        }

        /// <summary>How fast it rises: 1 like the game's own skills, 0 not at all.</summary>
        public float Gain
        {
            get => _def.m_increaseStep;
            set => _def.m_increaseStep = Mathf.Max(0f, value);
        }

        // The game shows a skill under $skill_<type number>: that is the text of the name token
        // in the player's language, or the plain name where there is none.
        private void Name()
        {
            string text = Translations.T(_nameKey);
            if (string.IsNullOrEmpty(text) || text == _nameKey) text = _name;
            Translations.AddWords(_group, "English", new Dictionary<string, string> { ["skill_" + (int)Type] = text });
        }

        private static void GetSkillDef(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            if (__result == null && Known.TryGetValue(type, out Skill skill)) __result = skill._def;
        }

        public void Dispose()
        {
            if (!Known.TryGetValue(Type, out Skill known) || known != this) return;
            Known.Remove(Type);
            Localization.OnLanguageChange -= Name;
            Translations.RemoveWords(_group);
            if (Known.Count > 0) return;
            _harmony.UnpatchAll(_harmony.Id);
            _harmony = null;
        }
    }
}
