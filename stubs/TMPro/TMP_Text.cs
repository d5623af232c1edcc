// Plain stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI (not the real TextMeshPro package): text state only, nothing is drawn.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextWrappingModes { Normal = 1 }

    [Serializable]
    public class TMP_TextInfo
    {
        public int characterCount;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : Graphic
    {
        static readonly Regex Tags = new Regex("<[^<>]+>");

        [SerializeField] string m_text = "";
        [SerializeField] TMP_FontAsset m_fontAsset;
        [NonSerialized] Material m_fontMaterial;
        [NonSerialized] TMP_TextInfo m_textInfo = new TMP_TextInfo();

        public string text { get => m_text; set => m_text = value; }
        public TMP_FontAsset font
        {
            get => m_fontAsset;
            set { if (m_fontAsset == value) return; m_fontAsset = value; m_fontMaterial = null; }
        }
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null && m_fontAsset != null && m_fontAsset.material != null)
                    m_fontMaterial = new Material(m_fontAsset.material);
                return m_fontMaterial;
            }
        }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public int maxVisibleCharacters { get; set; } = 99999;
        public float characterSpacing { get; set; }
        public TMP_TextInfo textInfo => m_textInfo ?? (m_textInfo = new TMP_TextInfo());

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled) return;
            // characterCount here is the text length with every <...> span removed, and nothing
            // else in textInfo is filled; TextMeshPro strips only the tags it recognises and
            // builds full per-character data.
            textInfo.characterCount = Tags.Replace(m_text ?? "", "").Length;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
        public static string Keyword_Outline = "OUTLINE_ON";
    }
}
