// Stand-in for Unity's physics queries: rays and sphere checks against the enabled box colliders
// of active scene objects (every object is on the default layer 0).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        private static bool Usable(BoxCollider box, int layerMask, QueryTriggerInteraction query) =>
            box.enabled && (layerMask & 1) != 0 && !(box.isTrigger && query == QueryTriggerInteraction.Ignore);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool any = false;
            foreach (BoxCollider box in EngineHost.Find<BoxCollider>(includeInactive: false, includeAssets: false))
            {
                if (!Usable(box, layerMask, queryTriggerInteraction)) continue;
                // In the box's own space the ray stays a line with the same parameter, so the
                // entry parameter is the world distance.
                Vector3 p = box.transform.InverseTransformPoint(origin) - box.center;
                Vector3 d = box.transform.InverseTransformPoint(origin + dir) - box.center - p;
                Vector3 half = box.size * 0.5f;
                // Because enter starts at 0, a ray whose origin lies inside a box hits it at
                // distance 0 in this stub. Unity's Raycast does not detect colliders that contain
                // the origin.
                float enter = 0f, exit = maxDistance;
                if (!Slab(p.x, d.x, half.x, ref enter, ref exit) || !Slab(p.y, d.y, half.y, ref enter, ref exit) || !Slab(p.z, d.z, half.z, ref enter, ref exit))
                    continue;
                if (any && enter >= hitInfo.distance) continue;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * enter, distance = enter, collider = box };
            }
            return any;
        }

        private static bool Slab(float p, float d, float half, ref float enter, ref float exit)
        {
            if (Math.Abs(d) < 1e-8f) return p >= -half && p <= half;
            float t1 = (-half - p) / d, t2 = (half - p) / d;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
            return enter <= exit;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (BoxCollider box in EngineHost.Find<BoxCollider>(includeInactive: false, includeAssets: false))
            {
                if (!Usable(box, layerMask, queryTriggerInteraction)) continue;
                Vector3 p = box.transform.InverseTransformPoint(position) - box.center, half = box.size * 0.5f;
                var closest = new Vector3(Mathf.Clamp(p.x, -half.x, half.x), Mathf.Clamp(p.y, -half.y, half.y), Mathf.Clamp(p.z, -half.z, half.z));
                if ((box.transform.TransformPoint(closest + box.center) - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }
}
