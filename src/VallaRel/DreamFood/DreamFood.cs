/*
 * Handles a piece of dream food in the scene. Eat sends its DreamFoodDefinition to a
 * DreamFoodConsumer, which is the assigned one, else one found in the scene, else one created on a
 * new object. After a successful consume it fires onConsumed. Then it either starts a respawn
 * coroutine or destroys the object. While it respawns, the routine hides the renderers, switches
 * off trigger colliders and the GenericInteractable, and waits. It then turns them back on, resets
 * the interaction state and grows the scale back from zero to the scale saved in Awake.
 */
using System.Collections;
using Interaction;
using UnityEngine;
using UnityEngine.Events;

namespace VallaRel.DreamFood
{
    /// <summary>
    /// Nourriture de rêve placée dans la scène. Consomme une
    /// <see cref="DreamFoodDefinition"/> pour remplir les jauges cibles.
    ///
    /// Pour l'utiliser :
    /// 1. Créer un asset DreamFoodDefinition et le sélectionner dans l'Inspector.
    /// 2. Ajouter ce composant sur un objet de la scène, de préférence avec un
    ///    <c>GenericInteractable</c> (désactivé puis réarmé lors du respawn).
    /// </summary>
    [DisallowMultipleComponent]
    public class DreamFood : MonoBehaviour
    {
        [Header("Rêve")]
        [Tooltip("Données du rêve (ScriptableObject). Définit le type d'effet et ses paramètres.")]
        [SerializeField] private DreamFoodDefinition definition;

        [Header("Références")]
        [Tooltip("Consommateur cible. Laissé vide, il est recherché ou créé automatiquement dans la scène.")]
        [SerializeField] private DreamFoodConsumer consumer;

        [Header("Respawn")]
        [Tooltip("Si vrai, l'objet réapparaît après consommation. Prioritaire sur ConsumeOnUse de la définition.")]
        [SerializeField] private bool enableRespawn = true;
        [Tooltip("Délai (secondes) avant la réapparition de la nourriture après consommation.")]
        [SerializeField, Min(0f)] private float respawnDelay = 20f;
        [Tooltip("Durée de l'animation de pop-in à la réapparition (scale 0 → 1). 0 = instantané.")]
        [SerializeField, Min(0f)] private float respawnPopInDuration = 0.4f;

        [Header("Événements")]
        [Tooltip("Déclenché sur cet objet après une consommation réussie.")]
        [SerializeField] private UnityEvent onConsumed = new UnityEvent();
        [Tooltip("Déclenché quand la nourriture réapparaît.")]
        [SerializeField] private UnityEvent onRespawned = new UnityEvent();

        private Vector3 _originalScale;
        private Coroutine _respawnRoutine;

        /// <summary>Définition du rêve portée par ce DreamFood.</summary>
        public DreamFoodDefinition Definition => definition;

        private void Awake()
        {
            // Saved once so that every pop-in ends at the authored scale. A respawn that restarts
            // during an animation still ends there too.
            _originalScale = transform.localScale;
        }

        /// <summary>Consomme le rêve s'il est valide. Retourne true si la consommation a eu lieu.</summary>
        public bool Eat()
        {
            if (definition == null)
            {
                Debug.LogWarning("[DreamFood] Aucune définition assignée sur ce DreamFood (glisser une DreamFoodDefinition).", this);
                return false;
            }

            // An assigned consumer is used first. Without one, any DreamFoodConsumer already in
            // the scene is used.
            var target = consumer != null ? consumer : FindAnyObjectByType<DreamFoodConsumer>();
            if (target == null)
            {
                // When no consumer exists at all, one is created on a new object. It is cached in
                // the field so later calls reuse it instead of creating another.
                var go = new GameObject("DreamFood_System");
                target = go.AddComponent<DreamFoodConsumer>();
                consumer = target;
            }

            // A refused consumption leaves the object as it was: no event, no respawn and no
            // destruction.
            if (!target.Consume(definition))
            {
                return false;
            }

            onConsumed.Invoke();

            // Destruction ou respawn
            if (enableRespawn)
            {
                StartRespawnSequence();
            }
            else if (definition.ConsumeOnUse)
            {
                Destroy(gameObject);
            }

            return true;
        }

