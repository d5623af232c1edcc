using System.Collections;

using UnityEngine;
using UnityEngine.Rendering;

namespace Environment
{
    /// <summary>
    /// Stylized, lightweight RAIN VOLUME with recycling/streaked rain drops.
    ///
    /// HOW THE "DOME" ILLUSION WORKS (the whole point of this script):
    ///   The emitter is parented BELOW the root and simulates in WORLD space, then this root is
    ///   slid every LateUpdate to stay centred on its target (player or camera), with the emitter
    ///   floating <c>rainHeight</c> above it. The emitter's shape is a wide flat BOX hanging
    ///   overhead. Because emission is continuous and particles have a finite lifetime, any
    ///   particle that already fell is REPLACED by a fresh one at the top the instant it expires.
    ///   so the volume is ALWAYS populated but never leaves a trail and never appears/disappears
    ///   at a boundary.
    ///
    ///   Why it reads as "around and through you, anytime": the volume is a static WORLD space,
    ///   and the camera is INSIDE it. Rotate the camera and different columns of the volume
    ///   come in and out of screen, so the rain parallaxes past you (it has depth). Move, and the
    ///   root follows so you are always at the centre - drops can never "fall behind" and be cut.
    ///   A static camera-attached emitter can NEVER do this: the volume would just translate with the camera
    ///   and look like a stationary weather overlay pinned to the screen. FOLLOWING the
    ///   camera every frame is what makes it world-anchored and sell the 3D effect.
    /// </summary>
    [DisallowMultipleComponent]
    public class RainController : MonoBehaviour
    {
        [Header("On / Off")]
        [Tooltip("Master switch. Toggling this at runtime starts/stops emission cleanly.")]
        public bool enableRain = true;

        [Header("Control")]
        [Tooltip("ON: the controller configures the ParticleSystem modules from the fields below " +
                 "(and re-applies them on Play). OFF: hand-tune the ParticleSystem directly in the " +
                 "Inspector - the controller stops touching the modules/material and only handles " +
                 "follow + start/stop. Turn this OFF once you want to art-direct it yourself.")]
        public bool configureFromScript = true;

        [Tooltip("Follow the player instead of the camera. STRONGLY recommended for third-person: " +
                 "the volume stays world-anchored so orbiting the camera parallaxes THROUGH the rain " +
                 "(feels in-world). Following the camera makes the rain recenter with the view " +
                 "(overlay feel).")]
        public bool followPlayerInsteadOfCamera = true;

        [Tooltip("World offset added to the followed position (X/Z lead, Y lift). Usually leave at 0.")]
        public Vector3 followOffset = Vector3.zero;

        [Header("Particle Systems (optional — assign your own)")]
        [Tooltip("Assign a rain ParticleSystem you built and tuned yourself. Leave EMPTY to " +
                 "auto-create a 'RainStreaks' child. Make your object a CHILD of this RainSystem " +
                 "so it follows the target.")]
        public ParticleSystem rainParticleSystem;

        [Tooltip("Rendering camera the rain volume follows. Empty = Camera.main.")]
        public Camera targetCamera;

        [Tooltip("Player/other transform to follow when the option above is on. " +
                 "Empty = object tagged 'Player'.")]
        public Transform followTarget;

        [Header("Volume")]
        [Tooltip("Horizontal half-size of the rain box around the target, in metres.")]
        [Min(1f)] public float rainRadius = 14f;

        [Tooltip("Height above the target the drops spawn at (they fall from here).")]
        [Min(1f)] public float rainHeight = 12f;

        [Header("Look & feel")]
        [Tooltip("0..1 overall density. Scales emission on top of the quality preset.")]
        [Range(0f, 1f)] public float rainIntensity = 0.6f;

        [Tooltip("Fall speed in metres/second.")]
        [Min(0.1f)] public float rainSpeed = 26f;

        [Tooltip("Seconds a drop lives. Roughly rainHeight / rainSpeed covers the box.")]
        [Min(0.1f)] public float rainLifetime = 0.9f;

        [Tooltip("Streak THICKNESS (min..max width in metres). Keep tiny for fine rain, e.g. 0.02-0.06. " +
                 "The LENGTH is not set here - it comes from Speed Scale x fall speed on the renderer.")]
        public Vector2 rainSize = new Vector2(0.025f, 0.06f);

