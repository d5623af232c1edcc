using UnityEngine;

/// <summary>
/// Oscillation sinusoïdale de la position locale le long de l'axe X local
/// (droite) de l'objet, mesuré au démarrage.
/// </summary>
public sealed class ArchetSway : MonoBehaviour
{
    [Tooltip("Amplitude du mouvement (mètres).")]
    public float amplitude = 0.3f;

    [Tooltip("Vitesse de l'oscillation (cycles/seconde).")]
    public float frequency = 0.8f;

    Vector3 _originLocal;
    Vector3 _axisInParent;

    void Awake()
    {
        _originLocal = transform.localPosition;
        _axisInParent = transform.localRotation * Vector3.right;
    }

    void Update()
    {
        // Frequency is in cycles per second: 0.8 makes one full swing every 1.25 s, reaching 0.3 m
        // each side.
        float offset = Mathf.Sin(Time.time * frequency * Mathf.PI * 2f) * amplitude;
        transform.localPosition = _originLocal + _axisInParent * offset;
    }
}
