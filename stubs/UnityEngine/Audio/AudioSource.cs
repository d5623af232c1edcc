// Plain stand-in for Unity's AudioSource (not the real Unity engine): playback state and time, nothing is heard.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        internal struct OneShot { public AudioClip clip; public float volumeScale; }
        internal struct ClipAtPoint { public AudioClip clip; public Vector3 position; public float volume; }

        internal static readonly List<ClipAtPoint> clipsPlayedAtPoint = new List<ClipAtPoint>();
        static AudioSource() { Host.Resetting += () => clipsPlayedAtPoint.Clear(); }

        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] float m_SpatialBlend;
        [NonSerialized] bool playing, paused;
        [NonSerialized] float m_Time;
        [NonSerialized] internal readonly List<OneShot> oneShots = new List<OneShot>();

        public AudioClip clip { get => m_Clip; set { if (m_Clip == value) return; m_Clip = value; Stop(); } }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public bool ignoreListenerVolume { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => playing && isActiveAndEnabled;

        public float time
        {
            get => m_Time;
            set => m_Time = m_Clip == null ? 0f : Mathf.Clamp(value, 0f, m_Clip.length);
        }

        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (m_Clip == null) return;
            m_Time = 0f;
            playing = true;
            paused = false;
        }

        public void Stop() { playing = false; paused = false; m_Time = 0f; }
        public void Pause() { if (!playing) return; playing = false; paused = true; }
        public void UnPause() { if (!paused) return; paused = false; playing = true; }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogError("PlayOneShot was called with a null AudioClip."); return; }
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            // The one-shot is only recorded, whereas Unity plays it mixed over the source's own
            // clip.
            oneShots.Add(new OneShot { clip = clip, volumeScale = volumeScale });
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            // Only records the call, whereas Unity creates a temporary object with an AudioSource
            // at that position and destroys it when the clip ends.
            clipsPlayedAtPoint.Add(new ClipAtPoint { clip = clip, position = position, volume = volume });
        }

        void OnEnable() { if (playOnAwake && m_Clip != null) Play(); }
        void OnDisable() => Stop();

        void Update()
        {
            if (!playing || m_Clip == null) return;
            float length = m_Clip.length;
            m_Time += Time.unscaledDeltaTime;
            if (m_Time < length) return;
            if (loop && length > 0f) m_Time %= length;
            else Stop();
        }
    }
}
