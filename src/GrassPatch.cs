/*
 * Scatters grass prefab instances over a roughly circular, noise-edged patch around the object,
 * tapers each blade's mesh toward its tip, and merges them all into one mesh on this GameObject
 * with one submesh per material. GenerateGrassPatch runs the placement loop under a temporary
 * child container, combines the meshes, destroys the temporaries, then calls
 * InitCombinedMeshAnimation. That method swaps in an editable copy of the mesh and keeps
 * per-vertex wind data, which Update reads each frame to push vertices sideways with Perlin noise.
 * ClearGrassPatch drops the mesh, children, wind data and animated copy, and GenerateGrassPatch
 * calls it first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class GrassPatch : MonoBehaviour
{
    [Header("Prefabs de Brins/Touffes d'Herbe")]
    [Tooltip("Glisser ici le prefab du petit brin/touffe d'herbe (ex: Herbe basse)")]
    public GameObject prefabPetit;
    [Tooltip("Glisser ici le prefab du brin/touffe d'herbe moyen (ex: Herbe moyenne)")]
    public GameObject prefabMoyen;
    [Tooltip("Glisser ici le prefab du grand brin/touffe d'herbe (ex: Herbe haute)")]
    public GameObject prefabGrand;

    [Header("Liste de Matériaux Aléatoires")]
    [Tooltip("Liste de matériaux attribués aléatoirement à chaque brin (ex: Vert clair, Vert foncé, Herbe sèche)")]
    public List<Material> randomMaterials = new List<Material>();

    [Header("Affinage de la Pointe des Brins (Tapering)")]
    [Tooltip("Rendre les sommets/pointes de chaque brin un chouïa plus fins")]
    public bool enableTipTapering = true;
    [Tooltip("Épaisseur relative de la pointe au sommet (ex: 0.65 = pointe 35% plus fine)")]
    [Range(0.2f, 1f)]
    public float tipThicknessRatio = 0.65f;
    [Tooltip("Courbe du profil d'affinage (1.0 = linéaire, 1.3 = affinage progressif vers le sommet)")]
    [Range(0.5f, 3f)]
    public float tipTaperExponent = 1.3f;

    [Header("Forme & Densité du Tas")]
    [Tooltip("Rayon moyen du tas d'herbe (en mètres)")]
    public float radius = 3.0f;
    [Tooltip("Nombre cible de brins/touffes d'herbe à générer")]
    public int bladeCount = 4000;
    [Tooltip("Distance minimale (en mètres) entre deux brins pour éviter le tas agglutiné")]
    public float minSpacing = 0.05f;

    [Header("Effet Tache / Smooth Blend (Bords Invisibles)")]
    [Tooltip("Intensité du lissage de la tache d'herbe (courbe cosinus/gaussienne du centre vers le bord)")]
    [Range(0.5f, 4f)]
    public float spotBlendSmoothness = 2.0f;
    [Tooltip("Réduire progressivement la hauteur de l'herbe jusqu'à quasi zéro au bord pour se fondre dans le sol")]
    public bool fadeHeightToZeroAtEdge = true;
    [Tooltip("Appliquer un dégradé d'Alpha sur les couleurs de sommets (Vertex Colors) pour la transparence aux bords")]
    public bool applyVertexColorAlphaFade = true;

    [Header("Forme Organique Naturelle (Contours & Trous)")]
    [Tooltip("Déformation organique des contours (bavures sur les bords au lieu d'un cercle parfait)")]
    [Range(0f, 1f)]
    public float edgeOrganicJitter = 0.4f;
    [Tooltip("Fréquence des irrégularités sur les bords")]
    public float edgeNoiseFrequency = 2.5f;
    [Tooltip("Générer des trous et zones claires naturelles à l'intérieur du tas")]
    public bool enableNaturalHoles = true;
    [Tooltip("Seuil de création des trous (plus c'est élevé, plus il y a de clairières)")]
    [Range(0f, 0.5f)]
    public float holeCutoff = 0.18f;
    [Tooltip("Échelle/Taille des trous naturels")]
    public float holeScale = 0.8f;

    [Header("Variations d'Échelle 3D (X, Y, Z)")]
    [Tooltip("Échelle minimale (X, Y, Z)")]
    public Vector3 minScale = new Vector3(400f, 400f, 85f);
    [Tooltip("Échelle maximale (X, Y, Z)")]
    public Vector3 maxScale = new Vector3(400f, 400f, 125f);
    [Tooltip("Si coché, conserve les proportions globales. Si décoché, étire X, Y, Z indépendamment.")]
    public bool uniformScaling = true;

    [Header("Variations Organiques & Rotation FBX")]
    [Tooltip("Offset de rotation pour redresser le modèle FBX (ex: -89.98 sur X pour les modèles Blender Z-up)")]
    public Vector3 meshRotationOffset = new Vector3(-89.98f, 0f, 0f);
    [Tooltip("Aligner la rotation des brins avec la pente du sol")]
    public bool alignWithGroundNormal = true;
    [Tooltip("Layer du sol pour le raycast de placement")]
    public LayerMask groundLayer = ~0; // All layers

    [Header("Animation du Vent Organique (Maillage Unique)")]
    [Tooltip("Force de courbure du vent en mètres monde au sommet")]
    public float windStrength = 0.015f;
    [Tooltip("Vitesse de l'animation du vent")]
    public float windSpeed = 1.2f;
    /// <summary>
    /// Read only when bend weights are built, during generation or in InitCombinedMeshAnimation, so
    /// a change shows after those weights are rebuilt.
    /// </summary>
    [Tooltip("Exposant de courbure du brin (ex: 1.8)")]
    public float bendExponent = 1.8f;

    private MeshFilter _meshFilter;
    private MeshRenderer _meshRenderer;
    /// <summary>
    /// _deformedMesh is the copy shown by the filter and rewritten each frame; _baseVertices hold
    /// the rest pose and _currentVertices is a reused buffer of the same length.
    /// </summary>
    private Mesh _deformedMesh;
    private Vector3[] _baseVertices;
    private Vector3[] _currentVertices;

    // Données de vent par sommet pour animation temps réel
    [System.Serializable]
    private struct VertexWindData
    {
        /// <summary>
        /// Point the noise is sampled at; for generated blades it is the blade's spawn position,
        /// shared by all its vertices, so a blade sways as one piece scaled by height.
        /// </summary>
        public Vector2 worldPosXZ;
        /// <summary>
        /// Normalised height raised to bendExponent: 0 at the base, 1 at the top, e.g. half height
        /// with exponent 1.8 gives 0.5^1.8 ≈ 0.29.
        /// </summary>
        public float heightFactor;
    }
    /// <summary>
    /// Needs one entry per vertex of the filter's mesh, in vertex order; Update does nothing while
    /// the lengths differ.
    /// </summary>
    private VertexWindData[] _vertexWindData;

    private void Start()
    {
        InitCombinedMeshAnimation();
    }

    private void InitCombinedMeshAnimation()
    {
        _meshFilter = GetComponent<MeshFilter>();
        _meshRenderer = GetComponent<MeshRenderer>();

        if (_meshFilter == null || _meshFilter.sharedMesh == null)
        {
            return;
        }

        Mesh originalMesh = _meshFilter.sharedMesh;
        // The shared mesh is copied so per-frame vertex writes never touch the source; the copy
        // belongs to this component and is freed in ClearGrassPatch or OnDestroy.
        _deformedMesh = Instantiate(originalMesh);
        _deformedMesh.name = originalMesh.name + "_CombinedDeformed";
        _meshFilter.mesh = _deformedMesh;

        // Rest positions come from the unmodified source, so offsets never pile up across frames.
        _baseVertices = originalMesh.vertices;
        _currentVertices = new Vector3[_baseVertices.Length];

        // Pré-calcul des données de vent par sommet si nulles ou désynchronisées
        if (_vertexWindData == null || _vertexWindData.Length != _baseVertices.Length)
        {
            // Fallback weights when no matching generated data exists: height is measured along Y
            // over the mesh bounds, and each vertex samples noise at its own local XZ shifted by
            // the object's position.
            _vertexWindData = new VertexWindData[_baseVertices.Length];
            Bounds b = originalMesh.bounds;
            float minH = b.min.y;
            // The 0.001 floor keeps the division finite for a flat mesh, where every vertex then
            // gets t = 0.
            float heightSpan = Mathf.Max(0.001f, b.max.y - b.min.y);
            Vector3 parentPos = transform.position;

            for (int i = 0; i < _baseVertices.Length; i++)
            {
                Vector3 localP = _baseVertices[i];
                float t = Mathf.Clamp01((localP.y - minH) / heightSpan);
                _vertexWindData[i] = new VertexWindData
                {
                    worldPosXZ = new Vector2(parentPos.x + localP.x, parentPos.z + localP.z),
                    heightFactor = Mathf.Pow(t, bendExponent)
                };
            }
        }
    }

    /// <summary>
    /// Rebuilds every vertex from its rest position each frame; roots barely move and tips move
    /// most, because the offset scales with heightFactor.
    /// </summary>
    private void Update()
    {
        if (_deformedMesh == null || _baseVertices == null || _vertexWindData == null)
        {
            return;
        }

        // A mesh swapped after the wind data was built would make the loop read past the end of
        // one array.
        if (_baseVertices.Length != _vertexWindData.Length)
        {
            return;
        }

        // Scrolling the sample point by time makes the noise drift; windSpeed 1.2 moves it 1.2
        // noise units per second.
        float time = Time.time * windSpeed;

        for (int i = 0; i < _baseVertices.Length; i++)
        {
            VertexWindData data = _vertexWindData[i];
            float h = data.heightFactor;

            // Near-zero weights copy the rest vertex and skip both noise lookups.
            if (h < 0.0001f)
            {
                _currentVertices[i] = _baseVertices[i];
                continue;
            }

            // With a 0.4 scale, points 2.5 units apart in XZ sit one noise unit apart and sway
            // differently.
            float noiseScale = 0.4f;
            // Time is added on a different input for each axis so X and Z sway do not track each
            // other; each sample is remapped from 0..1 to -1..1, e.g. 0.75 becomes 0.5.
            float noiseX = (Mathf.PerlinNoise((data.worldPosXZ.x * noiseScale) + time, data.worldPosXZ.y * noiseScale) - 0.5f) * 2f;
            float noiseZ = (Mathf.PerlinNoise(data.worldPosXZ.x * noiseScale, (data.worldPosXZ.y * noiseScale) + time) - 0.5f) * 2f;

            // With noise 0.5, strength 0.015 and h 1, the tip shifts 0.0075.
            float dx = noiseX * windStrength * h;
            float dz = noiseZ * windStrength * h;

            Vector3 baseP = _baseVertices[i];
            _currentVertices[i] = new Vector3(baseP.x + dx, baseP.y, baseP.z + dz);
        }

        _deformedMesh.vertices = _currentVertices;
        // Note: vertex/normals do not need recalculating because the bend is a pure horizontal translation.
    }

    /// <summary>
    /// Runs the whole build at once from the context menu, in edit or play mode, choosing Destroy
    /// or DestroyImmediate to match.
    /// </summary>
    [ContextMenu("Générer le Tas d'Herbe (Objet Unique)")]
    public void GenerateGrassPatch()
    {
        // Clearing first removes the previous mesh, its animated copy and any children before the
        // temporary container is added.
        ClearGrassPatch();

        _meshFilter = GetComponent<MeshFilter>();
        _meshRenderer = GetComponent<MeshRenderer>();
        if (_meshFilter == null) _meshFilter = gameObject.AddComponent<MeshFilter>();
        if (_meshRenderer == null) _meshRenderer = gameObject.AddComponent<MeshRenderer>();

        List<GameObject> availablePrefabs = GetAvailablePrefabs();
        // With no prefab assigned it stops after clearing, leaving the object empty.
        if (availablePrefabs.Count == 0)
        {
            Debug.LogWarning("[GrassPatch] Aucun prefab d'herbe n'est assigné dans l'inspecteur !");
            return;
        }

        // Instances live under this container only until their meshes are combined; destroying it
        // at the end removes them all at once.
        GameObject tempContainer = new GameObject("TempGrassContainer");
        tempContainer.transform.SetParent(transform, false);

        // Stockage temporaire des sous-maillages par matériau pour le CombineMeshes
        Dictionary<Material, List<CombineInstance>> materialCombineMap = new Dictionary<Material, List<CombineInstance>>();
        List<VertexWindData> aggregateWindData = new List<VertexWindData>();
        List<Color32> aggregateVertexColors = new List<Color32>();
        Dictionary<Material, List<VertexWindData>> windByMaterial = new Dictionary<Material, List<VertexWindData>>();
        Dictionary<Material, List<Color32>> colorsByMaterial = new Dictionary<Material, List<Color32>>();
        // Set to the first non-null blade material; it keys blades that resolve no material of
        // their own.
        Material baseFallbackMaterial = null;

        List<Vector3> activePositions = new List<Vector3>();
        // Many candidates are rejected by falloff, holes or spacing, so tries are capped; 4000
        // blades allow 100000 tries.
        int attempts = bladeCount * 25;
        int spawnedCount = 0;
        Vector3 parentPos = transform.position;

        for (int i = 0; i < attempts && spawnedCount < bladeCount; i++)
        {
            float angle = Random.Range(0f, Mathf.PI * 2f);
            // Sampling noise on a circle of radius edgeNoiseFrequency, offset by the patch
            // position, gives a boundary that joins up at 0 and 2π and differs between patches
            // placed elsewhere.
            float noise = Mathf.PerlinNoise(
                Mathf.Cos(angle) * edgeNoiseFrequency + parentPos.x,
                Mathf.Sin(angle) * edgeNoiseFrequency + parentPos.z
            );
            // The edge radius swings by up to half of edgeOrganicJitter either way: noise 0.75,
            // jitter 0.4 and radius 3 give 3 × (1 + 0.25 × 0.4) = 3.3.
            float localEdgeRadius = radius * (1f + ((noise - 0.5f) * edgeOrganicJitter));

            // The square root spreads points evenly over the disc area instead of bunching them at
            // the centre.
            float t = Mathf.Sqrt(Random.Range(0f, 1f));
            float r = t * localEdgeRadius;

            float normalizedR = Mathf.Clamp01(t);
            // Falloff uses t, the position relative to this direction's edge, so blend is 1 at the
            // centre and 0 at the edge whatever the local radius.
            float blendFactor = Mathf.Cos(normalizedR * Mathf.PI * 0.5f);
            blendFactor = Mathf.Pow(blendFactor, spotBlendSmoothness);

            // A candidate survives with chance blendFactor + 0.015, e.g. 0.515 at half radius with
            // smoothness 2, so the outer ring stays sparse but not empty.
            if (Random.value > blendFactor + 0.015f)
                continue;

            Vector3 offset = new Vector3(
                Mathf.Cos(angle) * r,
                0f,
                Mathf.Sin(angle) * r
            );
            Vector3 spawnPos = parentPos + offset;

            if (enableNaturalHoles)
            {
                // Holes are cut in world space, so moving the patch moves its clearings.
                float holeNoise = Mathf.PerlinNoise(spawnPos.x * holeScale, spawnPos.z * holeScale);
                if (holeNoise < holeCutoff)
                    continue;
            }

            // The ray starts 5 above the flat spawn point and travels 10, so ground from 5 above
            // to 5 below the patch height can be found.
            Vector3 rayStart = spawnPos + Vector3.up * 5f;
            Quaternion meshOffsetQuat = Quaternion.Euler(meshRotationOffset);
            Quaternion randomYAxis = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            Quaternion finalWorldRot = randomYAxis * meshOffsetQuat;

            if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, 10f, groundLayer))
            {
                spawnPos = hit.point;
                if (alignWithGroundNormal)
                {
                    Quaternion groundTilt = Quaternion.FromToRotation(Vector3.up, hit.normal);
                    // The ground tilt is applied last, leaning the already spun and upright blade
                    // along the surface normal.
                    finalWorldRot = groundTilt * randomYAxis * meshOffsetQuat;
                }
            }

            // Spacing is tested on the final, ground-snapped position; a rejected candidate still
            // uses up one try.
            bool overlapping = false;
            foreach (Vector3 pos in activePositions)
            {
                if (Vector3.Distance(pos, spawnPos) < minSpacing)
                {
                    overlapping = true;
                    break;
                }
            }
            if (overlapping) continue;

            // Recorded before the mesh check, so an instance without a mesh still blocks its spot
            // without counting toward bladeCount.
            activePositions.Add(spawnPos);

            GameObject prefabToSpawn = availablePrefabs[Random.Range(0, availablePrefabs.Count)];
            GameObject bladeInstance = Instantiate(prefabToSpawn, spawnPos, finalWorldRot, tempContainer.transform);

            Vector3 finalScale;
            if (uniformScaling)
            {
                float scaleMix = Random.Range(0f, 1f);
                // One random mix for all axes keeps each axis at the same fraction between min and
                // max.
                finalScale = Vector3.Lerp(minScale, maxScale, scaleMix);
            }
            else
            {
                finalScale = new Vector3(
                    Random.Range(minScale.x, maxScale.x),
                    Random.Range(minScale.y, maxScale.y),
                    Random.Range(minScale.z, maxScale.z)
                );
            }

            if (fadeHeightToZeroAtEdge)
            {
                // Scales all axes, not only height, from 4% at the edge to full size at the
                // centre; blend 0.5 gives 0.52.
                float edgeFadeMultiplier = Mathf.Lerp(0.04f, 1f, blendFactor);
                finalScale *= edgeFadeMultiplier;
            }

            bladeInstance.transform.localScale = finalScale;

            // Récupérer le maillage et modifier directement ses sommets avant fusion
            MeshFilter bladeMF = bladeInstance.GetComponentInChildren<MeshFilter>();
            MeshRenderer bladeMR = bladeInstance.GetComponentInChildren<MeshRenderer>();

            // Only the first MeshFilter and first MeshRenderer found in the instance are used; the
            // renderer's material is the fallback when randomMaterials is empty or yields a null
            // entry.
            if (bladeMF != null && bladeMF.sharedMesh != null)
            {
                Material bladeMat = null;
                if (randomMaterials != null && randomMaterials.Count > 0)
                {
                    bladeMat = randomMaterials[Random.Range(0, randomMaterials.Count)];
                }
                if (bladeMat == null && bladeMR != null)
                {
                    bladeMat = bladeMR.sharedMaterial;
                }

                if (baseFallbackMaterial == null) baseFallbackMaterial = bladeMat;

                // Appliquer le matériau aléatoire au renderer temporaire
                if (bladeMat != null && bladeMR != null)
                {
                    bladeMR.sharedMaterial = bladeMat;
                }

                Mesh originalBladeMesh = bladeMF.sharedMesh;
                Bounds localBounds = originalBladeMesh.bounds;

                Vector3 localExtents = localBounds.extents;
                // A blade counts as Z-up only when its bounds are strictly longest along Z; ties
                // fall back to Y.
                bool isZHeightAxis = localExtents.z > localExtents.y && localExtents.z > localExtents.x;

                float minH = isZHeightAxis ? localBounds.min.z : localBounds.min.y;
                float maxH = isZHeightAxis ? localBounds.max.z : localBounds.max.y;
                float heightSpan = Mathf.Max(0.001f, maxH - minH);

                // Tapering edits a copy, since writing into the shared mesh would change the
                // source mesh wherever it is used.
                Mesh bladeMeshCopy = Instantiate(originalBladeMesh);
                Vector3[] verts = bladeMeshCopy.vertices;

                if (enableTipTapering)
                {
                    for (int v = 0; v < verts.Length; v++)
                    {
                        float hNorm = Mathf.Clamp01(((isZHeightAxis ? verts[v].z : verts[v].y) - minH) / heightSpan);
                        // Width falls from 1 at the base to tipThicknessRatio at the top: with
                        // 0.65 and exponent 1.3, half height gives 1 − 0.35 × 0.5^1.3 ≈ 0.86.
                        float taperScale = Mathf.Lerp(1f, tipThicknessRatio, Mathf.Pow(hNorm, tipTaperExponent));

                        // Only the two axes across the blade shrink, toward the mesh's local
                        // origin; the height axis is untouched, so the weights below still read
                        // the original heights.
                        if (isZHeightAxis)
                        {
                            verts[v].x *= taperScale;
                            verts[v].y *= taperScale;
                        }
                        else
                        {
                            verts[v].x *= taperScale;
                            verts[v].z *= taperScale;
                        }
                    }

                    bladeMeshCopy.vertices = verts;
                    bladeMeshCopy.RecalculateBounds();
                }

                // Transformer les vertices en coordonnées locales du GrassPatch (parent)
                Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
                Matrix4x4 bladeToWorld = bladeInstance.transform.localToWorldMatrix;
                // Maps blade space into this object's local space, so combined vertices sit
                // relative to the patch and follow it when it moves.
                Matrix4x4 finalBladeTransform = worldToLocal * bladeToWorld;

                CombineInstance combineInstance = new CombineInstance
                {
                    mesh = bladeMeshCopy,
                    transform = finalBladeTransform
                };

                // Blades with no resolvable material are placed in no group, so their geometry is
                // dropped from the mesh, and so are their wind and colour entries below.
                Material matKey = bladeMat != null ? bladeMat : baseFallbackMaterial;
                if (matKey != null)
                {
                    if (!materialCombineMap.ContainsKey(matKey))
                    {
                        materialCombineMap[matKey] = new List<CombineInstance>();
                        windByMaterial[matKey] = new List<VertexWindData>();
                        colorsByMaterial[matKey] = new List<Color32>();
                    }
                    materialCombineMap[matKey].Add(combineInstance);
                }

                // Calcul de l'alpha gradué aux bords
                byte alphaByte = (byte)Mathf.Clamp((int)(blendFactor * 255f), 0, 255);
                // Alpha follows the placement falloff, so blend 0.5 gives 127; with the fade off
                // every vertex is opaque white.
                Color32 vStandardColor = new Color32(255, 255, 255, applyVertexColorAlphaFade ? alphaByte : (byte)255);

                // Wind and colour entries are kept per material group, in blade order per vertex,
                // and appended below in the order the groups are combined into the final mesh.
                for (int v = 0; matKey != null && v < verts.Length; v++)
                {
                    // Weights are measured in the blade's own space along its detected height
                    // axis, before the combine transform, so a tilted or Z-up blade still gets 0
                    // at its base and 1 at its tip.
                    float vH = Mathf.Clamp01(((isZHeightAxis ? verts[v].z : verts[v].y) - minH) / heightSpan);
                    windByMaterial[matKey].Add(new VertexWindData
                    {
                        worldPosXZ = new Vector2(spawnPos.x, spawnPos.z),
                        heightFactor = Mathf.Pow(vH, bendExponent)
                    });
                    colorsByMaterial[matKey].Add(vStandardColor);
                }

                spawnedCount++;
            }
        }

        // CONSTRUIRE LA LISTE DES SOUS-MAILLAGES
        List<Material> finalMaterials = new List<Material>();
        List<CombineInstance> finalSubMeshesCombines = new List<CombineInstance>();

        // Wind and colour lists are appended in the same iteration that adds the group's mesh and
        // material, keeping all of them in one order.
        foreach (var kvp in materialCombineMap)
        {
            Material mat = kvp.Key;
            List<CombineInstance> subCombines = kvp.Value;
            aggregateWindData.AddRange(windByMaterial[mat]);
            aggregateVertexColors.AddRange(colorsByMaterial[mat]);

            Mesh subMesh = new Mesh();
            // 32-bit indices let a group exceed the 65535 vertices that 16-bit indices allow.
            subMesh.indexFormat = IndexFormat.UInt32;
            // Merges the group's blades into one submesh and bakes each blade's matrix into its
            // vertices.
            subMesh.CombineMeshes(subCombines.ToArray(), true, true);

            // CombineMeshes copies the vertices, so each blade's tapered copy is freed once its
            // group is built.
            foreach (CombineInstance bladeCombine in subCombines)
            {
                if (Application.isPlaying) Destroy(bladeCombine.mesh);
                else DestroyImmediate(bladeCombine.mesh);
            }

            CombineInstance subCombineEntry = new CombineInstance
            {
                mesh = subMesh,
                transform = Matrix4x4.identity
            };

            finalSubMeshesCombines.Add(subCombineEntry);
            finalMaterials.Add(mat);
        }

        // FUSIONNER TOUS LES SOUS-MAILLAGES EN UN SEUL MESH FINAL
        Mesh combinedFinalMesh = new Mesh();
        combinedFinalMesh.name = name + "_CombinedGrassMesh";
        combinedFinalMesh.indexFormat = IndexFormat.UInt32;

        // With no groups the final mesh stays empty.
        if (finalSubMeshesCombines.Count > 0)
        {
            // On combine toutes les sous-groupes SANS les mélanger spatialement (garde les matériaux séparés par blocs)
            combinedFinalMesh.CombineMeshes(finalSubMeshesCombines.ToArray(), false, false);
        }

        // The per-material meshes were only inputs of this combine, so they are freed too.
        foreach (CombineInstance groupCombine in finalSubMeshesCombines)
        {
            if (Application.isPlaying) Destroy(groupCombine.mesh);
            else DestroyImmediate(groupCombine.mesh);
        }

        // Appliquer les Vertex Colors dégradées aux bords si activé
        if (applyVertexColorAlphaFade && aggregateVertexColors.Count == combinedFinalMesh.vertexCount)
        {
            combinedFinalMesh.colors32 = aggregateVertexColors.ToArray();
        }

        // Assigner le maillage final au composant MeshFilter du parent
        _meshFilter.sharedMesh = combinedFinalMesh;

        // Assigner les matériaux correspondants dans l'ordre des sous-maillages
        if (finalMaterials.Count > 0)
        {
            // Material order matches submesh order because both come from the same group loop.
            _meshRenderer.sharedMaterials = finalMaterials.ToArray();
        }
        else if (baseFallbackMaterial != null)
        {
            _meshRenderer.sharedMaterial = baseFallbackMaterial;
        }

        // Sauvegarder les données de vent globales
        _vertexWindData = aggregateWindData.ToArray();

        // NETTOYAGE ULTRA-SÉCURISÉ
        if (Application.isPlaying) Destroy(tempContainer);
        else DestroyImmediate(tempContainer);

        // RÉINITIALISER L'ANIMATION DU VENT
        InitCombinedMeshAnimation();
        // The filter now shows the animated copy made from the combined mesh, which nothing
        // holds any more.
        if (Application.isPlaying) Destroy(combinedFinalMesh);
        else DestroyImmediate(combinedFinalMesh);
        Debug.Log("🌾 Herbe aux pointes affinées (Tapering) générée en UN SEUL GAMEOBJECT avec succès !");
    }

    /// <summary>
    /// Removes every child of this object, not only generated ones, and leaves the filter with no
    /// mesh.
    /// </summary>
    [ContextMenu("Effacer l'Herbe")]
    public void ClearGrassPatch()
    {
        _meshFilter = GetComponent<MeshFilter>();
        if (_meshFilter != null)
        {
            _meshFilter.sharedMesh = null;
        }

        List<GameObject> childrenToDestroy = new List<GameObject>();
        foreach (Transform child in transform)
        {
            childrenToDestroy.Add(child.gameObject);
        }

        foreach (GameObject child in childrenToDestroy)
        {
            if (Application.isPlaying) Destroy(child);
            else DestroyImmediate(child);
        }

        // With these cleared, Update returns at once until InitCombinedMeshAnimation runs again.
        _vertexWindData = null;
        _baseVertices = null;
        // The animated copy is freed here, since OnDestroy can no longer reach it once dropped.
        if (_deformedMesh != null)
        {
            if (Application.isPlaying) Destroy(_deformedMesh);
            else DestroyImmediate(_deformedMesh);
        }
        _deformedMesh = null;
    }

    /// <summary>
    /// Unassigned slots are skipped; callers pick from the list by a uniform random index.
    /// </summary>
    private List<GameObject> GetAvailablePrefabs()
    {
        List<GameObject> prefabs = new List<GameObject>();
        if (prefabPetit != null) prefabs.Add(prefabPetit);
        if (prefabMoyen != null) prefabs.Add(prefabMoyen);
        if (prefabGrand != null) prefabs.Add(prefabGrand);
        return prefabs;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 0.9f, 0.3f, 0.35f);
        // Shows the base radius only; edge jitter can push the real boundary inside or outside it.
        Gizmos.DrawWireSphere(transform.position, radius);
    }

    /// <summary>
    /// Frees the animated copy when the object is destroyed without ClearGrassPatch having run.
    /// </summary>
    private void OnDestroy()
    {
        if (_deformedMesh != null)
        {
            Destroy(_deformedMesh);
        }
    }
}