        /// <summary>
        /// Version sans retour, pratique pour le bouton <c>GenericInteractable.onInteract</c>
        /// ou un <c>UnityEvent</c> dans l'Inspector.
        /// </summary>
        public void EatVoid() => Eat();

        // ------------------------------------------------------------------
        // Respawn logic
        // ------------------------------------------------------------------

        private void StartRespawnSequence()
        {
            // Stopping a running sequence makes a second consumption restart the delay instead of
            // running two timers that would fight over visibility and scale.
            if (_respawnRoutine != null)
            {
                StopCoroutine(_respawnRoutine);
            }
            _respawnRoutine = StartCoroutine(RespawnRoutine());
        }

        private IEnumerator RespawnRoutine()
        {
            // 1. Invisible + désactiver l'interaction
            SetVisible(false);
            // Only renderers, trigger colliders and the interactable are switched off. The
            // GameObject stays active, because deactivating it would also stop this coroutine.
            SetInteractable(false);

            // WaitForSeconds counts scaled time, so a paused game with timeScale at 0 also pauses
            // the respawn.
            yield return new WaitForSeconds(respawnDelay);

            // 2. Réapparition + animation de pop-in
            SetVisible(true);
            SetInteractable(true);
            // Runs after SetInteractable(true), so the re-enabled component starts from a reset
            // state rather than the one left by the last interaction.
            RearmInteractable();

            if (respawnPopInDuration > 0f)
            {
                yield return PopInRoutine();
            }
            else
            {
                transform.localScale = _originalScale;
            }

            onRespawned.Invoke();
            // Clearing the handle marks that no respawn is in progress any more.
            _respawnRoutine = null;
        }

        private IEnumerator PopInRoutine()
        {
            // Starting from zero makes the food grow in. The field is read once into duration.
            transform.localScale = Vector3.zero;

            float elapsed = 0f;
            float duration = respawnPopInDuration;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamp01 caps t at 1 when the last frame overshoots the duration.
                float t = Mathf.Clamp01(elapsed / duration);
                // The curve starts fast and slows down. At t = 0.5 it gives 1 - 0.5³ = 0.875 of
                // the full scale.
                float eased = 1f - Mathf.Pow(1f - t, 3f); // easeOutCubic
                transform.localScale = _originalScale * eased;
                yield return null;
            }

            // Sets the exact saved scale after the loop, whatever the last frame's rounding was.
            transform.localScale = _originalScale;
        }

        private void SetVisible(bool visible)
        {
            // Passing true includes renderers on inactive children, so they are hidden too and do
            // not show up later when activated.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = visible;
            }
        }

        private void SetInteractable(bool on)
        {
            var genericInteractable = GetComponent<GenericInteractable>();
            if (genericInteractable != null)
            {
                genericInteractable.enabled = on;
            }

            // Non-trigger colliders keep their state. Only trigger volumes, the usual interaction
            // zones, follow the visibility.
            foreach (var col in GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger)
                {
                    col.enabled = on;
                }
            }
        }

        private void RearmInteractable()
        {
            var genericInteractable = GetComponent<GenericInteractable>();
            if (genericInteractable == null) return;

            genericInteractable.ResetInteractionState();
        }

        private void OnDrawGizmosSelected()
        {
            var interactable = GetComponent<GenericInteractable>();
            if (interactable != null)
            {
                Gizmos.color = new Color(0f, 1f, 0.5f, 0.6f);
                // The wire sphere shows the interactable's interactionDistance around the object
                // while it is selected in the editor.
                Gizmos.DrawWireSphere(transform.position, interactable.interactionDistance);
            }
        }
    }
}
