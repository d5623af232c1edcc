/*
 * Moves the object along pathNodes at a constant speed and, while moving, drops eye prefabs onto
 * ground hits sampled at random within spawnRadius. Each eye gets a TimedEye that this component
 * configures. Every frame, Update first asks whether any spawned eye sees the main camera, either
 * through its EyeBlinker or by a cone-and-distance test. If one does, the worm halts, emission
 * pauses and, optionally, every tracked eye is frozen. Two lists track the eyes: _spawnedTimedEyes
 * holds the live TimedEye components, and _recentEyePositions holds hit points with their spawn
 * times for the spacing check. Gizmos draw the path, the worm and its spawn disc.
 */
using System.Collections.Generic;
using UnityEngine;

public class WormEyeTrail : MonoBehaviour
{
    [Header("Trajectoire (Nodes / Waypoints)")]
    [Tooltip("Liste de Transforms définissant les points de passage du ver")]
    public List<Transform> pathNodes = new List<Transform>();
    [Tooltip("Fermer la trajectoire en boucle (relier le dernier node au premier)")]
    public bool loopPath = true;
    [Tooltip("Vitesse de déplacement du ver le long du parcours (en m/s)")]
    public float movementSpeed = 3f;

    [Header("Mécanique de Regard (Arrêt si UN DE SES YEUX nous regarde)")]
    [Tooltip("Activer l'immobilisation du ver uniquement lorsque l'un de ses propres yeux regarde le joueur")]
    public bool stopWhenWatchingPlayer = true;
    [Tooltip("Geler la durée de vie des yeux au sol pendant que le ver est arrêté")]
    public bool freezeEyeLifetimeOnStop = true;
    [Tooltip("Angle de vision (en degrés) pour considérer qu'un œil du ver regarde vers le joueur")]
    public float visionAngle = 60f;

    [Header("Configuration des Yeux")]
    [Tooltip("Prefab de l'œil à faire apparaître sous le ver")]
    public GameObject eyePrefab;

    [Header("Sol (Ground Target)")]
    [Tooltip("Layer du sol pour plaquer les yeux sur la surface avec Raycast")]
    public LayerMask groundLayer = ~0;
    [Tooltip("Hauteur du Raycast d'origine au-dessus de la position du ver (en mètres)")]
    public float raycastHeight = 5f;

    [Header("Émission Œil par Œil (Fluidité Continue)")]
    [Tooltip("Nombre d'yeux émis par seconde (ex: 18 = 1 œil déposé toutes les 0.055s)")]
    public float eyesPerSecond = 18f;
    [Tooltip("Espacement minimal entre deux yeux (en mètres) pour éviter le chevauchement")]
    public float minEyeSpacing = 0.22f;

    [Header("Émergence & Durée de Vie")]
    [Tooltip("Offset final de l'œil sur la surface au sommet de son émergence")]
    public float targetSurfaceOffset = 0.025f;
    [Tooltip("Profondeur de départ sous terre avant émergence (ex: 0.35m)")]
    public float startBuryDepth = 0.35f;
    [Tooltip("Durée de l'animation d'émergence hors du sol (en secondes)")]
    public float emergeDuration = 0.35f;
    [Tooltip("Durée de vie totale de l'œil (en secondes)")]
    public float eyeLifetime = 4f;
    [Tooltip("Durée du retrait sous terre à la fin de la vie (en secondes)")]
    public float burrowDuration = 0.35f;

    [Tooltip("Rayon du cercle d'apparition autour du ver (en mètres)")]
    public float spawnRadius = 1.5f;
    [Tooltip("Échelle minimale des yeux (Vector3)")]
    public Vector3 minScale = new Vector3(25f, 25f, 25f);
    [Tooltip("Échelle maximale des yeux (Vector3)")]
    public Vector3 maxScale = new Vector3(50f, 50f, 50f);
    [Tooltip("Rotation additionnelle locale de l'œil (en degrés)")]
    public Vector3 additionalRotation = Vector3.zero;

    [Header("Debug Visuel Éditeur")]
    [Tooltip("Afficher la sphère de debug représentative du ver dans la vue Scène")]
    public bool showDebugSphere = true;
    [Tooltip("Couleur de la sphère et du rayon de debug")]
    public Color debugColor = new Color(0.9f, 0.2f, 0.4f, 0.8f);

    /// <summary>
    /// This is the index of the node the worm last reached. Movement always heads for the next
    /// index.
    /// </summary>
    private int _currentSegmentIndex = 0;
    /// <summary>
    /// This is kept separately from transform.position. Eye spawning and the play-mode gizmo read
    /// it.
    /// </summary>
    private Vector3 _currentWormPosition;

