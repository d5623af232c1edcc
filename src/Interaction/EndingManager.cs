/*
 * Runs a one-shot ending for the scene. Once StartEndingSequence is called, a single coroutine
 * exits painting inspection, disables the PaintingInspectable components and the player's
 * controller and input components, then moves scene renderers onto a target layer outward from an
 * origin while the ending music starts and the rain and ground fade. After that it cuts the puppet
 * strings, fades in a black overlay built in code, types and erases each ending line, fades the
 * music out and loads the menu scene. Update holds the trauma values at zero while the ending flag
 * is set, and that flag is never cleared, so an instance runs the sequence once. Each phase waits
 * for the one before it through yield return, except the rain fade and the ground color fade,
 * which run alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using Environment;

namespace Interaction
{
    /// <summary>
    /// Only one EndingManager fits on a GameObject; copies on other GameObjects are removed by the
    /// singleton check in Awake.
    /// </summary>
    [DisallowMultipleComponent]
    public class EndingManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; a later instance destroys its own GameObject in Awake
        /// instead of replacing it.
        /// </summary>
        public static EndingManager Instance { get; private set; }

        /// <summary>
        /// Chooses how RunMemoryLayerPropagation walks the distance-sorted renderers: one object
        /// per fixed delay, or a radius that grows every frame.
        /// </summary>
        public enum PropagationMode
        {
            ObjectByObject, // Objet par objet successifs (suivant la distance)
            RadialWave      // Vague de propagation continue géométrique
        }

        [Header("1. Sortie d'Interaction & Verrouillage")]
        [Tooltip("Composant du tableau principal dont l'interaction sera désactivée (laissé vide pour détection auto)")]
        public PaintingInspectable mainPainting;

        [Tooltip("Controller d'inspection (laissé vide, utilise PaintingInspectionController.Instance)")]
        public PaintingInspectionController inspectionController;

        [Tooltip("Temps (secondes) avant de sortir de l'inspection du tableau principal après complétion (ex: 1.0s)")]
        public float exitInspectionDelay = 1.0f;

        [Header("2. Sol (Ground) & Fondu de Couleur Memory")]
        [Tooltip("GameObject du Sol (Ground) à passer en PREMIER au layer Memory lors de la propagation")]
        public GameObject groundObject;

        [Tooltip("Matériau appliqué au Sol (Ground) lors de sa transition vers le layer Memory (optionnel)")]
        public Material groundMemoryMaterial;

        [Tooltip("Activer le fondu de couleur progressif sur le matériau du sol pendant la propagation")]
        public bool enableGroundColorFade = true;

        [Tooltip("Couleur initiale du sol au début de la propagation (par défaut Noir)")]
        public Color groundStartColor = Color.black;

        [Tooltip("Couleur cible du sol à la fin du fondu (par défaut Vert vif / Mémoire)")]
        public Color groundTargetColor = new Color(0.15f, 0.75f, 0.25f, 1f);

        [Tooltip("Durée du fondu de couleur du sol en secondes pendant la propagation (ex: 4.0s)")]
        public float groundColorFadeDuration = 4.0f;

        [Tooltip("AudioSource de la pluie à faire s'éteindre en fondu de fermeture (Fade Out) (optionnel)")]
        public AudioSource rainAudioSource;

        [Header("3. Propagation du Layer Memory & Musique de Fin")]
        [Tooltip("Temps d'attente (secondes) après le verrouillage des contrôles et AVANT le lancement de la propagation radiale du layer Memory (ex: 2.0s)")]
        public float prePropagationWaitDuration = 2.0f;

        [Tooltip("Arrêter automatiquement le système de pluie au début de la propagation")]
        public bool stopRainOnPropagation = true;

        [Tooltip("Mode de propagation : ObjectByObject (lent et satisfaisant par objet) ou RadialWave (onde continue)")]
        public PropagationMode propagationMode = PropagationMode.ObjectByObject;

        [Tooltip("Point de départ de la propagation (laissé vide pour utiliser la position du joueur)")]
        public Transform propagationOrigin;

        /// <summary>
        /// Read only by ObjectByObject; at zero every object switches within the same frame.
        /// </summary>
        [Tooltip("Temps d'attente (en secondes) entre chaque objet en mode ObjectByObject pour une propagation lente (ex: 0.05s)")]
        public float delayPerObject = 0.05f;

        /// <summary>
        /// A value of zero or less turns the time cap off in both modes, so propagation then ends
        /// only when every listed object is switched or, in RadialWave, when the radius limit is
        /// reached.
        /// </summary>
        [Tooltip("Temps maximal (secondes) autorise pour la propagation. Apres ce delai, TOUT le reste de la scene passe instantanement au layer Memory (ex: 10.0s).")]
        public float maxPropagationDuration = 10.0f;

        [Tooltip("Nom du Layer cible appliqué à la map lors de la propagation (ex: 'Memory')")]
        public string targetLayerName = "Memory";

        /// <summary>
        /// Read only by RadialWave; the radius grows by this value times the frame time, so at 30
        /// m/s and 60 frames per second it gains 0.5 m per frame.
        /// </summary>
        [Tooltip("Vitesse d'expansion du rayon de propagation en m/s en mode RadialWave (ex: 30m/s)")]
        public float propagationSpeed = 30.0f;

        /// <summary>
        /// Read only by RadialWave; objects beyond it switch all at once when the wave stops. At 30
        /// m/s, reaching 500 m takes about 16.7 s, so with the default 10 s cap the time limit
        /// stops the wave first, near 300 m.
        /// </summary>
        [Tooltip("Rayon maximal de la vague de propagation (ex: 500m)")]
        public float maxPropagationRadius = 500.0f;

        [Tooltip("Musique de fin unique : se lance au début de la propagation de couleur et s'éteint en fondu à la fin des textes")]
        public AudioClip endingMusicClip;
        [Tooltip("Volume de la musique de fin (0.0 à 1.0)")]
        [Range(0f, 1f)]
        public float endingMusicVolume = 1.0f;
        [Tooltip("Durée du fondu de sortie (Fade Out) de la musique de fin à la toute fin des textes (secondes)")]
        public float musicFadeOutDuration = 2.5f;

        [Tooltip("Temps d'attente (secondes) après la fin de la propagation du layer Memory")]
        public float postPropagationWaitDuration = 2.0f;

        [Header("4. Liberation du Joueur (Coupure des Ficelles)")]
        [Tooltip("Composant PuppetStringsEffect à couper (laissé vide pour détection automatique)")]
        public PuppetStringsEffect puppetStringsEffect;

        [Tooltip("Son optionnel déclenché lors de la coupe des ficelles de marionnette")]
        public AudioClip stringCutAudioClip;

        [Tooltip("Temps d'attente (secondes) après la coupure des ficelles")]
        public float postStringCutWaitDuration = 2.0f;

        [Tooltip("Son joué à l'apparition de chaque ligne de texte")]
        public AudioClip lineSpawnAudioClip;

        [Tooltip("Police optionnelle pour les textes de fin (laissé vide = police par défaut)")]
        public TMP_FontAsset endingCustomFont;

        [Header("5. Ecran Noir & Textes de Fin (Style Intro)")]
        [Tooltip("Durée du fondu vers l'écran noir absolu (secondes)")]
        public float fadeToBlackDuration = 2.0f;

        [Tooltip("Phrases de fin affichées successivement en machine à écrire sur l'écran noir")]
        [TextArea(2, 5)]
        public string[] endingLines = new string[]
        {
            "La couleur est revenue.",
            "Les ficelles du marionnettiste sont brisées.",
            "Tu es enfin libre."
        };

        [Tooltip("Délai de noir initial avant l'apparition de la première ligne")]
        public float initialBlackDelay = 1.5f;
        [Tooltip("Vitesse de frappe de chaque lettre (secondes par caractère)")]
        public float lineTypeSpeed = 0.05f;
        [Tooltip("Temps de maintien de la ligne complète à l'écran")]
        public float lineDisplayDuration = 3.0f;
        [Tooltip("Vitesse d'effacement de chaque lettre")]
        public float lineEraseSpeed = 0.03f;
        [Tooltip("Temps d'attente entre deux lignes de texte")]
        public float pauseBetweenLines = 1.5f;
        [Tooltip("Délai de noir final après la dernière ligne avant de retourner au menu (la musique s'éteint en fondu ici)")]
        public float finalBlackDelay = 3.0f;

        [Header("6. Retour à la Scène Menu Principal")]
        [Tooltip("Index de Build de la scène de menu principal dans Build Settings (ex: 0)")]
        public int menuSceneIndex = 0;
        /// <summary>
        /// The name is used only when this flag is on and the name is not empty; otherwise
        /// menuSceneIndex is loaded.
        /// </summary>
        [Tooltip("Si activé, utilise menuSceneName au lieu de menuSceneIndex")]
        public bool useSceneNameInsteadOfIndex = false;
        [Tooltip("Nom de la scène de menu principal si tu préfères utiliser le nom plutôt que l'index")]
        public string menuSceneName = "MainMenu";

        /// <summary>
        /// Set at the start of the sequence and never reset; it blocks a second start and makes
        /// Update hold trauma at zero.
        /// </summary>
        private bool _isEndingActive = false;
        /// <summary>
        /// Lives on its own GameObject, which is marked DontDestroyOnLoad and created in
        /// StartEndingMusic; FadeOutEndingMusic destroys it before the menu scene loads.
        /// </summary>
        private AudioSource _musicAudioSource;

        private void Awake()
        {
            // Keeps the first registered instance; a second copy removes its whole GameObject, not
            // only this component.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            // Writes the three trauma values every frame rather than once, so anything else that
            // changes them during the ending is overwritten on the next Update.
            if (_isEndingActive && TraumaManager.Instance != null)
            {
                TraumaManager.Instance.currentTrauma = 0f;
                TraumaManager.Instance.externalRateMultiplier = 0f;
                TraumaManager.Instance.isTraumaPermanentlyLockedAtZero = true;
            }
        }

        public void StartEndingSequence()
        {
            // Ignores further calls, because the flag stays true for the rest of the scene.
            if (_isEndingActive) return;
            StartCoroutine(RunEndingSequence());
        }

        private IEnumerator RunEndingSequence()
        {
            // Set before the first wait, so Update starts clamping trauma on the next frame and
            // repeated StartEndingSequence calls are ignored.
            _isEndingActive = true;

            // 0. Forcer le pic de trauma à 0 immédiatement
            if (TraumaManager.Instance != null)
            {
                // Sets the values once right away; the permanent lock is left to Update on the
                // next frame.
                TraumaManager.Instance.currentTrauma = 0f;
                TraumaManager.Instance.externalRateMultiplier = 0f;
            }

            // 1. Attendre le délai de sortie de l'inspection du tableau principal
            if (exitInspectionDelay > 0f)
            {
                yield return new WaitForSeconds(exitInspectionDelay);
            }

            // Tries the inspector reference first, then the controller's static Instance, then a
            // scene search; if all three are null the exit step is skipped.
            if (inspectionController == null)
            {
                inspectionController = PaintingInspectionController.Instance;
            }
            if (inspectionController == null)
            {
                inspectionController = FindAnyObjectByType<PaintingInspectionController>();
            }

            if (inspectionController != null)
            {
                inspectionController.ExitInspection();
            }

            if (mainPainting == null)
            {
                mainPainting = FindAnyObjectByType<PaintingInspectable>();
            }
            if (mainPainting != null)
            {
                mainPainting.enabled = false;
            }

            // Désactiver tous les autres tableaux interactifs
            PaintingInspectable[] allPaintings = FindObjectsByType<PaintingInspectable>();
            // Disables every PaintingInspectable the search returns, which covers the main
            // painting again even when the lookup above found nothing.
            for (int i = 0; i < allPaintings.Length; i++)
            {
                if (allPaintings[i] != null)
                {
                    allPaintings[i].enabled = false;
                }
            }

            // 2. Verrouiller les contrôles du joueur (FPS/ThirdPerson & Input)
            GameObject playerObj = GameObject.FindWithTag("Player");
            if (playerObj != null)
            {
                // Searches the Player-tagged object and its children and matches components by
                // type-name string, so the two controller types are not referenced here; all other
                // components stay enabled. playerObj is kept for the propagation origin and the
                // position of the string-cut sound.
                var comps = playerObj.GetComponentsInChildren<MonoBehaviour>();
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) continue;
                    string typeName = comps[i].GetType().Name;
                    if (typeName == "ThirdPersonController" || typeName == "PlayerInput")
                    {
                        comps[i].enabled = false;
                    }
                }
            }

            // 3. Attendre le délai avant la propagation
            if (prePropagationWaitDuration > 0f)
            {
                yield return new WaitForSeconds(prePropagationWaitDuration);
            }

            // 3.1 Arrêter automatiquement le système de pluie
            if (stopRainOnPropagation)
            {
                // The rain stops before the music starts, and both happen after the
                // pre-propagation wait.
                StopRainSystem();
            }

            // 3.2 Démarrer la musique de fin unique une seule fois au début de la propagation
            StartEndingMusic();

            // 4. Lancer la propagation du layer Memory + Fondu de couleur du sol
            yield return StartCoroutine(RunMemoryLayerPropagation(playerObj));

            // 5. Attendre avant de couper les ficelles
            if (postPropagationWaitDuration > 0f)
            {
                yield return new WaitForSeconds(postPropagationWaitDuration);
            }

            // 6. Couper les ficelles du joueur
            if (puppetStringsEffect == null)
            {
                // Uses the same lookup order as the inspection controller: inspector field, static
                // Instance, then a scene search; if none is found the cut sound below still plays.
                puppetStringsEffect = PuppetStringsEffect.Instance;
            }
            if (puppetStringsEffect == null)
            {
                puppetStringsEffect = FindAnyObjectByType<PuppetStringsEffect>();
            }

            if (puppetStringsEffect != null)
            {
                puppetStringsEffect.CutAllStrings();
            }

            if (stringCutAudioClip != null)
            {
                // Plays at the player's position, or at this manager's position when no
                // Player-tagged object was found.
                AudioSource.PlayClipAtPoint(stringCutAudioClip, playerObj != null ? playerObj.transform.position : transform.position);
            }

            if (postStringCutWaitDuration > 0f)
            {
                yield return new WaitForSeconds(postStringCutWaitDuration);
            }

            // 7. Afficher les textes sur l'écran noir façon intro
            yield return StartCoroutine(RunEndingUISequence());

            // 8. Quand les textes sont terminés, la musique s'éteint en fondu
            yield return StartCoroutine(FadeOutEndingMusic(musicFadeOutDuration));

            // 9. Attendre le délai de noir final
            if (finalBlackDelay > 0f)
            {
                yield return new WaitForSeconds(finalBlackDelay);
            }

            // 10. Retourner au menu principal
            if (useSceneNameInsteadOfIndex && !string.IsNullOrEmpty(menuSceneName))
            {
                SceneManager.LoadScene(menuSceneName);
            }
            else
            {
                // Loading the menu replaces this scene, which removes the overlay canvas built in
                // RunEndingUISequence; if a music object existed, FadeOutEndingMusic has already
                // destroyed it.
                SceneManager.LoadScene(menuSceneIndex);
            }
        }

        /// <summary>
        /// Fades an AudioSource assigned to rainAudioSource, then stops the rain through a
        /// RainController if one is found. Only when there is none does it fall back to a
        /// GameObject named RainSystem, stopping its particle emission and fading its AudioSource.
        /// Every fade here lasts a fixed 2 seconds.
        /// </summary>
        private void StopRainSystem()
        {
            // 0. Arrêter proprement l'AudioSource de la pluie en fondu (2 secondes) si assignée manuellement
            if (rainAudioSource != null && rainAudioSource.isPlaying)
            {
                StartCoroutine(FadeOutAudioSource(rainAudioSource, 2.0f));
            }

            // 1. Essayer de trouver le RainController
            RainController rainController = FindAnyObjectByType<RainController>();
            if (rainController != null)
            {
                rainController.StopRainSmooth(2.0f);
                // Returning here skips the RainSystem fallback, so only one of the two stop paths
                // runs, while the rainAudioSource fade above runs in both cases.
                return;
            }

            // 2. Fallback : Chercher "RainSystem" via Find
            GameObject rainObj = GameObject.Find("RainSystem");
            if (rainObj != null)
            {
                var ps = rainObj.GetComponentsInChildren<ParticleSystem>();
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i] != null)
                    {
                        // StopEmitting, with children included, lets particles already alive
                        // finish their lifetime instead of vanishing at once.
                        ps[i].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
                AudioSource audio = rainObj.GetComponent<AudioSource>();
                if (audio != null && audio.isPlaying)
                {
                    StartCoroutine(FadeOutAudioSource(audio, 2.0f));
                }
            }
        }

        /// <summary>
        /// Lerps the volume from its current value to zero over at least 0.1 s, then stops the
        /// source; the null checks cover a source destroyed during the fade. Example: starting at
        /// 0.8 with 2 s, the volume is 0.4 after 1 s.
        /// </summary>
        private IEnumerator FadeOutAudioSource(AudioSource src, float duration)
        {
            if (src == null || !src.isPlaying) yield break;
            float startVol = src.volume;
            float dur = Mathf.Max(0.1f, duration);
            float timer = 0f;
            while (timer < dur)
            {
                timer += Time.deltaTime;
                // Lerp clamps its factor to 1, so on the last frame, where timer overshoots dur,
                // the volume lands exactly on 0.
                if (src != null) src.volume = Mathf.Lerp(startVol, 0f, timer / dur);
                yield return null;
            }
            if (src != null) src.Stop();
        }

        /// <summary>
        /// Does nothing without a clip, and FadeOutEndingMusic then finds no source and returns at
        /// once. Playback is non-looping and 2D, so the clip can end before the texts do.
        /// </summary>
        private void StartEndingMusic()
        {
            if (endingMusicClip == null) return;
            
            if (_musicAudioSource == null)
            {
                GameObject musicObj = new GameObject("EndingMusic_AudioSource");
                _musicAudioSource = musicObj.AddComponent<AudioSource>();
                DontDestroyOnLoad(musicObj);
            }

            _musicAudioSource.clip = endingMusicClip;
            _musicAudioSource.loop = false;
            _musicAudioSource.volume = endingMusicVolume;
            _musicAudioSource.spatialBlend = 0f;
            _musicAudioSource.Play();
        }

        /// <summary>
        /// Fades from the current volume to zero over at least 0.1 s, then stops and destroys the
        /// music object so it does not carry into the menu scene despite DontDestroyOnLoad. With
        /// 2.5 s and a volume of 1.0, the volume is 0.6 after 1 s.
        /// </summary>
        private IEnumerator FadeOutEndingMusic(float duration)
        {
            if (_musicAudioSource == null) yield break;
            // A clip that ended on its own needs no fade, but its GameObject is still destroyed.
            if (!_musicAudioSource.isPlaying)
            {
                Destroy(_musicAudioSource.gameObject);
                _musicAudioSource = null;
                yield break;
            }

            float startVol = _musicAudioSource.volume;
            float dur = Mathf.Max(0.1f, duration);
            float timer = 0f;

            while (timer < dur)
            {
                timer += Time.deltaTime;
                if (_musicAudioSource != null)
                {
                    _musicAudioSource.volume = Mathf.Lerp(startVol, 0f, timer / dur);
                }
                yield return null;
            }

            if (_musicAudioSource != null)
            {
                _musicAudioSource.Stop();
                Destroy(_musicAudioSource.gameObject);
                _musicAudioSource = null;
            }
        }

        /// <summary>
        /// Pairs a renderer's GameObject with its distance from the origin, computed once so the
        /// sort and the wave comparisons reuse it.
        /// </summary>
        private struct TargetObjectState
        {
            public GameObject gameObject;
            public float distance;
        }

        /// <summary>
        /// Only the layer of each GameObject is changed; children are reached because every active
        /// enabled renderer is listed on its own, and the ground's renderers with the ground.
        /// </summary>
        private IEnumerator RunMemoryLayerPropagation(GameObject playerObj)
        {
            // NameToLayer returns -1 for an unknown name; the fallback is layer 0, Default, so
            // objects still get a valid layer.
            int memoryLayer = LayerMask.NameToLayer(targetLayerName);
            if (memoryLayer < 0)
            {
                Debug.LogWarning($"[EndingManager] Layer '{targetLayerName}' introuvable dans le projet. Repli sur 'Default'.", this);
                memoryLayer = 0;
            }

            // Passer le Ground en premier instantanément au moment du propagation
            if (groundObject != null)
            {
                // The ground switches first and all at once, before any distance-based step
                // begins.
                groundObject.layer = memoryLayer;
                // The ground's children are left out of the sorted list below, so their renderers
                // switch layer here with it.
                Renderer[] groundRenderers = groundObject.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < groundRenderers.Length; i++)
                {
                    if (groundRenderers[i] != null)
                    {
                        groundRenderers[i].gameObject.layer = memoryLayer;
                    }
                }

                if (groundMemoryMaterial != null)
                {
                    // One runtime copy of the material is shared by every ground renderer, so the
                    // fade coroutine updates a single material and all ground renderers show it;
                    // the material asset is not edited.
                    Material runtimeMat = new Material(groundMemoryMaterial);
                    for (int i = 0; i < groundRenderers.Length; i++)
                    {
                        if (groundRenderers[i] != null)
                        {
                            groundRenderers[i].material = runtimeMat;
                        }
                    }

                    if (enableGroundColorFade)
                    {
                        // Started without yield, so the ground fade runs beside the propagation
                        // and may finish before or after it; it only happens when
                        // groundMemoryMaterial is set.
                        StartCoroutine(FadeGroundColorRoutine(runtimeMat, groundStartColor, groundTargetColor, groundColorFadeDuration));
                    }
                }
            }

            // Origin order: the explicit transform, then the player's position, then the world
            // origin.
            Vector3 originPos = propagationOrigin != null ? propagationOrigin.position : (playerObj != null ? playerObj.transform.position : Vector3.zero);

            // Récupérer tous les objets actifs de la scène
            Renderer[] allRenderers = FindObjectsByType<Renderer>(FindObjectsInactive.Exclude);
            List<TargetObjectState> objectStates = new List<TargetObjectState>();

            for (int i = 0; i < allRenderers.Length; i++)
            {
                Renderer r = allRenderers[i];
                // Renderers that are disabled or sit on inactive objects are skipped and keep
                // their layer; GameObjects with no renderer, such as empty parents, are not
                // touched here.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;

                // Exclure le Ground et ses enfants du tri des distances
                if (groundObject != null && r.transform.IsChildOf(groundObject.transform)) continue;

                // Measured to the world-space bounds center, not the pivot. For example, a wall
                // whose center lies 12 m away switches after a crate 5 m away, even if the wall's
                // pivot is closer.
                float dist = Vector3.Distance(originPos, r.bounds.center);
                objectStates.Add(new TargetObjectState { gameObject = r.gameObject, distance = dist });
            }

            // Trier par distance depuis l'origine (le plus proche en premier)
            objectStates.Sort((a, b) => a.distance.CompareTo(b.distance));

            // Time.time is scaled game time; the cap counts from this point, after the ground has
            // switched.
            float startTime = Time.time;

            if (propagationMode == PropagationMode.ObjectByObject)
            {
                // Each object gets one step followed by delayPerObject, and the cap check runs
                // before each object. With 0.05 s and 10 s, at most about 200 objects switch one
                // at a time, fewer when frames outlast the delay, and the rest switch together
                // once the cap is hit.
                for (int i = 0; i < objectStates.Count; i++)
                {
                    // Vérifier le timeout global
                    if (maxPropagationDuration > 0f && (Time.time - startTime) >= maxPropagationDuration)
                    {
                        // Dump instantané du reste de la scène restante
                        for (int j = i; j < objectStates.Count; j++)
                        {
                            if (objectStates[j].gameObject != null)
                            {
                                objectStates[j].gameObject.layer = memoryLayer;
                            }
                        }
                        // Ends the method, since every remaining object was just switched.
                        break;
                    }

                    if (objectStates[i].gameObject != null)
                    {
                        objectStates[i].gameObject.layer = memoryLayer;
                    }

                    if (delayPerObject > 0f)
                    {
                        yield return new WaitForSeconds(delayPerObject);
                    }
                }
            }
            else // RadialWave
            {
                float currentRadius = 0f;
                int index = 0;

                // Two limits can stop the wave early: the radius reaching maxPropagationRadius, or
                // the time cap. In both cases the loop after this one switches whatever is left.
                while (index < objectStates.Count && currentRadius < maxPropagationRadius)
                {
                    // Vérifier le timeout global
                    if (maxPropagationDuration > 0f && (Time.time - startTime) >= maxPropagationDuration)
                    {
                        break;
                    }

                    // Growth is based on the frame time, so the wave covers the same distance per
                    // second at any frame rate.
                    currentRadius += propagationSpeed * Time.deltaTime;

                    // The list is sorted, so this loop can stop at the first object beyond the
                    // radius; all objects inside one frame's growth band switch in that same
                    // frame.
                    while (index < objectStates.Count && objectStates[index].distance <= currentRadius)
                    {
                        GameObject target = objectStates[index].gameObject;
                        if (target != null)
                        {
                            target.layer = memoryLayer;
                        }
                        index++;
                    }

                    // Waits one frame between radius steps.
                    yield return null;
                }

                // Dump instantané de toute la scène restante
                for (int i = index; i < objectStates.Count; i++)
                {
                    if (objectStates[i].gameObject != null)
                    {
                        objectStates[i].gameObject.layer = memoryLayer;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the start color at once, lerps to the target over at least 0.1 s, then writes the
        /// target again so the final color is exact. With the defaults, after 2 of 4 seconds the
        /// color is (0.075, 0.375, 0.125, 1).
        /// </summary>
        private IEnumerator FadeGroundColorRoutine(Material mat, Color startCol, Color targetCol, float duration)
        {
            if (mat == null) yield break;

            float timer = 0f;
            float dur = Mathf.Max(0.1f, duration);

            SetMaterialColor(mat, startCol);

            while (timer < dur)
            {
                timer += Time.deltaTime;
                Color currentCol = Color.Lerp(startCol, targetCol, timer / dur);
                SetMaterialColor(mat, currentCol);
                yield return null;
            }

            SetMaterialColor(mat, targetCol);
        }

        /// <summary>
        /// Writes only the first color property the shader defines, checked in the order
        /// _BaseColor, _Color, _TintColor, _MainColor, so both URP/HDRP Lit shaders (_BaseColor)
        /// and the built-in Standard shader (_Color) fade.
        /// </summary>
        private void SetMaterialColor(Material mat, Color col)
        {
            if (mat == null) return;
            
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", col);
            }
            else if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", col);
            }
            else if (mat.HasProperty("_TintColor"))
            {
                mat.SetColor("_TintColor", col);
            }
            else if (mat.HasProperty("_MainColor"))
            {
                mat.SetColor("_MainColor", col);
            }
            else
            {
                // Reached only when the shader has none of the four property names.
                mat.color = col;
            }
        }

        /// <summary>
        /// Builds an overlay canvas in code: a full-screen black image with a TextMeshPro text on
        /// top, faded in together through one CanvasGroup. After the fade and the initial delay,
        /// each non-empty line is typed one character at a time, held, erased the same way and
        /// followed by a pause. The canvas is not destroyed here; it stays black on screen through
        /// the music fade and the final delay until the scene load.
        /// </summary>
        private IEnumerator RunEndingUISequence()
        {
            GameObject canvasObj = new GameObject("Ending_CanvasOverlay");
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above screen-space overlay canvases that
            // use lower orders.
            canvas.sortingOrder = 30000;

            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales the UI with screen size against 1920x1080, so the font size of 42 keeps its
            // proportion at other resolutions.
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            CanvasGroup canvasGroup = canvasObj.AddComponent<CanvasGroup>();
            // Starts transparent so the black screen fades in over the scene instead of cutting to
            // it.
            canvasGroup.alpha = 0f;

            // Fond Noir
            GameObject bgObj = new GameObject("BlackBackground");
            bgObj.transform.SetParent(canvasObj.transform, false);
            Image bgImage = bgObj.AddComponent<Image>();
            bgImage.color = Color.black;
            RectTransform bgRect = bgImage.rectTransform;
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // Anchors spanning the full canvas with a zero size delta stretch the image over the
            // whole screen.
            bgRect.sizeDelta = Vector2.zero;

            // Textes
            GameObject textObj = new GameObject("EndingText");
            textObj.transform.SetParent(canvasObj.transform, false);
            TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();

            if (endingCustomFont != null)
            {
                tmp.font = endingCustomFont;
            }
            else
            {
                // Without a custom font, the font comes from
                // InteractionUIManager.ResolveDehutiAltBookFont.
                tmp.font = InteractionUIManager.ResolveDehutiAltBookFont();
            }

            tmp.fontSize = 42;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Color.white;
            RectTransform textRect = tmp.rectTransform;
            textRect.anchorMin = new Vector2(0.1f, 0.2f);
            textRect.anchorMax = new Vector2(0.9f, 0.8f);
            // The text area covers the middle 80% of the width and 60% of the height.
            textRect.sizeDelta = Vector2.zero;

            float fadeTimer = 0f;
            float fadeDur = Mathf.Max(0.1f, fadeToBlackDuration);
            while (fadeTimer < fadeDur)
            {
                fadeTimer += Time.deltaTime;
                // Clamp01 keeps the alpha at 1 when the timer overshoots on the last frame.
                canvasGroup.alpha = Mathf.Clamp01(fadeTimer / fadeDur);
                yield return null;
            }

            canvasGroup.alpha = 1f;

            if (initialBlackDelay > 0f)
            {
                yield return new WaitForSeconds(initialBlackDelay);
            }

            // Added after the fade; PlayOneShot lets each line's sound overlap any sound still
            // playing.
            AudioSource textAudioSource = canvasObj.AddComponent<AudioSource>();

            for (int l = 0; l < endingLines.Length; l++)
            {
                string line = endingLines[l];
                // Null or empty entries are skipped entirely: no sound, no typing and no pause.
                if (string.IsNullOrEmpty(line)) continue;

                if (lineSpawnAudioClip != null)
                {
                    textAudioSource.PlayOneShot(lineSpawnAudioClip);
                }

                // Type out
                tmp.text = "";
                // Runs up to and including the full length, so a 20-character line takes 21 steps,
                // about 21 × 0.05 = 1.05 s at the default speed.
                for (int i = 0; i <= line.Length; i++)
                {
                    tmp.text = line.Substring(0, i);
                    yield return new WaitForSeconds(lineTypeSpeed);
                }

                yield return new WaitForSeconds(lineDisplayDuration);

                // Erase
                for (int i = line.Length; i >= 0; i--)
                {
                    // Counts back down to an empty string, again length plus one steps; at the
                    // default 0.03 s a 20-character line erases in about 0.63 s.
                    tmp.text = line.Substring(0, i);
                    yield return new WaitForSeconds(lineEraseSpeed);
                }
                tmp.text = "";

                if (pauseBetweenLines > 0f)
                {
                    // The pause also follows the last line, before control returns to the music
                    // fade.
                    yield return new WaitForSeconds(pauseBetweenLines);
                }
            }
        }
    }
}
