// Stand-in for the Unity engine API: colliders, raycasts and the camera ray. Rays hit the box,
// sphere and capsule colliders of active objects; mesh colliders are never hit, and a ray that
// starts inside a collider does not hit it.
using System;

namespace UnityEngine
{
    public abstract class Collider : Behaviour
    {
        public bool isTrigger { get; set; }

        /// <summary>Distance along the unit-length ray to the entry point, and the surface normal there.</summary>
        internal abstract bool Intersect(Ray ray, out float distance, out Vector3 normal);

        // Ray-sphere entry; false when the origin is inside or the sphere is missed or behind.
        internal static bool IntersectSphere(Ray ray, Vector3 centre, float radius, out float distance)
        {
            Vector3 offset = ray.origin - centre;
            float b = Vector3.Dot(offset, ray.direction);
            float c = offset.sqrMagnitude - radius * radius;
            float discriminant = b * b - c;
            distance = -b - (float)Math.Sqrt(Math.Max(0f, discriminant));
            return c > 0f && discriminant >= 0f && distance >= 0f;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            // Slab test in the collider's local space; the map is affine, so the ray parameter
            // stays the world distance.
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] min = { center.x - size.x * 0.5f, center.y - size.y * 0.5f, center.z - size.z * 0.5f };
            float[] max = { center.x + size.x * 0.5f, center.y + size.y * 0.5f, center.z + size.z * 0.5f };
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            int nearAxis = 0;
            normal = Vector3.zero;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-12f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis];
                float t2 = (max[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    nearAxis = axis;
                }
                far = Math.Min(far, t2);
            }
            if (near > far || near < 0f) return false;
            distance = near;
            // The face normal in world space, from the two face tangents, turned against the ray.
            Vector3 point = origin + direction * near;
            Vector3 tangentA = nearAxis == 0 ? Vector3.up : Vector3.right;
            Vector3 tangentB = nearAxis == 2 ? Vector3.up : Vector3.forward;
            Vector3 world = transform.TransformPoint(point);
            normal = Vector3.Cross(transform.TransformPoint(point + tangentA) - world, transform.TransformPoint(point + tangentB) - world).normalized;
            if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 scale = transform.lossyScale;
            // The sphere is centred on the transform's origin in this stub, which has no center
            // offset, unlike Unity's SphereCollider, whose center property moves the sphere in
            // local space before scaling.
            Vector3 centre = transform.TransformPoint(Vector3.zero);
            float worldRadius = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            bool hit = IntersectSphere(ray, centre, worldRadius, out distance);
            normal = hit ? (ray.GetPoint(distance) - centre).normalized : Vector3.zero;
            return hit;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 centre = transform.TransformPoint(center);
            Vector3 axisLocal = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            Vector3 sideA = direction == 0 ? Vector3.up : Vector3.right;
            Vector3 sideB = direction == 2 ? Vector3.up : Vector3.forward;
            Vector3 axis = transform.TransformPoint(center + axisLocal) - centre;
            float radiusScale = Math.Max((transform.TransformPoint(center + sideA) - centre).magnitude,
                (transform.TransformPoint(center + sideB) - centre).magnitude);
            float worldRadius = radius * radiusScale;
            float halfSegment = Math.Max(0f, height * 0.5f * axis.magnitude - worldRadius);
            axis.Normalize();
            Vector3 start = centre - axis * halfSegment;
            distance = 0f;
            normal = Vector3.zero;

            // An origin inside the capsule gives no hit.
            Vector3 offset = ray.origin - start;
            float along = Mathf.Clamp(Vector3.Dot(offset, axis), 0f, halfSegment * 2f);
            if ((offset - axis * along).sqrMagnitude <= worldRadius * worldRadius) return false;

