using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Gère l'affichage débordant d'yeux flottant uniquement dans l'état de Trauma Maximum (1.0).
/// Les yeux arrivent en flux continu pour couvrir TOUT l'écran jusqu'au centre, sans superposition.
/// Les yeux apparaissent des bords vers le centre de l'écran.
/// </summary>
public class CameraEyeOverlay : MonoBehaviour
{
    public static CameraEyeOverlay Instance { get; private set; }

    [Header("Caméra & Prefab")]
    [Tooltip("Caméra cible (laisser vide pour détection automatique de Camera.main)")]
    public Camera targetCamera;
    [Tooltip("Prefab de l'œil à faire apparaître devant l'écran")]
    public GameObject eyePrefab;

    [Header("Déclenchement Mort Ultime (Trauma Max = 1.0)")]
    [Tooltip("Niveau de trauma requis pour déclencher l'invasion mortelle d'yeux (1.0 = Mort Ultime)")]
    [Range(0.8f, 1.0f)]
    public float triggerTraumaThreshold = 0.99f;
    [Tooltip("Nombre total d'yeux pour recouvrir intégralement l'écran des bords jusqu'au centre")]
    public int deathEyeCount = 28;
    [Tooltip("Distance minimale entre deux yeux en coordonnée écran (évite tout chevauchement)")]
    [Range(0.08f, 0.30f)]
    public float minViewportSpacing = 0.15f;
    [Tooltip("Temps (en secondes) entre chaque apparition d'œil en cascade")]
    public float popInterval = 0.04f;
    [Tooltip("Distance devant la lentille de la caméra (en mètres)")]
    public float cameraDistance = 1.2f;

    [Header("Mode d'Œil & Animation (EyeBlinker)")]
    [Tooltip("Mode de comportement de l'œil (Crazy = s'agite frénétiquement, MadEye = fou)")]
    public EyeBlinker.EyeMode cameraEyeMode = EyeBlinker.EyeMode.Crazy;

    [Header("Orientation & Offset de Rotation")]
    [Tooltip("Offset de rotation (en degrés XYZ) pour orienter la pupille exactement vers la caméra")]
    public Vector3 rotationOffset = new Vector3(0f, 0f, 0f);

    [Header("Apparence & Propriétés")]
    [Tooltip("Échelle minimale des yeux (Vector3)")]
    public Vector3 minScale = new Vector3(65f, 65f, 65f);
    [Tooltip("Échelle maximale des yeux (Vector3)")]
    public Vector3 maxScale = new Vector3(95f, 95f, 95f);
    [Tooltip("Supprimer tous les colliders sur les yeux de caméra")]
    public bool removeColliders = true;
    [Tooltip("Layer attribué aux yeux de la caméra (ex: 'Memory' ou 'Default')")]
    public string targetLayerName = "Memory";

    // Instances actives des yeux de l'overlay caméra
    private readonly List<GameObject> _spawnedCameraEyes = new List<GameObject>();

    // Indique si des yeux de caméra sont affichés ou en cours d'apparition
    public bool HasActiveCameraEyes => _isDeathSequenceRunning || _spawnedCameraEyes.Count > 0;

    // États internes
    private bool _isDeathSequenceRunning = false;
    private Coroutine _deathSequenceCoroutine;
    private bool _visualsSuppressed;
    // Invasion déclenchée par TriggerDeathInvasionNow : tenue sous le seuil jusqu'à ClearVisuals
    private bool _forcedByDebug;

    void Awake()
    {
        // Only the first instance survives; a duplicate destroys its whole GameObject, not just
        // this component.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
    }

    void Start()
    {
        InitCamera();
    }

    void InitCamera()
    {
        if (targetCamera == null)
        {
            targetCamera = Camera.main;
        }
    }

    void Update()
    {
        if (targetCamera == null)
        {
            InitCamera();
            if (targetCamera == null) return;
        }

        float currentTrauma = TraumaManager.Instance != null ? TraumaManager.Instance.currentTrauma : 0f;

        // 1. Déclenchement en flux continu : uniquement si le Trauma atteint le seuil de déclenchement
        // (ou si TriggerDeathInvasionNow l'a forcé)
        if ((currentTrauma >= triggerTraumaThreshold || _forcedByDebug) && !_visualsSuppressed)
        {
            if (!_isDeathSequenceRunning)
            {
                _isDeathSequenceRunning = true;
                _deathSequenceCoroutine = StartCoroutine(RunDeathPopSequence());
            }
        }
        // 2. Extinction automatique dès que le Trauma redescend du seuil (retour à la normale)
        else if (_isDeathSequenceRunning || _spawnedCameraEyes.Count > 0)
        {
            // Runs each frame below the threshold while eyes exist, so trauma dipping just under
            // the threshold removes the whole overlay at once, and rising again restarts it from
            // an empty screen.
            _isDeathSequenceRunning = false;
            if (_deathSequenceCoroutine != null)
            {
                StopCoroutine(_deathSequenceCoroutine);
                _deathSequenceCoroutine = null;
            }
            ClearAllCameraEyes();
        }

        // Oriente chaque œil actif en temps réel vers le centre de la caméra (joueur fixe)
        ApplyRotationOffsetToActiveEyes();
    }

