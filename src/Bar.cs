using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Parkour
{
    // A blue copy of the stamina bar, drawn right above it. It shows the value a move reports
    // and, during a wall run or after a kick, how many kicks are left. It fades out a second
    // after the last value.
    internal static class Bar
    {
        /// <summary>
        /// Stays true for one second after the last reported value, and is always false before a
        /// copy exists.
        /// </summary>
        public static bool Showing => _bar != null && Time.time - _shownAt < 1f;
        public static float Value => _value;

        private static readonly Color Blue = new(0.30f, 0.62f, 1.00f);
        private static readonly Color PaleBlue = new(0.62f, 0.82f, 1.00f);

        const string Name = "parkour_bar";

        static GameObject _bar;
        static RectTransform _rect;
        static GuiBar _fast, _slow;
        static TMP_Text _count;
        static Animator _anim;
        static CanvasGroup _group;
        static float _value;
        /// <summary>
        /// Starting at -10 puts the bar past its one-second window, so nothing shows until a move
        /// reports a value.
        /// </summary>
        static float _shownAt = -10f;

        // Removes the copy and forgets everything found with it; the next Late makes it again.
        public static void Destroy()
        {
            if (_bar != null) Object.Destroy(_bar);
            _bar = null; _rect = null; _slow = null; _fast = null; _count = null;
            _anim = null; _group = null;
            _shownAt = -10f;
        }


        public static void Late()
        {
            var p = Player.m_localPlayer;
            var hud = Hud.instance;
            if (p == null || hud == null || hud.m_staminaBar2Root == null) return;

            // -1 means no value; with the mod or the bar turned off nothing refreshes the shown
            // time, so the bar fades out.
            var want = Plugin.Enabled.Value && Plugin.ShowBar.Value ? Moves.BarValue(p) : -1f;
            if (want >= 0f) { _shownAt = Time.time; _value = want; }
            bool visible = Time.time - _shownAt < 1f;

            // The copy is only made once there is something to show. When Make returns false,
            // nothing more is done this frame.
            if (_bar == null && (!visible || !Make(hud))) return;

            var src = hud.m_staminaBar2Root;
            // The fill is 16 narrower than the stamina bar but at least 32 wide, e.g. a 200 wide
            // source gives a 184 fill in a 200 wide copy.
            float w = Mathf.Max(32f, src.rect.width - 16f);

            // right above the stamina bar's top edge
            _rect.anchoredPosition = src.anchoredPosition + new Vector2(0f, src.rect.height + 2f);
            _rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w + 16f);

            _fast?.SetWidth(w);
            _slow?.SetWidth(w);
            _fast?.SetValue(_value);
            _slow?.SetValue(_value);

            if (_count != null)
            {
                // only during a wall run, or after a kick
                bool show = Moves.State == Move.WallRun || (Moves.State == Move.None && Moves.KicksUsed > 0);
                // An empty string hides the count.
                string digit = show ? Moves.KicksLeft(p).ToString() : "";
                // Text is only assigned when it changes, because setting a TextMeshPro text makes
                // it rebuild.
                if (_count.text != digit) _count.text = digit;
            }

            if (_anim != null) _anim.SetBool("Visible", visible);
            else if (_group != null)
                _group.alpha = Mathf.MoveTowards(_group.alpha, visible ? 1f : 0f, Time.deltaTime * 3f);
        }


        // Copies the stamina bar next to itself and tints the copy's fill.
        static bool Make(Hud hud)
        {
            var src = hud.m_staminaBar2Root;
            var parent = src.parent;
            if (parent == null) return false;

            // leftovers from a hot reload
            foreach (var old in parent.Cast<Transform>().Where(t => t.name == Name).ToList())
                Object.Destroy(old.gameObject);

            _bar = Object.Instantiate(src.gameObject, parent);
            _bar.name = Name;
            _bar.SetActive(true);
            _rect = (RectTransform)_bar.transform;

            var delayed = _bar.GetComponentsInChildren<GuiBar>(true);
            _fast = delayed.FirstOrDefault(b =>
                hud.m_staminaBar2Fast != null && b.name == hud.m_staminaBar2Fast.name) ?? delayed.FirstOrDefault();
            _slow = delayed.FirstOrDefault(b =>
                b != _fast && hud.m_staminaBar2Slow != null && b.name == hud.m_staminaBar2Slow.name);

            Tint(_fast, Blue);

            // The lagging bar has no meaning here; the fill shows the value directly.
            if (_slow != null) { _slow.gameObject.SetActive(false); _slow = null; }
            if (_fast != null) { _fast.m_smoothFill = false; _fast.m_smoothDrain = false; }

            _count = hud.m_staminaText != null
                ? _bar.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == hud.m_staminaText.name)
                : null;
            if (_count != null) _count.text = "";

            // Whatever fades the stamina bar away itself is what shows and hides this; when the
            // copy cannot find it, our own canvas group does the same job.
            _anim = null;
            var anim = hud.m_staminaAnimator;
            // Only an animator on the stamina bar or below it has a counterpart inside the copy.
            if (anim != null && (anim.transform == src || anim.transform.IsChildOf(src)))
            {
                var there = Path(src, anim.transform);
                // An empty path means the animator sits on the bar's own root.
                var at = there.Length == 0 ? _bar.transform : _bar.transform.Find(there);
                _anim = at != null ? at.GetComponent<Animator>() : null;
                // Late drives the "Visible" bool, so an animator without that parameter cannot
                // show or hide the copy.
                if (_anim != null && !_anim.parameters.Any(x => x.name == "Visible")) _anim = null;
            }

            _group = null;
            if (_anim == null)
            {
                _group = _bar.GetComponent<CanvasGroup>();
                if (_group == null) _group = _bar.AddComponent<CanvasGroup>();
                // The copy starts transparent and fades in.
                _group.alpha = 0f;
            }

            // Without a fill bar the copy counts as failed.
            return _fast != null;
        }


        static void Tint(GuiBar bar, Color color)
        {
            if (bar == null) return;
            bar.SetColor(color);
            var img = bar.m_bar != null ? bar.m_bar.GetComponent<Image>() : null;
            if (img != null) img.color = color;
        }


        static string Path(Transform root, Transform t)
        {
            string s = "";
            while (t != null && t != root) { s = s.Length == 0 ? t.name : t.name + "/" + s; t = t.parent; }
            return s;
        }
    }
}
