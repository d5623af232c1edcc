// Plain stand-in for Unity's Mesh and CombineInstance (not the real Unity engine): vertex, triangle and colour arrays, bounds, CombineMeshes; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        // Arrays are copied in and out and never changed in place, so a copy made by Instantiate owns its data.
        Vector3[] _vertices = new Vector3[0];
        Color32[] _colors32 = new Color32[0];
        int[][] _subMeshes = { new int[0] };
        Bounds _bounds;

        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount => _subMeshes.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            // Any length is accepted here, and triangles and colours are left as they were; Unity
            // logs an error when the new array has fewer vertices than the triangles reference.
            set => _vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Color32[] colors32
        {
            get => (Color32[])_colors32.Clone();
            set
            {
                if (value != null && value.Length != 0 && value.Length != _vertices.Length)
                {
                    Debug.LogError("Mesh.colors32 is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                    return;
                }
                _colors32 = value == null ? new Color32[0] : (Color32[])value.Clone();
            }
        }

        // All sub-meshes' triangles, one after the other; setting them makes a single sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                var t = value == null ? new int[0] : (int[])value.Clone();
                foreach (int i in t)
                    if (i < 0 || i >= _vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                _subMeshes = new[] { t };
                RecalculateBounds();
            }
        }

        /// <summary>
        /// An index past the last sub-mesh throws here, whereas Unity logs an error and returns an
        /// empty array.
        /// </summary>
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default(Bounds); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            _bounds = b;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var colors = new List<Color32>();
            bool anyColors = false;
            foreach (var ci in combine) if (ci.mesh != null && ci.mesh._colors32.Length > 0) anyColors = true;
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int baseIndex = verts.Count;
                foreach (var v in m._vertices) verts.Add(useMatrices ? ci.transform.MultiplyPoint(v) : v);
                if (anyColors)
                {
                    if (m._colors32.Length == m._vertices.Length) colors.AddRange(m._colors32);
                    else for (int i = 0; i < m._vertices.Length; i++) colors.Add(new Color32(255, 255, 255, 255));
                }
                int sub = Math.Clamp(ci.subMeshIndex, 0, m._subMeshes.Length - 1);
                var tris = new int[m._subMeshes[sub].Length];
                for (int i = 0; i < tris.Length; i++) tris[i] = m._subMeshes[sub][i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(tris);
                else subs.Add(tris);
            }
            _vertices = verts.ToArray();
            _colors32 = colors.ToArray();
            _subMeshes = mergeSubMeshes ? new[] { merged.ToArray() } : subs.Count > 0 ? subs.ToArray() : new[] { new int[0] };
            RecalculateBounds();
        }
    }
}
