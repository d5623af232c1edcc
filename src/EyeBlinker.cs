using System.Collections;
using UnityEngine;

public class EyeBlinker : MonoBehaviour
{
    public enum EyeMode
    {
        Normal,
        MadEye,
        Crazy,
        Whisperer
    }

    [Header("Comportement de l'Œil")]
    [Tooltip("Normal = suit calmement le joueur. MadEye = regard fou qui part dans tous les sens.")]
    public EyeMode eyeMode = EyeMode.Normal;

    [Header("Angles de l'axe Y (Ouvert -> Fermé)")]
    public float angleOuvertHaute = 150f;
    public float angleFermeHaute = 90f;
    public float angleOuvertBasse = -85f;
    public float angleFermeBasse = -150f;

    [Header("Rythme Organique (Clignement)")]
    public float minTempsEntreClignements = 1.5f;
    public float maxTempsEntreClignements = 5.0f;
    public float vitesseClignement = 20f;

    [Tooltip("Distance max à laquelle la pupille suit encore le joueur")]
    public float distanceDeVue = 15f;
    [Tooltip("Vitesse de suivi en mode Normal")]
    public float vitesseSuivi = 3f;
    [Tooltip("Décalage en hauteur pour viser la tête ou le torse du joueur (et pas ses pieds)")]
    public float hauteurRegardJoueur = 1.2f;

    [Header("Détection avant Ouverture")]
    [Tooltip("Si activé, l'œil reste FERMÉ tant que le joueur n'est pas devant lui, dans le cône et assez proche")]
    public bool requiresPlayerInFrontToOpen = true;

    [Tooltip("Ouverture totale du cône de détection devant l'œil (180 = tout l'hémisphère avant)")]
    [Range(1f, 360f)]
    public float openDetectionAngle = 180f;

    [Tooltip("Marge d'angle supplémentaire avant de se refermer (anti-clignotement à la limite)")]
    public float openDetectionAngleExitMargin = 15f;

    [Tooltip("Distance à laquelle l'œil accepte de s'ouvrir")]
    public float openDetectionDistance = 12f;

    [Tooltip("Marge de distance supplémentaire avant de se refermer (hystérésis)")]
    public float openDetectionDistanceExitMargin = 2f;

    [Tooltip("Affiche le cône de détection et logue l'état dans la Console")]
    public bool debugDetection = false;

    [Tooltip("Si activé, garde une tendance à revenir vers le joueur tout en partant partout")]
    public bool crazyUsePlayerBias = false;

    [Tooltip("Si activé, cet œil pousse une Aberration Chromatique (Post-Processing) tant qu'il observe le joueur, sans toucher au trauma.")]
    public bool whispererAffectChromatic = true;

    [Tooltip("Si activé, cet œil pousse une Vignette (Post-Processing) tant qu'il observe le joueur, sans toucher au trauma.")]
    public bool whispererAffectVignette = true;

    [Tooltip("Ajoute un tremblement nerveux du regard (comme un œil énervé) tant que le Whisperer suit le joueur.")]
    public bool whispererEnableTremor = true;

    [Tooltip("Si activé, l'intensité du tremblement varie selon la distance au joueur (ratio calculé depuis distanceDeVue et le rayon de l'œil).")]
    public bool whispererTremorByDistance = true;

    [Tooltip("Si activé, remappe le ratio de distance (0 = collé à l'œil, 1 = portée max) vers l'intensité du tremblement via la courbe. Sinon : linéaire, plus nerveux quand on est proche.")]
    public bool whispererUseTremorCurve = false;

    [Header("Mode Œil Fou (MadEye)")]
    [Tooltip("Vitesse de rattrapage du regard fou (nervosité globale)")]
    public float madSpeed = 18f;
    [Tooltip("Amplitude horizontale du regard fou, en degrés")]
    public float madAmplitudeH = 55f;
    [Tooltip("Amplitude verticale du regard fou, en degrés")]
    public float madAmplitudeV = 40f;
    [Tooltip("Fréquence des changements de direction (plus haut = change de cible plus souvent)")]
    public float madDirectionChangeFrequency = 2.5f;
    [Tooltip("Intensité des micro-tremblements haute fréquence (0 = aucun)")]
    [Range(0f, 1f)] public float madMicroTremor = 0.15f;
    [Tooltip("Lissage / nervosité : 0 = très brut et saccadé, 1 = très lisse")]
    [Range(0f, 1f)] public float madSmoothing = 0.35f;
    [Tooltip("Tendance à revenir vers le joueur : 0 = part complètement dans tous les sens, 1 = reste quasi fixé sur le joueur")]
    [Range(0f, 1f)] public float madPlayerBias = 0.35f;

