// Stand-in for Unity's physics queries over the scene's BoxColliders, taken as world-aligned boxes; a layer mask tests GameObject.layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        Ignore
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal void Extents(Vector3 position, out Vector3 middle, out Vector3 half)
        {
            Vector3 scale = transform.lossyScale;
            middle = position + Vector3.Scale(center, scale);
            half = Vector3.Scale(size, scale) / 2f;
            half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            float length = Vector3.Distance(start, end);
            return length > 0f && Hits(start, (end - start) / length, length, layerMask).Count > 0;
        }

        // each box the ray enters within maxDistance; a box the ray starts in is not hit
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored in this stub, while Unity uses it to include or
            // skip trigger colliders.
            return Hits(origin, direction.normalized, maxDistance, layerMask).ToArray();
        }

        // the two boxes overlap: direction and distance move the first out of the second
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // The two rotations are ignored and any collider other than a BoxCollider gives false
            // in this stub, unlike Unity, which turns each collider by its rotation and handles
            // the other collider shapes.
            if (!(colliderA is BoxCollider a) || !(colliderB is BoxCollider b)) return false;
            a.Extents(positionA, out Vector3 middleA, out Vector3 halfA);
            b.Extents(positionB, out Vector3 middleB, out Vector3 halfB);
            Vector3 offset = middleA - middleB;
            float[] overlap = { halfA.x + halfB.x - Math.Abs(offset.x), halfA.y + halfB.y - Math.Abs(offset.y), halfA.z + halfB.z - Math.Abs(offset.z) };
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (overlap[i] <= 0f) return false;
                if (overlap[i] < overlap[axis]) axis = i;
            }
            float sign = (axis == 0 ? offset.x : axis == 1 ? offset.y : offset.z) < 0f ? -1f : 1f;
            direction = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            distance = overlap[axis];
            return true;
        }

        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                box.Extents(box.transform.position, out Vector3 middle, out Vector3 half);
                if (Enters(origin - middle, direction, half, out float t) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { point = origin + direction * t, distance = t, collider = box });
                }
            }
            return hits;
        }

        // slab test against a box centred on the origin
        private static bool Enters(Vector3 from, Vector3 direction, Vector3 half, out float enter)
        {
            float[] o = { from.x, from.y, from.z }, d = { direction.x, direction.y, direction.z }, h = { half.x, half.y, half.z };
            enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter >= 0f && enter <= exit;
        }
    }
}
