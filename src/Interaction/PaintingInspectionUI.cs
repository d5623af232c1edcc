using TMPro;
using UnityEngine;

namespace Interaction
{
    // Skeleton: filled in by the painting inspection issue.
    public class PaintingInspectionUI : MonoBehaviour
    {
        public TMP_FontAsset defaultFont;
        public InteractionUIStyleProfile styleProfile;
        public bool typewriter = true;
        public float typewriterSpeed = 40f;

        public void ApplyStyle() { }
        public void Show(string title, string body, string hint) { }
        public void SetHint(string hint) { }
        public void Hide() { }
        public void HideImmediate() { }
    }
}
