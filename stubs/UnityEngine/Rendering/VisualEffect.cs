// Plain stand-in for the Visual Effect Graph's VisualEffect (not the real package): exposed values and the events sent are stored; no effect is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public sealed class VisualEffect : Behaviour
    {
        [NonSerialized] Dictionary<string, float> _floats;
        // Every event sent, in order; Play and Stop send Unity's default "OnPlay" / "OnStop" events.
        [NonSerialized] internal List<string> events = new List<string>();

        public void Play() => SendEvent("OnPlay");
        public void Stop() => SendEvent("OnStop");
        public void SendEvent(string eventName) => (events ??= new List<string>()).Add(eventName);

        public void SetFloat(string name, float f) => (_floats ??= new Dictionary<string, float>())[name] = f;
        public float GetFloat(string name) => _floats != null && _floats.TryGetValue(name, out var v) ? v : 0f;
        public bool HasFloat(string name) => _floats != null && _floats.ContainsKey(name);
    }
}