        [Tooltip("Drop tint. Keep a soft, desaturated blue-grey with low alpha for the melancholic look.")]
        [ColorUsage(true, false)]
        public Color rainColor = new Color(0.62f, 0.72f, 0.86f, 0.30f);

        [Header("Wind (couples nicely with the foliage wind direction)")]
        [Tooltip("World-space wind direction (X/Z). Slightly angles the streaks.")]
        public Vector2 windDirection = new Vector2(1f, 0.25f);

        [Tooltip("Horizontal wind speed in m/s added to the fall.")]
        [Range(0f, 20f)] public float windStrength = 4f;

        [Header("Quality")]
        [Tooltip("Caps max particles & emission. Low is safe for weak GPUs / jam builds.")]
        public QualityPreset quality = QualityPreset.Medium;

        [Tooltip("Volume at full intensity (1.0). Scales with rainIntensity.")]
        [Range(0f, 1f)] public float maxAudioVolume = 0.5f;

        [Header("Audio (optional)")]
        [Tooltip("Looping rain ambience. Assign an AudioSource or one is added at runtime.")]
        public AudioSource audioSource;

        [Tooltip("Optional loop clip. If set and no source is assigned, a 2D looping source is created.")]
        public AudioClip rainAudioClip;

        [Header("Debug")]
        public bool debug;

        // ---------------------------------------------------------------
        // Internal references
        // ---------------------------------------------------------------
        private ParticleSystem _rain;
        /// <summary>
        /// Cached in Build so ApplySettings and the length maths can reach the renderer without a
        /// GetComponent each call.
        /// </summary>
        private ParticleSystemRenderer _rainRenderer;
        private Transform _rainEmitter;

        private Material _rainMaterial;
        private Texture2D _streakTex;


        /// <summary>
        /// Either the player transform or the camera transform; LateUpdate re-resolves it whenever
        /// it becomes null.
        /// </summary>
        private Transform _resolvedTarget;
        private Camera _resolvedCamera;
        private bool _built;

        /// <summary>
        /// Held so a second StopRainSmooth can cancel the running fade instead of two fades
        /// fighting over the volume.
        /// </summary>
        private Coroutine _audioFadeRoutine;

        public ParticleSystem ActiveRainSystem => _rain;

        public enum QualityPreset
        {
            Low = 0,
            Medium = 1,
            High = 2
        }

        /// <summary>
        /// Per-quality budget: pool size caps live streaks, emitPerMetre sets emission per metre of
        /// radius.
        /// </summary>
        private struct Preset
        {
            public int maxParticles;
            public float emitPerMetre;
            public int splashMax;
        }

        /// <summary>
        /// Any unlisted enum value falls through to the Medium numbers.
        /// </summary>
        private static Preset PresetFor(QualityPreset q)
        {
            switch (q)
            {
                case QualityPreset.Low:
                    return new Preset { maxParticles = 350, emitPerMetre = 5f, splashMax = 60 };
                case QualityPreset.High:
                    return new Preset { maxParticles = 1600, emitPerMetre = 22f, splashMax = 220 };
                default:
                    return new Preset { maxParticles = 800, emitPerMetre = 12f, splashMax = 130 };
            }
        }

        // ---------------------------------------------------------------
        // Lifecycle
        // ---------------------------------------------------------------
        private void OnEnable()
        {
            // Order matters: Build creates the emitter, ResolveTarget finds what to follow,
            // ApplySettings configures the modules, and SnapToTarget places the root before
            // emission starts, so the first drops spawn over the target rather than at the old
            // position.
            Build();
            ResolveTarget();
            ApplySettings();
            SnapToTarget();
            SetRunning(enableRain);
        }

        private void OnDisable()
        {
            // Clearing wipes the drops already in the air, so re-enabling starts from an empty
            // volume instead of showing frozen streaks.
            if (_rain != null) _rain.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            
            if (audioSource != null) audioSource.Stop();
        }

        private void OnDestroy()
        {
            // Free the runtime-made assets so reloading / re-entering Play doesn't leak.
            SafeDestroy(_rainMaterial);
            SafeDestroy(_streakTex);
        }

        private void OnValidate()
        {
            // Mirrors the Min attributes, because values set from code or old serialized data skip
            // the Inspector clamp.
            rainRadius = Mathf.Max(1f, rainRadius);
            rainHeight = Mathf.Max(1f, rainHeight);
            rainSize.x = Mathf.Max(0.01f, rainSize.x);
            // Keeps the range ordered: max thickness is never below min, so the random size curve
            // stays valid.
            rainSize.y = Mathf.Max(rainSize.x, rainSize.y);
            // Reapplies live only once built and playing; in edit mode the modules are left alone.
            if (_built && Application.isPlaying && isActiveAndEnabled) ApplySettings();
        }