            // The capsule is the union of a finite cylinder and two end spheres; the nearest entry wins.
            float best = float.PositiveInfinity;
            Vector3 directionPerpendicular = ray.direction - axis * Vector3.Dot(ray.direction, axis);
            Vector3 offsetPerpendicular = offset - axis * Vector3.Dot(offset, axis);
            float a = directionPerpendicular.sqrMagnitude;
            float b = 2f * Vector3.Dot(offsetPerpendicular, directionPerpendicular);
            float c = offsetPerpendicular.sqrMagnitude - worldRadius * worldRadius;
            float discriminant = b * b - 4f * a * c;
            if (a > 1e-12f && c > 0f && discriminant >= 0f)
            {
                float t = (-b - (float)Math.Sqrt(discriminant)) / (2f * a);
                float s = Vector3.Dot(offset + ray.direction * t, axis);
                if (t >= 0f && s >= 0f && s <= halfSegment * 2f)
                {
                    best = t;
                    normal = (offsetPerpendicular + directionPerpendicular * t).normalized;
                }
            }
            foreach (Vector3 end in new[] { start, start + axis * (halfSegment * 2f) })
            {
                if (IntersectSphere(ray, end, worldRadius, out float t) && t < best)
                {
                    best = t;
                    normal = (ray.GetPoint(t) - end).normalized;
                }
            }
            distance = best;
            return !float.IsPositiveInfinity(best);
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// Gives no hit for any ray in this stub, unlike Unity, which tests the ray against the
        /// triangles of sharedMesh.
        /// </summary>
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }

        /// <summary>
        /// Internal in this stub, while Unity's Ray.GetPoint is public, so client code compiled
        /// against this stub cannot call it.
        /// </summary>
        internal Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        /// <summary>
        /// The point, normal and distance setters are internal here, unlike Unity, where they are
        /// public and client code can fill in a hit itself.
        /// </summary>
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public struct LayerMask
    {
        private int _mask;

        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };
        public static implicit operator int(LayerMask mask) => mask._mask;
    }

    public enum QueryTriggerInteraction
    {
        Ignore,
        Collide
    }

    /// <summary>Layers are not modelled: every mask matches every collider.</summary>
    public static class Physics
    {
        public const int AllLayers = -1;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = new RaycastHit[EngineLoop.Colliders.Count];
            int count = RaycastNonAlloc(new Ray(origin, direction), hits, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default;
            for (int index = 0; index < count; index++)
            {
                if (index == 0 || hits[index].distance < hitInfo.distance) hitInfo = hits[index];
            }
            return count > 0;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Fills results with up to results.Length hits, in no particular order.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider collider in EngineLoop.Colliders)
            {
                if (count == results.Length) break;
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (!collider.Intersect(ray, out float distance, out Vector3 normal) || distance > maxDistance) continue;
                results[count++] = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = collider };
            }
            return count;
        }

        /// <summary>Cast as a ray along the sphere's centre line; the radius is not modelled.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, layerMask, queryTriggerInteraction);
    }

    /// <summary>A perspective camera with a 60 degree vertical field of view.</summary>
    public sealed class Camera : Behaviour
    {
        private const float VerticalFieldOfViewDegrees = 60f;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject gameObject in EngineLoop.GameObjects)
                {
                    if (gameObject.tag != "MainCamera" || !gameObject.activeInHierarchy) continue;
                    Camera camera = gameObject.GetComponent<Camera>();
                    if (camera != null && camera.enabled) return camera;
                }
                return null;
            }
        }

        /// <summary>Ray from the camera through a screen point (pixels, origin bottom left).</summary>
        public Ray ScreenPointToRay(Vector2 position)
        {
            float tangent = Mathf.Tan(VerticalFieldOfViewDegrees * 0.5f * Mathf.Deg2Rad);
            float aspect = Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;
            float x = (2f * position.x / Screen.width - 1f) * tangent * aspect;
            float y = (2f * position.y / Screen.height - 1f) * tangent;
            // The ray starts at the camera position in this stub; Unity starts it on the near clip
            // plane. Unity also uses the camera's own field of view and pixel rect, not a fixed
            // angle and the whole screen.
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }
    }
}
