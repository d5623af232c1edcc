// Plain stand-in for Unity's AudioListener (not the real Unity engine): the global volume, nothing is heard.
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        static AudioListener() { Host.Resetting += () => volume = 1f; }

        public static float volume { get; set; } = 1f;
    }
}
