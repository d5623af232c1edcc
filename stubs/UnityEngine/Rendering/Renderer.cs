// Plain stand-in for Unity's Renderer, MeshRenderer, SkinnedMeshRenderer and MeshFilter (not the real Unity engine): materials, property blocks, world bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _materials = new Material[0];
        ShadowCastingMode _shadowCastingMode = ShadowCastingMode.On;
        bool _receiveShadows = true;
        int _sortingOrder;
        // Runtime state, as in Unity not carried over by Instantiate: the material copies this renderer made, its property block.
        [NonSerialized] List<Material> _instances;
        [NonSerialized] MaterialPropertyBlock _block;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => _shadowCastingMode; set => _shadowCastingMode = value; }
        public bool receiveShadows { get => _receiveShadows; set => _receiveShadows = value; }
        public int sortingOrder { get => _sortingOrder; set => _sortingOrder = value; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var m = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                m[0] = value;
                _materials = m;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading material(s) gives this renderer its own copy of each material on first use.
        public Material material
        {
            get => _materials.Length > 0 ? Instance(0) : null;
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Instance(i);
                return (Material[])_materials.Clone();
            }
        }

        Material Instance(int i)
        {
            var m = _materials[i];
            if (m == null) return null;
            if (_instances != null && _instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            var arr = (Material[])_materials.Clone();
            arr[i] = copy;
            _materials = arr;
            (_instances ??= new List<Material>()).Add(copy);
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { _block = null; return; }
            var b = new MaterialPropertyBlock();
            properties.CopyTo(b);
            _block = b;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (_block != null) _block.CopyTo(dest); else dest.Clear();
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            var mf = GetComponent<MeshFilter>();
            var local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            return ToWorld(local, transform.localToWorldMatrix);
        }

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? -e.x : e.x, (i & 2) != 0 ? -e.y : e.y, (i & 4) != 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Bounds come from a MeshFilter through Renderer here, while Unity's skinned renderer takes
    /// them from its own mesh and local bounds.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        [NonSerialized] Mesh _instance;

        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }

        // Reading mesh gives this filter its own copy of the shared mesh on first use, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (_mesh == null) { _mesh = _instance = new Mesh(); return _mesh; }
                if (ReferenceEquals(_mesh, _instance)) return _mesh;
                var copy = (Mesh)Instantiate(_mesh);
                copy.name = _mesh.name + " Instance";
                _mesh = _instance = copy;
                return copy;
            }
            set { _mesh = value; _instance = value; }
        }
    }
}
