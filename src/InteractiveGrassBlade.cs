using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class InteractiveGrassBlade : MonoBehaviour
{
    private MeshFilter _meshFilter;
    private Mesh _deformedMesh;
    private Vector3[] _baseVertices;
    private Vector3[] _currentVertices;
    private float[] _heightFactors;
    private bool _heightAxisIsZ;
    private bool _isInitialized;

    /// <summary>
    /// Initialise le maillage unique et calcule les poids de plié par sommet.
    /// </summary>
    public void InitBlade(float bendExponent)
    {
        if (_isInitialized) return;

        _meshFilter = GetComponent<MeshFilter>();
        if (_meshFilter == null || _meshFilter.sharedMesh == null) return;

        Mesh originalMesh = _meshFilter.sharedMesh;
        _deformedMesh = Instantiate(originalMesh);
        _deformedMesh.name = originalMesh.name + "_Deformed";
        _meshFilter.mesh = _deformedMesh;

        _baseVertices = originalMesh.vertices;
        _currentVertices = new Vector3[_baseVertices.Length];
        _heightFactors = new float[_baseVertices.Length];

        Bounds b = originalMesh.bounds;
        Vector3 e = b.extents;
        if (e.z > e.y && e.z > e.x)
        {
            _heightAxisIsZ = true;
        }
        else
        {
            _heightAxisIsZ = false;
        }

        float minH = _heightAxisIsZ ? b.min.z : b.min.y;
        float maxH = _heightAxisIsZ ? b.max.z : b.max.y;
        // The height span is clamped to 0.001 so a flat mesh does not divide by zero.
        float heightSpan = Mathf.Max(0.001f, maxH - minH);

        for (int i = 0; i < _baseVertices.Length; i++)
        {
            Vector3 p = _baseVertices[i];
            float localY = _heightAxisIsZ ? p.z : p.y;
            float t = Mathf.Clamp01((localY - minH) / heightSpan);
            
            // Courbe croissante exponentielle
            _heightFactors[i] = Mathf.Pow(t, bendExponent);
        }

        _isInitialized = true;
        // The component is disabled after setup; bending happens only through ApplyWindSway calls.
        enabled = false;
    }

    /// <summary>
    /// Applique la courbure de flexion locale dans l'espace local de la brin.
    /// </summary>
    public void ApplyWindSway(float windX, float windZ)
    {
        if (!_isInitialized || _baseVertices == null || _baseVertices.Length == 0)
        {
            return;
        }

        Vector3 s = transform.lossyScale;
        // Absolute values clamped to 0.001 avoid dividing by zero or by a negative scale.
        float absScaleX = Mathf.Max(0.001f, Mathf.Abs(s.x));
        float absScaleZ = Mathf.Max(0.001f, Mathf.Abs(s.z));

        // Transformer le vent mondial en vecteur local de la brin (rotation, scale, tilt normal du sol)
        Vector3 worldWind = new Vector3(windX, 0f, windZ);
        // InverseTransformDirection removes rotation only. The divisions below undo the scale, so
        // world displacement comes out at about the requested size.
        Vector3 localWind = transform.InverseTransformDirection(worldWind);

        // Mise à l'échelle pour compenser les proportions non-uniformes
        float dx_local = localWind.x / absScaleX;
        // A Z-up blade stands through a -90° X rotation, so the world Z wind lands on its local Y.
        float dz_local = _heightAxisIsZ ? localWind.y / Mathf.Max(0.001f, Mathf.Abs(s.y)) : localWind.z / absScaleZ;

        for (int i = 0; i < _baseVertices.Length; i++)
        {
            float h = _heightFactors[i];
            Vector3 baseP = _baseVertices[i];

            // On Z-up meshes, local Y is the horizontal axis that the world Z wind maps to.
            if (_heightAxisIsZ)
            {
                // La brin est modélisée verticalement le long de l'axe Z (ex: Blender Z-up)
                // La courbure décale les sommets du plan local X-Y
                _currentVertices[i] = new Vector3(
                    baseP.x + (dx_local * h),
                    baseP.y + (dz_local * h),
                    baseP.z
                );
            }
            else
            {
                // La brin est modélisée le long de l'axe Y
                // La courbure décale les sommets du plan local X-Z
                _currentVertices[i] = new Vector3(
                    baseP.x + (dx_local * h),
                    baseP.y,
                    baseP.z + (dz_local * h)
                );
            }
        }

        _deformedMesh.vertices = _currentVertices;
        // Note: pas besoin de recalculer les normales car la courbure est une pure translation horizontale de la silhouette.
    }

    private void OnDestroy()
    {
        if (_deformedMesh != null)
        {
            Destroy(_deformedMesh);
        }
    }
}
