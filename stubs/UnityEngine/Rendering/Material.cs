// Plain stand-in for Unity's Material (not the real Unity engine): its shader, property values by name or id, keywords and render queue; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Material : Object
    {
        // Values live in arrays so that a copy made by Instantiate owns its own values.
        struct Prop { public int id; public bool hasFloat, hasColor, hasTexture; public float f; public Color c; public Texture t; }

        Shader _shader;
        Prop[] _props = new Prop[0];
        string[] _keywords = new string[0];
        int _renderQueue = -1;
        MaterialGlobalIlluminationFlags _gi = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { _shader = shader; }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            _shader = source._shader;
            _props = (Prop[])source._props.Clone();
            _keywords = (string[])source._keywords.Clone();
            _renderQueue = source._renderQueue;
            _gi = source._gi;
            name = source.name;
            hideFlags = source.hideFlags;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        /// <summary>
        /// An unset queue (below zero) reads as 2000 whatever the shader is, whereas Unity then
        /// reports the shader's own render queue.
        /// </summary>
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get => _gi; set => _gi = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        int Index(int id) { for (int i = 0; i < _props.Length; i++) if (_props[i].id == id) return i; return -1; }
        int Slot(int id)
        {
            int i = Index(id);
            if (i >= 0) return i;
            Array.Resize(ref _props, _props.Length + 1);
            _props[_props.Length - 1].id = id;
            return _props.Length - 1;
        }

        public bool HasProperty(int nameID) => Index(nameID) >= 0 || (_shader != null && _shader.declared.Contains(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) { int i = Slot(nameID); _props[i].f = value; _props[i].hasFloat = true; }
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) { int i = Index(nameID); return i >= 0 ? _props[i].f : 0f; }
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(int nameID, Color value) { int i = Slot(nameID); _props[i].c = value; _props[i].hasColor = true; }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) { int i = Index(nameID); return i >= 0 ? _props[i].c : default(Color); }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) { int i = Slot(nameID); _props[i].t = value; _props[i].hasTexture = true; }
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) { int i = Index(nameID); return i >= 0 ? _props[i].t : null; }
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword)
        {
            if (IsKeywordEnabled(keyword)) return;
            Array.Resize(ref _keywords, _keywords.Length + 1);
            _keywords[_keywords.Length - 1] = keyword;
        }
        public void DisableKeyword(string keyword) => _keywords = Array.FindAll(_keywords, k => k != keyword);
        public bool IsKeywordEnabled(string keyword) => Array.IndexOf(_keywords, keyword) >= 0;
    }
}
