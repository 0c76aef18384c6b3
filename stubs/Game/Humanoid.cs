// Stand-in for the game's Humanoid: a character with hands. It holds what it finds in its hand bones at the
// start (the host puts a club in the right hand), can put the held items away and take them back, and answers
// the equipment's movement and stamina modifiers from what it holds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    // What HideHandItems put away, for ShowHandItems to take back.
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    // The objects of the held items in the hand bones: shown while held, hidden while put away.
    protected GameObject m_rightItemInstance;
    protected GameObject m_leftItemInstance;

    protected override void Awake()
    {
        base.Awake();
        Hold(Bone("RightHand"), out m_rightItem, out m_rightItemInstance);
        Hold(Bone("LeftHand"), out m_leftItem, out m_leftItemInstance);
    }

    private static void Hold(Transform hand, out ItemDrop.ItemData item, out GameObject instance)
    {
        var drop = hand != null ? hand.GetComponentInChildren<ItemDrop>() : null;
        item = drop != null ? drop.m_itemData : null;
        instance = drop != null ? drop.gameObject : null;
    }

    // A bone of the visual's armature, found by name at any depth.
    protected Transform Bone(string name) => m_visual != null ? Find(m_visual, name) : null;

    private static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            var found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }

    // Puts the held items away (here at once: there is no sheathing animation). True when something was held.
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            m_rightItem = null;
            if (m_rightItemInstance != null) m_rightItemInstance.SetActive(false);
        }
        if (!onlyRightHand && m_leftItem != null)
        {
            m_hiddenLeftItem = m_leftItem;
            m_leftItem = null;
            if (m_leftItemInstance != null) m_leftItemInstance.SetActive(false);
        }
        return true;
    }

    // Takes back into the hands what HideHandItems put away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand, bool animation)
    {
        if (m_hiddenRightItem != null && m_rightItem == null)
        {
            m_rightItem = m_hiddenRightItem;
            if (m_rightItemInstance != null) m_rightItemInstance.SetActive(true);
        }
        m_hiddenRightItem = null;
        if (onlyRightHand) return;
        if (m_hiddenLeftItem != null && m_leftItem == null)
        {
            m_leftItem = m_hiddenLeftItem;
            if (m_leftItemInstance != null) m_leftItemInstance.SetActive(true);
        }
        m_hiddenLeftItem = null;
    }

    // The sums over the held items: a share taken off (movement) or added to (jump, run) the stamina costs.
    public float GetEquipmentMovementModifier() => Sum(i => i.m_shared.m_movementModifier);
    public float GetEquipmentJumpStaminaModifier() => Sum(i => i.m_shared.m_jumpStaminaModifier);
    public float GetEquipmentRunStaminaModifier() => Sum(i => i.m_shared.m_runStaminaModifier);

    private float Sum(System.Func<ItemDrop.ItemData, float> of)
        => (m_rightItem != null ? of(m_rightItem) : 0f) + (m_leftItem != null ? of(m_leftItem) : 0f);
}
