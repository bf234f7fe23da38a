// Stand-in for the Unity engine: colliders, RaycastHit and the Physics queries the game calls.
// There is no simulation: queries test the live colliders' world shapes (transform applied).
// Rays against boxes, spheres and capsules are exact and against meshes go triangle by triangle;
// sphere and capsule casts advance by the free distance to each shape until they touch it.
// As in Unity, a ray that starts inside a primitive does not hit it, and a cast that starts
// overlapping a shape reports it at distance 0 with normal -direction.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>
    /// Unity's RaycastHit also carries transform, rigidbody, triangleIndex, barycentricCoordinate
    /// and texture coordinates. This stub has only collider, point, normal and distance.
    /// </summary>
    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public abstract class Collider : Component
    {
        // Every collider made (AddComponent and Instantiate construct them); destroyed ones are dropped on use.
        static readonly List<Collider> s_All = new List<Collider>();

        protected Collider() { s_All.Add(this); }

        internal static List<Collider> All
        {
            get
            {
                s_All.RemoveAll(c => c == null);
                return s_All;
            }
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>World-space box around the collider.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The local numbers its bounds are made of besides the transforms (centre and size, or radius, height, axis).</summary>
        internal abstract (Vector3, Vector3) Shape { get; }

        // The queries' bounds are kept while no transform has been written and the shape is the
        // same, as a physics scene keeps its colliders' poses: a path search asks about a million
        // queries with nothing moving. Under a RectTransform, whose place follows its parent's rect
        // and its canvas, they are worked out for each query.
        long _boundsAt = -1;
        (Vector3, Vector3) _boundsShape;
        Bounds _queryBounds;

        internal Bounds QueryBounds
        {
            get
            {
                var shape = Shape;
                if (_boundsAt == Transform.s_Changes && _boundsShape.Equals(shape)) return _queryBounds;
                _queryBounds = bounds;
                _boundsShape = shape;
                _boundsAt = Transform.s_Changes;
                for (Transform t = transform; t != null; t = t.parent)
                    if (t is RectTransform) _boundsAt = -1;
                return _queryBounds;
            }
        }

        /// <summary>The point of the collider nearest to position (position itself when inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Exact first entry of a ray (unit direction) that starts outside the shape.</summary>
        internal abstract bool RaycastShape(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit);

        /// <summary>
        /// Nearest points between the segment a-b and the shape: onShape, onSegment. The default works for
        /// convex shapes, by projecting from one onto the other in turn.
        /// </summary>
        internal virtual float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            onSegment = (a + b) * 0.5f;
            onShape = ClosestPoint(onSegment);
            for (int i = 0; i < 32; i++)
            {
                Vector3 next = PhysicsMath.ClosestOnSegment(a, b, onShape);
                if ((next - onSegment).sqrMagnitude < 1e-10f) break;
                onSegment = next;
                onShape = ClosestPoint(onSegment);
            }
            return Vector3.Distance(onShape, onSegment);
        }

        // Local vectors and normals of this transform (scale included), as Unity's shapes use them.
        internal Vector3 ToLocalVector(Vector3 v) => transform.InverseTransformPoint(transform.position + v) - transform.InverseTransformPoint(transform.position);

        internal Vector3 NormalToWorld(Vector3 localNormal)
        {
            var n = new Vector3(
                Vector3.Dot(ToLocalVector(Vector3.right), localNormal),
                Vector3.Dot(ToLocalVector(Vector3.up), localNormal),
                Vector3.Dot(ToLocalVector(Vector3.forward), localNormal));
            return n.normalized;
        }

        internal float MaxScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Renderer.ToWorld(transform, new Bounds(center, size));
        internal override (Vector3, Vector3) Shape => (center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position) - center, e = size * 0.5f;
            p = new Vector3(Mathf.Clamp(p.x, -e.x, e.x), Mathf.Clamp(p.y, -e.y, e.y), Mathf.Clamp(p.z, -e.z, e.z));
            return transform.TransformPoint(center + p);
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // The ray is taken into the box's local space; t stays the world distance.
            Vector3 o = transform.InverseTransformPoint(origin) - center, d = ToLocalVector(dir), e = size * 0.5f;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tEnter) { tEnter = t1; axis = i; }
                if (t2 < tExit) tExit = t2;
            }
            if (axis < 0 || tEnter > tExit || tEnter < 0f || tEnter > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { collider = this, distance = tEnter, point = origin + dir * tEnter, normal = NormalToWorld(n) };
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => radius * MaxScale;

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));
        internal override (Vector3, Vector3) Shape => (center, new Vector3(radius, 0f, 0f));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, v = position - c;
            return v.magnitude <= WorldRadius ? position : c + v.normalized * WorldRadius;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCenter;
            float t = PhysicsMath.RaySphere(origin, dir, c, WorldRadius);
            if (t < 0f || t > maxDistance) return false;
            Vector3 p = origin + dir * t;
            hit = new RaycastHit { collider = this, distance = t, point = p, normal = (p - c).normalized };
            return true;
        }

        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            onSegment = PhysicsMath.ClosestOnSegment(a, b, WorldCenter);
            onShape = ClosestPoint(onSegment);
            return Vector3.Distance(onShape, onSegment);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = x, 1 = y, 2 = z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>The world segment between the centres of the two end spheres, and the world radius.</summary>
        void WorldShape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float sa = Mathf.Abs(s[direction]);
            float so = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * so;
            float half = Mathf.Max(0f, height * 0.5f * sa - r);
            var axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        internal override (Vector3, Vector3) Shape => (center, new Vector3(radius, height, direction));

        public override Bounds bounds
        {
            get
            {
                WorldShape(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.one * (2f * r));
                bb.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            WorldShape(out var a, out var b, out float r);
            Vector3 q = PhysicsMath.ClosestOnSegment(a, b, position), v = position - q;
            return v.magnitude <= r ? position : q + v.normalized * r;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            WorldShape(out var a, out var b, out float r);
            if ((origin - PhysicsMath.ClosestOnSegment(a, b, origin)).magnitude <= r) return false;
            // The capsule is the union of its two end spheres and its cylinder, so its first entry is
            // the earliest entry into any of them (the cylinder counts only between the ends).
            float best = float.PositiveInfinity, t;
            if ((t = PhysicsMath.RaySphere(origin, dir, a, r)) >= 0f) best = Mathf.Min(best, t);
            if ((t = PhysicsMath.RaySphere(origin, dir, b, r)) >= 0f) best = Mathf.Min(best, t);
            Vector3 ba = b - a, oa = origin - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa);
            float qa = baba - bard * bard;
            if (qa > 1e-9f)
            {
                float qb = baba * Vector3.Dot(dir, oa) - baoa * bard;
                float qc = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (h >= 0f)
                {
                    t = (-qb - Mathf.Sqrt(h)) / qa;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = Mathf.Min(best, t);
                }
            }
            if (best > maxDistance) return false;
            Vector3 p = origin + dir * best;
            hit = new RaycastHit { collider = this, distance = best, point = p, normal = (p - PhysicsMath.ClosestOnSegment(a, b, p)).normalized };
            return true;
        }

        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            WorldShape(out var ca, out var cb, out float r);
            PhysicsMath.ClosestSegmentSegment(a, b, ca, cb, out onSegment, out Vector3 onAxis);
            Vector3 v = onSegment - onAxis;
            onShape = v.magnitude <= r ? onSegment : onAxis + v.normalized * r;
            return Vector3.Distance(onShape, onSegment);
        }
    }

    /// <summary>A triangle mesh. Whether convex or not it is tested by its triangles; rays hit only
    /// front faces unless Physics.queriesHitBackfaces is set.</summary>
    public sealed class MeshCollider : Collider
    {
        Mesh _mesh;
        bool _meshSet;

        public bool convex { get; set; }

        /// <summary>Until set, the mesh of the object's MeshFilter, as Unity assigns it when the collider is added.</summary>
        public Mesh sharedMesh
        {
            get
            {
                if (!_meshSet)
                {
                    var mf = GetComponent<MeshFilter>();
                    if (mf != null) return mf.sharedMesh;
                }
                return _mesh;
            }
            set { _mesh = value; _meshSet = true; }
        }

        public override Bounds bounds => sharedMesh != null ? Renderer.ToWorld(transform, sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
        // With no mesh the key is NaN, equal to nothing, so those bounds are not kept.
        internal override (Vector3, Vector3) Shape => sharedMesh != null ? (sharedMesh.bounds.center, sharedMesh.bounds.size) : (Vector3.one * float.NaN, Vector3.zero);

        /// <summary>
        /// Returns the nearest point on the mesh's triangles, even for a point inside the mesh and
        /// for a non-convex mesh. Unity supports ClosestPoint only on convex mesh colliders, and
        /// there a point inside comes back as itself.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            SegmentDistance(position, position, out var onShape, out _);
            return onShape;
        }

        /// <summary>The mesh's triangles in local space, from every sub-mesh.</summary>
        static IEnumerable<(Vector3, Vector3, Vector3)> Triangles(Mesh mesh)
        {
            Vector3[] v = mesh.VerticesNoCopy;
            foreach (int[] tris in mesh.SubMeshesNoCopy)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    yield return (v[tris[i]], v[tris[i + 1]], v[tris[i + 2]]);
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var mesh = sharedMesh;
            if (mesh == null) return false;
            Vector3 o = transform.InverseTransformPoint(origin), d = ToLocalVector(dir);
            float best = maxDistance;
            Vector3 bestN = Vector3.zero;
            bool found = false;
            foreach (var (a, b, c) in Triangles(mesh))
            {
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 n = Vector3.Cross(e1, e2);
                // Unity's front faces wind clockwise, so their normal Cross(b - a, c - a) faces the ray.
                if (!Physics.queriesHitBackfaces && Vector3.Dot(n, d) >= 0f) continue;
                if (!PhysicsMath.RayTriangle(o, d, a, e1, e2, out float t) || t < 0f || t > best) continue;
                best = t;
                bestN = n;
                found = true;
            }
            if (!found) return false;
            Vector3 nw = NormalToWorld(bestN);
            if (Vector3.Dot(nw, dir) > 0f) nw = -nw;
            hit = new RaycastHit { collider = this, distance = best, point = origin + dir * best, normal = nw };
            return true;
        }

        /// <summary>
        /// Distances are measured to the triangles only. A segment lying wholly inside a convex
        /// mesh therefore gets its distance to the nearest face, not 0 as Unity's solid convex
        /// collider would give, so overlaps deep inside such a mesh are not found here.
        /// </summary>
        internal override float SegmentDistance(Vector3 a, Vector3 b, out Vector3 onShape, out Vector3 onSegment)
        {
            onShape = onSegment = a;
            var mesh = sharedMesh;
            if (mesh == null) return float.PositiveInfinity;
            Vector3 la = transform.InverseTransformPoint(a), lb = transform.InverseTransformPoint(b);
            float best = float.PositiveInfinity;
            Vector3 bestShape = la, bestSeg = la;
            foreach (var (p0, p1, p2) in Triangles(mesh))
            {
                if (Vector3.Cross(p1 - p0, p2 - p0).sqrMagnitude < 1e-16f) continue;
                Vector3 seg = PhysicsMath.ClosestOnSegment(la, lb, (p0 + p1 + p2) / 3f), tri = seg;
                for (int k = 0; k < 16; k++)
                {
                    tri = PhysicsMath.ClosestOnTriangle(seg, p0, p1, p2);
                    Vector3 next = PhysicsMath.ClosestOnSegment(la, lb, tri);
                    if ((next - seg).sqrMagnitude < 1e-10f) break;
                    seg = next;
                }
                float dist = (tri - seg).sqrMagnitude;
                if (dist < best) { best = dist; bestShape = tri; bestSeg = seg; }
            }
            if (float.IsPositiveInfinity(best)) return best;
            onShape = transform.TransformPoint(bestShape);
            onSegment = transform.TransformPoint(bestSeg);
            return Vector3.Distance(onShape, onSegment);
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Queries read the transforms as they are, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Collider.All)
            {
                if (c.gameObject == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        // ---- rays ----

        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (var c in Candidates(layerMask, q))
                if (RayMeetsBox(c.QueryBounds, origin, dir, maxDistance) && c.RaycastShape(origin, dir, maxDistance, out var h)) hits.Add(h);
            // Hits come back sorted nearest first, so RaycastAll and RaycastNonAlloc list them by
            // distance. Unity leaves the order of those results undefined.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Writes the hits, nearest first, into results and returns how many it wrote.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // ---- casts and overlaps of spheres and capsules ----

        /// <summary>Whether the ray comes within maxDistance into the box (or starts in it).</summary>
        static bool RayMeetsBox(Bounds b, Vector3 o, Vector3 d, float maxDistance)
        {
            float tMin = 0f, tMax = maxDistance;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                if (tMin > tMax) return false;
            }
            return true;
        }

        static bool Near(Bounds b, Vector3 min, Vector3 max) =>
            b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y && b.min.z <= max.z && b.max.z >= min.z;

        /// <summary>Sweeps the capsule p1-p2 of the given radius (a sphere when p1 == p2) along direction.</summary>
        static int Sweep(Vector3 p1, Vector3 p2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return 0;
            Vector3 dir = direction.normalized;
            // With an infinite maxDistance, the box used to pick candidate shapes reaches only 1e6
            // along the path. A shape farther out is never tested, whereas Unity's infinite cast
            // has no such limit.
            float reach = float.IsInfinity(maxDistance) ? 1e6f : maxDistance;
            Vector3 min = Vector3.Min(Vector3.Min(p1, p2), Vector3.Min(p1 + dir * reach, p2 + dir * reach)) - Vector3.one * radius;
            Vector3 max = Vector3.Max(Vector3.Max(p1, p2), Vector3.Max(p1 + dir * reach, p2 + dir * reach)) + Vector3.one * radius;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!Near(c.QueryBounds, min, max)) continue;
                float t = 0f;
                // Each step advances by the free gap to the shape, and contact is taken once that
                // gap is within 1e-3. A reported distance can therefore fall short of Unity's
                // exact sweep by up to that much. A path that grazes a shape without touching it
                // within 96 steps is not reported.
                for (int i = 0; i < 96 && t <= maxDistance; i++)
                {
                    float d = c.SegmentDistance(p1 + dir * t, p2 + dir * t, out var onShape, out var onAxis) - radius;
                    if (d > 1e-3f) { t += d; continue; }
                    if (t == 0f)
                        hits.Add(new RaycastHit { collider = c, distance = 0f, point = Vector3.zero, normal = -dir });
                    else
                    {
                        Vector3 n = onAxis - onShape;
                        hits.Add(new RaycastHit { collider = c, distance = t, point = onShape, normal = n.sqrMagnitude > 1e-10f ? n.normalized : -dir });
                    }
                    break;
                }
            }
            // As with rays, the cast results are sorted by distance; Unity's SphereCastNonAlloc
            // and CapsuleCastNonAlloc do not promise any order.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return Fill(hits, results);
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(origin, origin, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Sweep(point1, point2, radius, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        static int Overlap(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            Vector3 min = Vector3.Min(p0, p1) - Vector3.one * radius, max = Vector3.Max(p0, p1) + Vector3.one * radius;
            foreach (var c in Candidates(layerMask, q))
                if (Near(c.QueryBounds, min, max) && c.SegmentDistance(p0, p1, out _, out _) <= radius) found.Add(c);
            return Fill(found, results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, position, radius, results, layerMask, queryTriggerInteraction);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(point0, point1, radius, results, layerMask, queryTriggerInteraction);
    }

    /// <summary>Closest-point and intersection formulas used by the colliders (Ericson, Real-Time Collision Detection).</summary>
    static class PhysicsMath
    {
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
        }

        internal static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { s = t = 0f; }
            else if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float sum = va + vb + vc;
            if (Mathf.Abs(sum) < 1e-20f) return a;
            return a + ab * (vb / sum) + ac * (vc / sum);
        }

        /// <summary>Entry distance of a ray (unit direction) into a sphere, or -1 (also when it starts inside).</summary>
        internal static float RaySphere(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return -1f;
            float h = b * b - cc;
            if (h < 0f) return -1f;
            float t = -b - Mathf.Sqrt(h);
            return t >= 0f ? t : -1f;
        }

        /// <summary>Möller–Trumbore, both faces; t in units of d.</summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 e1, Vector3 e2, out float t)
        {
            t = 0f;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return true;
        }
    }
}
