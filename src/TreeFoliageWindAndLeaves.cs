/*
 * Groups the mesh's vertices into islands of triangle-connected vertices and takes each island's
 * mean local position. Optionally, it pulls each island part of the way toward its nearest
 * neighbour in the XZ plane and writes the result into a cloned mesh. A static dictionary shared
 * by every instance caches the results per source mesh, welding flag and rounded strength, so
 * trees that share a mesh reuse one welded mesh and one set of centre arrays. Update then spawns
 * leaf prefabs at random island centres on a timer, up to a cap, and gives each one a FallingLeaf
 * configured from this component's fields. No leaf spawns until InitAndWeldMesh has filled the
 * centres, which Start does.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class TreeFoliageWindAndLeaves : MonoBehaviour
{
    [Header("Correction Maillage Blender (Souder Feuilles Volantes)")]
    public bool fixBlenderFloatingLeaves = true;
    [Range(0.1f, 1f)]
    public float blenderWeldStrength = 0.65f;
    [Header("Chute de Feuilles")]
    public bool enableLeafDrop = true;
    public GameObject leafPrefab;
    public float spawnInterval = 0.7f;
    public int maxActiveLeaves = 60;

    [Header("Échelle des Feuilles Tombantes")]
    public Vector3 minScale = new Vector3(0.8f, 0.8f, 0.8f);
    public Vector3 maxScale = new Vector3(1.2f, 1.2f, 1.2f);
    public bool uniformScaling = true;

    [Header("Physique des Feuilles Tombantes")]
    public float fallSpeed = 1.1f;
    public float swayAmount = 0.85f;
    public float swaySpeed = 2.8f;
    public float lifetime = 10f;
    public float fadeOutDuration = 2f;

    /// <summary>
    /// Leaves spawned by this tree. A destroyed leaf compares equal to null and is pruned just
    /// before the cap check.
    /// </summary>
    private readonly List<GameObject> _activeLeaves = new List<GameObject>();

    private int _islandCount;
    /// <summary>
    /// These are parallel arrays indexed by island, in mesh local space. After welding, they hold
    /// the shifted X/Z values.
    /// </summary>
    private float[] _islandCenterX;
    private float[] _islandCenterY;
    private float[] _islandCenterZ;
    private float _spawnTimer;

    /// <summary>
    /// The cache is shared by all instances. Strength enters the key in thousandths, so 0.65
    /// becomes 650, and 0.6504 maps to the same entry.
    /// </summary>
    private static readonly Dictionary<(Mesh, bool, int), FoliageWeldData> _weldCache = new Dictionary<(Mesh, bool, int), FoliageWeldData>();

    /// <summary>
    /// weldedMesh stays null when welding is off or the mesh has a single island.
    /// </summary>
    private struct FoliageWeldData
    {
        public Mesh weldedMesh;
        public float[] centerX;
        public float[] centerY;
        public float[] centerZ;
    }

    private void Start()
    {
        InitAndWeldMesh();
    }

    [ContextMenu("Fixer et Souder le Maillage Blender")]
    public void InitAndWeldMesh()
    {
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return;

        Mesh originalMesh = mf.sharedMesh;
        // A filter already holding a welded mesh from the cache is traced back to its source, so
        // calling the command again does not weld the islands a second time.
        foreach (var cached in _weldCache)
        {
            if (cached.Value.weldedMesh == originalMesh) originalMesh = cached.Key.Item1;
        }
        // Cache key: includes the welding configuration (Enabled state + Strength)
        var cacheKey = (originalMesh, fixBlenderFloatingLeaves, Mathf.RoundToInt(blenderWeldStrength * 1000f));

        if (_weldCache.TryGetValue(cacheKey, out var weldData))
        {
            // The cached entry is reused only if its centres exist and, with welding on, a welded
            // mesh exists. A single-island mesh cached with welding on has a null mesh, so it is
            // recomputed on each call.
            if (weldData.centerX != null)
            {
                // Cache is valid for this exact configuration
                if (!fixBlenderFloatingLeaves || weldData.weldedMesh != null)
                {
                    _islandCenterX = weldData.centerX;
                    _islandCenterY = weldData.centerY;
                    _islandCenterZ = weldData.centerZ;
                    _islandCount = weldData.centerX.Length;

                    if (fixBlenderFloatingLeaves && weldData.weldedMesh != null)
                    {
                        mf.sharedMesh = weldData.weldedMesh;
                    }
                    return;
                }
            }
        }

        // Unity returns copies of these arrays, so editing verts leaves the source asset untouched
        // until the array is assigned to the clone.
        Vector3[] verts = originalMesh.vertices;
        int[] tris = originalMesh.triangles;
        int vertexCount = verts.Length;

        // An empty mesh returns early and leaves the island fields as they were, with no cache
        // entry added.
        if (vertexCount == 0 || tris.Length == 0) return;

        // Union-Find structure to cluster islands
        int[] parent = new int[vertexCount];
        int[] rank = new int[vertexCount];

        // Find function with path compression
        int Find(int x)
        {
            // Path halving: each step points x at its grandparent, which shortens later lookups.
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        // Union function with union-by-rank
        void Union(int a, int b)
        {
            int rootA = Find(a);
            int rootB = Find(b);
            if (rootA == rootB) return;

            // The shallower tree is hung under the deeper one, and the rank grows only when both
            // depths are equal.
            if (rank[rootA] < rank[rootB])
            {
                int temp = rootA;
                rootA = rootB;
                rootB = temp;
            }
            parent[rootB] = rootA;
            if (rank[rootA] == rank[rootB])
            {
                rank[rootA]++;
            }
        }

        // Initialized parents
        for (int i = 0; i < vertexCount; i++)
        {
            parent[i] = i;
        }

        // Build clusters by connecting triangles
        for (int i = 0; i < tris.Length; i += 3)
        {
            // Two unions per triangle link all three corners. A vertex used by no triangle stays
            // an island of its own.
            Union(tris[i], tris[i + 1]);
            Union(tris[i + 1], tris[i + 2]);
        }

        // Collect clusters into dictionary
        Dictionary<int, List<int>> clusters = new Dictionary<int, List<int>>();
        for (int i = 0; i < vertexCount; i++)
        {
            // Every vertex is grouped under its final root. For example, triangles (0,1,2) and
            // (3,4,5) yield two clusters of three vertices each.
            int root = Find(i);
            if (!clusters.ContainsKey(root))
            {
                clusters[root] = new List<int>();
            }
            clusters[root].Add(i);
        }

        _islandCount = clusters.Count;
        _islandCenterX = new float[_islandCount];
        _islandCenterY = new float[_islandCount];
        _islandCenterZ = new float[_islandCount];

        int[][] islandVertexIndices = new int[_islandCount][];
        int clusterIdx = 0;

        // The enumeration order fixes each island's index, and islandVertexIndices uses that same
        // index.
        foreach (var kvp in clusters)
        {
            List<int> indices = kvp.Value;
            islandVertexIndices[clusterIdx] = indices.ToArray();

            float sumX = 0f;
            float sumY = 0f;
            float sumZ = 0f;

            for (int i = 0; i < indices.Count; i++)
            {
                sumX += verts[indices[i]].x;
                sumY += verts[indices[i]].y;
                sumZ += verts[indices[i]].z;
            }

            // Each centre is a plain mean in local space. Its height is kept so leaves spawn in
            // the foliage, whatever the tree's pivot; welding below moves X/Z only.
            float centerX = sumX / indices.Count;
            float centerY = sumY / indices.Count;
            float centerZ = sumZ / indices.Count;

            _islandCenterX[clusterIdx] = centerX;
            _islandCenterY[clusterIdx] = centerY;
            _islandCenterZ[clusterIdx] = centerZ;

            clusterIdx++;
        }

        // Process Welding Shift if enabled
        if (fixBlenderFloatingLeaves && _islandCount > 1)
        {
            // For each island, this finds the nearest other centre by XZ distance only and moves
            // the island by blenderWeldStrength of the gap. For example, with a centre at x=2, the
            // nearest at x=0 and strength 0.65, the shift is -1.3 and the new x is 0.7. Centres
            // are updated in place as the loop goes, so later islands measure against the already
            // shifted earlier ones.
            for (int i = 0; i < _islandCount; i++)
            {
                float myX = _islandCenterX[i];
                float myZ = _islandCenterZ[i];

                float minDistSq = float.MaxValue;
                float nearestTargetX = myX;
                float nearestTargetZ = myZ;

                for (int j = 0; j < _islandCount; j++)
                {
                    if (i == j) continue;

                    float dx = myX - _islandCenterX[j];
                    float dz = myZ - _islandCenterZ[j];
                    float distSq = dx * dx + dz * dz;

                    if (distSq < minDistSq)
                    {
                        minDistSq = distSq;
                        nearestTargetX = _islandCenterX[j];
                        nearestTargetZ = _islandCenterZ[j];
                    }
                }

                float shiftX = (nearestTargetX - myX) * blenderWeldStrength;
                float shiftZ = (nearestTargetZ - myZ) * blenderWeldStrength;

                _islandCenterX[i] += shiftX;
                _islandCenterZ[i] += shiftZ;

                int[] islandIndices = islandVertexIndices[i];
                for (int v = 0; v < islandIndices.Length; v++)
                {
                    int vertIndex = islandIndices[v];
                    verts[vertIndex].x += shiftX;
                    verts[vertIndex].z += shiftZ;
                }
            }

            // Apply unshared mesh clone to prevent modifying source assets
            Mesh weldedMesh = Instantiate(originalMesh);
            weldedMesh.name = originalMesh.name + "_Welded";
            weldedMesh.vertices = verts;
            // The vertices have moved, so the bounds are recomputed to match them.
            weldedMesh.RecalculateBounds();

            mf.sharedMesh = weldedMesh;

            // Save cache
            _weldCache[cacheKey] = new FoliageWeldData
            {
                weldedMesh = weldedMesh,
                centerX = _islandCenterX,
                centerY = _islandCenterY,
                centerZ = _islandCenterZ
            };

            Debug.Log($"🔧 Maillage Blender corrigé : {_islandCount} feuilles ressoudées ! (mis en cache)");
        }
        else
        {
            // Save cache for non-welded configuration (welded mesh is null)
            _weldCache[cacheKey] = new FoliageWeldData
            {
                weldedMesh = null,
                centerX = _islandCenterX,
                centerY = _islandCenterY,
                centerZ = _islandCenterZ
            };
        }
    }

    private void Update()
    {
        // Nothing spawns before island centres exist, for example when the mesh was missing or
        // empty.
        if (!enableLeafDrop || leafPrefab == null || _islandCount == 0) return;

        _spawnTimer += Time.deltaTime;
        if (_spawnTimer >= spawnInterval)
        {
            // The timer is reset rather than reduced, so at most one leaf spawns per frame and any
            // overshoot is dropped. When the cap is reached, the next attempt waits a full
            // interval.
            _spawnTimer = 0f;
            _activeLeaves.RemoveAll(l => l == null);

            if (_activeLeaves.Count < maxActiveLeaves)
            {
                SpawnLeaf();
            }
        }
    }

    private void SpawnLeaf()
    {
        // The integer Range excludes its upper bound, so the result is a valid island index.
        int index = UnityEngine.Random.Range(0, _islandCount);

        Vector3 spawnLocalPos = new Vector3(_islandCenterX[index], _islandCenterY[index], _islandCenterZ[index]);
        // TransformPoint applies the tree's position, rotation and scale to the local centre.
        Vector3 spawnWorldPos = transform.TransformPoint(spawnLocalPos);

        Quaternion randomRot = Quaternion.Euler(
            UnityEngine.Random.Range(0f, 360f),
            UnityEngine.Random.Range(0f, 360f),
            UnityEngine.Random.Range(0f, 360f)
        );

        GameObject leaf = Instantiate(leafPrefab, spawnWorldPos, randomRot);

        // Scale randomization config
        Vector3 randomScale;
        // Uniform scaling uses one t for all axes. With the defaults, t=0.5 gives (1,1,1).
        // Otherwise each axis is drawn independently between its min and max.
        if (uniformScaling)
        {
            float t = UnityEngine.Random.Range(0f, 1f);
            randomScale = Vector3.Lerp(minScale, maxScale, t);
        }
        else
        {
            randomScale = new Vector3(
                UnityEngine.Random.Range(minScale.x, maxScale.x),
                UnityEngine.Random.Range(minScale.y, maxScale.y),
                UnityEngine.Random.Range(minScale.z, maxScale.z)
            );
        }
        leaf.transform.localScale = randomScale;

        // An existing FallingLeaf on the prefab is reused. Either way, its settings are
        // overwritten after instantiation.
        FallingLeaf fall = leaf.GetComponent<FallingLeaf>();
        if (fall == null)
        {
            fall = leaf.AddComponent<FallingLeaf>();
        }

        fall.fallSpeed = fallSpeed;
        fall.swayAmount = swayAmount;
        fall.swaySpeed = swaySpeed;
        fall.lifetime = lifetime;
        fall.fadeOutDuration = fadeOutDuration;

        _activeLeaves.Add(leaf);
    }
}
