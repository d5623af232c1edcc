// Plain stand-in for Unity's Texture, Texture2D and RenderTexture (not the real Unity engine): size, sampling settings and pixels kept as data; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => throw new NotSupportedException("Texture.width can not be set."); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Texture.height can not be set."); }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Width = width; m_Height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            _pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// Out-of-range coordinates always clamp here, even with the default Repeat wrap mode,
        /// whereas Unity wraps or clamps according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Math.Clamp(y, 0, m_Height - 1) * m_Width + Math.Clamp(x, 0, m_Width - 1)];
        /// <summary>
        /// Does nothing: makeNoLongerReadable is ignored, so the pixels stay readable, unlike in
        /// Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        bool _created;

        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }

        public override int width { get => m_Width; set => Resize(value, m_Height); }
        public override int height { get => m_Height; set => Resize(m_Width, value); }

        void Resize(int w, int h)
        {
            if (_created) { Debug.LogError("Setting the size of an already created render texture is not supported!"); return; }
            m_Width = w; m_Height = h;
        }

        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }
        public bool IsCreated() => _created;
    }
}
