// Stand-in for Unity's physics: colliders with world boxes and two overridable hit tests, and
// Physics queries over the live, enabled colliders of active objects in the asked layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// This is always the collider's own transform, while Unity returns the transform of the
        /// attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;

        // The collider's box in its own space.
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        // The world box around the transformed corners of the local box.
        public virtual Bounds bounds
        {
            get
            {
                var local = LocalBox;
                var box = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return box;
            }
        }

        // Stand-in hook: the ray against the world box; the normal is the face it enters.
        public virtual bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var box = bounds;
            float near = 0, far = maxDistance;
            var axis = -1;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < box.min[i] || origin[i] > box.max[i]) return false;
                    continue;
                }
                var t1 = (box.min[i] - origin[i]) / direction[i];
                var t2 = (box.max[i] - origin[i]) / direction[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    axis = i;
                }
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            // A ray starting inside the box does not hit it.
            if (axis < 0) return false;
            var normal = Vector3.zero;
            normal[axis] = direction[axis] > 0 ? -1 : 1;
            hit = new RaycastHit { point = origin + direction * near, normal = normal, distance = near, collider = this };
            return true;
        }

        // Stand-in hook: the capsule's box against the world box.
        public virtual bool CapsuleTest(Vector3 a, Vector3 b, float radius)
        {
            var capsule = new Bounds(a, Vector3.zero);
            capsule.Encapsulate(b);
            capsule.extents += new Vector3(radius, radius, radius);
            return capsule.Intersects(bounds);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);

        // The capsule's box is taken into the box's own turned frame, so a turned box blocks only
        // what it covers rather than its whole world box.
        public override bool CapsuleTest(Vector3 a, Vector3 b, float radius)
        {
            var turn = Quaternion.Inverse(transform.rotation);
            var middle = transform.TransformPoint(center);
            var capsule = new Bounds(turn * (a - middle), Vector3.zero);
            capsule.Encapsulate(turn * (b - middle));
            capsule.extents += new Vector3(radius, radius, radius);
            var scale = transform.lossyScale;
            return capsule.Intersects(new Bounds(Vector3.zero, Vector3.Scale(size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), Math.Abs(scale.z)))));
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (radius * 2));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;

        internal override Bounds LocalBox
        {
            get
            {
                var size = Vector3.one * (radius * 2);
                size[direction] = Math.Max(height, radius * 2);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : base.LocalBox;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public Vector3 linearVelocity, angularVelocity;

        // There is no physics step, so the body's position is its transform's.
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        public int value;

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[9] = "character";
            names[10] = "piece";
            names[11] = "terrain";
            names[12] = "item";
            names[14] = "character_trigger";
            names[15] = "static_solid";
            names[16] = "Default_small";
            names[18] = "viewblock";
            names[28] = "vehicle";
        }

        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var name in layerNames)
            {
                var layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            // Triggers are hit unless the query ignores them.
            return Engine.Find<Collider>(false).Where(c => c.enabled && (triggers != QueryTriggerInteraction.Ignore || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        /// <summary>
        /// The default mask of -1 takes in every layer, Ignore Raycast included, where Unity's
        /// Raycast, RaycastAll, SphereCast and CheckCapsule default to a mask that leaves that
        /// layer out, so a default query here can hit colliders that Unity's would pass.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Colliders(layerMask, queryTriggerInteraction))
                if (collider.RayTest(origin, direction, maxDistance, out var hit)) hits.Add(hit);
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // The sphere is swept as its centre ray; it stops one radius before what the ray hits.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hit = Raycast(origin, direction, out hitInfo, maxDistance + radius, layerMask, queryTriggerInteraction);
            if (hit) hitInfo.distance = Math.Max(0, hitInfo.distance - radius);
            return hit && hitInfo.distance <= maxDistance;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => c.CapsuleTest(point0, point1, radius)).ToArray();

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Any(c => c.CapsuleTest(start, end, radius));

        // Collider boxes are read from the transforms at each query, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }
    }
}
