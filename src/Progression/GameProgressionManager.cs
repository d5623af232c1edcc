using UnityEngine;
using UnityEngine.Events;

namespace Progression
{
    // Skeleton: filled in by the progression issue.
    public class GameProgressionManager : MonoBehaviour
    {
        public static GameProgressionManager Instance { get; private set; }
        public bool IsRespawning { get; private set; }

        public UnityEvent<int> onFragmentCompleted = new UnityEvent<int>();
        public UnityEvent<int> onProgressChanged = new UnityEvent<int>();
        public UnityEvent onAllFragmentsCompleted = new UnityEvent();

        public void ObtainFragment(int index) { }
        public void DeliverFragment(int index) { }
        public void CompleteFragment(int index) { }
        public int DeliverPendingFragments() => 0;
        public void ClearPendingFragments() { }
        public bool IsFragmentObtainedOrDelivered(int index) => false;
        public bool IsFragmentCompleted(int index) => false;
        public int GetCompletedCount() => 0;
        public void SetLobbyCheckpoint(Transform checkpoint) { }
        public void ShowStatus(string text) { }
        public void RespawnPlayerWithFade(float eyeDelay, float fadeToBlack, float blackHold, float fadeOut, System.Action onRespawned) { }
    }
}
