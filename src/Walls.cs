using System;
using UnityEngine;

namespace Parkour
{
    // Looking sideways for walls and ledges. Only static colliders that aren't part of
    // a character count as solid.
    internal static class Walls
    {
        /// <summary>
        /// Zero doubles as "not looked up yet". If none of these layer names exist, the mask stays
        /// zero and is looked up again on every use.
        /// </summary>
        private static int _mask;
        public static int Mask => _mask == 0
            ? _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle")
            : _mask;

        /// <summary>
        /// Anything with an attached rigidbody, or anything belonging to a character, never counts
        /// as something to climb.
        /// </summary>
        private static bool Solid(Collider c) => c.attachedRigidbody == null && c.GetComponentInParent<Character>() == null;
        /// <summary>
        /// A normal with a y of 0.45 is about 63° from straight up, so only faces within roughly
        /// 27° of vertical pass. The absolute value lets overhangs pass too.
        /// </summary>
        private static bool Steep(Vector3 normal) => Mathf.Abs(normal.y) < 0.45f;

        /// <summary>
        /// The fallbacks apply only when the player has no capsule collider.
        /// </summary>
        private static float Radius(Player p) => p.GetCollider() != null ? p.GetCollider().radius : 0.40f;
        private static float Height(Player p) => p.GetCollider() != null ? p.GetCollider().height : 1.85f;

        /// <summary>
        /// These are fractions of the capsule height. With the fallback height of 1.85, the rays go
        /// out at about 0.83 and 1.39 above the feet.
        /// </summary>
        private static readonly float[] Heights = { 0.45f, 0.75f };

        internal struct Wall
        {
            public Vector3 Point;
            public Vector3 Normal;
            // How far the capsule's edge is from the face. Zero means you're already against it.
            public float Gap;
            public Collider Collider;
        }

        // Finds a steep, solid face in the given direction, the nearest one hit.
        public static bool Find(Player p, Vector3 dir, float reach, out Wall wall)
        {
            wall = default;
            // Only horizontal rays are cast. A direction shorter than 0.1 after flattening means
            // there is nothing to aim at.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return false;
            dir.Normalize();
            float radius = Radius(p), height = Height(p);

            float best = float.MaxValue;
            foreach (float f in Heights)
            {
                Vector3 origin = p.transform.position + Vector3.up * (height * f);
                // The ray starts on the capsule's centre line, so the radius is added to make
                // reach count from its edge.
                if (!Physics.Raycast(origin, dir, out RaycastHit hit, radius + reach, Mask,
                        QueryTriggerInteraction.Ignore)) continue;
                // This keeps the nearest hit across both heights. On an equal distance, the lower
                // ray's hit stays.
                if (!Steep(hit.normal) || !Solid(hit.collider) || hit.distance >= best) continue;

                best = hit.distance;
                Vector3 n = hit.normal;
                // Flattening makes an overhang or a leaning face still push straight out. The
                // steepness test keeps the horizontal part large enough to normalize.
                n.y = 0f;
                // Gap goes negative when the hit is closer than the radius: a radius of 0.4 and a
                // hit at 0.3 give -0.1.
                wall = new Wall { Point = hit.point, Normal = n.normalized, Gap = hit.distance - radius, Collider = hit.collider };
            }
            return best < float.MaxValue;
        }

        // Whatever's closest around you, for when there's nothing to aim at.
        public static bool Around(Player p, float reach, out Wall wall)
        {
            wall = default;
            bool found = false;
            // These are eight world-space directions 45° apart, starting at world forward rather
            // than the character's facing.
            for (int i = 0; i < 8; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                if (!Find(p, d, reach, out Wall w)) continue;
                // The comparison is strict, so on a tie the earlier direction wins.
                if (!found || w.Gap < wall.Gap)
                {
                    wall = w;
                    found = true;
                }
            }
            return found;
        }

        internal struct Ledge
        {
            public Vector3 Edge;
            public Vector3 Normal;
            // How far the edge is above your feet.
            public float Height;
            // Where your feet go while hanging.
            public Vector3 Hang;
            // Where your feet go to stand on it.
            public Vector3 Stand;
            // Standing means going further in over the top.
            public bool Over;
            public Collider Top;
            public Collider Face;
        }

