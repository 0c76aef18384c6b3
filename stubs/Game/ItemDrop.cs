// Stand-in for the game's ItemDrop: an item's object in the world (here the club in the player's hand), with
// the data of the item: its name and the modifiers it gives while held.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public float m_movementModifier;
            public float m_jumpStaminaModifier;
            public float m_runStaminaModifier;
        }
    }
}
