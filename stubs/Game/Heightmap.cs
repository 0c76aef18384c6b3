// Stand-in for the game's Heightmap (the terrain): here a marker on a terrain box, answering
// which ground a step lands on.
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    // Flat enough ground is grass; a slope steeper than the limit is bare ground.
    public FootStep.GroundMaterial GetGroundMaterial(Vector3 normal, Vector3 point, float limit)
    {
        return normal.y >= limit ? FootStep.GroundMaterial.Grass : FootStep.GroundMaterial.GenericGround;
    }
}
