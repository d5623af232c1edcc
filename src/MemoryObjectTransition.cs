/*
 * Until it has converted, the object checks each frame how far the player is from it, finding the
 * player by the "Player" tag if none is assigned. When the player is within detectionRadius, it
 * calls ConvertToMemoryLayer, which other code can also call directly. Conversion runs once: it
 * moves the object (and, if chosen, its children) to the named layer, plays a reveal clip and
 * spawns a light column prefab. A coroutine then gives each renderer of that column its own
 * material copy. It raises _CoreOpacity and _EdgeOpacity, holds them, lowers them, and then
 * destroys the copies and the column. _isConverted is the one piece of state that gates all of
 * this, and it also picks the gizmo colour.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// MemoryObjectTransition bascule automatiquement un objet décoratif
/// du layer Default vers "Memory" dès que le joueur s'en approche.
/// </summary>
public class MemoryObjectTransition : MonoBehaviour
{
    [Header("Détection de Proximité")]
    [Tooltip("Glisser ici le joueur (ou laisser vide pour détection automatique du tag 'Player')")]
    public Transform playerTransform;

    [Tooltip("Rayon en mètres autour de l'objet pour déclencher le passage en Memory")]
    public float detectionRadius = 4.0f;

    [Header("Changement de Layer")]
    [Tooltip("Nom du layer cible pour la transition définitive")]
    public string targetLayerName = "Memory";

    [Tooltip("Appliquer également le changement de layer à tous les enfants de cet objet")]
    public bool includeChildren = true;

    [Header("Effet Sonore (Audio Reveal)")]
    [Tooltip("Clip audio à jouer au moment du reveal (passage au layer Memory)")]
    public AudioClip revealAudioClip;

    [Tooltip("AudioSource optionnel. Laissé vide, le son sera joué en 3D à la position de l'objet.")]
    public AudioSource targetAudioSource;

    [Tooltip("Volume de lecture du clip audio (0.0 à 1.0)")]
    [Range(0f, 1f)]
    public float revealAudioVolume = 1.0f;

    [Header("Effet Visuel (Colonne de Lumière & Matériau)")]
    [Tooltip("Prefab de la colonne de lumière à faire apparaître")]
    public GameObject lightColumnPrefab;

    [Tooltip("Décalage de position de la colonne de lumière (ex: Vector3.zero)")]
    public Vector3 lightColumnOffset = Vector3.zero;

    [Tooltip("Matériau du rayon de lumière (ex: Light Ray.mat avec shader URP_LightRay_Onirique)")]
    public Material lightRayMaterial;

    [Header("Opacités du Shader Light Ray")]
    [Tooltip("Opacité du cœur ciblée (par défaut 0.25)")]
    public float targetCoreOpacity = 0.25f;

    [Tooltip("Opacité de l'aura ciblée (par défaut 0.20)")]
    public float targetEdgeOpacity = 0.20f;

    [Header("Durées du Fondu (Fade In / Stay / Fade Out)")]
    [Tooltip("Durée de l'apparition progressive en fondu d'entrée (en secondes)")]
    public float fadeInDuration = 0.6f;

    [Tooltip("Durée de présence à pleine opacité (en secondes)")]
    public float stayDuration = 2.0f;

    [Tooltip("Durée de la disparition progressive en fondu de sortie (en secondes)")]
    public float fadeOutDuration = 0.8f;

    [Header("Debug & Gizmos")]
    [Tooltip("Afficher la sphère de détection dans la vue Scène")]
    public bool showGizmos = true;

    [Tooltip("Couleur de la sphère de détection avant activation")]
    public Color pendingColor = new Color(0.2f, 0.8f, 1f, 0.4f);

    [Tooltip("Couleur de la sphère après conversion en Memory")]
    public Color convertedColor = new Color(0.9f, 0.9f, 0.9f, 0.15f);

    /// <summary>
    /// Set once by ConvertToMemoryLayer and never cleared, so it ends the distance polling in
    /// Update and makes every later conversion call a no-op.
    /// </summary>
    private bool _isConverted = false;

    public bool IsConverted => _isConverted;

    private void Start()
    {
        CachePlayer();
    }

    /// <summary>
    /// Fills playerTransform only when it is empty; Update calls it again each frame while it stays
    /// null, so a player that gets the tag later is still picked up.
    /// </summary>
    private void CachePlayer()
    {
        if (playerTransform == null)
        {
            // If several objects carry the tag, FindWithTag returns just one of them.
            GameObject playerGO = GameObject.FindWithTag("Player");
            if (playerGO != null)
            {
                playerTransform = playerGO.transform;
            }
        }
    }

    private void Update()
    {
        if (_isConverted) return;

        if (playerTransform == null)
        {
            CachePlayer();
            if (playerTransform == null) return;
        }

        // The test is inclusive: with the default radius of 4, a player at exactly 4 m converts
        // the object, and a negative radius never triggers.
        float distance = Vector3.Distance(transform.position, playerTransform.position);
        if (distance <= detectionRadius)
        {
            ConvertToMemoryLayer();
        }
    }

    /// <summary>
    /// Force la conversion immédiate vers le layer Memory, joue le son et instancie la colonne.
    /// </summary>
    public void ConvertToMemoryLayer()
    {
        if (_isConverted) return;
        // The flag is raised before any other work, so a missing layer, clip or prefab is never
        // retried and Update stops checking from the next frame on.
        _isConverted = true;

        // NameToLayer returns -1 for an unknown name; in that case only a warning is logged, but
        // the sound and light column still play.
        int memoryLayer = LayerMask.NameToLayer(targetLayerName);
        if (memoryLayer != -1)
        {
            if (includeChildren)
            {
                SetLayerRecursively(gameObject, memoryLayer);
            }
            else
            {
                gameObject.layer = memoryLayer;
            }
        }
        else
        {
            Debug.LogWarning($"[MemoryObjectTransition] Le layer '{targetLayerName}' n'existe pas dans le projet !", this);
        }

        // >>> JOUER LE SON IMMÉDIATEMENT À LA CONVERSION ! <<<
        PlayRevealAudio();

        // Apparition animée progressive de la colonne de lumière (Fade In -> Stay -> Fade Out)
        if (lightColumnPrefab != null)
        {
            Vector3 spawnPos = transform.position + lightColumnOffset;
            // The column is not parented to this object, so it stays at its spawn point. The
            // coroutine belongs to this component, so deactivating or destroying this object halts
            // the fade midway.
            GameObject lightInstance = Instantiate(lightColumnPrefab, spawnPos, Quaternion.identity);

            // Séquence d'animation via Coroutine
            StartCoroutine(AnimateLightColumnOpacity(lightInstance));
        }
    }

    private void PlayRevealAudio()
    {
        if (revealAudioClip == null) return;

        if (targetAudioSource != null)
        {
            // A given source plays with its own settings (spatial blend, mixer group); without
            // one, PlayClipAtPoint makes a temporary source at the object's position.
            targetAudioSource.PlayOneShot(revealAudioClip, revealAudioVolume);
        }
        else
        {
            // Jouer le son en 3D à la position de l'objet
            AudioSource.PlayClipAtPoint(revealAudioClip, transform.position, revealAudioVolume);
        }
    }

    /// <summary>
    /// Animation progressive: Fade In -> Pleine Opacité (stayDuration) -> Fade Out, puis destruction.
    /// </summary>
    private IEnumerator AnimateLightColumnOpacity(GameObject lightInstance)
    {
        if (lightInstance == null) yield break;

        // Récupérer tous les renderers de la colonne
        Renderer[] renderers = lightInstance.GetComponentsInChildren<Renderer>();
        List<Material> duplicatedMaterials = new List<Material>();

        // Instancier une copie runtime indépendante pour pouvoir animer l'opacité sans casser le matériau original
        foreach (Renderer r in renderers)
        {
            if (r != null)
            {
                // When lightRayMaterial is set, it replaces the material of every renderer in the
                // column. Otherwise each renderer's own shared material is used, and either way it
                // is copied so that changing opacity never alters the shared asset.
                Material sourceMat = lightRayMaterial != null ? lightRayMaterial : r.sharedMaterial;
                if (sourceMat != null)
                {
                    Material instancedMat = Instantiate(sourceMat);
                    r.material = instancedMat;
                    duplicatedMaterials.Add(instancedMat);
                }
            }
        }

        // Initialiser les paramètres d'opacité à 0 au départ
        SetOpacityOnMaterials(duplicatedMaterials, 0f, 0f);

        // 1. FONDU D'APPARITION PROGRESSIF (Fade In)
        float timer = 0f;
        // The 0.05 s floor keeps the division below from using zero or a negative value; for
        // example, a fadeInDuration of 0 becomes a 0.05 s ramp.
        float fadeInDur = Mathf.Max(0.05f, fadeInDuration);
        while (timer < fadeInDur)
        {
            // If something else destroys the column during the fade, the coroutine simply ends
            // here.
            if (lightInstance == null) yield break;

            timer += Time.deltaTime;
            // Example: with fadeInDur 0.6 and timer 0.3, t is 0.5, giving a core opacity of 0.125
            // and an edge of 0.10 with the defaults.
            float t = Mathf.Clamp01(timer / fadeInDur);
            float currentCore = Mathf.Lerp(0f, targetCoreOpacity, t);
            float currentEdge = Mathf.Lerp(0f, targetEdgeOpacity, t);

            SetOpacityOnMaterials(duplicatedMaterials, currentCore, currentEdge);
            yield return null;
        }

        // Maintien à fond
        SetOpacityOnMaterials(duplicatedMaterials, targetCoreOpacity, targetEdgeOpacity);

        // Maintien de l'opacité pleine durant stayDuration (secondes) modulable dans l'éditeur
        if (stayDuration > 0f)
        {
            // WaitForSeconds runs on scaled time, like the Time.deltaTime used by both fades, so
            // the whole column animation stretches or freezes with Time.timeScale.
            yield return new WaitForSeconds(stayDuration);
        }

        // 2. FONDU DE SORTIE PROGRESSIF (Fade Out)
        timer = 0f;
        float fadeOutDur = Mathf.Max(0.05f, fadeOutDuration);
        while (timer < fadeOutDur)
        {
            if (lightInstance == null) yield break;

            timer += Time.deltaTime;
            float t = Mathf.Clamp01(timer / fadeOutDur);
            // The ramp runs in reverse: with the default 0.8 s, at timer 0.2 t is 0.25 and the
            // core is back at 0.1875.
            float currentCore = Mathf.Lerp(targetCoreOpacity, 0f, t);
            float currentEdge = Mathf.Lerp(targetEdgeOpacity, 0f, t);

            SetOpacityOnMaterials(duplicatedMaterials, currentCore, currentEdge);
            yield return null;
        }

        // Invisible complet avant destruction
        SetOpacityOnMaterials(duplicatedMaterials, 0f, 0f);

        // Clean-up des matériaux instanciés pour éviter les leaks
        foreach (Material mat in duplicatedMaterials)
        {
            // Only the copies made above are destroyed here; lightRayMaterial and the renderers'
            // original shared materials are left alone.
            if (mat != null)
            {
                Destroy(mat);
            }
        }

        // Supprimer DÉFINITIVEMENT l'objet de la scène
        if (lightInstance != null)
        {
            Destroy(lightInstance);
        }
    }

    private void SetOpacityOnMaterials(List<Material> materials, float coreOpacity, float edgeOpacity)
    {
        for (int i = 0; i < materials.Count; i++)
        {
            Material mat = materials[i];
            if (mat != null)
            {
                // Materials whose shader lacks these properties are skipped silently, so a column
                // with another shader still appears and is destroyed on schedule without fading.
                if (mat.HasProperty("_CoreOpacity"))
                {
                    mat.SetFloat("_CoreOpacity", coreOpacity);
                }
                if (mat.HasProperty("_EdgeOpacity"))
                {
                    mat.SetFloat("_EdgeOpacity", edgeOpacity);
                }
            }
        }
    }

    /// <summary>
    /// Walks the hierarchy depth-first through Transform children, giving every descendant the same
    /// layer.
    /// </summary>
    private void SetLayerRecursively(GameObject obj, int layer)
    {
        if (obj == null) return;

        obj.layer = layer;

        foreach (Transform child in obj.transform)
        {
            if (child != null)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }
    }

    private void OnDrawGizmos()
    {
        if (!showGizmos) return;

        // The sphere turns from pendingColor to convertedColor once conversion has happened, in
        // both edit and play mode.
        Gizmos.color = _isConverted ? convertedColor : pendingColor;
        Gizmos.DrawWireSphere(transform.position, detectionRadius);
    }
}