        private void LateUpdate()
        {
            // Follow AFTER the camera/player has moved this frame so we sit dead-centre above it.
            if (_resolvedTarget == null)
            {
                // Retries each frame, so a player spawned or tagged later is still picked up.
                ResolveTarget();
                if (_resolvedTarget == null) return;
            }

            // Only the root moves; the emitter keeps its local rainHeight lift, and world-space
            // particles already spawned stay where they are.
            transform.position = _resolvedTarget.position + followOffset;
        }

        // ---------------------------------------------------------------
        // Public control
        // ---------------------------------------------------------------
        public void SetEnabled(bool on)
        {
            enableRain = on;
            // Turning off goes through the smooth path so drops in flight finish falling and the
            // audio fades rather than cutting.
            if (on) SetRunning(true);
            else StopRainSmooth();
        }

        public void StopRainSmooth(float fadeDuration = 2f)
        {
            enableRain = false;
            if (_rain != null)
            {
                // StopEmitting, not clear: existing streaks live out their lifetime (rainLifetime
                // seconds) and the sky empties naturally.
                _rain.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            if (audioSource != null && audioSource.isPlaying)
            {
                if (_audioFadeRoutine != null) StopCoroutine(_audioFadeRoutine);
                _audioFadeRoutine = StartCoroutine(FadeOutAudioRoutine(fadeDuration));
            }
        }

        private IEnumerator FadeOutAudioRoutine(float fadeDuration)
        {
            // Re-checked because the source may have stopped or been destroyed between scheduling
            // and the first frame.
            if (audioSource == null || !audioSource.isPlaying) yield break;

            float startVol = audioSource.volume;
            // Floor of 0.1 s avoids dividing by zero when a zero or negative duration is passed.
            float dur = Mathf.Max(0.1f, fadeDuration);
            float timer = 0f;

            while (timer < dur)
            {
                timer += Time.deltaTime;
                // Lerp clamps its factor, so overshooting on the last frame still lands exactly on
                // 0.
                if (audioSource != null) audioSource.volume = Mathf.Lerp(startVol, 0f, timer / dur);
                yield return null;
            }

            if (audioSource != null)
            {
                // The volume stays at 0 after Stop; ApplyAudio restores it from maxAudioVolume
                // before the next Play.
                audioSource.Stop();
            }
        }

        public void SetIntensity(float intensity01)
        {
            // Clamped here as well, because this entry point bypasses the Range attribute.
            rainIntensity = Mathf.Clamp01(intensity01);
            ApplyEmission();
            ApplyAudio();
        }

        /// <summary>
        /// Rebuild + reconfigure + restart emission. Safe to call any time.
        /// </summary>
        public void ConfigureNow()
        {
            // Restored afterwards, so a hand-tuned setup gets one scripted pass without switching
            // modes permanently.
            bool wasScripted = configureFromScript;
            configureFromScript = true;  // explicit rebuild always (re)configures, regardless of current mode
            Build();
            ResolveTarget();
            ApplySettings();
            SnapToTarget();
            configureFromScript = wasScripted;
        }

        // ---------------------------------------------------------------
        // Build (idempotent — only creates what's missing / only if not already assembled)
        // ---------------------------------------------------------------
        public void Build()
        {
            // Idempotent: a second call returns early while the system still exists, and a
            // destroyed system triggers a rebuild.
            if (_built && _rain != null) return;

            // ---------- Rain layer (streaks): assign your own or auto-create ----------
            if (rainParticleSystem != null)
            {
                _rain = rainParticleSystem;
                _rainEmitter = _rain.transform;
                _rainRenderer = _rain.GetComponent<ParticleSystemRenderer>();
                // Only warns; a system outside this hierarchy still plays but stays in place while
                // the root follows.
                WarnIfNotChild(_rainEmitter, "rainParticleSystem");
            }
            else
            {
                _rainEmitter = FindOrCreateChild("RainStreaks");
                _rain = GetOrAdd<ParticleSystem>(_rainEmitter.gameObject);
                _rainRenderer = _rainEmitter.GetComponent<ParticleSystemRenderer>();
            }
            // Even in hand-tuned mode a renderer with no material gets the runtime one, so it
            // never draws without a material.
            if (configureFromScript || _rainRenderer.sharedMaterial == null)
            {
                EnsureRainAssets();
                _rainRenderer.sharedMaterial = _rainMaterial;
            }
            
            _built = true;
        }

        private void EnsureSplash()
        {
            // Only hides an existing splash child and never creates one.
            Transform s = transform.Find("RainSplashes");
            if (s != null) s.gameObject.SetActive(false);
        }

        private Transform FindOrCreateChild(string childName)
        {
            Transform t = transform.Find(childName);
            if (t == null)
            {
                var go = new GameObject(childName);
                go.transform.SetParent(transform, false);
                t = go.transform;
            }
            return t;
        }

        private static T GetOrAdd<T>(GameObject go) where T : Component
        {
            T c = go.GetComponent<T>();
            return c != null ? c : go.AddComponent<T>();
        }

        private void WarnIfNotChild(Transform t, string fieldName)
        {
            // A null transform or a child of this object needs no warning.
            if (t == null || t.IsChildOf(transform)) return;
            Debug.LogWarning(
                $"[RainController] '{fieldName}' ({t.name}) is NOT a child of this RainSystem, " +
                $"so it won't follow the target. Drag it under '{name}' in the Hierarchy to make it follow.",
                this);
        }

        // ---------------------------------------------------------------
        // Configure modules from the serialized fields (the tunable source of truth)
        // ---------------------------------------------------------------
        public void ApplySettings()
        {
            // Called from OnValidate and SetIntensity paths too, so it must tolerate running
            // before Build.
            if (!_built || _rain == null) return;

            if (!configureFromScript)
            {
                // Hand-tuned mode: modules/material/render are yours. Only keep audio in sync.
                ApplyAudio();
                return;
            }

            Preset p = PresetFor(quality);

            // The box hangs rainHeight above the root; with the default 12 m and 26 m/s fall, a
            // drop needs about 0.46 s to reach the target, well within the 0.9 s lifetime.
            _rainEmitter.localPosition = new Vector3(0f, rainHeight, 0f);
            _rainEmitter.localRotation = Quaternion.identity;

            // ---------- Rain streaks ----------
            var main = _rain.main;
            main.simulationSpace      = ParticleSystemSimulationSpace.World;
            main.startLifetime        = rainLifetime;
            // Start stationary so the WORLD-space velocity module below fully owns the fall.
            // (Otherwise the +Y startSpeed would ADD on top of the downward velocity for the first
            // fraction of the life, diverging from the renderer's length maths — and it would
            // combine with GLOBAL gravity in world space.)
            main.startSpeed           = 0f;
            // startSize is THICKNESS only; length comes from the renderer's VelocityScale (see below),
            // so drops can be BOTH thin AND long — that's what makes them read as proper streaks.
            main.startSize            = new ParticleSystem.MinMaxCurve(rainSize.x, rainSize.y);
            main.startColor           = rainColor;
            main.gravityModifier      = 0f;
            main.maxParticles         = p.maxParticles;
            // Off so emission starts only through SetRunning, which honours enableRain.
            main.playOnAwake          = false;
            main.cullingMode          = ParticleSystemCullingMode.Automatic;
            // Streak HEAD aligns to its velocity (forward = velocity), so the trail points UP the fall.
            main.startRotation        = 0f;

            var shape = _rain.shape;
            shape.enabled   = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Full width is twice the half-size: radius 14 gives a 28 x 28 m sheet only 0.2 m
            // thick, so all drops start at nearly the same height.
            shape.scale     = new Vector3(rainRadius * 2f, 0.2f, rainRadius * 2f); // thin sheet, wide area
            shape.rotation  = Vector3.zero;
            shape.position  = Vector3.zero;

            // Wind + fall in WORLD space so streaks slant consistently regardless of emitter yaw.
            Vector2 wind = windDirection.sqrMagnitude > 1e-5f ? windDirection.normalized : Vector2.zero;
            // Sideways jitter grows with wind but never drops below 0.4 m/s, so calm rain still
            // varies a little: strength 4 gives ±1, from 3 to 5 m/s along the wind.
            float spread = Mathf.Max(0.4f, windStrength * 0.25f);
            var vel = _rain.velocityOverLifetime;
            vel.enabled = true;
            vel.space   = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * windStrength - spread, wind.x * windStrength + spread);
            // Defaults give a fall between 22.1 and 31.2 m/s.
            vel.y = new ParticleSystem.MinMaxCurve(-rainSpeed * 1.2f, -rainSpeed * 0.85f); // a touch of variance
            vel.z = new ParticleSystem.MinMaxCurve(wind.y * windStrength - spread, wind.y * windStrength + spread);

            // No bouncing — drops simply recycle at the top.
            var col = _rain.collision;
            col.enabled = false;

            // Keep the misty scene clean: no glow/trail extras.
            var lights = _rain.lights;   lights.enabled = false;
            var trails = _rain.trails;   trails.enabled = false;
            var noise  = _rain.noise;    noise.enabled  = false;

            // ---------- Renderer: stretched streak ----------
            _rainRenderer.renderMode              = ParticleSystemRenderMode.Stretch;
            // Zero so camera motion never stretches the streaks; length depends only on particle
            // velocity.
            _rainRenderer.cameraVelocityScale     = 0f;
            // LENGTH = (falling speed × VelocityScale × LengthScale) + thickness. This is what makes
            // the streaks LONG and fine: with ~30 m/s and 1.0 you get ~30 m of streak versus 0.06 m
            // thick (≈500:1). Drives it from rainSpeed so 'speed change' stays on one slider.
            _rainRenderer.velocityScale           = 0.12f;
            _rainRenderer.lengthScale             = 1.0f;
            _rainRenderer.shadowCastingMode       = ShadowCastingMode.Off;
            _rainRenderer.receiveShadows          = false;
            _rainRenderer.sortingFudge            = 0f;

            ApplyEmission();
            ApplyAudio();

            if (debug)
            {
                Debug.Log($"[RainController] Applied: quality={quality} maxParticles={p.maxParticles} " +
                          $"radius={rainRadius} height={rainHeight} intensity={rainIntensity:F2}");
            }
        }

