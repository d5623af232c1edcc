/*
 * Drives a two-bulb fill effect. Over dureeEcoulement seconds, it moves one renderer's _FillLevel
 * shader value from 1 to 0 and the other's from 0 to 1, and raises a VFX collision height across
 * the lower bulb's bounds. When the timer runs out, TerminerCycle does one of two things. It
 * either starts a smoothed 180° turn about local Z, after which GererFlip swaps the bulbs and
 * restarts the cycle, or it sends a custom VFX event and stops all further updates.
 */
using UnityEngine;

public class SablierController : MonoBehaviour
{
    // ── Matériaux ────────────────────────────────────────────────────────────
    [Header("Références (glisser depuis la Hierarchy)")]
    [Tooltip("Le bulbe du haut (objet 'Top')")]
    public Renderer bulbeTop;
    [Tooltip("Le bulbe du bas (objet 'Bottom')")]
    public Renderer bulbeBottom;
    [Tooltip("Le VFX du filet de sable (objet 'Trail')")]
    public UnityEngine.VFX.VisualEffect trail;

    [Header("Durée d'écoulement (secondes)")]
    public float dureeEcoulement = 10f;

    // ── Fin de cycle ─────────────────────────────────────────────────────────
    [Header("Mode de fin de cycle")]
    public FinDeCycle modeFinCycle = FinDeCycle.Retournement;
    public enum FinDeCycle { Retournement, ExplosionFinale }

    [Header("Retournement (si ce mode est choisi)")]
    public float dureeAnimationFlip = 0.8f;

    [Header("Explosion finale (si ce mode est choisi)")]
    [Tooltip("Nom de l'event custom à envoyer au VFX (à câbler dans le graph)")]
    public string nomEventExplosion = "OnExplode";

    [Header("Plan de collision du Trail")]
    [Tooltip("Nom de la propriété Float exposée dans le VFX Graph")]
    public string nomProprieteCollision = "CollisionHeight";

    private Material _matTop;
    private Material _matBottom;
    private float _timer;
    private bool _enTrainDeFlip;
    private float _flipElapsed;
    private bool _cycleTermine;          // fige tout en mode explosion
    private Quaternion _rotationBase;

    private static readonly int FillLevelID = Shader.PropertyToID("_FillLevel");

    // ── Unity lifecycle ──────────────────────────────────────────────────────

    void Start()
    {
        // Renderer.material gives each renderer its own material instance, so the fill changes do
        // not affect other objects that share the asset.
        if (bulbeTop    != null) _matTop    = bulbeTop.material;
        if (bulbeBottom != null) _matBottom = bulbeBottom.material;
        // Every flip is built on top of this starting local rotation.
        _rotationBase = transform.localRotation;
        DemarrerCycle();
    }

    void DemarrerCycle()
    {
        _timer = dureeEcoulement;
        _cycleTermine = false;
        if (trail != null) trail.Play();
    }

    void Update()
    {
        // Mode explosion : on gèle la bulle, on ne touche plus rien
        if (_cycleTermine)
            return;

        // While flipping, the timer and fill levels stay frozen.
        if (_enTrainDeFlip)
        {
            GererFlip();
            return;
        }

        _timer -= Time.deltaTime;
        // Clamp01 keeps progress within 0..1 even after the timer goes negative. With a 10 s
        // duration and 7.5 s left, progress is 0.25, so the top fill is 0.75 and the bottom fill
        // is 0.25.
        float progress = 1f - Mathf.Clamp01(_timer / dureeEcoulement);

        // ── Shader du liquide ────────────────────────────────────────────────
        if (_matTop    != null) _matTop.SetFloat(FillLevelID,    1f - progress);
        if (_matBottom != null) _matBottom.SetFloat(FillLevelID, progress);

        // ── Plan de collision du Trail ───────────────────────────────────────
        if (trail != null && bulbeBottom != null)
        {
            // The bottom bulb's lowest and highest world points, taken at its bounds centre, are
            // converted into the trail's local space. The collision height is interpolated between
            // them by progress, so it climbs as the lower bulb fills: with local yMin -1 and yMax
            // 1 at progress 0.25, it is -0.5.
            Bounds b = bulbeBottom.bounds;
            Vector3 min = new Vector3(b.center.x, b.min.y, b.center.z);
            Vector3 max = new Vector3(b.center.x, b.max.y, b.center.z);
            float yMin = trail.transform.InverseTransformPoint(min).y;
            float yMax = trail.transform.InverseTransformPoint(max).y;
            float yCible = Mathf.Lerp(yMin, yMax, progress);
            trail.SetFloat(nomProprieteCollision, yCible);
        }

        if (_timer <= 0f)
            TerminerCycle();
    }

    void TerminerCycle()
    {
        if (modeFinCycle == FinDeCycle.Retournement)
        {
            // The trail stays stopped during the flip; DemarrerCycle plays it again once the flip
            // completes.
            if (trail != null) trail.Stop();
            _enTrainDeFlip = true;
            _flipElapsed   = 0f;
        }
        else // ExplosionFinale
        {
            // Clap final
            if (trail != null)
                trail.SendEvent(nomEventExplosion);

            // Only DemarrerCycle clears this flag, and it is reached only from Start or a finished
            // flip, so in this mode Update stops for good.
            _cycleTermine = true;
        }
    }

    // ── Retournement ─────────────────────────────────────────────────────────

    void GererFlip()
    {
        _flipElapsed += Time.deltaTime;
        // Rotation is set relative to _rotationBase each frame and eased with SmoothStep. With a
        // 0.8 s flip, at 0.4 s t is 0.5 and the object has turned 90°.
        float t        = Mathf.Clamp01(_flipElapsed / dureeAnimationFlip);
        float tSmooth  = Mathf.SmoothStep(0f, 1f, t);

        transform.localRotation = _rotationBase
            * Quaternion.Euler(0f, 0f, tSmooth * 180f);

        if (t >= 1f)
        {
            // Folding the half turn into _rotationBase makes the next flip start from the new
            // orientation.
            _rotationBase *= Quaternion.Euler(0f, 0f, 180f);
            transform.localRotation = _rotationBase;

            // Échanger les bulbes
            var tmpR = bulbeTop; bulbeTop = bulbeBottom; bulbeBottom = tmpR;
            var tmpM = _matTop;  _matTop  = _matBottom;  _matBottom  = tmpM;

            // After the swap, the full bulb, now on top, is the one that drains once DemarrerCycle
            // resets the timer.
            _enTrainDeFlip = false;
            DemarrerCycle();
        }
    }
}