    /// <summary>
    /// These hit points are used to keep new eyes apart. Old entries are purged in
    /// SpawnSingleEyeAtCurrentPosition.
    /// </summary>
    private readonly List<ActiveEyePos> _recentEyePositions = new List<ActiveEyePos>();
    private readonly List<TimedEye> _spawnedTimedEyes = new List<TimedEye>();
    private float _eyeSpawnTimer = 0f;

    /// <summary>
    /// This pairs a hit point with the Time.time it was recorded, so it can expire after
    /// eyeLifetime.
    /// </summary>
    private struct ActiveEyePos
    {
        public Vector3 position;
        public float spawnTime;
    }

    private void Start()
    {
        if (pathNodes != null && pathNodes.Count > 0 && pathNodes[0] != null)
        {
            _currentWormPosition = pathNodes[0].position;
            transform.position = _currentWormPosition;
        }
        else
        {
            // Without a valid first node, the worm starts where it is. The segment index is still
            // 0, so it then heads for node 1.
            _currentWormPosition = transform.position;
        }
    }

    private void Update()
    {
        // The check runs before moving, so a frame in which an eye sees the player has neither
        // movement nor emission.
        bool isWatching = CheckIfWatchingPlayer();

        // Geler/Dégeler dynamiquement la durée de vie de tous les yeux au sol
        if (freezeEyeLifetimeOnStop)
        {
            // The flag is reassigned every frame, so eyes unfreeze as soon as no eye is watching.
            FreezeOrUnfreezeSpawnedEyes(isWatching);
        }

        if (!isWatching)
        {
            MoveWormAlongPath();
        }

        // Émission smooth des yeux
        if (eyesPerSecond > 0f && eyePrefab != null && !isWatching)
        {
            _eyeSpawnTimer += Time.deltaTime;
            // The rate is floored at 0.1, so the interval never exceeds 10 s. For example, 18 eyes
            // per second gives 0.0556 s. A 0.1 s frame spawns one eye and carries 0.044 s forward.
            float spawnInterval = 1f / Mathf.Max(0.1f, eyesPerSecond);

            // On a long frame the loop catches up with several spawns at the same worm position.
            // The timer does not advance while the worm is stopped.
            while (_eyeSpawnTimer >= spawnInterval)
            {
                _eyeSpawnTimer -= spawnInterval;
                SpawnSingleEyeAtCurrentPosition();
            }
        }
    }

    private void FreezeOrUnfreezeSpawnedEyes(bool freeze)
    {
        // Destroyed eyes compare equal to null and are dropped here, so the loop touches only live
        // components.
        _spawnedTimedEyes.RemoveAll(eye => eye == null);
        for (int i = 0; i < _spawnedTimedEyes.Count; i++)
        {
            _spawnedTimedEyes[i].isFrozen = freeze;
        }
    }

