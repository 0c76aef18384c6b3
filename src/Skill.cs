/*
 * Registers the parkour skill through a shared skill helper and gives it an icon and a description
 * whose numbers come from the plugin's settings. Create disposes any earlier skill object before
 * building a new one, so calling it again replaces the skill rather than adding a second. Reset
 * disposes it and leaves the Gain setter with nothing to change. The icon is an embedded PNG
 * decoded through a reflected image loader; any failure on that path falls back to an icon drawn
 * pixel by pixel. Factor and Level return 0 for a missing player or for one without skills.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using CyleVel.Shared;

namespace Parkour
{
    // The parkour skill: its type, its icon and the numbers shown in its description.
    internal static class Skill
    {
        public static readonly Skills.SkillType Type = CyleVel.Shared.Skill.TypeFor("com.quad.parkour");

        private static CyleVel.Shared.Skill _skill;

        public static float Factor(Player p)
        {
            return p != null && p.GetSkills() != null ? p.GetSkillFactor(Type) : 0f;
        }

        public static float Level(Player p)
        {
            return p != null && p.GetSkills() != null ? p.GetSkills().GetSkillLevel(Type) : 0f;
        }

        public static float Gain
        {
            set
            {
                // The value is forwarded only when a skill exists and the value differs, so
                // setting Gain before Create or after Reset does nothing.
                if (_skill != null && _skill.Gain != value)
                {
                    _skill.Gain = value;
                }
            }
        }

        public static void Create()
        {
            _skill?.Dispose();
            _skill = new CyleVel.Shared.Skill("com.quad.parkour", "Parkour", "$parkour_skill",
                "$parkour_skill_description", LoadIcon());
            Describe();
        }

        private static void Describe()
        {
            // Most placeholders are filled from a single setting formatted by Number. The kick
            // lines instead compute a count through Moves.KicksAt and also pass the three settings
            // that count depends on.
            Translations.Fill("parkour_skill_description", "run0", Plugin.WallRunMin, Number);
            Translations.Fill("parkour_skill_description", "run100", Plugin.WallRunMax, Number);
            Translations.Fill("parkour_skill_description", "kicks0", () => Moves.KicksAt(0f).ToString(CultureInfo.InvariantCulture), Plugin.KicksAtSkill0, Plugin.KickEveryLevels, Plugin.KicksMax);
            Translations.Fill("parkour_skill_description", "kicks100", () => Moves.KicksAt(100f).ToString(CultureInfo.InvariantCulture), Plugin.KicksAtSkill0, Plugin.KickEveryLevels, Plugin.KicksMax);

            Translations.Fill("parkour_skill_description", "climb0", Plugin.ClimbMin, Number);
            Translations.Fill("parkour_skill_description", "climb100", Plugin.ClimbMax, Number);

            Translations.Fill("parkour_skill_description", "roll0", Plugin.RollSafeMin, Number);
            Translations.Fill("parkour_skill_description", "roll100", Plugin.RollSafeMax, Number);
        }

        /// <summary>
        /// Gives at most one decimal, in invariant culture: 12 becomes "12" and 7.5 becomes "7.5",
        /// never "7,5".
        /// </summary>
        private static string Number(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        public static void Reset()
        {
            _skill?.Dispose();
            _skill = null;
        }

        // The embedded icon if it loads, otherwise a drawn one.
        private static Sprite LoadIcon()
        {
            Texture2D texture = null;
            try
            {
                using (Stream s = typeof(Skill).Assembly.GetManifestResourceStream("skill-icon.png"))
                {
                    if (s != null)
                    {
                        byte[] data = new byte[s.Length];
                        s.Read(data, 0, data.Length);
                        texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // LoadImage is null when the image conversion type or method cannot be
                        // found. In that case, or when decoding returns false, the texture is
                        // dropped so the drawn icon is used instead. The null target works because
                        // the reflected method is static.
                        if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { texture, data }))
                        {
                            texture = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Parkour skill icon: " + ex.Message);
                texture = null;
            }

            if (texture == null)
            {
                texture = DrawIcon();
            }

            texture.name = "parkour_skill_icon";
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(.5f, .5f));
        }

        // A figure climbing beside a column of steps.
        private static Texture2D DrawIcon()
        {
            const int Size = 64;
            Texture2D icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[Size * Size];
            Color32 ink = new Color32(0xEC, 0xDE, 0xBE, 0xFF);

            void Dot(float x, float y, float r)
            {
                // The scan box reaches one pixel past the radius and is clamped to the 64 by 64
                // grid. Alpha fades over about one pixel at the rim. A pixel is replaced only by a
                // higher alpha, so overlapping dots never thin each other.
                for (int yy = Mathf.Max(0, (int)(y - r - 1f)); yy <= Mathf.Min(Size - 1, (int)(y + r + 1f)); yy++)
                {
                    for (int xx = Mathf.Max(0, (int)(x - r - 1f)); xx <= Mathf.Min(Size - 1, (int)(x + r + 1f)); xx++)
                    {
                        float d = Mathf.Sqrt((xx - x) * (xx - x) + (yy - y) * (yy - y));
                        byte a = (byte)(Mathf.Clamp01(r + .5f - d) * 0xFF);
                        if (a > px[yy * Size + xx].a)
                        {
                            px[yy * Size + xx] = new Color32(ink.r, ink.g, ink.b, a);
                        }
                    }
                }
            }

            // The steps: a column with a gap every ten rows and a notch alternating sides.
            for (int y = 6; y < Size - 6; y++)
            {
                for (int x = Size - 16; x < Size - 6; x++)
                {
                    // Rows where y is a multiple of ten stay empty. For y = 15, y / 10 is 1 (odd),
                    // so the notch sits at x = 50; for y = 25, y / 10 is 2 (even), so it sits at x
                    // = 53.
                    if (y % 10 != 0 && !(y / 10 % 2 == 0 ? x == Size - 11 : x == Size - 14))
                    {
                        px[y * Size + x] = ink;
                    }
                }
            }

            // The body, tapering as it rises.
            for (float t = 0; t <= 1; t += .01f)
            {
                // As t goes from 0 to 1, x runs from 45 down to 15 while y climbs from 12 to 44
                // along a quarter sine, steep at first and then flattening. The radius shrinks
                // from 4.5 to 2.5 along the way.
                float x = Mathf.Lerp(Size - 19, Size - 49, t);
                float y = 12 + 32 * Mathf.Sin(t * Mathf.PI / 2f);
                Dot(x, y, Mathf.Lerp(4.5f, 2.5f, t));
            }

            // The head.
            Dot(Size - 51, Size - 12, 6f);

            // The pixel array is written in full and then applied, so the sprite shows the drawing
            // rather than an untouched texture.
            icon.SetPixels32(px);
            icon.Apply();
            return icon;
        }

        /// <summary>
        /// Resolved once by assembly-qualified name, and null if that module or overload is absent.
        /// </summary>
        private static readonly MethodInfo LoadImage = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
            .GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
    }
}
