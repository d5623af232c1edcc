/*
 * Plays a one-shot music clip the first time a collider recognised as the player enters this
 * object's trigger volume, then optionally destroys the trigger. OnTriggerEnter guards with
 * _hasTriggered and disables the collider, IsPlayer decides which colliders count, and PlayMusic
 * picks, configures and starts an AudioSource. When the source lives on this object or a child,
 * the destroy delay follows the clip length so the playback is not cut short.
 */
using UnityEngine;
using UnityEngine.Audio;

[RequireComponent(typeof(Collider))]
public class MusicTrigger : MonoBehaviour
{
    [Header("Musique / Clip Audio")]
    [Tooltip("Clip audio à jouer lors du passage dans le trigger (non-loop)")]
    public AudioClip musicClip;

    [Tooltip("Volume de la musique (0.0 à 1.0)")]
    [Range(0f, 1f)]
    public float volume = 1f;

    [Tooltip("AudioMixerGroup optionnel pour diriger le son (ex: Musiques)")]
    public AudioMixerGroup outputMixerGroup;

    [Tooltip("AudioSource cible optionnel (laissé vide, utilise ou crée un AudioSource dédié)")]
    public AudioSource targetAudioSource;

    [Header("Détection & Destruction")]
    [Tooltip("Tag du joueur (défaut: Player)")]
    public string playerTag = "Player";

    [Tooltip("Détruire le GameObject du trigger après le passage du joueur")]
    public bool destroyGameObjectOnTrigger = true;

    private bool _hasTriggered;

    private void Awake()
    {
        // Forces trigger mode so that entering bodies raise OnTriggerEnter instead of colliding
        // physically.
        Collider col = GetComponent<Collider>();
        if (col != null && !col.isTrigger)
        {
            col.isTrigger = true;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // _hasTriggered is set before any other work, so a second collider entering in the same
        // physics step is ignored.
        if (_hasTriggered)
        {
            return;
        }

        if (IsPlayer(other))
        {
            _hasTriggered = true;
            
            // Deactivate collider to prevent multiple triggers before destruction
            Collider col = GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
            }

            PlayMusic();

            // The delay is chosen by where the source lives. With a 30 s clip playing on this
            // object or a child, destruction happens at 30.2 s, just after playback ends. With no
            // clip there is nothing to wait for.
            if (destroyGameObjectOnTrigger)
            {
                // When the source lives outside this object and its children, destroying this
                // trigger does not stop the playback.
                if (targetAudioSource != null && !targetAudioSource.transform.IsChildOf(transform))
                {
                    // Using an external AudioSource outside this trigger, safe to destroy this trigger
                    Destroy(this.gameObject);
                }
                else if (musicClip != null)
                {
                    // Using a dedicated AudioSource on this trigger or a child, wait for clip duration
                    Destroy(this.gameObject, musicClip.length + 0.2f);
                }
                else
                {
                    Destroy(this.gameObject);
                }
            }
        }
    }

    private bool IsPlayer(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        // A null or empty tag makes every non-null collider count as the player. Otherwise the
        // checks run in order: the collider itself, its hierarchy root, then the nearest
        // CharacterController on it or a parent. The first tag match wins.
        if (string.IsNullOrEmpty(playerTag))
        {
            return true;
        }

        // Check direct tag
        if (other.CompareTag(playerTag))
        {
            return true;
        }

        // Check root tag
        if (other.transform.root != null && other.transform.root.CompareTag(playerTag))
        {
            return true;
        }

        // Check for CharacterController parent carrying the tag (common for FPS controllers)
        CharacterController controller = other.GetComponentInParent<CharacterController>();
        if (controller != null && controller.CompareTag(playerTag))
        {
            return true;
        }

        return false;
    }

    private void PlayMusic()
    {
        if (musicClip == null)
        {
            Debug.LogWarning("[MusicTrigger] Aucun AudioClip assigné sur " + gameObject.name, this);
            return;
        }

        // Source priority is the assigned targetAudioSource, then an AudioSource already on this
        // object, then a new one added here. The last two live on this trigger, which is why
        // OnTriggerEnter delays the destruction.
        AudioSource source = targetAudioSource;
        if (source == null)
        {
            source = GetComponent<AudioSource>();
            if (source == null)
            {
                source = gameObject.AddComponent<AudioSource>();
            }
        }

        source.clip = musicClip;
        source.loop = false;
        source.volume = volume;
        source.spatialBlend = 0f; // 2D sound by default

        // The mixer group is only overwritten when one is assigned, so the source keeps its
        // existing routing otherwise.
        if (outputMixerGroup != null)
        {
            source.outputAudioMixerGroup = outputMixerGroup;
        }

        source.Play();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.35f);
        // Only a BoxCollider is drawn. The gizmo matrix makes its center and size apply in this
        // transform's local space, including rotation and scale.
        BoxCollider boxCol = GetComponent<BoxCollider>();
        if (boxCol != null)
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawCube(boxCol.center, boxCol.size);
            Gizmos.color = new Color(0.2f, 0.8f, 1f, 0.8f);
            Gizmos.DrawWireCube(boxCol.center, boxCol.size);
        }
    }
}
