// Stand-in for the game's GuiBar: a bar on the screen whose fill, the child m_bar, is as wide as
// the bar's full width times its value. A smooth bar glides to a new value instead of jumping
// (m_smoothFill when it rises, m_smoothDrain when it falls).
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public bool m_smoothFill;
    public bool m_smoothDrain;
    // How much of the full bar a smooth bar moves in a second.
    public float m_smoothSpeed = 1f;

    float m_width = 100f;
    float m_value = 1f;
    float m_target = 1f;

    void Update()
    {
        if (m_value == m_target) return;
        m_value = Mathf.MoveTowards(m_value, m_target, m_smoothSpeed * Time.deltaTime);
        Apply();
    }

    // The width of the full bar.
    public void SetWidth(float width)
    {
        if (width == m_width) return;
        m_width = width;
        Apply();
    }

    // 0 is empty, 1 full.
    public void SetValue(float value)
    {
        m_target = Mathf.Clamp01(value);
        bool smooth = m_target > m_value ? m_smoothFill : m_smoothDrain;
        if (!smooth) m_value = m_target;
        Apply();
    }

    // The value the bar shows now (a smooth bar may still be on its way to the last one set).
    public float GetValue() => m_value;

    public void SetColor(Color color)
    {
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (image != null) image.color = color;
    }

    void Apply()
    {
        if (m_bar != null) m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * m_value);
    }
}