        private void ApplyEmission()
        {
            if (_rain == null) return;

            Preset p = PresetFor(quality);

            var rainEmit = _rain.emission; rainEmit.enabled = true;

            // Emission scales with intensity but is capped so we never exceed the pool.
            float desiredRain = p.emitPerMetre * rainRadius * Mathf.Clamp01(rainIntensity);
            // Steady-state count is rate x lifetime, so the rate is capped at 95% of pool /
            // lifetime; Medium with 0.9 s allows about 844 per second, and the 0.1 s floor avoids
            // dividing by zero.
            float safeRain = Mathf.Min(desiredRain, p.maxParticles / Mathf.Max(0.1f, rainLifetime) * 0.95f);
            rainEmit.rateOverTime = safeRain;
        }

        private void ApplyAudio()
        {
            if (rainAudioClip != null && audioSource == null)
            {
                // Auto-created source is 2D, looping, and not autoplaying; playback is decided
                // below.
                audioSource = GetOrAdd<AudioSource>(gameObject);
                audioSource.clip = rainAudioClip;
                audioSource.loop = true;
                audioSource.playOnAwake = false;
                audioSource.spatialBlend = 0f;
            }

            if (audioSource == null) return;

            if (audioSource.clip == null && rainAudioClip != null)
                audioSource.clip = rainAudioClip;

            // Silent at zero intensity; the defaults give 0.5 x 0.6 = 0.3.
            audioSource.volume = maxAudioVolume * Mathf.Clamp01(rainIntensity);

            // Playback is checked every time, so it also stops when rain is disabled or the source
            // is inactive.
            bool shouldPlay = enableRain && Application.isPlaying && audioSource.clip != null && audioSource.isActiveAndEnabled;
            if (shouldPlay && !audioSource.isPlaying)
                audioSource.Play();
            else if (!shouldPlay && audioSource.isPlaying)
                audioSource.Stop();
        }

