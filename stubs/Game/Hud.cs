// Stand-in for the game's Hud: here only the stamina bar, built the way the game lays it out (a
// root with a background, a fast and a slow GuiBar, the stamina text, and an animator whose
// "Visible" bool shows and hides it), and kept showing the local player's stamina.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_staminaBar2Root;
    public GuiBar m_staminaBar2Fast;
    public GuiBar m_staminaBar2Slow;
    public TMP_Text m_staminaText;
    public Animator m_staminaAnimator;

    // Each time the bar flashed because stamina ran out, and when it last did.
    public int m_staminaFlashCount;
    public float m_staminaFlashTime = -10f;

    const float BarWidth = 200f;
    const float BarHeight = 24f;

    void Awake()
    {
        instance = this;

        // The screen: the parent of every HUD element. It is its own root object, so that the
        // camera moving the game's main object does not carry the HUD along.
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        var screen = (RectTransform)m_rootObject.transform;
        screen.sizeDelta = new Vector2(1920f, 1080f);

        m_staminaBar2Root = Rect("StaminaBar2", screen, new Vector2(BarWidth, BarHeight));
        m_staminaBar2Root.anchorMin = m_staminaBar2Root.anchorMax = new Vector2(0.5f, 0f);
        m_staminaBar2Root.anchoredPosition = new Vector2(0f, 140f);

        var background = Rect("bkg", m_staminaBar2Root, Vector2.zero);
        background.anchorMin = Vector2.zero;
        background.anchorMax = Vector2.one;
        background.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

        // The slow bar lags behind as stamina drains, showing what was just spent; the fast bar
        // over it is the stamina now.
        m_staminaBar2Slow = MakeBar("slow", new Color(1f, 0.55f, 0.1f));
        m_staminaBar2Slow.m_smoothDrain = true;
        m_staminaBar2Slow.m_smoothSpeed = 0.5f;
        m_staminaBar2Fast = MakeBar("fast", new Color(1f, 0.85f, 0.2f));

        var text = Rect("StaminaText", m_staminaBar2Root, new Vector2(60f, BarHeight));
        m_staminaText = text.gameObject.AddComponent<TextMeshProUGUI>();
        m_staminaText.fontSize = 16f;

        m_staminaAnimator = m_staminaBar2Root.gameObject.AddComponent<Animator>();
        m_staminaAnimator.AddParameter("Visible", AnimatorControllerParameterType.Bool);
    }

    void OnDestroy()
    {
        if (m_rootObject != null) Destroy(m_rootObject);
        if (instance == this) instance = null;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            m_staminaAnimator.SetBool("Visible", false);
            return;
        }

        float max = player.GetMaxStamina();
        float stamina = player.GetStamina();
        float fill = max > 0f ? stamina / max : 0f;
        // The fill leaves a margin of 8 on each side inside the bar.
        float width = m_staminaBar2Root.rect.width - 16f;
        m_staminaBar2Fast.SetWidth(width);
        m_staminaBar2Slow.SetWidth(width);
        m_staminaBar2Fast.SetValue(fill);
        m_staminaBar2Slow.SetValue(fill);
        string shown = Mathf.CeilToInt(stamina).ToString();
        if (m_staminaText.text != shown) m_staminaText.text = shown;

        // The bar shows while stamina is not full, and for a moment after an empty flash.
        bool visible = stamina < max - 0.01f || Time.time - m_staminaFlashTime < 1f;
        m_staminaAnimator.SetBool("Visible", visible);
    }

    // The stamina bar flashes when an action wanted more stamina than there was.
    public void StaminaBarEmptyFlash()
    {
        m_staminaFlashCount++;
        m_staminaFlashTime = Time.time;
    }

    GuiBar MakeBar(string name, Color color)
    {
        var root = Rect(name, m_staminaBar2Root, Vector2.zero);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        var guiBar = root.gameObject.AddComponent<GuiBar>();

        // The fill grows from the left edge, 8 in from it.
        var fill = Rect("bar", root, new Vector2(BarWidth - 16f, BarHeight - 8f));
        fill.anchorMin = fill.anchorMax = new Vector2(0f, 0.5f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = new Vector2(8f, 0f);
        fill.gameObject.AddComponent<Image>().color = color;

        guiBar.m_bar = fill;
        guiBar.SetWidth(BarWidth - 16f);
        guiBar.SetValue(1f);
        return guiBar;
    }

    static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }
}
