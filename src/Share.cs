using HarmonyLib;
using UnityEngine;

namespace Parkour
{
    // What one player's parkour looks like from the outside, so every other client in
    // range can play the same pose: a pose value, the edge, its outward normal and the
    // shimmy, stored on the player's ZDO.
    internal static class Share
    {
        /// <summary>
        /// Tens digit of every stored pose value; Read drops values of any other version. Pose
        /// codes must stay below NoPose for this to hold.
        /// </summary>
        public const int Version = 1;

        public const int None = 0;
        public const int Hang = 1;
        public const int PullUp = 2;
        public const int WallRun = 3;
        public const int Climb = 4;
        public const int Slide = 5;
        public const int Vault = 6;

        // The stored pose is NoPose plus the pose code; NoPose alone means no pose.
        private const int NoPose = 10;

        public static readonly int PoseKey = "parkour_pose".GetStableHashCode();
        public static readonly int EdgeKey = "parkour_edge".GetStableHashCode();
        public static readonly int NormalKey = "parkour_normal".GetStableHashCode();
        public static readonly int ShimmyKey = "parkour_shimmy".GetStableHashCode();

        private static readonly AccessTools.FieldRef<Character, ZNetView> NView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        // Memory of what was last written, so unchanged values aren't sent again.
        private static int _pose;
        private static Vector3 _edge;
        private static Vector3 _normal;
        private static float _shimmy;

        public static ZDO ZdoOf(Player p)
        {
            ZNetView nview = p != null ? NView(p) : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        private static int PoseOf(Move m)
        {
            switch (m)
            {
                case Move.Hang: return Hang;
                // A pull-up is shared as Vault while Moves.Vaulting is set.
                case Move.PullUp: return Moves.Vaulting ? Vault : PullUp;
                case Move.WallRun: return WallRun;
                case Move.Climb: return Climb;
                case Move.Slide: return Slide;
                default: return None;
            }
        }

        // Called on the moving player's own client once a frame.
        public static void Publish(Player p)
        {
            ZDO zdo = ZdoOf(p);
            if (zdo == null || !zdo.IsOwner())
            {
                return;
            }

            int pose = PoseOf(Moves.State);
            Moves.Shared(out Vector3 at, out Vector3 normal);
            float shimmy = pose == Hang ? Look.LocalShimmy : 0f;
            if (pose == None)
            {
                // GetInt defaults to NoPose here, so a player who never published a pose causes no
                // write.
                if (_pose != None || zdo.GetInt(PoseKey, NoPose) != NoPose)
                {
                    Clear(zdo);
                }

                return;
            }

            bool first = pose != _pose;
            // 0.9986 is about cos 3°, so a turn of more than about 3° is re-sent. A zero _normal
            // after Forget always counts as turned.
            bool turned = Vector3.Dot(normal, _normal) <= 0.9986f;
            // standing is the offset from the last sent edge, and Cross(up, -normal) points along
            // that edge. More than 0.05 up or down, more than 0.05 off the edge line, or more than
            // 0.5 along it counts as moved.
            Vector3 standing = at - _edge;
            // A slide moves along its own edge on purpose, so it is never re-sent for moving.
            bool moved = pose != Slide && (Mathf.Abs(standing.y) > 0.05f
                || (standing - Vector3.Cross(Vector3.up, -_normal) * Vector3.Dot(standing, Vector3.Cross(Vector3.up, -_normal))).magnitude > 0.05f
                || Mathf.Abs(Vector3.Dot(standing, Vector3.Cross(Vector3.up, -_normal))) > 0.5f);
            bool sway = Mathf.Abs(shimmy - _shimmy) > 0.1f;

            if (!first && !turned && !moved && !sway)
            {
                return;
            }

            // Edge and normal are always written together, so the stored pair belongs to one
            // frame.
            if (first || turned || moved)
            {
                zdo.Set(EdgeKey, at);
                zdo.Set(NormalKey, normal);
                _edge = at;
                _normal = normal;
            }

            if (first || sway)
            {
                zdo.Set(ShimmyKey, shimmy);
                _shimmy = shimmy;
            }

            if (first)
            {
                // Written after edge, normal and shimmy, so those are already in place when the
                // new pose appears.
                zdo.Set(PoseKey, NoPose + pose, false);
            }

            _pose = pose;
        }

        public static void Clear(ZDO zdo)
        {
            if (zdo != null && zdo.IsOwner())
            {
                zdo.Set(PoseKey, NoPose, false);
            }

            // Runs even without ownership, so the next Publish treats everything as first and
            // sends it all.
            Forget();
        }

        public static void Forget()
        {
            _pose = None;
            _edge = _normal = Vector3.zero;
            _shimmy = 0f;
        }

        public static void Reset()
        {
            Clear(ZdoOf(Player.m_localPlayer));
        }

        // What is published, or None if nothing is: a value of another version, no pose,
        // or a normal that was never set.
        public static int Read(ZDO zdo, out Vector3 edge, out Vector3 normal, out float shimmy)
        {
            edge = normal = Vector3.zero;
            shimmy = 0f;
            int value = zdo.GetInt(PoseKey);
            // Slide is stored as 15: 15 / 10 = 1 matches Version, and 15 % 10 = 5 is the pose. A
            // missing key reads 0 and fails the version test. A stored 10 alone means no pose.
            if (value / NoPose != Version || value % NoPose == 0)
            {
                return None;
            }

            edge = zdo.GetVec3(EdgeKey, Vector3.zero);
            normal = zdo.GetVec3(NormalKey, Vector3.zero);
            shimmy = zdo.GetFloat(ShimmyKey);
            // An unset normal reads as zero, while a published unit normal has a square length of
            // 1.
            return normal.sqrMagnitude > .5f ? value % NoPose : None;
        }
    }
}
