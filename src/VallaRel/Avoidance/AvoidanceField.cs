using System.Collections.Generic;
using UnityEngine;

namespace VallaRel.Avoidance
{
    /// <summary>
    /// Champ d'évitement global : applique un décalage doux aux objets enregistrés
    /// lorsque le joueur s'approche, mémorise leur position d'origine, et les fait
    /// progressivement revenir à cette position une fois le joueur parti.
    ///
    /// Conception : le lissage repose sur Vector3.SmoothDamp (pas de Lerp brut), donc
    /// aucune position n'est jamais imposée brutalement. Un seul MonoBehaviour gère
    /// toute la logique ; les petits objets ne portent qu'un marqueur (AvoidanceTarget).
    /// </summary>
    [DisallowMultipleComponent]
    public class AvoidanceField : MonoBehaviour
    {
        [Header("Références")]
        [Tooltip("Le joueur. Laissé vide, il est recherché via le tag ci-dessous au démarrage.")]
        [SerializeField] private Transform player;

        [Tooltip("Tag utilisé pour retrouver le joueur si le champ ci-dessus est vide.")]
        [SerializeField] private string playerTag = "Player";

        [Tooltip("Objets qui s'écartent du joueur. Leur position d'origine est mémorisée au démarrage.")]
        [SerializeField] private List<Transform> affectedObjects = new List<Transform>();

        [Header("Rayons")]
        [Tooltip("Distance en dessous de laquelle un objet commence à s'écarter du joueur.")]
        [Min(0f)]
        [SerializeField] private float avoidanceRadius = 4f;

        [Tooltip("Distance au-delà de laquelle un objet revient clairement à sa position d'origine. " +
                 "Doit être >= avoidanceRadius. Crée une zone tampon pour un mouvement plus doux.")]
        [Min(0f)]
        [SerializeField] private float returnRadius = 6f;

        [Header("Décalage")]
        [Tooltip("Amplitude maximale (en mètres) du décalage lorsque le joueur est au plus près.")]
        [Min(0f)]
        [SerializeField] private float avoidanceStrength = 1.5f;

        [Tooltip("En 3D : n'écarte les objets que sur le plan horizontal (XZ), jamais en hauteur.")]
        [SerializeField] private bool useXZPlaneOnly = true;

        [Header("Lissage (plus grand = plus lent)")]
        [Tooltip("Temps de lissage à l'approche : plus il est grand, plus l'objet s'écarte lentement.")]
        [Min(0.01f)]
        [SerializeField] private float smoothTime = 0.9f;

        [Tooltip("Temps de lissage au retour : plus il est grand, plus l'objet revient lentement.")]
        [Min(0.01f)]
        [SerializeField] private float returnSmoothTime = 1.6f;

        [Header("Debug")]
        [Tooltip("Dessine les rayons et les positions d'origine dans la scène (éditeur uniquement).")]
        [SerializeField] private bool debugGizmos = true;

        /// <summary>
        /// One entry per Transform; Register rejects duplicates, so a transform listed in the
        /// Inspector and also carrying AvoidanceTarget is tracked once.
        /// </summary>
        private readonly List<Tracked> _tracked = new List<Tracked>();

        private void Awake()
        {
            // Seeded in Awake so Inspector objects record their home before any movement; targets
            // registering in their own OnEnable may be added before or after, depending on order.
            SeedFromInspectorList();
        }

        private void Start()
        {
            if (player == null && !string.IsNullOrEmpty(playerTag))
            {
                // Lookup happens once in Start; a player spawned later is never found and
                // LateUpdate does nothing.
                GameObject found = GameObject.FindWithTag(playerTag);
                if (found != null)
                {
                    player = found.transform;
                }
            }
        }

        private bool _seeded;

        // Enregistre les objets assignés dans la liste de l'Inspector.
        // Les AvoidanceTarget s'enregistrent eux-mêmes via Register.
        private void SeedFromInspectorList()
        {
            if (_seeded)
            {
                return;
            }

            _seeded = true;

            // Null entries in the list are skipped by Register.
            foreach (Transform t in affectedObjects)
            {
                Register(t);
            }
        }

