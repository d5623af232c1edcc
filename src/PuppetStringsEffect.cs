/*
 * Draws four LineRenderer strings rising from character bones toward the sky, animates them with
 * travelling waves and a lean against movement, and now and then lifts one bone as if pulled from
 * above. Start and OnEnable resolve the bones and build or reuse the renderers and material.
 * Update advances the random tug timer, the smoothed velocity and the tug lift. LateUpdate applies
 * the lift to the bone and calls UpdateStrings to rebuild every point. CutAllStrings switches to
 * an ending mode where the strings freeze at the bone positions of that moment, drift upward and
 * fade out.
 */
using UnityEngine;

/// <summary>
/// ExecuteAlways makes the strings update in edit mode too. DefaultExecutionOrder(1000) runs this
/// after components with a lower order, so LateUpdate sees the bone poses that other scripts
/// already wrote this frame.
/// </summary>
[ExecuteAlways]
[DefaultExecutionOrder(1000)]
public class PuppetStringsEffect : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and again in OnEnable, so the most recently enabled instance is the one
    /// exposed. Nothing here clears it.
    /// </summary>
    public static PuppetStringsEffect Instance { get; private set; }
    [Header("Os Marionnette (4 Emplacements)")]
    [Tooltip("Premier os (ex: Main Gauche / poignet)")]
    public Transform boneLeftHand;
    [Tooltip("Deuxième os (ex: Main Droite / poignet)")]
    public Transform boneRightHand;
    [Tooltip("Troisième os (ex: Épaule Gauche / Genou / Pied Gauche)")]
    public Transform boneLeftShoulder;
    [Tooltip("Quatrième os (ex: Épaule Droite / Genou / Pied Droit)")]
    public Transform boneRightShoulder;

    [Header("Apparence des Ficelles")]
    [Tooltip("Afficher TOUJOURS les ficelles par-dessus le décor et la végétation (Overlay / X-Ray)")]
    public bool renderAlwaysOnTop = true;

    [Tooltip("Couleur des ficelles de marionnette")]
    public Color stringColor = new Color(0.9f, 0.95f, 1f, 0.85f);

    [Tooltip("Couleur du sommet (fondu vers le ciel)")]
    public Color skyColor = new Color(0.6f, 0.8f, 1f, 0.15f);

    [Tooltip("Épaisseur de la ficelle à la base (os)")]
    public float baseWidth = 0.025f;

    [Tooltip("Épaisseur de la ficelle au sommet (ciel)")]
    public float topWidth = 0.012f;

    [Tooltip("Hauteur verticale de la ficelle vers le ciel (en mètres)")]
    public float stringHeight = 250f;

    [Tooltip("Nombre de segments de courbe par ficelle pour un rendu parfaitement fluide")]
    [Range(8, 64)]
    public int lineSegments = 28;

    [Tooltip("Matériau appliqué aux ficelles (laisser vide pour création automatique d'un matériau lumineux URP)")]
    public Material stringMaterial;

    [Header("Vibrations & Physique de Tension (Wave Dynamics)")]
    [Tooltip("Activer les oscillations et la tension réaliste des ficelles")]
    public bool enableWaveDynamics = true;

    [Tooltip("Amplitude de la vibration de la ficelle (mètres)")]
    [Range(0.001f, 0.15f)]
    public float waveAmplitude = 0.025f;

    [Tooltip("Fréquence des vagues de tension")]
    public float waveFrequency = 14f;

    [Tooltip("Vitesse de propagation des vagues")]
    public float waveSpeed = 10f;

    [Tooltip("Tension de déplacement du joueur (la ficelle s'incline légèrement avec la vitesse)")]
    public float movementInertia = 0.25f;

    [Header("Tirages Aléatoires du Maître (Puppet Master String Tugs)")]
    [Tooltip("Activer les secousses et tirages aléatoires des ficelles et bras du joueur par le marionnettiste")]
    public bool enablePuppetMasterTugs = true;

    [Tooltip("Intervalle minimal entre deux tirages de ficelle (secondes)")]
    public float minTugInterval = 4f;

    [Tooltip("Intervalle maximal entre deux tirages de ficelle (secondes)")]
    public float maxTugInterval = 9f;

    [Tooltip("Hauteur à laquelle le bras/os du joueur est soulevé vers le ciel lors d'un tirage (mètres)")]
    [Range(0.1f, 1.2f)]
    public float tugArmLiftHeight = 0.55f;

    [Tooltip("Durée de la secousse de la ficelle (secondes)")]
    public float tugDuration = 0.7f;

    /// <summary>
    /// All three arrays use the same index order: 0 left hand, 1 right hand, 2 left shoulder slot,
    /// 3 right shoulder slot.
    /// </summary>
    private readonly LineRenderer[] _lineRenderers = new LineRenderer[4];
    private GameObject _containerObj;
    // Matériau créé ici faute de stringMaterial assigné ; détruit avec le composant
    private Material _createdStringMaterial;
    private Transform[] _bonesCache = new Transform[4];
    /// <summary>
    /// The last position and the velocity track this component's own transform, not the bones.
    /// </summary>
    private Vector3 _lastPlayerPos;
    private Vector3 _playerVelocity;
    private float _nextTugTimer;
    /// <summary>
    /// -1 means no tug is running. Otherwise 0..3 selects the string and bone being pulled, while
    /// _activeTugProgress runs from 0 to 1 over tugDuration.
    /// </summary>
    private int _activeTugIndex = -1;
    private float _activeTugProgress;
    private Vector3 _activeTugBoneOffset;

    [Header("Animation de Coupure des Ficelles (Ending)")]
    [Tooltip("Vitesse d'élévation très lente des ficelles coupées vers le ciel (mètres/seconde)")]
    public float cutAscendSpeed = 0.05f;
    [Tooltip("Vitesse d'extinction progressive (fade out) des ficelles coupées dans le ciel")]
    public float cutFadeSpeed = 0.05f;

    /// <summary>
    /// Once CutAllStrings sets this flag, nothing here resets it.
    /// </summary>
    private bool _isCut;
    private Vector3[] _cutBasePositions = new Vector3[4];
    private float _cutAscendOffset;
    private float _cutAlphaMultiplier = 1f;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        // OnEnable runs before Start, so on first activation detection and initialisation run
        // twice. InitLineRenderers finds the existing container and String_i children by name and
        // reuses them instead of duplicating them.
        AutoDetectBonesIfUnassigned();
        InitLineRenderers();
        ResetTugTimer();
    }

    private void OnEnable()
    {
        Instance = this;
        AutoDetectBonesIfUnassigned();
        InitLineRenderers();
        ResetTugTimer();
    }

    public void CutAllStrings()
    {
        // A repeated call keeps the first snapshot.
        if (_isCut) return;
        _isCut = true;
        
        _activeTugIndex = -1;
        _activeTugProgress = 0f;
        _activeTugBoneOffset = Vector3.zero;
        // Clearing the active tug above and disabling new ones means no bone is lifted after the
        // cut.
        enablePuppetMasterTugs = false;
        
        // Snapshot of where each string starts. An unassigned bone falls back to this object's
        // position, so that string is still drawn, rises and fades.
        for (int i = 0; i < 4; i++)
        {
            if (_bonesCache[i] != null)
            {
                _cutBasePositions[i] = _bonesCache[i].position;
            }
            else
            {
                _cutBasePositions[i] = transform.position;
            }
        }
    }

    public void AutoDetectBonesIfUnassigned()
    {
        Transform rootObj = transform;
        
        // If no skinned mesh exists under this object, the bones are searched under the first
        // object tagged Player instead. With no such object, the search stays on this hierarchy.
        if (rootObj.GetComponentInChildren<SkinnedMeshRenderer>() == null)
        {
            GameObject playerObj = GameObject.FindWithTag("Player");
            if (playerObj != null)
            {
                rootObj = playerObj.transform;
            }
        }

        // The array includes rootObj itself. Only slots that are still null are filled, so bones
        // assigned in the inspector are never replaced.
        Transform[] allTransforms = rootObj.GetComponentsInChildren<Transform>();

        // Auto-detect Left Hand / Wrist
        if (boneLeftHand == null)
        {
            boneLeftHand = FindBoneByName(allTransforms, "LeftHand", "LeftForeArm", "LeftArm");
        }

        // Auto-detect Right Hand / Wrist
        if (boneRightHand == null)
        {
            boneRightHand = FindBoneByName(allTransforms, "RightHand", "RightForeArm", "RightArm");
        }

        // Auto-detect Left Shoulder / Thigh / Foot
        if (boneLeftShoulder == null)
        {
            boneLeftShoulder = FindBoneByName(allTransforms, "LeftShoulder", "LeftUpLeg", "LeftFoot");
        }

        // Auto-detect Right Shoulder / Thigh / Foot
        if (boneRightShoulder == null)
        {
            boneRightShoulder = FindBoneByName(allTransforms, "RightShoulder", "RightUpLeg", "RightFoot");
        }
    }

    private Transform FindBoneByName(Transform[] transforms, params string[] keywords)
    {
        // Keywords are tried in priority order: every transform is tested against the first
        // keyword before the second is considered. Matching is a case-insensitive substring test,
        // so "LeftHand" also matches a transform named "Armature_LeftHandIndex1" if it comes first
        // in the array. Returns null when no keyword matches anywhere.
        foreach (string keyword in keywords)
        {
            foreach (Transform t in transforms)
            {
                if (t != null && t.name.ToLower().Contains(keyword.ToLower()))
                {
                    return t;
                }
            }
        }
        return null;
    }

    private void InitLineRenderers()
    {
        // The container is looked up by name under this object before a new one is created, so
        // re-initialising in edit mode or after re-enabling reuses the same hierarchy.
        if (_containerObj == null)
        {
            Transform childContainer = transform.Find("PuppetStrings_Container");
            if (childContainer != null)
            {
                _containerObj = childContainer.gameObject;
            }
            else
            {
                _containerObj = new GameObject("PuppetStrings_Container");
                _containerObj.transform.SetParent(transform, false);
            }
        }

        // A material is only created when none is assigned. Storing it in stringMaterial makes
        // later calls skip this block, and _createdStringMaterial marks it for destruction in
        // OnDestroy. Sprites/Default is used when the URP Unlit shader is not found.
        if (stringMaterial == null)
        {
            Shader urpUnlitShader = Shader.Find("Universal Render Pipeline/Unlit");
            if (urpUnlitShader == null)
            {
                urpUnlitShader = Shader.Find("Sprites/Default");
            }

            stringMaterial = new Material(urpUnlitShader);
            stringMaterial.name = "PuppetString_Mat";
            _createdStringMaterial = stringMaterial;
            
            // These properties and the keyword set the URP Unlit shader to alpha-blended
            // transparency with no depth writes. A shader without these properties does not use
            // the values.
            stringMaterial.SetFloat("_Surface", 1); // Transparent
            stringMaterial.SetFloat("_Blend", 0); // Alpha
            stringMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            stringMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            stringMaterial.SetInt("_ZWrite", 0);
            stringMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }

        ApplyAlwaysOnTopSettings();

        _bonesCache[0] = boneLeftHand;
        _bonesCache[1] = boneRightHand;
        _bonesCache[2] = boneLeftShoulder;
        _bonesCache[3] = boneRightShoulder;

        for (int i = 0; i < 4; i++)
        {
            // Each String_i child is reused when present and created with a new LineRenderer
            // otherwise.
            Transform existingLine = _containerObj.transform.Find($"String_{i}");
            LineRenderer lr;
            if (existingLine != null)
            {
                lr = existingLine.GetComponent<LineRenderer>();
            }
            else
            {
                GameObject lineObj = new GameObject($"String_{i}");
                lineObj.transform.SetParent(_containerObj.transform, false);
                lr = lineObj.AddComponent<LineRenderer>();
            }

            lr.material = stringMaterial;
            lr.startWidth = baseWidth;
            lr.endWidth = topWidth;
            lr.positionCount = lineSegments;
            // Widths, sort order and gradient set here are rewritten every frame in UpdateStrings.
            // The gradient is rebuilt there with its alpha scaled by the cut fade.
            lr.sortingOrder = renderAlwaysOnTop ? 10000 : 0;
            
            // Gradient setup
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { 
                    new GradientColorKey(stringColor, 0f), 
                    new GradientColorKey(skyColor, 1f) 
                },
                new GradientAlphaKey[] { 
                    new GradientAlphaKey(stringColor.a, 0f), 
                    new GradientAlphaKey(skyColor.a, 1f) 
                }
            );
            lr.colorGradient = gradient;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;

            _lineRenderers[i] = lr;
        }

        // Resetting the last position avoids a velocity spike on the first Update after
        // initialisation.
        _lastPlayerPos = transform.position;
    }

    private void ApplyAlwaysOnTopSettings()
    {
        if (stringMaterial == null)
        {
            return;
        }

        // ZTest Always ignores the depth buffer so the strings show through scenery, and the
        // Overlay queue plus 100 (4100) draws them after transparent objects. The other branch
        // restores normal depth testing in the Transparent queue (3000). Update calls this every
        // frame, so toggling renderAlwaysOnTop takes effect at once, and an assigned material is
        // changed as well.
        if (renderAlwaysOnTop)
        {
            stringMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            stringMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay + 100;
        }
        else
        {
            stringMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            stringMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
    }

    private void ResetTugTimer()
    {
        // The delay is drawn between max(1, minTugInterval) and max(minTugInterval,
        // maxTugInterval) seconds. With the defaults 4 and 9, a tug comes every 4 to 9 seconds,
        // and the lower bound is never below one second.
        _nextTugTimer = UnityEngine.Random.Range(
            Mathf.Max(1f, minTugInterval),
            Mathf.Max(minTugInterval, maxTugInterval)
        );
    }

    /// <summary>
    /// Triggers an immediate puppet-master string tug for a specific limb string index (0..3).
    /// </summary>
    public void TriggerPuppetStringTug(int stringIndex)
    {
        // Out-of-range indices are ignored. A valid call replaces any tug in progress and restarts
        // it from zero progress.
        if (stringIndex < 0 || stringIndex >= 4)
        {
            return;
        }

        _activeTugIndex = stringIndex;
        _activeTugProgress = 0f;
    }

    private void Update()
    {
        ApplyAlwaysOnTopSettings();
        
        // Random tugs only run in play mode; in edit mode the timer holds still.
        if (Application.isPlaying && enablePuppetMasterTugs)
        {
            _nextTugTimer -= Time.deltaTime;
            if (_nextTugTimer <= 0f)
            {
                ResetTugTimer();
                int randomLimbIndex = UnityEngine.Random.Range(0, 4);
                TriggerPuppetStringTug(randomLimbIndex);
            }
        }

        Vector3 currentPlayerPos = transform.position;
        // Velocity is blended toward the raw per-frame velocity by deltaTime*8, about 0.13 at 60
        // fps, so a sudden stop fades out over several frames. The 0.001 floor avoids dividing by
        // a zero deltaTime in edit mode.
        _playerVelocity = Vector3.Lerp(_playerVelocity, (currentPlayerPos - _lastPlayerPos) / Mathf.Max(0.001f, Time.deltaTime), Time.deltaTime * 8f);
        _lastPlayerPos = currentPlayerPos;

        if (_activeTugIndex >= 0)
        {
            // Progress grows by deltaTime/tugDuration, with the duration floored at 0.1 s. The
            // lift follows sin(progress*pi), rising to tugArmLiftHeight halfway through and
            // falling back. With the defaults 0.7 s and 0.55 m, the bone is 0.55 m higher at 0.35
            // s and the tug ends at 0.7 s.
            _activeTugProgress += Time.deltaTime / Mathf.Max(0.1f, tugDuration);
            if (_activeTugProgress >= 1.0f)
            {
                _activeTugIndex = -1;
                _activeTugProgress = 0f;
                _activeTugBoneOffset = Vector3.zero;
            }
            else
            {
                float sinLift = Mathf.Sin(_activeTugProgress * Mathf.PI);
                _activeTugBoneOffset = Vector3.up * (tugArmLiftHeight * sinLift);
            }
        }
        else
        {
            _activeTugBoneOffset = Vector3.zero;
        }
    }

    private void LateUpdate()
    {
        // Keep bone bindings synced in real-time during both Edit & Play mode
        _bonesCache[0] = boneLeftHand;
        _bonesCache[1] = boneRightHand;
        _bonesCache[2] = boneLeftShoulder;
        _bonesCache[3] = boneRightShoulder;

        if (_isCut)
        {
            // Both ascent and fade are linear. With cutFadeSpeed 0.05, the multiplier reaches zero
            // after 20 s, and over that time the strings rise 1 m at cutAscendSpeed 0.05.
            _cutAscendOffset += cutAscendSpeed * Time.deltaTime;
            _cutAlphaMultiplier = Mathf.MoveTowards(_cutAlphaMultiplier, 0f, cutFadeSpeed * Time.deltaTime);
        }
        else if (_activeTugIndex >= 0 && _activeTugBoneOffset.sqrMagnitude > 0.0001f)
        {
            // Physically raise and pull the corresponding player bone directly (overwrites any post-animation script bone position)
            Transform targetBone = _bonesCache[_activeTugIndex];
            if (targetBone != null)
            {
                // The lift is added to the bone's current position each frame instead of being set
                // once. Running in LateUpdate, late in the execution order, applies it on top of
                // this frame's animated pose.
                targetBone.position += _activeTugBoneOffset;
            }
        }

        UpdateStrings();
    }

    private void UpdateStrings()
    {
        // Time stays at zero outside play mode, so edit-mode previews show a static wave shape.
        float time = Application.isPlaying ? Time.time : 0f;
        float cutMultiplier = _isCut ? _cutAlphaMultiplier : 1f;
        
        // Once the cut fade is practically at zero, all four renderers are hidden and no points
        // are computed.
        if (cutMultiplier <= 0.001f)
        {
            for (int i = 0; i < 4; i++)
            {
                if (_lineRenderers[i] != null)
                {
                    _lineRenderers[i].enabled = false;
                }
            }
            return;
        }

        for (int i = 0; i < 4; i++)
        {
            LineRenderer lr = _lineRenderers[i];
            if (lr == null) continue;

            Vector3 bonePos;
            if (_isCut)
            {
                // Cut strings start from the CutAllStrings snapshot plus the accumulated ascent
                // and ignore where the bones are now.
                bonePos = _cutBasePositions[i] + Vector3.up * _cutAscendOffset;
            }
            else
            {
                Transform bone = _bonesCache[i];
                if (bone == null)
                {
                    // A string without a bone is hidden instead of being drawn from a stale
                    // position.
                    lr.enabled = false;
                    continue;
                }
                bonePos = bone.position;
            }

            lr.enabled = true;
            lr.startWidth = baseWidth;
            lr.endWidth = topWidth;
            lr.sortingOrder = renderAlwaysOnTop ? 10000 : 0;
            
            // Both alpha keys are scaled by the cut fade: at half fade, the default string alpha
            // 0.85 becomes 0.425.
            float alpha = stringColor.a * cutMultiplier;
            float topAlpha = skyColor.a * cutMultiplier;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { 
                    new GradientColorKey(stringColor, 0f), 
                    new GradientColorKey(skyColor, 1f) 
                },
                new GradientAlphaKey[] { 
                    new GradientAlphaKey(alpha, 0f), 
                    new GradientAlphaKey(topAlpha, 1f) 
                }
            );
            lr.colorGradient = gradient;

            Vector3 skyAnchor = bonePos + Vector3.up * stringHeight;
            // At least two points are used, which also keeps segments-1 above zero in the t
            // division below. With the default 28 points, t steps by 1/27 from the bone (0) to the
            // sky anchor (1).
            int segments = Mathf.Max(2, lineSegments);
            lr.positionCount = segments;

            // Horizontal lean against the smoothed movement: at 5 m/s with movementInertia 0.25,
            // the offset is 5*0.25*0.05 = 0.0625 m backwards. It is scaled by sin(t*pi/2), from
            // nothing at the bone to full at the top.
            Vector3 inertiaOffset = -_playerVelocity * movementInertia * 0.05f;
            inertiaOffset.y = 0f;

            for (int s = 0; s < segments; s++)
            {
                float t = (float)s / (segments - 1);
                Vector3 pt = Vector3.Lerp(bonePos, skyAnchor, t);

                // Apply player movement inertia (bends the string slightly when player accelerates)
                pt += inertiaOffset * Mathf.Sin(t * Mathf.PI * 0.5f);

                // Apply realistic decaying sine wave physics (points on body bone are fixed t=0; sky anchor t=1 sways most)
                if (enableWaveDynamics)
                {
                    // The phase travels along the string over time. The i*1.57 term (about a
                    // quarter turn) shifts each string so the four do not move in step.
                    float waveTime = t * waveFrequency - time * waveSpeed + (i * 1.57f);
                    // decay is 1 at the bone end and 0 at the sky anchor; at t = 0.5 it is about
                    // 0.38.
                    float decay = 1f - Mathf.Pow(t, 0.7f);
                    // Add a tension flick if this string is actively tugged by the Puppet Master
                    float flick = (i == _activeTugIndex) ? 1f + (Mathf.Sin(_activeTugProgress * Mathf.PI) * 2.5f) : 1f;
                    
                    // During a tug on this string, flick scales the sway up to 3.5 times at
                    // mid-tug (1 + 2.5 when the sine is 1). X uses a sine and Z a cosine at 0.85
                    // of the rate, so each point traces an uneven loop instead of a straight line.
                    float offsetX = Mathf.Sin(waveTime) * waveAmplitude * decay * flick;
                    float offsetZ = Mathf.Cos(waveTime * 0.85f) * waveAmplitude * decay * flick;
                    
                    pt += new Vector3(offsetX, 0f, offsetZ);
                }

                lr.SetPosition(s, pt);
            }
        }
    }

    private void OnDestroy()
    {
        if (_containerObj != null)
        {
            // Destroy is for play mode; outside it, Unity requires DestroyImmediate. Only the
            // material created in InitLineRenderers is destroyed, never one assigned in the
            // inspector.
            if (Application.isPlaying)
            {
                Destroy(_containerObj);
            }
            else
            {
                DestroyImmediate(_containerObj);
            }
        }

        if (_createdStringMaterial != null)
        {
            if (Application.isPlaying)
            {
                Destroy(_createdStringMaterial);
            }
            else
            {
                DestroyImmediate(_createdStringMaterial);
            }
        }
    }
}
