// Stand-in for the game's WearNTear, the part of a building piece that knows what it is made of.
// Only the material is kept; nothing here wears or breaks.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood,
        Marble,
        Ashstone,
        Ancient,
        Ashwood,
    }

    public MaterialType m_materialType = MaterialType.Wood;
}