    [Tooltip("Active des bursts (accélérations soudaines) du regard fou")]
    public bool enableBursts = true;
    [Tooltip("Probabilité (par seconde) de déclencher un burst")]
    [Range(0f, 1f)] public float burstChancePerSecond = 0.4f;
    [Tooltip("Multiplicateur de vitesse pendant un burst")]
    public float burstSpeedMultiplier = 2.5f;
    [Tooltip("Durée min/max d'un burst en secondes")]
    public Vector2 burstDuration = new Vector2(0.15f, 0.4f);

    [Tooltip("Influence du trauma global sur la folie (0 = aucune, 1 = très forte accélération à trauma max)")]
    [Range(0f, 1f)] public float madTraumaInfluence = 0.5f;

    [Header("Mode Œil Crazy (purement visuel, AUCUN effet trauma)")]
    [Tooltip("Vitesse de rattrapage du regard (très rapide)")]
    public float crazySpeed = 38f;
    [Tooltip("Amplitude horizontale en ± degrés autour du repos (90 = 180° de balayage, jamais derrière l'œil)")]
    [Range(0f, 90f)] public float crazyAmplitudeHorizontal = 90f;
    [Tooltip("Amplitude verticale en ± degrés autour du repos")]
    [Range(0f, 90f)] public float crazyAmplitudeVertical = 60f;
    [Tooltip("Fréquence des changements de direction (plus haut = change de cible plus souvent)")]
    public float crazyDirectionChangeFrequency = 6f;
    [Tooltip("Intensité des micro-tremblements haute fréquence (0 = aucun)")]
    [Range(0f, 1f)] public float crazyMicroTremor = 0.3f;
    [Tooltip("Lissage / nervosité : 0 = très brut et saccadé, 1 = très lisse")]
    [Range(0f, 1f)] public float crazySmoothing = 0.1f;
    [Tooltip("Probabilité (par seconde) de déclencher un burst d'accélération")]
    [Range(0f, 1f)] public float crazyBurstChance = 0.7f;
    [Tooltip("Multiplicateur de vitesse pendant un burst")]
    public float crazyBurstSpeedMultiplier = 3.5f;
    [Tooltip("Force de la tendance à revenir vers le joueur (0 = chaos total, 1 = reste près du joueur)")]
    [Range(0f, 1f)] public float crazyPlayerBias = 0.2f;

    [Header("Mode Œil Chuchoteur (Whisperer — hante SANS tuer)")]
    [Tooltip("Active le léger ralentissement du joueur tant que cet œil l'observe. Décoché = aucun ralentissement.")]
    public bool whispererEnableSlowdown = true;

    [Tooltip("Multiplicateur de vitesse du joueur appliqué tant que cet œil l'observe (1 = aucun ralentissement, 0.85 = léger, 0.6 = marqué). Additionnel au ralentissement de trauma, mais indépendant de lui.")]
    [Range(0.1f, 1f)] public float whispererSlowdownMultiplier = 0.85f;

    [Tooltip("Intensité d'Aberration Chromatique demandée par cet œil quand il observe (mélangée en Max avec les autres sources).")]
    [Range(0f, 1f)] public float whispererChromaticAberration = 0.5f;

    [Tooltip("Intensité de Vignette demandée par cet œil quand il observe (mélangée en Max avec les autres sources).")]
    [Range(0f, 1f)] public float whispererVignetteIntensity = 0.5f;

    [Tooltip("Amplitude du tremblement en degrés (secousse max du regard).")]
    [Range(0f, 30f)] public float whispererTremorAmplitude = 4f;

    [Tooltip("Fréquence / nervosité du tremblement (plus haut = plus frénétique).")]
    public float whispererTremorFrequency = 22f;

    [Tooltip("Rayon de l'œil utilisé comme distance 'zéro' pour le ratio (le joueur au ras de l'œil = proximité maximale).")]
    public float whispererEyeRadius = 0.5f;

    [Tooltip("Courbe tremblement en fonction de la distance. X = ratio distance (0 proche → 1 loin), Y = multiplicateur d'amplitude (0 à 1+).")]
    public AnimationCurve whispererTremorDistanceCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

    [Header("Les Paupières (Clignement)")]
    public Transform paupiereHaute;
    public Transform paupiereBasse;

    [Header("Suivi du Joueur (Le Regard)")]
    [Tooltip("Glisse ici l'Empty (Centre_Oeil_Viseur) qui contient ton oeil et ta pupille")]
    public Transform centreOeilViseur;

    [Header("Mode Décoratif / Œil du Corps")]
    [Tooltip("Si activé, cet œil ne comptera JAMAIS comme un œil ennemi scrutant le joueur " +
             "dans le TraumaManager (ex: yeux sur le corps du joueur ou yeux de caméra)")]
    public bool isDecorativeOrBodyEye = false;

