/*
 * Links a 0–1 UI slider to an exposed AudioMixer volume parameter. On start it reads the mixer's
 * current decibel value back into a linear slider position without firing the listener. After
 * that, every slider change is converted to decibels and written to the mixer.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace VallaRel.MainMenu
{
    public class MixerBusSlider : MonoBehaviour
    {
        [SerializeField] private AudioMixer mixer;
        [Tooltip("Nom EXACT du paramètre de volume exposé dans le mixer (ex. \"MasterVolume\").")]
        [SerializeField] private string exposedParameter = "MasterVolume";
        [Tooltip("Slider piloté. Laissé vide, il est cherché dans les enfants.")]
        [SerializeField] private Slider slider;

        private void Awake()
        {
            // The true argument lets a slider on an inactive child be found too.
            if (slider == null) slider = GetComponentInChildren<Slider>(true);
        }

        private void Start()
        {
            if (slider == null) return;
            slider.minValue = 0f;
            slider.maxValue = 1f;

            // Valeur actuelle courante, sans déclencher le listener.
            slider.SetValueWithoutNotify(ReadCurrentLinear());

            // Removing before adding stops SetVolume from being subscribed twice if the listener
            // was already wired, for example in the Inspector.
            slider.onValueChanged.RemoveListener(SetVolume);
            slider.onValueChanged.AddListener(SetVolume);
        }

        public void SetVolume(float linear)
        {
            if (mixer == null || string.IsNullOrEmpty(exposedParameter)) return;
            // Linear is converted to decibels as 20·log10. For example, 0.5 gives about -6.02 dB
            // and 1 gives 0 dB. Values at or below 0.0001 map to -80 dB, which avoids log10(0).
            float db = linear <= 0.0001f ? -80f : Mathf.Log10(linear) * 20f;
            mixer.SetFloat(exposedParameter, db);
        }

        private float ReadCurrentLinear()
        {
            // Si la valeur exposée est illisible, on part du principe qu'elle vaut 0 dB.
            if (mixer != null && !string.IsNullOrEmpty(exposedParameter) && mixer.GetFloat(exposedParameter, out float db))
            {
                // -80 dB or below is treated as silence, matching the floor that SetVolume writes.
                if (db <= -80f) return 0f;
                // Inverse of SetVolume: -6.02 dB reads back as about 0.5.
                return Mathf.Pow(10f, db / 20f);
            }
            // A missing mixer, an empty name or an unreadable parameter all put the slider at full
            // volume.
            return 1f;
        }
    }
}
