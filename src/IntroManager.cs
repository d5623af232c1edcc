using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Unity.Cinemachine;

/// <summary>
/// IntroManager intercepte le démarrage du jeu pour afficher :
/// - Un écran noir responsive avec fondu de transition.
/// - Des phrases typewriter élégantes à fort impact visuel :
///     => Écriture & Effacement lettre par lettre
/// - Un son joué à l'apparition de chaque phrase et un fondu d'entrée de l'audio du jeu.
///
/// Le joueur est verrouillé (mouvements, inputs) pendant toute la durée de l'intro.
/// </summary>
[DefaultExecutionOrder(-500)]
public class IntroManager : MonoBehaviour
{
    [Header("Textes de l'Intro")]
    [TextArea(2, 5)]
    [Tooltip("Liste des phrases ou répliques affichées séquentiellement pendant l'intro")]
    public string[] introLines = new string[]
    {
        "Tu es enfermé dans ton propre esprit...",
        "Chaque regard te consume...",
        "Échappe-toi avant qu'il ne soit trop tard."
    };

    [Header("Son d'Apparition des Textes")]
    [Tooltip("Clip audio joué à CHAQUE apparition d'une nouvelle phrase de texte")]
    public AudioClip lineSpawnAudioClip;
    [Tooltip("Volume de lecture du son d'apparition du texte")]
    [Range(0f, 1f)]
    public float lineSpawnVolume = 0.8f;
    [Tooltip("AudioSource optionnel pour lire les sons d'intro (créé automatiquement si vide)")]
    public AudioSource introAudioSource;

    [Header("Temps d'Attente Noir (Début & Fin)")]
    [Tooltip("Temps de noir absolu AVANT le premier texte (secondes, par défaut 2s)")]
    public float initialBlackDelay = 2.0f;
    [Tooltip("Temps de noir absolu APRÈS le dernier texte, avant le fondu de sortie vers le jeu (secondes, par défaut 2s)")]
    public float finalBlackDelay = 2.0f;

    [Header("Fondu Audio (Audio Fade In dès le Noir)")]
    [Tooltip("Activer le fondu d'apparition du son du jeu DÈS L'ÉCRAN NOIR / l'intro")]
    public bool enableAudioFadeIn = true;
    [Tooltip("Durée du fondu d'apparition audio du jeu (secondes, ex: 4.0s)")]
    public float audioFadeInDuration = 4.0f;
    [Tooltip("AudioMixer cible optionnel (ex: Main mixer). Si renseigné, modifie le paramètre exposé ci-dessous.")]
    public AudioMixer targetAudioMixer;
    [Tooltip("Nom du paramètre de volume exposé dans l'AudioMixer (ex: MasterVolume ou Master)")]
    public string mixerVolumeParam = "MasterVolume";
    [Tooltip("Volume cible maximal du Mixer en dB (0 dB = volume normal du jeu)")]
    public float targetMasterVolumeDB = 0f;

    [Header("Style & Police du Texte")]
    [Tooltip("Police personnalisée TMP (laisser vide pour la police par défaut)")]
    public TMP_FontAsset customFont;
    [Tooltip("Taille de la police (ex: 36 à 48)")]
    public float fontSize = 42f;
    [Tooltip("Couleur du texte de l'intro")]
    public Color textColor = new Color(0.95f, 0.95f, 0.95f, 1f);

    [Header("Temps & Vitesse Écriture")]
    [Tooltip("Temps entre chaque lettre écrite (secondes, ex: 0.045s)")]
    public float typewriterCharDelay = 0.045f;
    [Tooltip("Temps de maintien du texte une fois entièrement écrit (secondes)")]
    public float lineHoldDuration = 1.8f;
    [Tooltip("Vitesse d'effacement lettre par lettre (secondes par lettre)")]
    public float eraseCharDelay = 0.025f;
    [Tooltip("Durée du fondu de sortie de l'écran noir vers le jeu (secondes)")]
    public float blackFadeOutDuration = 2.0f;