    private Vector3 rotInitialeHaute;
    private Vector3 rotInitialeBasse;

    // Rotation locale de repos du viseur, vers laquelle la pupille revient
    private Quaternion _restLocalRotationViseur = Quaternion.identity;

    // Cache du joueur (évite FindWithTag à chaque frame)
    private Transform playerTransform;

    // --- TraumaManager state ---
    private bool isEyeClosed = false;
    private bool isCurrentlyWatching = false;
    /// <summary>
    /// Set in UpdateGaze, so it stays false when centreOeilViseur is not assigned and the eye then
    /// never counts as watching.
    /// </summary>
    private bool isInViewRange = false; // hystérésis distance de vue
    private bool _isPlayerDetected = false; // joueur devant l'œil (cône + distance)

    // Public accessor: whether this eye is currently watching the player.
    public bool IsCurrentlyWatching => isCurrentlyWatching;

    // --- State (hyst / déjà enregistré) ---
    private bool registeredWithTraumaManager = false;

    // Etat interne du clignement (0 = ouvert, 1 = fermé) — comme l'ouverture détection
    private float _blinkValue = 0f;

    // Ouverture liée à la détection du joueur (0 = bridé fermé, 1 = ouvert)
    private float _detectionOpen = 0f;
    private float _detectionOpenVel = 0f;

    // État d'animation du Œil Fou / Crazy (bursts)
    private float _burstTimeLeft = 0f;
    private float _seedYaw;
    private float _seedPitch;

    void Start()
    {
        if (paupiereHaute != null) rotInitialeHaute = paupiereHaute.localEulerAngles;
        if (paupiereBasse != null) rotInitialeBasse = paupiereBasse.localEulerAngles;

        if (centreOeilViseur != null)
        {
            _restLocalRotationViseur = centreOeilViseur.localRotation;
            _whispererFollowLocalRot = centreOeilViseur.localRotation;
        }

        // Per-eye noise offsets so several eyes do not move in step.
        _seedYaw = Random.value * 1000f;
        _seedPitch = Random.value * 1000f;

        CachePlayerTransform();

        // L'état organique commence ouvert (paupières levées) — le bridage applique la clôture complète
        _blinkValue = 0f;
        ApplyEyelids(1f);
        StartCoroutine(BoucleClignement());
    }

    void CachePlayerTransform()
    {
        if (playerTransform == null)
        {
            var player = GameObject.FindWithTag("Player");
            if (player != null) playerTransform = player.transform;
        }
    }

    IEnumerator BoucleClignement()
    {
        while (true)
        {
            // Random.Range on floats includes both bounds; if the minimum is greater than the
            // maximum the values are not swapped.
            float attente = Random.Range(minTempsEntreClignements, maxTempsEntreClignements);
            yield return new WaitForSeconds(attente);

            yield return StartCoroutine(Cligner());

            // About a 20% chance of a quick double blink.
            if (Random.value > 0.8f)
            {
                yield return new WaitForSeconds(0.1f);
                yield return StartCoroutine(Cligner());
            }
        }
    }

    IEnumerator Cligner()
    {
        // FERMETURE (Les paupières descendent)
        float progression = 0f;
        while (progression < 1f)
        {
            // At the default speed of 20, closing takes about 0.05 s; reopening at 60% of the
            // speed takes about 0.083 s.
            progression += Time.deltaTime * vitesseClignement;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progression));

            _blinkValue = t;

            // The eye counts as closed once the lids are more than 60% shut, so it stops counting
            // as watching during a blink.
            if (t > 0.6f)
            {
                isEyeClosed = true;
            }

