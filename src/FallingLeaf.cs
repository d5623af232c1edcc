using UnityEngine;

public class FallingLeaf : MonoBehaviour
{
    [Header("Physique de Virvoltement Aérien")]
    [Tooltip("Vitesse de descente verticale (en m/s)")]
    public float fallSpeed = 1.1f;

    [Tooltip("Amplitude du balancement de gauche à droite")]
    public float swayAmount = 0.85f;

    [Tooltip("Fréquence / Vitesse du virvoltement")]
    public float swaySpeed = 2.8f;

    [Tooltip("Angle d'inclinaison maximal en roulis (Roll) pendant le virvoltement (en degrés)")]
    public float maxRollAngle = 40f;

    [Tooltip("Angle d'inclinaison maximal en tangage (Pitch) pendant le virvoltement (en degrés)")]
    public float maxPitchAngle = 25f;

    [Header("Durée de Vie & Disparition")]
    [Tooltip("Durée de vie totale de la feuille (en secondes) avant sa disparition")]
    public float lifetime = 12f;

    [Tooltip("Durée du fondu de disparition à la fin de la vie")]
    public float fadeOutDuration = 2f;

    private float _timeOffset;
    private float _randomRotationSpeed;
    private float _lifeTimer;
    private Renderer _renderer;
    private MaterialPropertyBlock _propBlock;

    void Start()
    {
        // Offset temporel aléatoire pour que chaque feuille virvolte à sa propre phase (pas en synchronisation)
        _timeOffset = Random.Range(0f, 100f);
        // Vitesse de rotation spinning aléatoire entre 40 et 90 degrés/s pour un effet naturel
        _randomRotationSpeed = Random.Range(40f, 90f);

        // Récupération du renderer pour le modulate Alpha de disparition (s'il existe)
        _renderer = GetComponentInChildren<Renderer>();
        if (_renderer != null)
        {
            _propBlock = new MaterialPropertyBlock();
        }
    }

    void Update()
    {
        _lifeTimer += Time.deltaTime;

        // 1. Mouvement Descendant + Sinusoïdal (Zigzag)
        float swayTime = (Time.time + _timeOffset) * swaySpeed;
        // Sway is a speed, not an offset: with swayAmount 0.85, x velocity ranges from -0.85 to
        // 0.85 m/s, so the leaf drifts in a zigzag rather than oscillating around a fixed line.
        float swayX = Mathf.Sin(swayTime) * swayAmount;
        float swayZ = Mathf.Cos(swayTime * 0.75f) * (swayAmount * 0.6f);

        Vector3 motion = new Vector3(swayX, -fallSpeed, swayZ);
        transform.position += motion * Time.deltaTime;

        // 2. Rotation Spinning + Flapping d'ailes (Roll & Pitch simulés par sinusoïde)
        float dynamicRollAngle = Mathf.Cos(swayTime) * maxRollAngle;
        float dynamicPitchAngle = Mathf.Sin(swayTime * 1.3f) * maxPitchAngle;
        
        // Rotation constante sur l'axe Y (spinning horizontal continu tout au long de la chute)
        float spinAngleY = (Time.time * _randomRotationSpeed) % 360f;

        // Rotation is overwritten every frame, so the random start rotation from the spawner only
        // lasts until this leaf's first Update.
        transform.rotation = Quaternion.Euler(dynamicPitchAngle, spinAngleY, dynamicRollAngle);

        // 3. Disparition progressive à la fin de la vie (Fade Out)
        float timeRemaining = lifetime - _lifeTimer;
        // With lifetime 12 and fadeOutDuration 2, alpha goes from 1 at 10 s to 0 at 12 s; a
        // fadeOutDuration of 0 skips the fade and the leaf just vanishes.
        if (timeRemaining <= fadeOutDuration && fadeOutDuration > 0f)
        {
            float alpha = Mathf.Clamp01(timeRemaining / fadeOutDuration);
            
            if (_renderer != null && _propBlock != null)
            {
                _renderer.GetPropertyBlock(_propBlock);
                
                // The colour is always reset to white, so any tint on the material is replaced
                // during the fade.
                Color baseCol = Color.white;
                baseCol.a = alpha;
                
                // Both names are set so the fade applies whether the shader reads _BaseColor or
                // _Color; the material must be transparent for alpha to show.
                _propBlock.SetColor("_BaseColor", baseCol);
                _propBlock.SetColor("_Color", baseCol);
                
                _renderer.SetPropertyBlock(_propBlock);
            }
        }

        // Autodestruction finale de la feuille
        if (_lifeTimer >= lifetime)
        {
            Destroy(gameObject);
        }
    }
}