    private bool CheckIfWatchingPlayer()
    {
        // With the feature off, the worm never stops, and the freeze call always unfreezes.
        if (!stopWhenWatchingPlayer) return false;

        _spawnedTimedEyes.RemoveAll(eye => eye == null);
        Camera cam = Camera.main;

        for (int i = 0; i < _spawnedTimedEyes.Count; i++)
        {
            TimedEye eyeObj = _spawnedTimedEyes[i];
            if (eyeObj == null) continue;

            // 1. Le blinker de l'œil signale qu'il regarde le joueur
            EyeBlinker blinker = eyeObj.GetComponentInChildren<EyeBlinker>();
            if (blinker != null && blinker.IsCurrentlyWatching)
            {
                return true;
            }

            // 2. Contrôle géométrique : le joueur est proche et dans le cône de vision de l'œil
            if (cam != null)
            {
                Vector3 eyeOriginPos = eyeObj.transform.position;
                Vector3 directionToPlayer = (cam.transform.position - eyeOriginPos);
                float distToPlayer = directionToPlayer.magnitude;
                // The 0.001 floor avoids dividing by zero when the camera sits on the eye.
                Vector3 directionToPlayerNormalized = directionToPlayer / Mathf.Max(0.001f, distToPlayer);

                // Le joueur est situé dans l'arc frontal de l'œil
                if (Vector3.Angle(eyeObj.transform.forward, directionToPlayerNormalized) <= visionAngle * 0.5f)
                {
                    // Distance maximale de détection
                    if (distToPlayer <= 18f)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private void MoveWormAlongPath()
    {
        if (pathNodes == null || pathNodes.Count < 2) return;

        // The target index wraps around. For example, with 4 nodes at index 3, a looping path
        // targets node 0, while a non-looping one returns below and the worm stays at its last
        // node.
        int nextIndex = (_currentSegmentIndex + 1) % pathNodes.Count;
        if (!loopPath && _currentSegmentIndex >= pathNodes.Count - 1)
        {
            return;
        }

        Transform targetNode = pathNodes[nextIndex];
        // A null target node stalls the worm for good, because the index never advances past it.
        if (targetNode == null) return;

        Vector3 targetPos = targetNode.position;
        float step = movementSpeed * Time.deltaTime;
        Vector3 previousPos = _currentWormPosition;

        // MoveTowards does not overshoot, so the worm lands exactly on the node once the step
        // covers the remaining distance.
        _currentWormPosition = Vector3.MoveTowards(_currentWormPosition, targetPos, step);
        transform.position = _currentWormPosition;

        Vector3 movementDir = _currentWormPosition - previousPos;
        // The threshold skips LookRotation on frames with almost no movement, keeping the last
        // heading.
        if (movementDir.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(movementDir.normalized);
        }

        // Once within 0.05 m, the reached node becomes the start of the next segment.
        if (Vector3.Distance(_currentWormPosition, targetPos) < 0.05f)
        {
            _currentSegmentIndex = nextIndex;
        }
    }

    public void SpawnSingleEyeAtCurrentPosition()
    {
        if (eyePrefab == null) return;

        float now = Time.time;

        // 1. Purger les yeux instanciés expirés de la liste de contrôle de collision
        // (un œil gelé vit au-delà de eyeLifetime : sa position reste tant qu'il existe)
        _recentEyePositions.RemoveAll(p => (now - p.spawnTime) >= eyeLifetime
            && !_spawnedTimedEyes.Exists(eye => eye != null && eye.hitPoint == p.position));

        // Up to 6 random points are tried. If every one misses the ground or is too close to an
        // existing eye, no eye appears for this tick.
        int maxAttempts = 6;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Taking the square root of a uniform value spreads points evenly over the disc's
            // area. For example, a value of 0.25 gives half of spawnRadius.
            float radius = Mathf.Sqrt(UnityEngine.Random.Range(0f, 1f)) * spawnRadius;

            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * radius,
                0f,
                Mathf.Sin(angle) * radius
            );

            // The ray starts raycastHeight above the sampled point and reaches 2.5 times that
            // distance, so it finds ground down to 1.5 × raycastHeight below the worm. The default
            // 5 gives 7.5 m.
            Vector3 rayOrigin = _currentWormPosition + offset + Vector3.up * raycastHeight;
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, raycastHeight * 2.5f, groundLayer))
            {
                // 2. Contrôle de chevauchement avec les yeux récents
                bool canSpawn = true;
                // Spacing is checked against every recorded position, including expired ones kept
                // because a frozen eye still exists there.
                foreach (var activePos in _recentEyePositions)
                {
                    if (Vector3.Distance(activePos.position, hit.point) < minEyeSpacing)
                    {
                        canSpawn = false;
                        break;
                    }
                }

                if (canSpawn)
                {
                    // Enregistrer l'impact
                    _recentEyePositions.Add(new ActiveEyePos { position = hit.point, spawnTime = now });

                    // Calcul de l'orientation de l'œil
                    Quaternion baseFacing = Quaternion.LookRotation(hit.normal);
                    Quaternion additionalLocalRot = Quaternion.Euler(additionalRotation);
                    // LookRotation points forward along the surface normal, and the extra rotation
                    // is applied in that local frame afterwards.
                    Quaternion targetRot = baseFacing * additionalLocalRot;

                    // Apparition sous la surface avant émergence
                    Vector3 initialBuryPos = hit.point + hit.normal * (targetSurfaceOffset - startBuryDepth);
                    // The eye starts at the buried offset. TimedEye then rewrites its world
                    // position from hitPoint on each of its updates.
                    GameObject eyeInstance = Instantiate(eyePrefab, initialBuryPos, targetRot);
                    float t = UnityEngine.Random.Range(0f, 1f);
                    // One t scales all axes, which keeps the prefab's proportions. The defaults
                    // give a factor from 25 to 50.
                    eyeInstance.transform.localScale = Vector3.Lerp(minScale, maxScale, t);

                    if (hit.collider != null)
                    {
                        // Parenting keeps the world pose. Because TimedEye writes the world
                        // position every frame, a moving collider does not carry the eye's
                        // position with it.
                        eyeInstance.transform.SetParent(hit.collider.transform, true);
                    }

                    // Once the colliders are gone, later ground rays (groundLayer defaults to
                    // every layer) cannot land on an eye. Destroy takes effect at the end of the
                    // frame.
                    Collider[] cols = eyeInstance.GetComponentsInChildren<Collider>();
                    foreach (Collider col in cols)
                    {
                        Destroy(col);
                    }

                    // Passage à TimedEye
                    TimedEye eyeUnit = eyeInstance.GetComponent<TimedEye>();
                    if (eyeUnit == null)
                    {
                        eyeUnit = eyeInstance.AddComponent<TimedEye>();
                    }
                    // The emergence and lifetime settings are copied before the eye's first
                    // update, so its timer starts from 0 with these values.
                    eyeUnit.hitPoint = hit.point;
                    eyeUnit.hitNormal = hit.normal;
                    eyeUnit.targetOffset = targetSurfaceOffset;
                    eyeUnit.startBuryDepth = startBuryDepth;
                    eyeUnit.emergeDuration = emergeDuration;
                    eyeUnit.lifetime = eyeLifetime;
                    eyeUnit.burrowDuration = burrowDuration;

                    // Ouverture initiale des paupières
                    EyeBlinker blinker = eyeInstance.GetComponentInChildren<EyeBlinker>();
                    if (blinker != null)
                    {
                        // Each lid starts open: only its local Y Euler angle is set to the
                        // blinker's open angle, and the X and Z angles are kept.
                        if (blinker.paupiereHaute != null)
                        {
                            Vector3 eul = blinker.paupiereHaute.localEulerAngles;
                            eul.y = blinker.angleOuvertHaute;
                            blinker.paupiereHaute.localEulerAngles = eul;
                        }
                        if (blinker.paupiereBasse != null)
                        {
                            Vector3 eul = blinker.paupiereBasse.localEulerAngles;
                            eul.y = blinker.angleOuvertBasse;
                            blinker.paupiereBasse.localEulerAngles = eul;
                        }
                    }

                    // Registering the eye lets it take part in the watching check and in freezing.
                    _spawnedTimedEyes.Add(eyeUnit);
                    return;
                }
            }
        }
    }