    /// <summary>
    /// Coroutine de flux continu : génère les coordonnées écran sans superpositions 
    /// et fait apparaître les yeux un par un en cascade jusqu'au centre de l'écran.
    /// </summary>
    IEnumerator RunDeathPopSequence()
    {
        // Nettoyage rigoureux avant la nouvelle fournée pour éviter l'empilage
        ClearAllCameraEyes();

        // 1. Générer toutes les positions anti-chevauchement jusqu'au centre
        List<Vector2> targetViewportPositions = GenerateNonOverlappingViewportPositions(deathEyeCount);

        // 2. Faire apparaître chaque œil en flux continu
        for (int i = 0; i < targetViewportPositions.Count; i++)
        {
            // Update or ClearVisuals clears this flag and may also stop the coroutine; the check
            // ends the loop if only the flag was cleared.
            if (!_isDeathSequenceRunning)
            {
                yield break; // Interruption immédiate si la séquence est arrêtée
            }

            Vector2 vp = targetViewportPositions[i];
            
            // Projette la position viewport normalisée en position monde 3D devant la lentille
            Vector3 spawnWorldPos = targetCamera.ViewportToWorldPoint(new Vector3(vp.x, vp.y, cameraDistance));
            
            // Pré-calcul d'orientation vers la caméra
            Vector3 dirToCamera = targetCamera.transform.position - spawnWorldPos;
            // LookRotation needs a non-zero direction, so a spawn point almost on the camera
            // position keeps the identity rotation instead.
            Quaternion baseLookRot = dirToCamera.sqrMagnitude > 0.001f 
                ? Quaternion.LookRotation(dirToCamera) 
                : Quaternion.identity;
            
            Quaternion finalRot = baseLookRot * Quaternion.Euler(rotationOffset);

            // Instanciation du prefab de l'œil
            GameObject eyeObj = Instantiate(eyePrefab, spawnWorldPos, finalRot, targetCamera.transform);

            // Application d'une échelle aléatoire entre minScale et maxScale
            float t = Random.Range(0f, 1f);
            // One t for all three axes, so the scale stays proportional when minScale and maxScale
            // are.
            eyeObj.transform.localScale = Vector3.Lerp(minScale, maxScale, t);

            // Réassignation totale du Layer pour forcer l'affichage sur le canvas caméra
            int targetLayerIndex = LayerMask.NameToLayer(targetLayerName);
            if (targetLayerIndex != -1)
            {
                SetLayerRecursively(eyeObj, targetLayerIndex);
            }

            // Suppression automatique des colliders pour les rendre 100% décoratifs
            if (removeColliders)
            {
                Collider[] colliders = eyeObj.GetComponentsInChildren<Collider>();
                foreach (var col in colliders)
                {
                    Destroy(col);
                }
            }

            // Configuration de l'EyeBlinker pour bypasser le masque de body et agiter librement
            EyeBlinker blinker = eyeObj.GetComponentInChildren<EyeBlinker>();
            if (blinker != null)
            {
                blinker.isDecorativeOrBodyEye = true;
                blinker.requiresPlayerInFrontToOpen = false;
                blinker.eyeMode = cameraEyeMode;
                blinker.enabled = true;
            }

            _spawnedCameraEyes.Add(eyeObj);

            // Laisse passer popInterval secondes avant le prochain œil
            yield return new WaitForSeconds(popInterval);
        }
    }