            yield return null;
        }

        // Short hold with the lids fully shut.
        yield return new WaitForSeconds(0.05f);

        // OUVERTURE (Les paupières remontent)
        while (progression > 0f)
        {
            progression -= Time.deltaTime * (vitesseClignement * 0.6f);
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progression));

            _blinkValue = t;

            if (t < 0.6f)
            {
                isEyeClosed = false;
            }

            yield return null;
        }

        // Reset in case the last frame left a small leftover value.
        isEyeClosed = false;
        _blinkValue = 0f;
    }

    void ApplyEyelids(float t)
    {
        if (paupiereHaute == null || paupiereBasse == null) return;

        float angleY_Haute = Mathf.Lerp(angleOuvertHaute, angleFermeHaute, t);
        float angleY_Basse = Mathf.Lerp(angleOuvertBasse, angleFermeBasse, t);

        paupiereHaute.localEulerAngles = new Vector3(rotInitialeHaute.x, angleY_Haute, rotInitialeHaute.z);
        paupiereBasse.localEulerAngles = new Vector3(rotInitialeBasse.x, angleY_Basse, rotInitialeBasse.z);
    }

    void LateUpdate()
    {
        // Crazy mode skips detection, gaze and notification entirely.
        if (eyeMode == EyeMode.Crazy)
        {
            UpdateCrazyEye();
            return;
        }

        // The player is looked up lazily every frame until found, since the tagged object may
        // spawn after this eye.
        if (playerTransform == null)
        {
            CachePlayerTransform();
            if (playerTransform == null)
            {
                // Pas de joueur → l'œil reste fermé
                _detectionOpen = Mathf.SmoothDamp(_detectionOpen, requiresPlayerInFrontToOpen ? 0f : 1f,
                                                  ref _detectionOpenVel, 0.15f);
                ApplyEyelids(Mathf.Lerp(1f, _blinkValue, _detectionOpen));
                return;
            }
        }

        // Position cible = torse/tête du joueur plutôt que ses pieds
        Vector3 cibleCorps = playerTransform.position + Vector3.up * hauteurRegardJoueur;

        UpdateDetection(cibleCorps);

        // Ouverture : 0 = tout fermé (clignement), 1 = ouvert quand le joueur est détecté
        float detectionCible = requiresPlayerInFrontToOpen ? (_isPlayerDetected ? 1f : 0f) : 1f;
        _detectionOpen = Mathf.SmoothDamp(_detectionOpen, detectionCible, ref _detectionOpenVel, 0.15f);

        // Paupières : base = clignement organique, gated par la détection (0 = bridé fermé, 1 = clignement libre)
        ApplyEyelids(Mathf.Lerp(1f, _blinkValue, _detectionOpen));

        if (centreOeilViseur != null)
        {
            UpdateGaze(cibleCorps);
        }

        UpdateTraumaManagerNotification();
    }

    void UpdateTraumaManagerNotification()
    {
        // L'œil "scrute le joueur" quand : ouvert (pas de clignement), pas décoratif,
        // joueur détecté, et à portée (hystérésis).
        bool isOpen = _detectionOpen > 0.5f && !isEyeClosed;
        bool playerInFrontReady = !requiresPlayerInFrontToOpen || _isPlayerDetected;
        bool watchingNow = !isDecorativeOrBodyEye && isOpen && isInViewRange && playerInFrontReady;

        // Notifies only on a change of state, plus once at the start so the manager learns the
        // initial false before any change.
        if (watchingNow != isCurrentlyWatching || !registeredWithTraumaManager)
        {
            isCurrentlyWatching = watchingNow;

            // If the manager is missing, registeredWithTraumaManager stays false, so the call is
            // retried every frame until an instance exists.
            if (TraumaManager.Instance != null)
            {
                if (eyeMode == EyeMode.Whisperer)
                {
                    // Œil Chuchoteur : enregistrement d'un effet d'HANTISE (slowdown + optionnel CA/Vig),
                    // sans jamais toucher au trauma ni au vague. Persiste tant qu'il observe.
                    TraumaManager.Instance.SetEyeHaunting(
                        this,
                        isCurrentlyWatching,
                        whispererEnableSlowdown ? whispererSlowdownMultiplier : 1f,
                        whispererAffectChromatic,
                        whispererChromaticAberration,
                        whispererAffectVignette,
                        whispererVignetteIntensity
                    );
                }
                else
                {
                    TraumaManager.Instance.SetEyeWatching(this, isCurrentlyWatching);
                }
                registeredWithTraumaManager = true;
            }
        }

        // Pour le Whisperer, on re-pousse l'intensité courante tant qu'il observe (au cas où on
        // ajoute plusieurs chuchoteurs ou qu'on change les valeurs en runtime).
        if (eyeMode == EyeMode.Whisperer && isCurrentlyWatching && TraumaManager.Instance != null)
        {
            TraumaManager.Instance.SetEyeHaunting(
                this,
                true,
                whispererEnableSlowdown ? whispererSlowdownMultiplier : 1f,
                whispererAffectChromatic,
                whispererChromaticAberration,
                whispererAffectVignette,
                whispererVignetteIntensity
            );
        }
    }

    /// <summary>
    /// Détection à cône 3D : distance + angle autour du forward de l'œil, avec hystérésis.
    /// </summary>
    void UpdateDetection(Vector3 targetPosition)
    {
        Vector3 toTarget = targetPosition - transform.position;
        float dist = toTarget.magnitude;
        // Near zero distance the direction is undefined, so the angle is taken as 0 and the player
        // counts as straight ahead.
        float angle = dist > 0.001f ? Vector3.Angle(transform.forward, toTarget) : 0f;

        float distEnter = openDetectionDistance;
        float distExit = openDetectionDistance + Mathf.Max(0f, openDetectionDistanceExitMargin);
        float halfAngle = openDetectionAngle * 0.5f;
        // The exit cone is capped at 180 because Vector3.Angle never returns more. With 180 total
        // and a margin of 15, the half angle 90 grows to 105 for leaving.
        float angleExit = Mathf.Min(180f, halfAngle + Mathf.Max(0f, openDetectionAngleExitMargin));

        bool prevDetected = _isPlayerDetected;

        // Si on n'a jamais détecté, on exige le seuil d'entrée pour rentrer dans l'état "détecté".
        // Si on était détecté, on tolère le seuil de sortie étendu (hystérésis).
        bool distOK = _isPlayerDetected ? dist <= distExit : dist <= distEnter;
        bool angleOK = true;
        if (requiresPlayerInFrontToOpen)
        {
            angleOK = _isPlayerDetected ? angle <= angleExit : angle <= halfAngle;
        }

        _isPlayerDetected = distOK && angleOK;

        if (debugDetection && prevDetected != _isPlayerDetected)
        {
            Debug.Log($"[EyeBlinker] {name} détection={_isPlayerDetected} " +
                      $"(dist={dist:F1}/{distEnter:F1}, " +
                      $"angle={angle:F0}/{halfAngle:F0})", this);
        }
    }

    void UpdateGaze(Vector3 targetPosition)
    {
        Vector3 directionVersJoueur = targetPosition - centreOeilViseur.position;
        // This is the squared distance; the tremor below takes its square root.
        float sqrDistance = directionVersJoueur.sqrMagnitude;
        float seuilDistance = distanceDeVue * distanceDeVue;
        // Out-of-range hysteresis of 15% on distanceDeVue; compared squared to avoid a square
        // root. With 15 the pupil starts following under 15 and stops past 17.25.
        float seuilDistanceLarge = (distanceDeVue * 1.15f) * (distanceDeVue * 1.15f);

        if (!isInViewRange && sqrDistance < seuilDistance)
        {
            isInViewRange = true;
        }
        else if (isInViewRange && sqrDistance > seuilDistanceLarge)
        {
            isInViewRange = false;
        }

        // La pupille ne réagit que si l'œil est (au moins partiellement) ouvert
        bool isOpen = _detectionOpen > 0.01f;

        // Direction en espace LOCAL du viseur. On vise un point (pas une direction infinie)
        // pour que le calcul reste bien posé même quand le joueur passe derrière. La convention
        // de look (angles d'Euler) est elle-même normalisée côté paramètre, donc le rendu est
        // identique quelle que soit l'orientation du parent.
        Transform parentTransform = centreOeilViseur.parent;
        // InverseTransformPoint targets a point rather than a direction, so the parent's position
        // is taken into account too.
        Vector3 dirLocalToPlayer = parentTransform != null
            ? parentTransform.InverseTransformPoint(targetPosition).normalized
            : LocalDirFromWorld(directionVersJoueur).normalized;

        if (eyeMode == EyeMode.MadEye && isInViewRange && isOpen)
        {
            float reactSpeed = MadReactSpeed();
            Quaternion looked = ComputeMadRotation(dirLocalToPlayer);
            centreOeilViseur.localRotation = Quaternion.Slerp(
                centreOeilViseur.localRotation,
                looked,
                1f - Mathf.Exp(-reactSpeed * Time.deltaTime));
        }
        else if ((eyeMode == EyeMode.Normal || eyeMode == EyeMode.Whisperer) && isInViewRange && isOpen)
        {
            // Normal : suit les déplacements du joueur, sans folie.
            // Whisperer : utilise le même suivi calme, mais ajoute un tremblement à l'orientation
            // (la rotation de suivi reste lisse, le tremblement est ajouté par-dessus comme un
            // "secousse" temporaire, differente de crazyMicroTremor qui est un aléa visuel).
            Quaternion cibleLocale = ComputeLocalLookRotation(dirLocalToPlayer);

            if (eyeMode == EyeMode.Whisperer && whispererEnableTremor && whispererTremorAmplitude > 0f)
            {
                // On mémorise la direction suivie pour ne pas accumuler le tremblement dans
                // le suivi (sinon le tremblement s'additionne momentanément à chaque frame).
                _whispererFollowLocalRot = Quaternion.Slerp(
                    _whispererFollowLocalRot, cibleLocale,
                    Time.deltaTime * vitesseSuivi);

                Quaternion tremor = ComputeWhispererTremor(Mathf.Sqrt(sqrDistance));
                centreOeilViseur.localRotation = _whispererFollowLocalRot * tremor;
            }
            else
            {
                centreOeilViseur.localRotation = Quaternion.Slerp(
                    centreOeilViseur.localRotation,
                    cibleLocale,
                    Time.deltaTime * vitesseSuivi);

                // Kept in sync in every branch so that switching to the tremor path starts from
                // the current pupil pose with no jump.
                _whispererFollowLocalRot = centreOeilViseur.localRotation;
            }
        }
        else
        {
            // L'œil est en train de se fermer OU le joueur est hors de portée :
            // la pupille revient doucement vers le centre.
            float retour = (eyeMode == EyeMode.MadEye)
                ? MadReactSpeed() * 0.5f
                : vitesseSuivi;

            centreOeilViseur.localRotation = Quaternion.Slerp(
                centreOeilViseur.localRotation,
                _restLocalRotationViseur,
                Time.deltaTime * retour);

            _whispererFollowLocalRot = centreOeilViseur.localRotation;
        }
    }

    /// <summary>
    /// MAD EYE : le regard part dans une direction semi-aléatoire (bruit Perlin + bursts),
    /// tout en gardant une légère influence vers la position du joueur si madPlayerBias > 0.
    /// Les angles restent bornés par madAmplitudeH/V, et le trauma augmente la nervosité.
    /// </summary>
    float MadReactSpeed()
    {
        float traumaFactor = 1f;
        if (madTraumaInfluence > 0f && TraumaManager.Instance != null)
        {
            // Speed scales with trauma up to 1 + 2 x influence: with influence 0.5 and full trauma
            // the pupil reacts twice as fast.
            traumaFactor = Mathf.Lerp(1f, 1f + madTraumaInfluence * 2f, TraumaManager.Instance.currentTrauma);
        }

        // MadReactSpeed advances the burst timer, so it must run before ComputeMadRotation, which
        // only reads _burstTimeLeft.
        UpdateBurst(Time.deltaTime);
        float burstFactor = _burstTimeLeft > 0f ? burstSpeedMultiplier : 1f;

        // Smoothing 0 keeps full speed, 1 cuts it to 35%. With defaults (18, smoothing 0.35, no
        // trauma or burst) that gives about 13.9.
        return madSpeed * traumaFactor * burstFactor * Mathf.Lerp(1f, 0.35f, madSmoothing);
    }

    Quaternion ComputeMadRotation(Vector3 dirLocalToPlayer)
    {
        // Facteur trauma : accélère le bruit et élargit l'amplitude du regard
        float traumaFactor = 1f;
        if (madTraumaInfluence > 0f && TraumaManager.Instance != null)
        {
            traumaFactor = Mathf.Lerp(1f, 1f + madTraumaInfluence, TraumaManager.Instance.currentTrauma);
        }

        float burstFactor = _burstTimeLeft > 0f ? burstSpeedMultiplier : 1f;

        // Fréquence : plus haut = change de cible plus souvent
        float t = Time.time * madDirectionChangeFrequency * traumaFactor * burstFactor;

        // Tendance vers le joueur : réduit l'écart autour de sa direction
        float amplitudeFactor = Mathf.Lerp(1f, 0.3f, madPlayerBias) * traumaFactor;

        // Angles semi-aléatoires autour de la direction du joueur
        float yaw = (Mathf.PerlinNoise(_seedYaw, t) - 0.5f) * 2f * madAmplitudeH * amplitudeFactor;
        float pitch = (Mathf.PerlinNoise(_seedPitch, t * 0.9f) - 0.5f) * 2f * madAmplitudeV * amplitudeFactor;

        // Micro-tremblement haute fréquence (light noise autour)
        if (madMicroTremor > 0f)
        {
            float tremFactor = madMicroTremor * 6f * burstFactor;
            // The seed offset samples a different noise stream from the large movement, and x24
            // makes it high frequency. The tremor factor is 6 degrees at full intensity,
            // multiplied during a burst.
            yaw += (Mathf.PerlinNoise(_seedYaw + 37f, Time.time * 24f) - 0.5f) * 2f * tremFactor;
            pitch += (Mathf.PerlinNoise(_seedPitch + 37f, Time.time * 24f) - 0.5f) * 2f * tremFactor;
        }

        Vector3 dirFinal = Quaternion.AngleAxis(yaw, Vector3.forward)
                         * Quaternion.AngleAxis(pitch, Vector3.up)
                         * dirLocalToPlayer;

        return ComputeLocalLookRotation(dirFinal);
    }

    /// <summary>
    /// CRAZY : regard agressif purement cosmétique. Le bruit est borné en yaw/pitch par rapport au repos.
    /// Il met parfois des à-coups pour rendre l'œil plus narquois, mais n'influence JAMAIS le trauma.
    /// </summary>
    void UpdateCrazyEye()
    {
        // L'œil est toujours "ouvert" pour rester lisible.
        _detectionOpen = 1f;
        ApplyEyelids(_blinkValue);

        // Le Crazy ne participe jamais au trauma ni aux effets.
        if (isCurrentlyWatching)
        {
            isCurrentlyWatching = false;
            if (TraumaManager.Instance != null)
            {
                TraumaManager.Instance.UnregisterEye(this);
            }
        }
        // Cleared every frame so that switching back to another mode re-sends the current state to
        // the manager on its first frame.
        registeredWithTraumaManager = false;

        if (centreOeilViseur == null) return;

        float reactSpeed = CrazyReactSpeed();
        Quaternion cible = ComputeCrazyRotation();

        centreOeilViseur.localRotation = Quaternion.Slerp(
            centreOeilViseur.localRotation,
            cible,
            1f - Mathf.Exp(-reactSpeed * Time.deltaTime));
    }

    float CrazyReactSpeed()
    {
        UpdateCrazyBurst(Time.deltaTime);
        float burstFactor = _burstTimeLeft > 0f ? crazyBurstSpeedMultiplier : 1f;
        return crazySpeed * burstFactor * Mathf.Lerp(1f, 0.35f, crazySmoothing);
    }

    Quaternion ComputeCrazyRotation()
    {
        float burstFactor = _burstTimeLeft > 0f ? crazyBurstSpeedMultiplier : 1f;
        float t = Time.time * crazyDirectionChangeFrequency * burstFactor;

        float yaw = (Mathf.PerlinNoise(_seedYaw, t) - 0.5f) * 2f * crazyAmplitudeHorizontal;
        float pitch = (Mathf.PerlinNoise(_seedPitch, t * 0.9f) - 0.5f) * 2f * crazyAmplitudeVertical;

        if (crazyMicroTremor > 0f)
        {
            float f = crazyMicroTremor * 6f * burstFactor;
            yaw += (Mathf.PerlinNoise(_seedYaw + 53f, Time.time * 30f) - 0.5f) * 2f * f;
            pitch += (Mathf.PerlinNoise(_seedPitch + 53f, Time.time * 30f) - 0.5f) * 2f * f;
        }

        // The clamp keeps the tremor from pushing the angle past the limit. With horizontal 90 the
        // gaze never points behind the eye.
        yaw = Mathf.Clamp(yaw, -crazyAmplitudeHorizontal, crazyAmplitudeHorizontal);
        pitch = Mathf.Clamp(pitch, -crazyAmplitudeVertical, crazyAmplitudeVertical);

        // Direction en espace LOCAL du viseur, autour du repos.
        Vector3 dirFinal = Quaternion.AngleAxis(yaw, Vector3.forward)
                         * Quaternion.AngleAxis(pitch, Vector3.up)
                         * Vector3.left;

        Quaternion looked = ComputeLocalLookRotation(dirFinal);

        // Bonus léger de tendance à suivre le joueur, mais borné par crazyAmplitude.
        if (crazyUsePlayerBias && crazyPlayerBias > 0f)
        {
            CachePlayerTransform();
            if (playerTransform != null)
            {
                Vector3 cibleCorps = playerTransform.position + Vector3.up * hauteurRegardJoueur;
                Transform parentTransform = centreOeilViseur.parent;
                Vector3 dirLoc = parentTransform != null
                    ? parentTransform.InverseTransformPoint(cibleCorps).normalized
                    : LocalDirFromWorld(cibleCorps - centreOeilViseur.position).normalized;

                Quaternion vers = ComputeLocalLookRotation(dirLoc);
                // Blends at most 60% towards the player, so even bias 1 keeps some chaos.
                looked = Quaternion.Slerp(looked, vers, crazyPlayerBias * 0.6f);
            }
        }

        return looked;
    }

    void UpdateCrazyBurst(float dt)
    {
        if (crazyBurstChance <= 0f)
        {
            _burstTimeLeft = 0f;
            return;
        }

        // No new burst can start while one is running; the timer has to run out first.
        if (_burstTimeLeft > 0f)
        {
            _burstTimeLeft -= dt;
            return;
        }

        // Per-frame chance of chance x dt approximates a per-second rate. At 0.7 per second and 60
        // fps, each frame has about a 1.2% chance.
        if (Random.value < crazyBurstChance * dt)
        {
            // Crazy bursts have a fixed duration, unlike MadEye, which uses burstDuration.
            _burstTimeLeft = Random.Range(0.12f, 0.3f);
        }
    }

    void UpdateBurst(float dt)
    {
        // Turning bursts off also cancels a burst already running.
        if (!enableBursts)
        {
            _burstTimeLeft = 0f;
            return;
        }

        if (_burstTimeLeft > 0f)
        {
            _burstTimeLeft -= dt;
            return;
        }

        if (Random.value < burstChancePerSecond * dt)
        {
            _burstTimeLeft = Random.Range(burstDuration.x, burstDuration.y);
        }
    }

    /// <summary>
    /// Convertit une direction voulue en espace LOCAL du viseur en localRotation
    /// (yaw autour de Z, pitch autour de Y).
    /// </summary>
    Quaternion ComputeLocalLookRotation(Vector3 dirLocale)
    {
        dirLocale = dirLocale.normalized;
        // yaw = atan2(dir.y, dir.x) * rad2deg + 180
        float yaw = Mathf.Atan2(dirLocale.y, dirLocale.x) * Mathf.Rad2Deg + 180f;
        // pitch = atan2(dir.z, longueur horizontale) * rad2deg
        float horizLength = Mathf.Sqrt(dirLocale.x * dirLocale.x + dirLocale.y * dirLocale.y);
        float pitch = Mathf.Atan2(dirLocale.z, horizLength) * Mathf.Rad2Deg;
        // The Euler order (0, pitch, yaw) must stay the same as in ComputeWhispererTremor and the
        // rotation built in ComputeCrazyRotation.
        return Quaternion.Euler(0f, pitch, yaw);
    }

    /// <summary>
    /// Rotation Euler additionnelle pour le Whisperer : tremblement nerveux proportionnel à la
    /// distance au joueur (plus il approche, plus ça s'affole). NE touche pas au suivi.
    /// </summary>
    Quaternion ComputeWhispererTremor(float dist)
    {
        float baseAmp = whispererTremorAmplitude;
        if (baseAmp <= 0f) return Quaternion.identity;

        float ampFactor = 1f;
        if (whispererTremorByDistance)
        {
            float d = Mathf.Max(0.001f, distanceDeVue);
            // The radius is clamped to the range so the divisor d - eye below never goes negative.
            float eye = Mathf.Clamp(whispererEyeRadius, 0f, d);
            // Ratio linéaire : 0 = joueur au ras de l'œil (proximité max → tremblement max),
            // 1 = joueur à la portée max.
            float ratio = Mathf.Clamp01((dist - eye) / Mathf.Max(0.001f, d - eye));

            if (whispererUseTremorCurve && whispererTremorDistanceCurve != null)
            {
                ampFactor = Mathf.Max(0f, whispererTremorDistanceCurve.Evaluate(ratio));
            }
            else
            {
                ampFactor = 1f - ratio; // plus proche = plus agité
            }
        }

        float amp = baseAmp * ampFactor;
        if (amp <= 0.0001f) return Quaternion.identity;

        // A negative frequency is treated as 0, which freezes the tremor on a fixed offset.
        float frequency = Mathf.Max(0f, whispererTremorFrequency);
        float yawOff = (Mathf.PerlinNoise(_seedYaw + 91f, Time.time * frequency) - 0.5f) * 2f * amp;
        // The factor 1.13 gives pitch a different rhythm from yaw so the tremor does not trace a
        // diagonal line.
        float pitchOff = (Mathf.PerlinNoise(_seedPitch + 91f, Time.time * frequency * 1.13f) - 0.5f) * 2f * amp;

        return Quaternion.Euler(0f, pitchOff, yawOff); // même ordre Euler que ComputeLocalLookRotation
    }

    /// <summary>
    /// Starts as identity until Start copies the viewer's rotation; only read in the Whisperer
    /// tremor path.
    /// </summary>
    Quaternion _whispererFollowLocalRot = Quaternion.identity;

    /// <summary>
    /// Traduit un vecteur en espace WORLD (vers le joueur) dans l'espace où s'exprime la
    /// localRotation du viseur. Utilisé quand le viseur n'a pas de parent : cet espace est alors
    /// le monde lui-même (et non le repère du viseur, qui tourne avec la pupille).
    /// </summary>
    Vector3 LocalDirFromWorld(Vector3 directionVersJoueur)
    {
        return directionVersJoueur;
    }

    // When this EyeBlinker is disabled/destroyed, make sure it's removed
    // from TraumaManager's set of watching eyes so the count stays accurate.
    void OnDisable()
    {
        if (isCurrentlyWatching)
        {
            isCurrentlyWatching = false;
            if (TraumaManager.Instance != null)
            {
                TraumaManager.Instance.UnregisterEye(this);
            }
        }
        registeredWithTraumaManager = false;
    }

    void OnDestroy()
    {
        // Unregisters unconditionally, since OnDisable may already have cleared
        // isCurrentlyWatching before destruction.
        if (TraumaManager.Instance != null)
        {
            TraumaManager.Instance.UnregisterEye(this);
        }
        registeredWithTraumaManager = false;
    }
}
