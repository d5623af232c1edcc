// Plain stand-in for Unity's AudioMixer and AudioMixerGroup (not the real Unity engine): exposed float parameters only, nothing is heard.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> exposed = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            if (name == null || !exposed.ContainsKey(name)) return false;
            exposed[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value)
        {
            if (name != null && exposed.TryGetValue(name, out value)) return true;
            value = 0f;
            return false;
        }

        internal void Expose(string name, float value) => exposed[name] = value;
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
