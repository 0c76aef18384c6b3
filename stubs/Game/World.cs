// Stand-in for the game's world setup, for the host (example/, tests): the game's main object, solid boxes, the
// player's body as the game's prefab has it, and a reset to an empty world.
using System;
using UnityEngine;

public static class World
{
    private static int s_boxes;

    // The bones of a human standing at the origin facing +z: name, parent, position relative to the parent (m).
    private static readonly (string name, string parent, Vector3 at)[] s_bones =
    {
        ("Hips", "Armature", new Vector3(0f, 0.95f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.13f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.14f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.18f, 0f)),
        ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("LeftShoulder", "Spine2", new Vector3(-0.05f, 0.12f, 0f)),
        ("LeftArm", "LeftShoulder", new Vector3(-0.13f, 0f, 0f)),
        ("LeftForeArm", "LeftArm", new Vector3(0f, -0.28f, 0f)),
        ("LeftHand", "LeftForeArm", new Vector3(0f, -0.26f, 0f)),
        ("RightShoulder", "Spine2", new Vector3(0.05f, 0.12f, 0f)),
        ("RightArm", "RightShoulder", new Vector3(0.13f, 0f, 0f)),
        ("RightForeArm", "RightArm", new Vector3(0f, -0.28f, 0f)),
        ("RightHand", "RightForeArm", new Vector3(0f, -0.26f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.42f, 0.01f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.4f, -0.01f)),
        ("LeftToeBase", "LeftFoot", new Vector3(0f, -0.05f, 0.13f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)),
        ("RightLeg", "RightUpLeg", new Vector3(0f, -0.42f, 0.01f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.4f, -0.01f)),
        ("RightToeBase", "RightFoot", new Vector3(0f, -0.05f, 0.13f)),
    };

    // The game in the given language, with its main object: the HUD and the camera.
    public static GameObject Start(string language = "English")
    {
        Localization.SetupLanguage(language);
        var main = new GameObject("_GameMain");
        main.AddComponent<Hud>();
        main.AddComponent<GameCamera>();
        return main;
    }

    // A solid box centred at centre, size metres along x, y, z. A building piece knows its material (default Wood);
    // a terrain box is ground with a heightmap.
    public static GameObject Box(Vector3 centre, Vector3 size, string layer = "static_solid", string material = null)
    {
        int index = LayerMask.NameToLayer(layer);
        if (index < 0) throw new ArgumentException("no layer named " + layer);
        var go = new GameObject("box " + ++s_boxes) { layer = index };
        go.transform.position = centre;
        go.AddComponent<BoxCollider>().size = size;
        if (layer == "piece")
        {
            var piece = go.AddComponent<WearNTear>();
            piece.m_materialType = material == null ? WearNTear.MaterialType.Wood
                : (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), material, true);
        }
        else if (layer == "terrain") go.AddComponent<Heightmap>();
        return go;
    }

    // A player standing at feet, facing yaw degrees. The local one is the one the buttons move; another is
    // someone else's (its ZDO owned elsewhere), seen from here.
    // There is one local player: spawning it again takes the old body away first, as a respawn does.
    public static Player SpawnPlayer(Vector3 feet, float yaw, bool local = true)
    {
        if (local && Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = feet;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.85f;
        capsule.center = new Vector3(0f, 0.925f, 0f);
        go.AddComponent<Rigidbody>();
        var nview = go.AddComponent<ZNetView>();
        if (!local) nview.GetZDO().m_owner = 2;
        go.AddComponent<ZSyncAnimation>();

        var visual = Child("Visual", go.transform, Vector3.zero);
        var armature = Child("Armature", visual, Vector3.zero);
        foreach (var (name, parent, at) in s_bones)
            Child(name, parent == "Armature" ? armature : armature.Find(Path(parent)), at);
        var club = Child("Club", armature.Find(Path("RightHand")), new Vector3(0f, -0.08f, 0.05f));
        club.gameObject.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Club";

        var steps = go.AddComponent<FootStep>();
        steps.m_feet = new[] { armature.Find(Path("LeftFoot")), armature.Find(Path("RightFoot")) };

        var player = go.AddComponent<Player>();
        if (local)
        {
            Player.m_localPlayer = player;
            player.OnSpawned();
        }
        return player;
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        t.localRotation = Quaternion.identity;
        return t;
    }

    // The path of a bone below the armature, from the bone table.
    private static string Path(string bone)
    {
        foreach (var (name, parent, _) in s_bones)
            if (name == bone) return parent == "Armature" ? name : Path(parent) + "/" + name;
        throw new ArgumentException(bone);
    }

    // An empty world: every object gone, the clock at 0, and the game's statics as at the start.
    public static void Reset()
    {
        Engine.Reset();
        Player.ResetStatics();
        ZInput.Reset();
        Terminal.m_cheat = false;
        Game.m_moveStaminaRate = 1f;
        s_boxes = 0;
    }
}