    private void OnDrawGizmos()
    {
        DrawPathGizmos(false);
    }

    private void OnDrawGizmosSelected()
    {
        DrawPathGizmos(true);
    }

    private void DrawPathGizmos(bool isSelected)
    {
        if (pathNodes != null && pathNodes.Count > 0)
        {
            Gizmos.color = isSelected ? new Color(0.2f, 0.8f, 1f, 0.9f) : new Color(0.2f, 0.8f, 1f, 0.4f);
            for (int i = 0; i < pathNodes.Count; i++)
            {
                if (pathNodes[i] == null) continue;

                Gizmos.DrawWireSphere(pathNodes[i].position, 0.35f);

                int nextIndex = (i + 1) % pathNodes.Count;
                // On an open path, the last node draws no line back to the first.
                if (!loopPath && i == pathNodes.Count - 1) break;

                if (pathNodes[nextIndex] != null)
                {
                    Gizmos.DrawLine(pathNodes[i].position, pathNodes[nextIndex].position);
                }
            }
        }

        if (showDebugSphere)
        {
            Vector3 drawPos = Application.isPlaying ? _currentWormPosition : transform.position;

            // In play mode this runs the full watching check, which also prunes destroyed eyes.
            // The sphere turns red while the worm is stopped.
            if (Application.isPlaying && CheckIfWatchingPlayer())
            {
                Gizmos.color = new Color(1f, 0.1f, 0.1f, 0.95f);
            }
            else
            {
                Gizmos.color = debugColor;
            }

            Gizmos.DrawWireSphere(drawPos, 0.5f);
            // Only the alpha changes between the sphere and the disc, and it depends on selection.
            Gizmos.color = new Color(Gizmos.color.r, Gizmos.color.g, Gizmos.color.b, isSelected ? 0.6f : 0.25f);
            DrawWireDisc(drawPos, spawnRadius);
        }
    }

    /// <summary>
    /// Draws a closed 32-segment polygon in the XZ plane. It starts at angle 0, and segment 32
    /// returns to that point.
    /// </summary>
    private void DrawWireDisc(Vector3 center, float r)
    {
        int segments = 32;
        Vector3 lastPoint = center + new Vector3(r, 0, 0);
        for (int i = 1; i <= segments; i++)
        {
            float theta = i * (Mathf.PI * 2f / segments);
            Vector3 nextPoint = center + new Vector3(Mathf.Cos(theta) * r, 0, Mathf.Sin(theta) * r);
            Gizmos.DrawLine(lastPoint, nextPoint);
            lastPoint = nextPoint;
        }
    }
}
