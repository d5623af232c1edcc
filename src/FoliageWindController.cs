using UnityEngine;

/// <summary>
/// Drives a single global wind vector used by Universal/FoliageWind (and WindSway, if it follows the same global wind).
/// Put this on exactly one object in the scene (e.g. a GameManager or an empty "WindController"), then tweak the
/// three sliders - all foliage using the shader responds instantly, no per-material editing needed for consistent wind.
///
/// If one specific material should blow differently from the rest of the scene, either:
///   - raise/lower that material's own Wind Strength, or
///   - turn off "Use Global Wind" on that material and give it its own direction/strength/speed.
/// </summary>
[DisallowMultipleComponent]
public class FoliageWindController : MonoBehaviour
{
    [Tooltip("World-space wind direction (only X/Z matter). Overrides each material's own direction.")]
    public Vector2 windDirection = new Vector2(1, 0.3f);

    [Tooltip("Global strength multiplier applied on top of each material's Wind Strength.")]
    [Range(0f, 3f)] public float strength = 1f;

    [Tooltip("Global speed multiplier applied on top of each material's Wind Speed.")]
    [Range(0f, 3f)] public float speed = 1f;

    [Header("Gusts (optional)")]
    [Tooltip("Extra strength added by a slow gust cycle.")]
    [Range(0f, 2f)] public float gustAmount = 0.4f;
    [Tooltip("Gust cycles per second.")]
    [Range(0.01f, 2f)] public float gustFrequency = 0.15f;

    static readonly int GlobalFoliageWind = Shader.PropertyToID("_GlobalFoliageWind");

    void OnEnable() { Apply(); }
    /// <summary>
    /// Re-applied every frame so the gust sine animates and slider changes show up without
    /// re-enabling.
    /// </summary>
    void Update() { Apply(); }

    void OnDisable()
    {
        // Reset so a leftover wind vector from a previous scene doesn't linger into the next one.
        Shader.SetGlobalVector(GlobalFoliageWind, Vector4.zero);
    }

    void Apply()
    {
        // A near-zero direction cannot be normalized into a unit vector, so it falls back to +X
        // instead of sending a zero direction.
        Vector2 dir = windDirection.sqrMagnitude > 0.00001f ? windDirection.normalized : new Vector2(1f, 0f);

        // Gust modulation: slow sine over time.
        float gust = 1f + Mathf.Sin(Time.time * gustFrequency * Mathf.PI * 2f) * gustAmount;

        // Gust scales strength between 1 - gustAmount and 1 + gustAmount. For example, 0.4 gives
        // 0.6x to 1.4x. Above 1 the trough goes negative, so the floor keeps strength slightly
        // positive.
        float finalStrength = Mathf.Max(0.0001f, strength * gust);
        float finalSpeed = Mathf.Max(0.0001f, speed);

        // Packed as xy = unit direction, z = strength, w = speed.
        Shader.SetGlobalVector(GlobalFoliageWind, new Vector4(dir.x, dir.y, finalStrength, finalSpeed));
    }
}
