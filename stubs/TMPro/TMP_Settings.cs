// Plain stand-in for TextMeshPro's TMP_Settings (not the real TextMeshPro package): the default font asset, none unless the host provides one.
using UnityEngine;

namespace TMPro
{
    public class TMP_Settings : ScriptableObject
    {
        static TMP_Settings() { Host.Resetting += () => defaultFontAsset = null; }

        public static TMP_FontAsset defaultFontAsset { get; internal set; }
    }
}
