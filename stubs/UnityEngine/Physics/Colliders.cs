// Stand-in for UnityEngine's 3D and 2D colliders, rigidbodies and CharacterController: they keep their shapes and values, answer the physics queries from them, and a CharacterController slides along what is in its way; no simulation runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>The collider's box in its own space; shapes override it.</summary>
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The world-space box around the shape, through the transform.</summary>
        public Bounds bounds => transform != null ? BoundsUtility.ToWorld(transform, LocalBounds) : LocalBounds;

        /// <summary>The point of the shape's box nearest to position (position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            if (transform == null) return position;
            var local = transform.InverseTransformPoint(position);
            var b = LocalBounds;
            var clamped = new Vector3(
                Mathf.Clamp(local.x, b.min.x, b.max.x),
                Mathf.Clamp(local.y, b.min.y, b.max.y),
                Mathf.Clamp(local.z, b.min.z, b.max.z));
            return transform.TransformPoint(clamped);
        }

        /// <summary>The colliders Physics.IgnoreCollision paired with this one.</summary>
        internal readonly HashSet<Collider> ignored = new HashSet<Collider>();

        /// <summary>
        /// How far the segment a–b lies from the shape (0 when it touches or enters it), taking the
        /// shape's ClosestPoint and the segment's nearest point by turns; onSegment / onShape are the
        /// nearest pair found.
        /// </summary>
        internal float Gap(Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onShape)
        {
            Vector3 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            onSegment = (a + b) * 0.5f;
            onShape = ClosestPoint(onSegment);
            for (int i = 0; i < 8 && lengthSquared > 1e-8f; i++)
            {
                onSegment = a + ab * Mathf.Clamp01(Vector3.Dot(onShape - a, ab) / lengthSquared);
                onShape = ClosestPoint(onSegment);
            }
            return (onSegment - onShape).magnitude;
        }

        /// <summary>Whether the capsule a–b of that radius (a sphere when a = b) touches the shape.</summary>
        internal bool Overlaps(Vector3 a, Vector3 b, float radius) =>
            bounds.Intersects(new Bounds((a + b) * 0.5f, Vector3.Max(a, b) - Vector3.Min(a, b) + Vector3.one * (radius * 2f))) &&
            Gap(a, b, out _, out _) <= radius;

        /// <summary>
        /// Sweeps the capsule a–b of that radius (a sphere when a = b, a ray at radius 0) along the unit
        /// direction: the first touch within maxDistance, found by stepping forward by the gap left to
        /// the shape. A shape it already overlaps where it starts, or moves along or away from, is no hit.
        /// </summary>
        internal bool Sweep(Vector3 a, Vector3 b, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // The boxes around both meet no later than the shapes do.
            Bounds box = bounds;
            box.Expand(Vector3.Max(a, b) - Vector3.Min(a, b) + Vector3.one * (radius * 2f));
            if (!box.IntersectRay(new Ray((a + b) * 0.5f, direction), out float distance) || distance > maxDistance) return false;
            for (int i = 0; i < 64 && distance <= maxDistance; i++)
            {
                Vector3 step = direction * distance;
                float gap = Gap(a + step, b + step, out Vector3 onSegment, out Vector3 onShape) - radius;
                if (gap > 0.001f)
                {
                    distance += gap;
                    continue;
                }
                if (i == 0 && distance == 0f && (gap < -0.001f || onSegment == onShape)) return false;
                Vector3 normal = onSegment - onShape;
                if (normal.sqrMagnitude < 1e-10f)
                {
                    Vector3 back = onSegment - direction * 0.01f;
                    normal = back - ClosestPoint(back);
                }
                normal = normal.normalized;
                if (Vector3.Dot(normal, direction) > -1e-4f) return false;
                hit.collider = this;
                hit.point = onShape;
                hit.normal = normal;
                hit.distance = distance;
                return true;
            }
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            if (transform == null) return position;
            var worldCenter = transform.TransformPoint(center);
            var s = transform.lossyScale;
            float worldRadius = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            var offset = position - worldCenter;
            return offset.magnitude <= worldRadius ? position : worldCenter + offset.normalized * worldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        internal Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.</summary>
        internal int direction { get; set; } = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                float d = radius * 2f, h = Mathf.Max(height, d);
                return new Bounds(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override Bounds LocalBounds => terrainData != null ? terrainData.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    /// <summary>Moves its transform by what it is told to, sliding along the non-trigger colliders in the way.</summary>
    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        internal float minMoveDistance { get; set; } = 0.001f;
        internal CollisionFlags collisionFlags { get; private set; }

        internal override Bounds LocalBounds
        {
            get
            {
                float d = radius * 2f;
                return new Bounds(center, new Vector3(d, Mathf.Max(height, d), d));
            }
        }

        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || transform == null) return CollisionFlags.None;
            collisionFlags = CollisionFlags.None;
            // What a collider in the way leaves of the motion slides along it, twice at most.
            for (int pass = 0; pass < 3 && motion.sqrMagnitude >= minMoveDistance * minMoveDistance; pass++)
            {
                float distance = motion.magnitude;
                Vector3 direction = motion / distance, normal = Vector3.zero;
                Vector3 middle = transform.TransformPoint(center), half = Vector3.up * Mathf.Max(0f, height * 0.5f - radius);
                foreach (Collider other in Physics.Colliders(Physics.AllLayers, QueryTriggerInteraction.Ignore))
                    if (other != this && !ignored.Contains(other) &&
                        other.Sweep(middle - half, middle + half, radius, direction, distance, out RaycastHit hit))
                    {
                        distance = hit.distance;
                        normal = hit.normal;
                    }
                transform.position += direction * distance;
                if (normal == Vector3.zero) break;
                collisionFlags = CollisionFlags.Sides;
                motion = Vector3.ProjectOnPlane(motion - direction * distance, normal);
            }
            return collisionFlags;
        }
    }

    /// <summary>Keeps its values; MovePosition / MoveRotation set the transform at once.</summary>
    public class Rigidbody : Component
    {
        internal Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
    }

    // ---- 2D ----

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        internal Vector2 offset { get; set; }

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        internal virtual Bounds LocalBounds => new Bounds(new Vector3(offset.x, offset.y, 0f), Vector3.zero);

        /// <summary>The world-space box around the shape (flat in Z), through the transform.</summary>
        public Bounds bounds => transform != null ? BoundsUtility.ToWorld(transform, LocalBounds) : LocalBounds;

        public bool OverlapPoint(Vector2 point)
        {
            if (transform == null) return false;
            var local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z));
            var b = LocalBounds;
            return local.x >= b.min.x && local.x <= b.max.x && local.y >= b.min.y && local.y <= b.max.y;
        }

        public Vector2 ClosestPoint(Vector2 position)
        {
            if (transform == null) return position;
            var local = transform.InverseTransformPoint(new Vector3(position.x, position.y, transform.position.z));
            var b = LocalBounds;
            var clamped = new Vector3(Mathf.Clamp(local.x, b.min.x, b.max.x), Mathf.Clamp(local.y, b.min.y, b.max.y), 0f);
            var world = transform.TransformPoint(clamped);
            return new Vector2(world.x, world.y);
        }
    }

    public class BoxCollider2D : Collider2D
    {
        internal Vector2 size { get; set; } = Vector2.one;
        internal float edgeRadius { get; set; }
        internal override Bounds LocalBounds => new Bounds(new Vector3(offset.x, offset.y, 0f), new Vector3(size.x + edgeRadius * 2f, size.y + edgeRadius * 2f, 0f));
    }
    public enum CollisionDetectionMode2D { None = 0, Discrete = 0, Continuous = 1 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1, Extrapolate = 2 }

    [Flags]
    internal enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    /// <summary>Keeps its values; MovePosition / MoveRotation set the transform at once.</summary>
    public class Rigidbody2D : Component
    {
        internal Vector2 linearVelocity { get; set; }
        public Vector2 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float angularVelocity { get; set; }
        public float gravityScale { get; set; } = 1f;
        public bool simulated { get; set; } = true;
        internal RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }

        public Vector2 position
        {
            get { var p = transform.position; return new Vector2(p.x, p.y); }
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public void MovePosition(Vector2 position) => this.position = position;
    }
}
