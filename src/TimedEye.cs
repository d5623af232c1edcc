/*
 * Places the object at hitPoint, offset along hitNormal by an amount driven by a timer. The offset
 * rises from targetOffset - startBuryDepth to targetOffset over emergeDuration, holds, then sinks
 * back during the last burrowDuration of lifetime, after which the object is destroyed. Setting
 * isFrozen stops the timer, so the position and the remaining life both hold.
 */
using UnityEngine;

public class TimedEye : MonoBehaviour
{
    public float targetOffset = 0.025f;
    public float startBuryDepth = 0.35f;
    public float emergeDuration = 0.35f;
    public float lifetime = 4f;
    public float burrowDuration = 0.35f;

    [HideInInspector] public Vector3 hitPoint;
    [HideInInspector] public Vector3 hitNormal;

    [Tooltip("Si vrai, le temps de vie et l'animation sont gelés (pétrifiés) en l'état")]
    public bool isFrozen = false;
    private float _timer = 0f;

    private void Update()
    {
        if (isFrozen) return;

        _timer += Time.deltaTime;

        float dynamicOffset = targetOffset;

        if (_timer < emergeDuration)
        {
            // Phase de sortie progressive du sol
            float progress = Mathf.SmoothStep(0f, 1f, _timer / emergeDuration);
            dynamicOffset = Mathf.Lerp(targetOffset - startBuryDepth, targetOffset, progress);
        }
        else if (_timer >= lifetime - burrowDuration)
        {
            // Phase de repli progressif sous le sol à la fin de sa vie
            float progress = Mathf.SmoothStep(0f, 1f, (_timer - (lifetime - burrowDuration)) / burrowDuration);
            dynamicOffset = Mathf.Lerp(targetOffset, targetOffset - startBuryDepth, progress);
        }

        transform.position = hitPoint + hitNormal * dynamicOffset;

        // With the defaults (lifetime 4, burrowDuration 0.35), sinking starts at 3.65 s and the
        // object is destroyed on the first frame at or past 4 s.
        if (_timer >= lifetime)
        {
            Destroy(gameObject);
        }
    }
}
