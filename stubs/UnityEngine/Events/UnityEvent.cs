// Plain stand-in for Unity's UnityEvent and UnityAction (not the real Unity engine).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class UnityEvent
    {
        /// <summary>
        /// Only runtime listeners exist: unlike Unity, no persistent listeners set in the Inspector
        /// are stored or invoked.
        /// </summary>
        [NonSerialized] List<UnityAction> _calls;
        List<UnityAction> Calls => _calls ?? (_calls = new List<UnityAction>());

        public void AddListener(UnityAction call) { if (call != null) Calls.Add(call); }
        public void RemoveListener(UnityAction call) => Calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => Calls.Clear();
        public void Invoke() { foreach (var c in Calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        [NonSerialized] List<UnityAction<T0>> _calls;
        List<UnityAction<T0>> Calls => _calls ?? (_calls = new List<UnityAction<T0>>());

        public void AddListener(UnityAction<T0> call) { if (call != null) Calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) => Calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => Calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in Calls.ToArray()) c(arg0); }
    }
}
