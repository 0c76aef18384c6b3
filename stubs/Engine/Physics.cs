// Stand-in for the Unity engine's physics: axis-aligned box colliders in a world, capsule bodies stepped with gravity
// and pushed out of the boxes, ray casts and capsule checks against the boxes, and the named layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        internal Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        // The body this collider moves with: a Rigidbody on its GameObject or on a parent.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    // Boxes are axis-aligned: centre = the transform's position + center; the transform's rotation and scale are ignored.
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Bounds bounds => new Bounds(transform.position + center, size);
    }

    // Capsules stand upright (axis y); without a center set, the capsule's bottom is at the transform's position.
    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1; // only 1 (the y axis) is handled
        bool m_centerSet;
        Vector3 m_center;
        public Vector3 center { get => m_centerSet ? m_center : new Vector3(0f, height / 2f, 0f); set { m_center = value; m_centerSet = true; } }
        internal Vector3 WorldCenter => transform.position + center;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic;
        public bool useGravity = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        public Collider collider;
        public ContactPoint[] contacts;
    }

    public struct LayerMask
    {
        // The fixed layer table: the engine's built-in layers and the game's named ones.
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
            s_names[9] = "character"; s_names[10] = "piece"; s_names[11] = "terrain"; s_names[15] = "static_solid";
            s_names[20] = "Default_small"; s_names[23] = "blocker"; s_names[28] = "vehicle";
        }
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        // How close (m) a capsule counts as touching a box, and how far below a box's top the feet may be to be lifted.
        const float Skin = 0.01f, StepUp = 0.2f;

        // Transforms are always current here, so there is nothing to copy over to the physics world.
        public static void SyncTransforms() { }

        static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var g in Engine.s_gameObjects.ToList())
            {
                if ((mask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                foreach (var c in g.m_components)
                    if (c is BoxCollider b && b.Live && (triggers || !b.isTrigger)) yield return b;
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest box the ray enters within maxDistance. A ray that starts inside a box does not hit that box.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return false;
            bool found = false;
            foreach (var box in Boxes(layerMask, queryTriggerInteraction))
            {
                var b = box.bounds;
                float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
                int axis = -1; float sign = 0f;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = origin[i], d = dir[i], lo = b.min[i], hi = b.max[i];
                    if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) miss = true; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                    if (near > tEnter) { tEnter = near; axis = i; sign = d > 0 ? -1f : 1f; }
                    tExit = Math.Min(tExit, far);
                    if (tEnter > tExit) miss = true;
                }
                if (miss || axis < 0 || tEnter < 0f || tEnter > maxDistance) continue;
                if (found && tEnter >= hitInfo.distance) continue;
                var n = Vector3.zero; n[axis] = sign;
                hitInfo = new RaycastHit { point = origin + dir * tEnter, normal = n, distance = tEnter, collider = box };
                found = true;
            }
            return found;
        }

        // True when the capsule from point0 to point1 (sphere centres) with this radius overlaps a box on the mask.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Boxes(layerMask, queryTriggerInteraction).Any(b => SegmentBoxDistance(start, end, b.bounds) <= radius);

        // The distance from a point of the segment to the box is convex along the segment, so a ternary search finds
        // its smallest value.
        static float SegmentBoxDistance(Vector3 a, Vector3 b, Bounds box)
        {
            float Dist(float t) { var p = Vector3.LerpUnclamped(a, b, t); return (box.ClosestPoint(p) - p).magnitude; }
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Dist(m1) <= Dist(m2)) hi = m2; else lo = m1;
            }
            return Math.Min(Dist((lo + hi) / 2f), Math.Min(Dist(0f), Dist(1f)));
        }

        // The physics step of one fixed update: every non-kinematic body falls, moves by its velocity, and its capsule
        // is pushed out of the solid boxes; then the body's behaviours hear of each box it touches (OnCollisionStay,
        // every step while it touches, the first one too).
        internal static void Step(float dt)
        {
            var bodies = Engine.s_gameObjects.ToList().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<Rigidbody>()).Where(r => r).ToList();
            foreach (var body in bodies)
            {
                if (!body || body.isKinematic || !body.gameObject.activeInHierarchy) continue;
                if (body.useGravity) body.linearVelocity += gravity * dt;
                var capsule = body.GetComponent<CapsuleCollider>();
                if (capsule == null || !capsule.Live || capsule.isTrigger)
                {
                    body.transform.position += body.linearVelocity * dt;
                    continue;
                }
                // A fast body moves in parts no longer than half its radius, so that it cannot pass through a thin box.
                var contacts = new Dictionary<BoxCollider, ContactPoint>();
                int parts = Math.Max(1, Math.Min(50, (int)Math.Ceiling(body.linearVelocity.magnitude * dt / (capsule.radius * 0.5f))));
                for (int i = 0; i < parts; i++)
                {
                    body.transform.position += body.linearVelocity * (dt / parts);
                    Resolve(body, capsule, contacts);
                }
                Report(body, contacts);
            }
        }

        // Pushes the capsule out of each box it overlaps, a few passes so that a floor and a wall touched together
        // settle; each push goes along the box's axis of least penetration, and the velocity into that face is removed.
        static void Resolve(Rigidbody body, CapsuleCollider cap, Dictionary<BoxCollider, ContactPoint> contacts)
        {
            var boxes = Boxes(AllLayers, QueryTriggerInteraction.Ignore).Where(b => b.attachedRigidbody != body).ToList();
            for (int pass = 0; pass < 4; pass++)
            {
                bool pushed = false;
                foreach (var box in boxes)
                {
                    if (!Penetration(cap, box.bounds, out var normal, out float depth, out var point)) continue;
                    if (depth > 0f)
                    {
                        body.transform.position += normal * depth;
                        float into = Vector3.Dot(body.linearVelocity, normal);
                        if (into < 0f) body.linearVelocity -= normal * into;
                        pushed = true;
                    }
                    contacts[box] = new ContactPoint { point = point, normal = normal };
                }
                if (!pushed) break;
            }
        }

        // How far the upright capsule must move along each of the box's six face normals to just touch it; the
        // smallest is the push (a lift of up to StepUp is preferred, so feet a little below a top edge go up onto it).
        // False when the capsule is farther than Skin from the box.
        static bool Penetration(CapsuleCollider cap, Bounds box, out Vector3 normal, out float depth, out Vector3 point)
        {
            normal = Vector3.up; depth = 0f; point = default;
            var c = cap.WorldCenter;
            float r = cap.radius, half = Math.Max(0f, cap.height / 2f - r);
            float y0 = c.y - half, y1 = c.y + half; // the centres of the bottom and top spheres
            Vector3 min = box.min, max = box.max;
            // horizontal distance from the capsule's axis to the box's footprint
            float dx = Math.Max(0f, Math.Max(min.x - c.x, c.x - max.x));
            float dz = Math.Max(0f, Math.Max(min.z - c.z, c.z - max.z));
            float dh = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dh > r + Skin) return false;
            float capBottom = y0 - (float)Math.Sqrt(Math.Max(0f, r * r - dh * dh));
            float capTop = y1 + (float)Math.Sqrt(Math.Max(0f, r * r - dh * dh));
            if (capBottom > max.y + Skin || capTop < min.y - Skin) return false;
            // the radius of the capsule's cross-section at the part of its height that meets the box
            float rh = r;
            if (max.y < y0) rh = (float)Math.Sqrt(Math.Max(0f, r * r - (y0 - max.y) * (y0 - max.y)));
            else if (min.y > y1) rh = (float)Math.Sqrt(Math.Max(0f, r * r - (min.y - y1) * (min.y - y1)));
            float ext(float across) => (float)Math.Sqrt(Math.Max(0f, rh * rh - across * across));
            var cand = new (Vector3 n, float d)[]
            {
                (Vector3.up, max.y - capBottom),
                (Vector3.down, capTop - min.y),
                (Vector3.right, max.x + ext(dz) - c.x),
                (Vector3.left, c.x - (min.x - ext(dz))),
                (Vector3.forward, max.z + ext(dx) - c.z),
                (Vector3.back, c.z - (min.z - ext(dx))),
            };
            var best = cand.OrderBy(k => k.d).First();
            if (cand[0].d > 0f && cand[0].d <= StepUp) best = cand[0];
            if (best.d < -Skin) return false;
            normal = best.n; depth = best.d;
            // the contact point: on the box's face, nearest the capsule's axis
            var axisPoint = new Vector3(c.x, Mathf.Clamp((min.y + max.y) / 2f, y0, y1), c.z);
            point = box.ClosestPoint(axisPoint);
            if (normal == Vector3.up) point.y = max.y;
            else if (normal == Vector3.down) point.y = min.y;
            return true;
        }

        static void Report(Rigidbody body, Dictionary<BoxCollider, ContactPoint> contacts)
        {
            var receivers = body.gameObject.m_components.OfType<MonoBehaviour>().ToList();
            foreach (var kv in contacts)
            {
                var col = new Collision { collider = kv.Key, contacts = new[] { kv.Value } };
                foreach (var m in receivers) Engine.Send(m, "OnCollisionStay", col);
            }
        }
    }
}