    /// <summary>
    /// Algorithme de génération de coordonnées aléatoires garantissant aucun chevauchement visuel (Rejection Sampling en espace écran corrigé aspect),
    /// triées des bords vers le centre de l'écran.
    /// </summary>
    List<Vector2> GenerateNonOverlappingViewportPositions(int targetCount)
    {
        List<Vector2> validPositions = new List<Vector2>();
        int maxAttempts = 2000; // Sécurité anti-boucle infinie
        int attempts = 0;
        
        // Correction d'aspect pour garantir une distance de non-chevauchement visuelle isotrope (écart réel dans les deux axes)
        float aspectCorrection = targetCamera != null ? targetCamera.aspect : 1.77f;

        // Stops after 2000 draws even if fewer than targetCount positions fit, so the sequence may
        // show fewer eyes than deathEyeCount; a larger minViewportSpacing makes that more likely.
        while (validPositions.Count < targetCount && attempts < maxAttempts)
        {
            attempts++;

            // Zone de tirage : 0.04 à 0.96 x, 0.06 à 0.94 y. Centre couvert.
            float u = Random.Range(0.04f, 0.96f);
            float v = Random.Range(0.06f, 0.94f);
            Vector2 candidate = new Vector2(u, v);

            bool overlapsExisting = false;
            for (int i = 0; i < validPositions.Count; i++)
            {
                Vector2 delta = candidate - validPositions[i];
                // Correction d'aspect : on multiplie la distance horizontale par l'aspect pour comparer des formes visuelles rondes
                delta.x *= aspectCorrection;
                
                if (delta.magnitude < minViewportSpacing)
                {
                    overlapsExisting = true;
                    break;
                }
            }

            if (!overlapsExisting)
            {
                validPositions.Add(candidate);
            }
        }

        // --- Ordre d'apparition : des bords vers le centre (0.5, 0.5) ---
        Vector2 screenCenter = new Vector2(0.5f, 0.5f);
        
        // Sorting by aspect-corrected distance to the centre, farthest first, makes the cascade
        // start at the edges and end in the middle; ties keep no guaranteed order.
        validPositions.Sort((a, b) =>
        {
            Vector2 da = a - screenCenter;
            da.x *= aspectCorrection;
            float distA = da.magnitude;
            
            Vector2 db = b - screenCenter;
            db.x *= aspectCorrection;
            float distB = db.magnitude;
            
            // Tri décroissant par distance au centre (la position la plus éloignée du centre vient en premier)
            return distB.CompareTo(distA);
        });
        
        return validPositions;
    }

    /// <summary>
    /// Force en temps réel l'orientation de la pupille de l'œil pour qu'elle fasse face à la caméra
    /// avec l'offset de rotation configuré.
    /// </summary>
    void ApplyRotationOffsetToActiveEyes()
    {
        if (targetCamera == null) return;

        for (int i = 0; i < _spawnedCameraEyes.Count; i++)
        {
            GameObject eyeObj = _spawnedCameraEyes[i];
            if (eyeObj == null) continue;

            // Mode and the open condition are reapplied every frame, so changes to cameraEyeMode
            // in the inspector reach eyes already shown.
            EyeBlinker blinker = eyeObj.GetComponentInChildren<EyeBlinker>();
            if (blinker != null)
            {
                blinker.eyeMode = cameraEyeMode;
                blinker.requiresPlayerInFrontToOpen = false;
            }

            Vector3 dirToCamera = targetCamera.transform.position - eyeObj.transform.position;
            if (dirToCamera.sqrMagnitude > 0.001f)
            {
                Quaternion lookRot = Quaternion.LookRotation(dirToCamera);
                // Applique l'offset de rotation fixé par l'utilisateur
                eyeObj.transform.rotation = lookRot * Quaternion.Euler(rotationOffset);
            }
        }
    }

    /// <summary>
    /// Détruit instantanément tous les yeux actuellement affichés sur la caméra.
    /// </summary>
    public void ClearAllCameraEyes()
    {
        // Destroy only takes effect at the end of the frame, but the list is cleared now, so
        // HasActiveCameraEyes turns false at once.
        for (int i = _spawnedCameraEyes.Count - 1; i >= 0; i--)
        {
            if (_spawnedCameraEyes[i] != null)
            {
                Destroy(_spawnedCameraEyes[i]);
            }
        }
        _spawnedCameraEyes.Clear();
    }

    /// <summary>
    /// Force le changement de layer de façon récursive sur l'objet et tous ses enfants.
    /// </summary>
    void SetLayerRecursively(GameObject obj, int layer)
    {
        if (obj == null) return;
        obj.layer = layer;
        foreach (Transform child in obj.transform)
        {
            if (child != null) SetLayerRecursively(child.gameObject, layer);
        }
    }

    /// <summary>
    /// Returns early when the state is unchanged, so repeated calls with the same value do not
    /// clear again.
    /// </summary>
    public void SetVisualsSuppressed(bool suppressed)
    {
        if (_visualsSuppressed == suppressed) return;
        _visualsSuppressed = suppressed;
        if (suppressed) ClearVisuals();
    }

    public void ClearVisuals()
    {
        _forcedByDebug = false;
        _isDeathSequenceRunning = false;
        if (_deathSequenceCoroutine != null)
        {
            StopCoroutine(_deathSequenceCoroutine);
            _deathSequenceCoroutine = null;
        }
        ClearAllCameraEyes();
    }

    /// <summary>
    /// Méthode utilitaire de debug pour déclencher l'invasion mortelle d'yeux.
    /// </summary>
    public void TriggerDeathInvasionNow()
    {
        _forcedByDebug = true;
        if (!_isDeathSequenceRunning)
        {
            _isDeathSequenceRunning = true;
            _deathSequenceCoroutine = StartCoroutine(RunDeathPopSequence());
        }
    }
}