        // Probes down a little ahead of you for a top between minHeight and maxHeight above
        // your feet, and works out where to hang from it and where to stand on it.
        public static bool FindLedge(Player p, Vector3 forward, out Ledge ledge,
            float minHeight = 1f, float maxHeight = 2.25f, Vector3? from = null)
        {
            ledge = default;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) return false;
            forward.Normalize();

            // The probe can run from somewhere other than where the player stands, while radius
            // and height still come from the player.
            Vector3 origin = from ?? p.transform.position;
            float radius = Radius(p), height = Height(p);

            // Probes go out at radius plus 0.3, 0.55 and 0.8. The 0.81 bound leaves room for float
            // drift so the last step isn't lost. With a radius of 0.4, that is 0.7, 0.95 and 1.2
            // ahead.
            for (float reach = radius + 0.3f; reach <= radius + 0.81f; reach += 0.25f)
            {
                Vector3 probe = origin + forward * reach + Vector3.up * (maxHeight + 0.3f);
                // The ray starts 0.3 above maxHeight and ends 0.05 below minHeight. With the
                // defaults it is 1.6 long, covering 2.55 down to 0.95 above the origin.
                if (!Physics.Raycast(probe, Vector3.down, out RaycastHit down,
                        maxHeight + 0.3f - minHeight + 0.05f, Mask, QueryTriggerInteraction.Ignore)) continue;
                // Tops steeper than about 45°, or not solid, are skipped, and the next probe
                // further out is tried.
                if (down.normal.y < 0.7f || !Solid(down.collider)) continue;

                float rise = down.point.y - origin.y;
                // A hit in the 0.3 above maxHeight or the 0.05 below minHeight ends the whole
                // search.
                if (rise < minHeight || rise > maxHeight) return false; // higher up is somewhere else, probing won't help

                // This point is back at the origin's column, 0.15 below the top, so a forward ray
                // meets the face just under the edge.
                Vector3 below = new Vector3(origin.x, down.point.y - 0.15f, origin.z);
                Vector3 edge, normal;
                Collider face;
                // The ray runs 0.1 past the probe so that a face right at the probe point is still
                // hit.
                if (Physics.Raycast(below, forward, out RaycastHit front, reach + 0.1f, Mask, QueryTriggerInteraction.Ignore))
                {
                    // Anything in front that isn't a solid, steep face rules the ledge out.
                    if (!Steep(front.normal) || !Solid(front.collider)) return false;
                    edge = front.point;
                    normal = front.normal;
                    normal.y = 0f;
                    normal.Normalize();
                    face = front.collider;
                }
                else
                {
                    // No face in front at that height: step back toward you from the top
                    // while there's still ground under it; the last point with ground is the edge.
                    Vector3 deep = down.point;
                    // The walk goes in 5 cm steps, each probing from 0.3 above the top to 0.15
                    // below it. The first step without flat enough ground stops it.
                    for (float back = 0.05f; back <= reach; back += 0.05f)
                    {
                        Vector3 above = down.point - forward * back;
                        above.y = down.point.y + 0.3f;
                        if (!Physics.Raycast(above, Vector3.down, out RaycastHit found, 0.45f,
                                Mask, QueryTriggerInteraction.Ignore) || found.normal.y < 0.7f) break;
                        deep = found.point;
                    }
                    // The edge is kept at the same 0.15 below the top where a found face would
                    // have been hit.
                    edge = new Vector3(deep.x, down.point.y - 0.15f, deep.z);
                    // With no face to take a normal from, the edge is taken to face back toward
                    // the player.
                    normal = -forward;
                    face = down.collider;
                }

                // If anything solid stands in front of you above the top, this isn't the
                // edge to come over — it's a wall with the edge behind it.
                // Rays go 0.25, 0.6 and 0.95 above the top; 0.96 leaves room for float drift.
                for (float f = 0.25f; f <= 0.96f; f += 0.35f)
                {
                    Vector3 ray = new Vector3(origin.x, down.point.y + f, origin.z);
                    // This ray reaches 0.15 past the probe, a little further than the face ray
                    // does.
                    if (Physics.Raycast(ray, forward, out RaycastHit blocked, reach + 0.15f,
                            Mask, QueryTriggerInteraction.Ignore) && Steep(blocked.normal) && Solid(blocked.collider))
                        return false;
                }

                // The offset is 0.02 more than the radius so the hanging capsule doesn't touch the
                // face.
                Vector3 hang = edge + normal * (radius + 0.02f);
                // The feet sit height plus 0.35 below the top. With a height of 1.85, that is 2.2
                // below.
                hang.y = down.point.y - (height + 0.35f);

                // Stand just past the edge if there's ground there; otherwise measure how far
                // the top reaches back and stand beyond that.
                Vector3 stand = edge - normal * (radius + 0.25f);
                bool over = false;
                // This ray goes from 0.5 above the top down to 0.3 below it.
                if (Physics.Raycast(new Vector3(stand.x, down.point.y + 0.5f, stand.z), Vector3.down,
                        out RaycastHit ground, 0.8f, Mask, QueryTriggerInteraction.Ignore) && ground.normal.y >= 0.7f)
                {
                    stand.y = ground.point.y;
                }
                else
                {
                    // Depth is measured from the edge inward along the normal, in 5 cm steps up to
                    // 1.2.
                    float deep = TopDepth(edge, normal, down.point.y);
                    if (deep <= 0f || deep > 0.9f) return false; // no top to stand on, or too deep to tell

                    // The feet go past the whole top, plus the radius, plus 0.2. For example, a
                    // depth of 0.5 and a radius of 0.4 put them 1.1 in from the edge.
                    stand = edge - normal * (deep + radius + 0.2f);
                    // No ground was hit here, so the feet go 0.05 above the top's height.
                    stand.y = down.point.y + 0.05f;
                    over = true;
                }

                // Clearance is checked at the hang spot raised to just above the top, which is the
                // space the body passes through on the way over.
                Vector3 at = new Vector3(hang.x, down.point.y + 0.08f, hang.z);
                // The stand point is lifted 0.05 so the ground under the feet doesn't count as an
                // obstacle.
                if (!Fits(at, radius, height) || !Fits(stand + Vector3.up * 0.05f, radius, height)) return false;

                ledge = new Ledge
                {
                    Edge = new Vector3(edge.x, down.point.y, edge.z),
                    Normal = normal,
                    Height = rise,
                    Hang = hang,
                    Stand = stand,
                    Over = over,
                    Top = down.collider,
                    Face = face,
                };
                // The first probe that finds a top in range decides. A failed check after that
                // returns false instead of trying further out.
                return true;
            }
            return false;
        }

        // How far the top reaches back from the face, sweeping back until there's nothing
        // to stand on.
        private static float TopDepth(Vector3 facePoint, Vector3 normal, float topY)
        {
            float depth = 0f;
            // This returns the last step with ground under it. It is 0 when even the first 5 cm
            // has none, and at most 1.2.
            for (float back = 0.05f; back <= 1.2f; back += 0.05f)
            {
                Vector3 above = facePoint - normal * back;
                above.y = topY + 0.3f;
                if (!Physics.Raycast(above, Vector3.down, out RaycastHit hit, 0.45f,
                        Mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) break;
                depth = back;
            }
            return depth;
        }

        /// <summary>
        /// The capsule is narrowed to 0.9 of the radius so that merely touching a wall isn't a
        /// block. With r at 0.4 and h at 1.85, it spans from 0.06 to 1.81 above the feet.
        /// </summary>
        public static bool Fits(Vector3 feet, float r, float h)
        {
            float inset = r * 0.9f;
            return !Physics.CheckCapsule(feet + Vector3.up * (r + 0.02f),
                                         feet + Vector3.up * (h - r), inset, Mask, QueryTriggerInteraction.Ignore);
        }
    }
}
