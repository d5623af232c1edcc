/*
 * Spawns leaf prefabs at a fixed rate at random points on a horizontal disc above this object, up
 * to a cap on the leaves it has spawned that still exist. Each leaf gets a random rotation and
 * scale, and the spawner copies its fall, sway and lifetime settings onto the leaf's FallingLeaf
 * component, adding one when the prefab lacks it. Leaves destroy themselves, and Update prunes
 * those entries before checking the cap. Gizmos draw the spawn disc, the base disc and the lines
 * joining them.
 */
using UnityEngine;
using System.Collections.Generic;

public class FallingLeafSpawner : MonoBehaviour
{
    [Header("Prefab de Feuille")]
    [Tooltip("Glisser ici le prefab de la feuille")]
    public GameObject leafPrefab;

    [Header("Zone d'Apparition (Gizmo Visuel)")]
    [Tooltip("Rayon du cercle d'apparition (en mètres)")]
    public float spawnRadius = 4f;
    
    [Tooltip("Hauteur d'apparition au-dessus de ce GameObject (en mètres)")]
    public float spawnHeight = 6f;

    [Header("Cadence & Limites")]
    [Tooltip("Intervalle de temps (en secondes) entre chaque apparition de feuille")]
    public float spawnInterval = 0.45f;
    
    [Tooltip("Nombre maximum de feuilles simultanées en jeu")]
    public int maxActiveLeaves = 100;

    [Header("Variations d'Échelle 3D (Min -> Max)")]
    [Tooltip("Échelle minimale de la feuille (X, Y, Z)")]
    public Vector3 minScale = new Vector3(0.8f, 0.8f, 0.8f);
    
    [Tooltip("Échelle maximale de la feuille (X, Y, Z)")]
    public Vector3 maxScale = new Vector3(1.2f, 1.2f, 1.2f);
    
    [Tooltip("Conserver les proportions lors de la variation d'échelle")]
    public bool uniformScaling = true;

    [Header("Physique de Virvoltement (Transmise aux Feuilles)")]
    [Tooltip("Vitesse de descente verticale (en m/s)")]
    public float fallSpeed = 1.1f;
    
    [Tooltip("Amplitude du balancement de gauche à droite")]
    public float swayAmount = 0.85f;
    
    [Tooltip("Vitesse / Fréquence du virvoltement")]
    public float swaySpeed = 2.8f;

    [Header("Durée de Vie")]
    [Tooltip("Durée de vie totale de la feuille (en secondes) avant disparition")]
    public float lifetime = 12f;
    
    [Tooltip("Durée du fondu de disparition en secondes")]
    public float fadeOutDuration = 2f;

    // Suivi interne local aux feuilles déployées par ce spawner (évite les interférences dans la scène)
    private readonly List<GameObject> _activeLeaves = new List<GameObject>();
    private float _spawnTimer = 0f;

    void Update()
    {
        if (leafPrefab == null)
        {
            return;
        }

        // Nettoyage propre de la liste des feuilles encore actives
        _activeLeaves.RemoveAll(leaf => leaf == null);

        _spawnTimer += Time.deltaTime;

        if (_spawnTimer >= spawnInterval)
        {
            // Resetting to zero drops leftover time, so at most one leaf spawns per frame and the
            // real interval runs a little long: with 0.45 s and 0.1 s frames a leaf appears every
            // 0.5 s. When the cap is reached the tick is skipped, not deferred.
            _spawnTimer = 0f;

            if (_activeLeaves.Count < maxActiveLeaves)
            {
                SpawnSingleLeaf();
            }
        }
    }