    [Header("Événements")]
    [Tooltip("Déclenché lorsque l'intro se termine et que le jeu commence")]
    public UnityEvent onIntroFinished;

    [Header("Options & Raccourcis")]
    [Tooltip("Autoriser le joueur à passer l'intro en appuyant sur Espace / Entrée / Clic")]
    public bool allowSkip = true;

    [Header("UI & Références (Optionnel)")]
    [Tooltip("Canvas personnalisé. Laissé vide, un Canvas responsive est créé automatiquement en Awake.")]
    public Canvas targetCanvas;
    [Tooltip("Image noire plein écran. Laissée vide, créée automatiquement.")]
    public Image blackScreenImage;
    [Tooltip("Composant TMP_Text. Laissé vide, créé automatiquement.")]
    public TMP_Text introTextMesh;

    // État interne
    public static IntroManager Instance { get; private set; }
    public bool IsIntroPlaying => _isIntroPlaying;
    private bool _isIntroPlaying = true;
    private CanvasGroup _canvasGroup;
    private bool _skipRequested;

    // Pour bloquer le contrôleur du joueur
    private Behaviour _playerControllerScript;
    private Behaviour _playerInputScript;

    /// <summary>
    /// Runs at execution order -500, so the mute and the player lock happen before other scripts'
    /// Awake and Start and before the first rendered frame. A second instance destroys itself and
    /// keeps the first.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Bâtit l'UI responsive (Canvas, image noire, texte)
        SetupResponsiveUI();

        // Configure la source audio
        SetupIntroAudioSource();

        // Mute l'audio du jeu au départ
        MuteAudioForIntro();

