// Stand-in for the game's GameCamera: the third-person camera. Every frame it stands behind and
// above the local player, looking the way the player looks, at the field of view m_fov. The
// Camera itself sits on a child object tagged MainCamera, so Camera.main finds it and it follows
// this transform.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    // Free-fly is the game's debug camera; nothing turns it on here but a test.
    public static bool s_freeFly;

    public float m_fov = 65f;
    public float m_distance = 4f;
    public float m_height = 2f;
    public Camera m_skyCamera;

    Camera m_camera;

    public static bool InFreeFly() => s_freeFly;

    void Awake()
    {
        instance = this;
        var go = new GameObject("Main Camera");
        go.tag = "MainCamera";
        go.transform.SetParent(transform, false);
        m_camera = go.AddComponent<Camera>();
        m_camera.fieldOfView = m_fov;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !s_freeFly)
        {
            Vector3 look = player.GetLookDir();
            if (look.sqrMagnitude < 1e-6f) look = player.transform.forward;
            // Behind along the level heading, so looking up or down does not put the camera under
            // the ground or over the head.
            Vector3 heading = new Vector3(look.x, 0f, look.z);
            if (heading.sqrMagnitude < 1e-6f) heading = player.transform.forward;
            heading.Normalize();
            transform.position = player.transform.position - heading * m_distance + Vector3.up * m_height;
            transform.rotation = Quaternion.LookRotation(look.normalized);
        }
        if (m_camera != null) m_camera.fieldOfView = m_fov;
        if (m_skyCamera != null) m_skyCamera.fieldOfView = m_fov;
    }
}