        private void LateUpdate()
        {
            if (player == null)
            {
                return;
            }

            Vector3 playerPos = player.position;
            // Scaled time, so the drift pauses with Time.timeScale at 0.
            float dt = Time.deltaTime;

            for (int i = 0; i < _tracked.Count; i++)
            {
                Tracked entry = _tracked[i];
                if (entry.transform == null)
                {
                    continue;
                }

                bool returning;
                Vector3 target = ComputeTargetPosition(entry.home, entry.transform.position, playerPos, out returning);
                // Separate smoothing times make the return slower than the escape; with defaults
                // 1.6 s against 0.9 s.
                float smooth = returning ? returnSmoothTime : smoothTime;

                // SmoothDamp : jamais de saut, déplacement limité par smoothTime.
                entry.transform.position = Vector3.SmoothDamp(
                    entry.transform.position,
                    target,
                    ref entry.velocity,
                    smooth,
                    Mathf.Infinity,
                    dt);
            }
        }

        private Vector3 ComputeTargetPosition(Vector3 home, Vector3 current, Vector3 playerPos, out bool returning)
        {
            // Cible = position d'origine, sauf si le joueur est dans le rayon d'évitement ou la zone tampon.
            Vector3 toHome = home - playerPos;

            // The distance is measured from home, not from the object's current position, so an
            // object pushed away cannot push itself further.
            if (useXZPlaneOnly)
            {
                toHome.y = 0f;
            }

            float dist = toHome.magnitude;

            // Hors rayon du joueur : tout le monde revient, qu'on soit en retour
            // ou en plein décalage au moment où le joueur part (sinon, un objet
            // hors de son anneau serait coincé hors du rayon de détection).
            if (dist >= returnRadius || avoidanceRadius <= 0f)
            {
                // avoidanceRadius of 0 disables the effect completely and sends everything home.
                returning = true;
                return home;
            }

            if (dist < avoidanceRadius)
            {
                // Plus le joueur est proche, plus l'objet s'écarte (smoothstep 0..1).
                float closeness = 1f - Mathf.Clamp01(dist / avoidanceRadius);
                closeness = closeness * closeness * (3f - 2f * closeness); // smoothstep

                // Direction points from the player through home, so the object is pushed directly
                // away from the player.
                Vector3 outward = dist > 0.0001f ? toHome / dist : GetFallbackDirection(home);
                returning = false;
                return home + outward * (avoidanceStrength * closeness);
            }

            // Between avoidanceRadius and returnRadius the object holds where it is: one pushed
            // aside goes home only once the player is beyond returnRadius.
            returning = true;
            return current;
        }

        // Direction de secours déterministe quand l'objet est pile sur le joueur.
        private static Vector3 GetFallbackDirection(Vector3 home)
        {
            // Depends only on home, so the same object always picks the same direction from one
            // frame to the next and does not jitter.
            Vector3 dir = new Vector3(Mathf.Sin(home.x * 12.9898f), 0f, Mathf.Cos(home.z * 78.233f));
            return dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
        }

        /// <summary>Ajoute un objet au champ ; sa position actuelle devient son origine.</summary>
        public void Register(Transform t)
        {
            if (t == null)
            {
                return;
            }

            if (_tracked.Exists(x => x.transform == t))
            {
                return;
            }

            // The home is the position at registration time; an object registered mid-drift keeps
            // that displaced spot as home.
            _tracked.Add(new Tracked
            {
                transform = t,
                home = t.position,
                velocity = Vector3.zero
            });
        }

        /// <summary>Retire un objet ; il ne sera plus affecté.</summary>
        public void Unregister(Transform t)
        {
            // Removing drops the stored home and velocity, so re-registering records a new home
            // from the current position.
            _tracked.RemoveAll(x => x.transform == t);
        }

        private void OnValidate()
        {
            // Keeps returnRadius >= avoidanceRadius; otherwise the return check would fire first
            // and no object would ever move away.
            if (returnRadius < avoidanceRadius)
            {
                returnRadius = avoidanceRadius;
            }
        }

        private sealed class Tracked
        {
            public Transform transform;
            public Vector3 home;
            public Vector3 velocity;
        }
    }
}
