using TMPro;
using UnityEngine;

namespace Interaction
{
    // Skeleton: filled in by the interaction issue.
    public class InteractionUIManager : MonoBehaviour
    {
        public static InteractionUIManager Instance { get; private set; }

        public static TMP_FontAsset ResolveDehutiAltBookFont() => null;

        public void ShowMessage(string message, InteractionUIStyleProfile profile, float? durationOverride, float? screenYOffsetOverride)
        {
        }
    }
}
