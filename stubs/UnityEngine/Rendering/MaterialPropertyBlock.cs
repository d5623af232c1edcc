// Plain stand-in for Unity's MaterialPropertyBlock (not the real Unity engine): per-renderer values by name or id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public bool isEmpty => floats.Count == 0 && colors.Count == 0;
        public void Clear() { floats.Clear(); colors.Clear(); }

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var v) ? v : default(Color);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        /// <summary>
        /// Clears dest before copying, so dest ends with only this block's floats and colours,
        /// under the same ids.
        /// </summary>
        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in floats) dest.floats[kv.Key] = kv.Value;
            foreach (var kv in colors) dest.colors[kv.Key] = kv.Value;
        }
    }
}