        private void SetRunning(bool on)
        {
            // Starting again cancels a fade still running from StopRainSmooth, which would
            // otherwise silence and stop the sound while the rain falls.
            if (on && _audioFadeRoutine != null) StopCoroutine(_audioFadeRoutine);
            if (_rain != null)
            {
                // Includes children, so any sub-emitters under the rain system start and stop with
                // it.
                if (on) _rain.Play(true);
                else _rain.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            
            ApplyAudio();
        }

        // ---------------------------------------------------------------
        // Target resolution + snapping
        // ---------------------------------------------------------------
        private void ResolveTarget()
        {
            if (followPlayerInsteadOfCamera)
            {
                if (followTarget == null)
                {
                    // Searches the scene only when no target is assigned; the result is stored in
                    // followTarget so the search runs once.
                    GameObject go = GameObject.FindGameObjectWithTag("Player");
                    if (go != null) followTarget = go.transform;
                }
                _resolvedTarget = followTarget;
                return;
            }

            _resolvedCamera = targetCamera != null ? targetCamera : Camera.main;
            // With no camera available it falls back to followTarget, and with neither the target
            // stays null.
            _resolvedTarget = _resolvedCamera != null ? _resolvedCamera.transform : followTarget;
        }

        private void SnapToTarget()
        {
            if (_resolvedTarget != null)
                transform.position = _resolvedTarget.position + followOffset;
        }

        // ---------------------------------------------------------------
        // Runtime particle texture & material (no external assets needed)
        // ---------------------------------------------------------------
        private void EnsureRainAssets()
        {
            if (_streakTex == null) _streakTex = BuildStreakTexture();
            if (_rainMaterial == null) _rainMaterial = BuildParticleMaterial("RainStreak (runtime)", _streakTex);
        }

        // The authored rain texture: a NARROW vertical strip whose full height maps onto the stretched
        // streak. Bright/opaque through the middle, fading to nothing at both ends and to clear left/right,
        // so the visible streak is the strip's PROPORTIONS — long and thin — rather than a padded stamp.
        // Horizontally crisp/delicate (8px) but with a deliberately SOFT vertical range (64px): bilinear
        // across that quiet wide band gives the gentle fade-at-the-middle / fade-at-the-ends streak.
        private static Texture2D BuildStreakTexture()
        {
            const int W = 8;
            // The streak's proportions come from the strip, stretched along the particle's
            // velocity.
            const int H = 64;                                   // width:height = 1:8 → the 8:1 streak
            var t = new Texture2D(W, H, TextureFormat.RGBA32, mipChain: false, linear: true)
                { name = "RainStreakTex (runtime)" };
            t.wrapMode   = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;                 // bilinear vertically softens the ends
            // Runtime-only asset; OnDestroy frees it because it is not saved with the scene.
            t.hideFlags  = HideFlags.DontSave;

            var px = new Color[W * H];
            for (int y = 0; y < H; y++)
            {
                float v = y / (float)(H - 1);                   // 0 (bottom) .. 1 (top)
                // SOFT vertical mask: rises fast from each end, plateaus through the middle, falls at the ends.
                float maskV = Mathf.SmoothStep(0f, 1f, Mathf.Min(v * 4f, (1f - v) * 4f));
                for (int x = 0; x < W; x++)
                {
                    float u = x / (float)(W - 1);
                    // Crisp horizontal falloff towards the clear left/right edges.
                    float maskH = Mathf.Pow(1f - Mathf.Abs(u - 0.5f) * 2f, 1.5f) * maskV;
                    px[y * W + x] = new Color(1f, 1f, 1f, maskH);
                }
            }

            t.SetPixels(px);
            // Left readable and without mips, matching how the texture was created.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return t;
        }

        private static Material BuildParticleMaterial(string matName, Texture2D tex)
        {
            Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // The fallback lets the streaks still render when the URP particle shader is not in
            // the build; the property guards below cover either shader.
            if (sh == null) sh = Shader.Find("Sprites/Default");

            var mat = new Material(sh) { name = matName, hideFlags = HideFlags.DontSave };

            if (mat.HasProperty("_BaseMap"))  mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_MainTex"))  mat.SetTexture("_MainTex", tex);

            // Transparent URP particle setup (alpha blended for a calmer look).
            if (mat.HasProperty("_Surface"))    mat.SetFloat("_Surface", 1f);   // 1 = Transparent
            if (mat.HasProperty("_Blend"))      mat.SetFloat("_Blend", 0f);     // 0 = Alpha
            if (mat.HasProperty("_SrcBlend"))   mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend"))   mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                                                
            if (mat.HasProperty("_ZWrite"))     mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_Cull"))       mat.SetFloat("_Cull", (float)CullMode.Off);

            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is Unity's Transparent queue, so streaks draw after opaque geometry.
            mat.renderQueue = 3000;

            return mat;
        }



        private static void SafeDestroy(Object o)
        {
            if (o == null) return;
            // Destroy is deferred and only works in Play mode; edit-mode teardown needs
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }
    }
}