        // Verrouille le joueur (mouvements, inputs)
        LockPlayerAndFreezeTrauma();
    }

    private void Start()
    {
        StartCoroutine(PlayIntroSequence());
    }

    private void SetupResponsiveUI()
    {
        // 1. Créer ou récupérer le Canvas
        if (targetCanvas == null)
        {
            GameObject canvasGo = new GameObject("Intro_Canvas");
            targetCanvas = canvasGo.AddComponent<Canvas>();
            targetCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest sorting order a Canvas accepts, so the overlay draws above
            // every other screen-space canvas.
            targetCanvas.sortingOrder = 32767;

            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally, so text scales between the 1920x1080 reference
            // on both ultrawide and tall screens.
            scaler.matchWidthOrHeight = 0.5f;

            canvasGo.AddComponent<GraphicRaycaster>();
        }

        // The fade-out drives this group's alpha, which also fades the image and text. This
        // applies to a provided canvas as well as to a created one.
        _canvasGroup = targetCanvas.GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
        {
            _canvasGroup = targetCanvas.gameObject.AddComponent<CanvasGroup>();
        }
        _canvasGroup.alpha = 1f;

        // 2. Créer ou récupérer le bloc noir plein écran
        if (blackScreenImage == null)
        {
            GameObject blackGo = new GameObject("BlackOverlay_Image");
            blackGo.transform.SetParent(targetCanvas.transform, false);

            blackScreenImage = blackGo.AddComponent<Image>();
            blackScreenImage.color = Color.black;

            RectTransform rect = blackScreenImage.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Anchors 0..1 with a zero sizeDelta stretch the image over the whole canvas, whatever
            // the resolution.
            rect.sizeDelta = Vector2.zero;
        }
        else
        {
            blackScreenImage.color = Color.black;
            blackScreenImage.gameObject.SetActive(true);
        }

        // 3. Créer ou récupérer le composant Texte TMP responsive
        if (introTextMesh == null)
        {
            GameObject textGo = new GameObject("IntroText_TMP");
            textGo.transform.SetParent(targetCanvas.transform, false);

            introTextMesh = textGo.AddComponent<TextMeshProUGUI>();
            introTextMesh.alignment = TextAlignmentOptions.Center;
            introTextMesh.textWrappingMode = TextWrappingModes.Normal; // Retour à la ligne automatique

            // Positionnement central responsive (marges généreuses)
            RectTransform rect = introTextMesh.rectTransform;
            rect.anchorMin = new Vector2(0.1f, 0.2f);
            rect.anchorMax = new Vector2(0.9f, 0.8f);
            // The text box covers 80% of the width and 60% of the height. With a 1920x1080
            // reference that is 1536x648 units, centred.
            rect.sizeDelta = Vector2.zero;
        }

        // Appliquer la police et style personnalisés
        if (customFont != null)
        {
            introTextMesh.font = customFont;
        }
        introTextMesh.fontSize = fontSize;
        introTextMesh.color = textColor;
        introTextMesh.text = "";
        // Starts at zero so that nothing flashes on the first frame before the typewriter loop
        // sets a count.
        introTextMesh.maxVisibleCharacters = 0;
    }

    private void SetupIntroAudioSource()
    {
        if (introAudioSource == null)
        {
            introAudioSource = gameObject.GetComponent<AudioSource>();
            if (introAudioSource == null)
            {
                introAudioSource = gameObject.AddComponent<AudioSource>();
            }
        }

        introAudioSource.playOnAwake = false;
        introAudioSource.spatialBlend = 0f; // 2D direct
        // The intro sound must stay audible while AudioListener.volume is 0. The fallback mute
        // relies on that listener volume.
        introAudioSource.ignoreListenerVolume = true; // Contourne l'atténuation du jeu (AudioListener = 0) lors du noir
    }

    private void MuteAudioForIntro()
    {
        // When the audio fade is off, the game audio is never muted, and the final volume is still
        // forced at the end of the sequence.
        if (!enableAudioFadeIn) return;

        if (targetAudioMixer != null && !string.IsNullOrEmpty(mixerVolumeParam))
        {
            try
            {
                // -80 dB is the floor used as silence. AudioFadeInRoutine lerps up from this same
                // value, so both must stay in step.
                targetAudioMixer.SetFloat(mixerVolumeParam, -80f); // Mute total
            }
            catch { }
        }
        else
        {
            AudioListener.volume = 0f; // Mute global via AudioListener
        }
    }

    private void PlayTextSpawnSound()
    {
        if (lineSpawnAudioClip == null) return;

        if (introAudioSource != null)
        {
            introAudioSource.PlayOneShot(lineSpawnAudioClip, lineSpawnVolume);
        }
    }

    private void LockPlayerAndFreezeTrauma()
    {
        // 1. Verrouille le trauma sur 0 pendant tout l'écran noir (relâché à la fin de l'intro)
        if (TraumaManager.Instance != null)
        {
            TraumaManager.Instance.externalRateMultiplier = 0f;
        }

        // 2. Verrouille le joueur (ThirdPersonController & PlayerInput sur le tag "Player")
        GameObject playerGo = GameObject.FindWithTag("Player");
        if (playerGo != null)
        {
            // Components are looked up by type name, so this file compiles without referencing the
            // controller or input assemblies. A rename of either type silently disables the lock.
            MonoBehaviour controller = playerGo.GetComponent("ThirdPersonController") as MonoBehaviour;
            if (controller != null)
            {
                controller.enabled = false;
                _playerControllerScript = controller;
            }

            MonoBehaviour input = playerGo.GetComponent("PlayerInput") as MonoBehaviour;
            if (input != null)
            {
                input.enabled = false;
                _playerInputScript = input;
            }
        }
    }

    /// <summary>
    /// Also called when the intro was skipped. The trauma multiplier returns to 1 and
    /// IsIntroPlaying only becomes false here, after the canvas has been hidden.
    /// </summary>
    private void UnlockPlayerAndStartTrauma()
    {
        // Libère le multiplicateur de trauma pour que le décompte puisse démarrer
        if (TraumaManager.Instance != null)
        {
            TraumaManager.Instance.externalRateMultiplier = 1f;
        }

        if (_playerControllerScript != null) _playerControllerScript.enabled = true;
        if (_playerInputScript != null) _playerInputScript.enabled = true;

        // En cas de sécurité, on le cherche à nouveau s'il a été perdu
        if (_playerControllerScript == null)
        {
            GameObject playerGo = GameObject.FindWithTag("Player");
            if (playerGo != null)
            {
                MonoBehaviour controller = playerGo.GetComponent("ThirdPersonController") as MonoBehaviour;
                if (controller != null) controller.enabled = true;
                
                MonoBehaviour input = playerGo.GetComponent("PlayerInput") as MonoBehaviour;
                if (input != null) input.enabled = true;
            }
        }

        _isIntroPlaying = false;
    }

    private void Update()
    {
        // Interception des touches Espace / Entrée / E / Clic pour passer l'intro
        if (_isIntroPlaying && allowSkip)
        {
            bool skipPressed = false;

            // Système d'Entrée nouveau (Input System package)
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // Only keys are read here; the mouse click is checked only through the legacy
                // Input class below.
                if (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.eKey.wasPressedThisFrame)
                {
                    skipPressed = true;
                }
            }

            // Sécurité: vérification de l'ancien Input class si présent
            if (!skipPressed)
            {
                // The legacy Input class throws when the project uses only the Input System, so
                // the exception is swallowed and only the keys above count.
                try
                {
                    if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.E) || Input.GetMouseButtonDown(0))
                    {
                        skipPressed = true;
                    }
                }
                catch { }
            }

            if (skipPressed)
            {
                _skipRequested = true;
            }
        }

        // Ancre & verrouille le multiplicateur TraumaManager à 0 à chaque frame pendant l'intro (écran noir)
        if (_isIntroPlaying && TraumaManager.Instance != null)
        {
            // Rewritten every frame because another script may reset the multiplier during the
            // intro. This only stops once _isIntroPlaying is false.
            TraumaManager.Instance.externalRateMultiplier = 0f;
        }
    }

    /// <summary>
    /// Order is: audio fade in parallel, initial black, lines, final black, visual fade, final
    /// volume, canvas off, unlock, event. A skip jumps straight to the visual fade, which always
    /// plays in full.
    /// </summary>
    private IEnumerator PlayIntroSequence()
    {
        _isIntroPlaying = true;
        _skipRequested = false;

        // LANCEMENT DU FONDU AUDIO DÈS LE TOUT DÉBUT DE L'INTRO (EN PARALLÈLE DU NOIR & DU TEXTE)
        if (enableAudioFadeIn)
        {
            StartCoroutine(AudioFadeInRoutine());
        }

        // PHASE 0 : ÉCHAUFFEMENT NOIR ABSOLU (2s par défaut)
        float waitTimer = 0f;
        if (initialBlackDelay > 0f)
        {
            // Uses scaled time here while the typewriter waits use realtime. With timeScale at 0,
            // these waits never end unless a skip is requested.
            while (waitTimer < initialBlackDelay && !_skipRequested)
            {
                waitTimer += Time.deltaTime;
                yield return null;
            }
        }

        // PHASES 1 : ARRIVÉE DES LIGNES DU TEXTE
        if (introLines != null && introLines.Length > 0 && !_skipRequested)
        {
            for (int lineIdx = 0; lineIdx < introLines.Length; lineIdx++)
            {
                if (_skipRequested) break;

                string currentLine = introLines[lineIdx];
                
                // >>> SON D'APPARITION DU TEXTE JOUÉ DIRECTEMENT ICI (Sans délai, à chaque phrase !)
                PlayTextSpawnSound();

                // Assigner et préparer le mesh
                introTextMesh.text = currentLine;
                // Forces TMP to rebuild now so that characterCount reflects the new text. Without
                // it the count would still belong to the previous line.
                introTextMesh.ForceMeshUpdate(false, false);
                int totalChars = introTextMesh.textInfo.characterCount;
                
                // Cacher tous les caractères initialement
                introTextMesh.maxVisibleCharacters = 0;

                // Écriture lettre par lettre (Typewriter Forward)
                for (int c = 0; c <= totalChars; c++)
                {
                    if (_skipRequested) break;

                    introTextMesh.maxVisibleCharacters = c;
                    yield return new WaitForSecondsRealtime(typewriterCharDelay);
                }

                if (_skipRequested) break;

                // Tenue à l'écran une fois totalement écrit
                waitTimer = 0f;
                while (waitTimer < lineHoldDuration && !_skipRequested)
                {
                    waitTimer += Time.deltaTime;
                    yield return null;
                }

                if (_skipRequested) break;

                // Effacement lettre par lettre (Backspace Reverse)
                for (int c = totalChars; c >= 0; c--)
                {
                    if (_skipRequested) break;

                    introTextMesh.maxVisibleCharacters = c;
                    yield return new WaitForSecondsRealtime(eraseCharDelay);
                }

                introTextMesh.text = "";
                yield return new WaitForSecondsRealtime(0.2f); // Courte pause vide avant la phrase suivante
            }
        }

        // Nettoyage complet du texte
        introTextMesh.text = "";

        // PHASE 3 : ATTENTE FINAL DES 2 SECONDES DE NOIR ABSOLU AVANT LA FIN
        if (finalBlackDelay > 0f && !_skipRequested)
        {
            waitTimer = 0f;
            while (waitTimer < finalBlackDelay && !_skipRequested)
            {
                waitTimer += Time.deltaTime;
                yield return null; // Son déjà en train de monter !
            }
        }

        // GÉNÉRIQUE DE SORTIE : FONDU VISUEL DE L'ÉCRAN NOIR
        float transitionTimer = 0f;
        // A floor of 0.1 s avoids dividing by zero and still gives a short fade when the duration
        // is 0 or negative.
        float visualDur = Mathf.Max(0.1f, blackFadeOutDuration);

        while (transitionTimer < visualDur)
        {
            transitionTimer += Time.deltaTime;
            float t = Mathf.Clamp01(transitionTimer / visualDur);

            _canvasGroup.alpha = 1f - t;

            yield return null;
        }

        _canvasGroup.alpha = 0f;

        // Garanti 100% de volume à la fin du fondu
        SetFinalAudioVolume();

        // Désactiver le Canvas
        if (targetCanvas != null)
        {
            targetCanvas.gameObject.SetActive(false);
        }

        // DÉVERROUILLER LE JOUEUR IMMÉDIATEMENT APRÈS LA FIN DU FONDU
        UnlockPlayerAndStartTrauma();

        // Déclencher juste après pour signaler le début du jeu
        onIntroFinished.Invoke();
    }

    private IEnumerator AudioFadeInRoutine()
    {
        float fadeTimer = 0f;
        float dur = Mathf.Max(0.1f, audioFadeInDuration);

        // A skip ends the ramp early; the exit sequence then sets full volume.
        while (fadeTimer < dur && !_skipRequested)
        {
            fadeTimer += Time.deltaTime;
            float t = Mathf.Clamp01(fadeTimer / dur);

            if (targetAudioMixer != null && !string.IsNullOrEmpty(mixerVolumeParam))
            {
                try
                {
                    // The interpolation is linear in dB, so perceived loudness rises evenly. At t
                    // = 0.5 with a 0 dB target this gives -40 dB.
                    float currentDB = Mathf.Lerp(-80f, targetMasterVolumeDB, t);
                    targetAudioMixer.SetFloat(mixerVolumeParam, currentDB);
                }
                catch { }
            }
            else
            {
                // Secours si aucun Mixer assigné via l'AudioListener
                AudioListener.volume = t;
            }

            yield return null;
        }

        // Assurer 100% de son final
        SetFinalAudioVolume();
    }

    private void SetFinalAudioVolume()
    {
        // Always reset, even when a mixer is used, in case another path left the listener at 0.
        AudioListener.volume = 1f;

        if (targetAudioMixer != null && !string.IsNullOrEmpty(mixerVolumeParam))
        {
            try
            {
                // The try/catch is kept because SetFloat on a parameter that is not exposed logs a
                // warning and does nothing.
                targetAudioMixer.SetFloat(mixerVolumeParam, targetMasterVolumeDB);
            }
            catch { }
        }
    }
}