    public void SpawnSingleLeaf()
    {
        if (leafPrefab == null)
        {
            return;
        }

        // Calcul de position aléatoire distribuée uniformément sur le disque horizontal (+/- rayon)
        float angle = Random.Range(0f, Mathf.PI * 2f);
        // The square root makes points uniform over the disc's area rather than clustered at the
        // centre: half of all samples land within about 0.707 × spawnRadius, the radius enclosing
        // half the area.
        float distFromCenter = Mathf.Sqrt(Random.Range(0f, 1f)) * spawnRadius;
        // The offset uses world axes, so rotating the spawner does not tilt the disc.
        Vector3 spawnOffset = new Vector3(Mathf.Cos(angle) * distFromCenter, spawnHeight, Mathf.Sin(angle) * distFromCenter);
        
        Vector3 worldSpawnPos = transform.position + spawnOffset;

        // Rotation initiale entièrement aléatoire pour briser l'homogénéité de l'effet de feuilles flottantes
        Quaternion randomStartRot = Quaternion.Euler(
            Random.Range(0f, 360f),
            Random.Range(0f, 360f),
            Random.Range(0f, 360f)
        );

        // Instanciation du prefab à sa position finale
        GameObject leafObj = Instantiate(leafPrefab, worldSpawnPos, randomStartRot);

        // Application d'une échelle 3D aléatoire (Uniforme ou Non-Uniforme)
        Vector3 chosenScale;
        if (uniformScaling)
        {
            // One shared factor keeps proportions: with the default scales, 0.5 gives (1, 1, 1).
            float scalar = Random.Range(0f, 1f);
            chosenScale = Vector3.Lerp(minScale, maxScale, scalar);
        }
        else
        {
            // Each axis is drawn independently, so leaves can be stretched.
            chosenScale = new Vector3(
                Random.Range(minScale.x, maxScale.x),
                Random.Range(minScale.y, maxScale.y),
                Random.Range(minScale.z, maxScale.z)
            );
        }
        leafObj.transform.localScale = chosenScale;

        // Liaison et transmission des paramètres vers le composant FallingLeaf
        FallingLeaf leafScript = leafObj.GetComponent<FallingLeaf>();
        if (leafScript == null)
        {
            leafScript = leafObj.AddComponent<FallingLeaf>();
        }

        // Only these five values are copied, once per leaf; the roll and pitch limits keep the
        // leaf's own values, and later edits here do not affect leaves already spawned.
        leafScript.fallSpeed = fallSpeed;
        leafScript.swayAmount = swayAmount;
        leafScript.swaySpeed = swaySpeed;
        leafScript.lifetime = lifetime;
        leafScript.fadeOutDuration = fadeOutDuration;

        _activeLeaves.Add(leafObj);
    }

    // ============================================================
    // Visualisation Gizmo de la Zone d'Apparition
    // ============================================================
    void OnDrawGizmos()
    {
        // Always drawn faintly; OnDrawGizmosSelected draws the same shapes in stronger colours
        // while the object is selected.
        DrawGizmoArea(false);
    }

    void OnDrawGizmosSelected()
    {
        DrawGizmoArea(true);
    }

    private void DrawGizmoArea(bool isSelected)
    {
        Vector3 centerTop = transform.position + Vector3.up * spawnHeight;

        // Couleur du cercle (Ambre brillant)
        Gizmos.color = isSelected ? new Color(1f, 0.55f, 0f, 0.9f) : new Color(1f, 0.65f, 0.1f, 0.45f);
        
        // Dessine le disque horizontal du haut (zone d'apparition)
        DrawWireDisc(centerTop, spawnRadius);

        // Dessine le disque horizontal de la base
        Gizmos.color = isSelected ? new Color(0.2f, 0.9f, 0.3f, 0.7f) : new Color(0.2f, 0.9f, 0.3f, 0.3f);
        DrawWireDisc(transform.position, spawnRadius);

        // Dessine les lignes verticales de la colonne d'apparition (4 points cardinaux + diagonales)
        Gizmos.color = isSelected ? new Color(1f, 0.7f, 0.2f, 0.4f) : new Color(1f, 0.7f, 0.2f, 0.15f);
        // Eight lines at 45° steps mark the column's outline between the base disc and the top
        // disc.
        for (int j = 0; j < 8; j++)
        {
            float angle = j * (Mathf.PI * 2f / 8f);
            Vector3 edgeOffset = new Vector3(Mathf.Cos(angle) * spawnRadius, 0f, Mathf.Sin(angle) * spawnRadius);
            Gizmos.DrawLine(transform.position + edgeOffset, centerTop + edgeOffset);
        }
    }

    private void DrawWireDisc(Vector3 center, float r)
    {
        int segments = 32;
        Vector3 prevPoint = center + new Vector3(r, 0f, 0f);
        // With 32 segments of 11.25°, the last point at k = 32 lands back on the starting point,
        // closing the circle.
        for (int k = 1; k <= segments; k++)
        {
            float ang = k * (Mathf.PI * 2f / segments);
            Vector3 nextPoint = center + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
            Gizmos.DrawLine(prevPoint, nextPoint);
            prevPoint = nextPoint;
        }
    }
}
