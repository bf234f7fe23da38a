// Stand-in for the Unity engine: the renderer family and MeshFilter. Renderers hold their
// materials and settings, and report bounds from their mesh and transform; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Renderers keep materials, a property block and optional bounds in memory. material and
    /// materials swap in per-renderer copies tagged with m_InstanceOf, so later reads reuse them
    /// rather than copying again. bounds carries localBounds, or MeshBounds when none is set,
    /// through BoundsTransform into a world box.
    /// </summary>
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        MaterialPropertyBlock _block;
        Bounds? _localBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public uint renderingLayerMask { get; set; } = 1;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                else _materials = (Material[])_materials.Clone();
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        /// <summary>The renderer's own copy of the first material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                var m = sharedMaterial;
                if (m != null && m.m_InstanceOf != this) sharedMaterial = m = Instance(m);
                return m;
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                var copy = (Material[])_materials.Clone();
                for (int i = 0; i < copy.Length; i++)
                    if (copy[i] != null && copy[i].m_InstanceOf != this) copy[i] = Instance(copy[i]);
                _materials = copy;
                return (Material[])copy.Clone();
            }
            set => sharedMaterials = value;
        }

        // A copy this renderer makes for itself is named "<name> (Instance)", as in Unity.
        Material Instance(Material m) => new Material(m) { name = m.name + " (Instance)", m_InstanceOf = this };

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (_block != null) dest.CopyFrom(_block);
        }

        /// <summary>Bounds in the space of BoundsTransform, from the mesh unless set.</summary>
        public Bounds localBounds
        {
            get => _localBounds ?? MeshBounds;
            set => _localBounds = value;
        }

        /// <summary>
        /// Renderers that do not override this, such as LineRenderer, TrailRenderer and
        /// ParticleSystemRenderer, get an empty box, so unless localBounds is set their bounds
        /// shrink to a point at the transform's position; Unity sizes them from the line, trail or
        /// particles.
        /// </summary>
        internal virtual Bounds MeshBounds => new Bounds();
        internal virtual Transform BoundsTransform => transform;

        /// <summary>World-space box around localBounds carried through the transform.</summary>
        public Bounds bounds => ToWorld(BoundsTransform, localBounds);

        internal static Bounds ToWorld(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var result = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                result.Encapsulate(t.TransformPoint(c + corner));
            }
            return result;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// The mesh's own bounds are used whatever updateWhenOffscreen says, and no bone pose is
        /// taken into account; Unity with updateWhenOffscreen recomputes them from the skinned
        /// vertices each frame.
        /// </summary>
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
        internal override Transform BoundsTransform => rootBone != null ? rootBone : transform;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, Mathf.Max(0, value));
        }

        // The array is replaced, not changed in place, so a copy made by Instantiate keeps its own points.
        public void SetPosition(int index, Vector3 position)
        {
            var next = (Vector3[])_positions.Clone();
            next[index] = position;
            _positions = next;
        }
    }

    /// <summary>
    /// Only settings are kept: no points are recorded as the object moves, unlike Unity, where a
    /// trail collects vertices over time.
    /// </summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
