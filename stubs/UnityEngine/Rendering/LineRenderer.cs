// Plain stand-in for Unity's LineRenderer (not the real Unity engine): its points, widths and colours kept as data; nothing is drawn.
using System;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        float _startWidth = 1f, _endWidth = 1f;
        Gradient _colorGradient = new Gradient();

        public int positionCount
        {
            get => _positions.Length;
            set
            {
                Array.Resize(ref _positions, Math.Max(0, value));
            }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= _positions.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds!");
            _positions[index] = position;
        }
        public Vector3 GetPosition(int index) => _positions[index];

        public float startWidth { get => _startWidth; set => _startWidth = value; }
        public float endWidth { get => _endWidth; set => _endWidth = value; }

        // Copied in and out, as Unity's gradient property is.
        public Gradient colorGradient
        {
            get { var g = new Gradient(); g.SetKeys(_colorGradient.colorKeys, _colorGradient.alphaKeys); return g; }
            set { var g = new Gradient(); if (value != null) g.SetKeys(value.colorKeys, value.alphaKeys); _colorGradient = g; }
        }

        // Points are in world space (Unity's default useWorldSpace).
        internal override Bounds WorldBounds()
        {
            if (_positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(_positions[0], Vector3.zero);
            for (int i = 1; i < _positions.Length; i++) b.Encapsulate(_positions[i]);
            return b;
        }
    }
}
