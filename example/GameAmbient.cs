// The Game scene's ambient parts: wind, a tree dropping leaves, a leaf spawner, a grass patch, the rain,
// the hourglass, a painterly randomized rock and the near-camera fading, one object each.
using System.Collections.Generic;
using Environment;
using PainterlyMaterialLab;
using UnityEngine;
using UnityEngine.VFX;

static partial class Scenes
{
    // Flat quads in the XZ plane, one island each (as a tree's leaf cards).
    static Mesh LeafCards(string name, float half, params Vector3[] centres)
    {
        // The lists grow by four vertices and six indices per centre, so n centres give 4n
        // vertices and 2n triangles.
        var v = new List<Vector3>();
        var t = new List<int>();
        foreach (var c in centres)
        {
            // i is the index of this quad's first corner; the second centre starts at 4, which
            // gives triangles 4,6,5 and 5,6,7.
            int i = v.Count;
            v.Add(c + new Vector3(-half, 0f, -half)); v.Add(c + new Vector3(half, 0f, -half));
            v.Add(c + new Vector3(-half, 0f, half)); v.Add(c + new Vector3(half, 0f, half));
            // The corners are added as (-x,-z), (+x,-z), (-x,+z), (+x,+z), so both triangles share
            // the diagonal from corner 1 to corner 2.
            t.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
        }
        // Only positions and triangles are set here; no normals or UVs are filled in.
        return new Mesh { name = name, vertices = v.ToArray(), triangles = t.ToArray() };
    }

    /// <summary>
    /// Makes a positioned object, then sets its MeshFilter.sharedMesh and
    /// MeshRenderer.sharedMaterial by field name through Add.
    /// </summary>
    static GameObject Shape(string name, Transform parent, Vector3 position, Mesh mesh, Material material)
    {
        var go = Obj(name, parent, position);
        Add<MeshFilter>(go, ("sharedMesh", mesh));
        Add<MeshRenderer>(go, ("sharedMaterial", material));
        return go;
    }

    /// <summary>
    /// Each call builds a new Material, so two calls with one name still give two separate
    /// materials, as with the HerbeClaire used by the blade and the one in the patch's list.
    /// </summary>
    static Material Mat(string name, Shader shader) => new Material(shader) { name = name };

    static partial void JoinAmbient()
    {
        Add<FoliageWindController>(Obj("WindController"));

        // Prefab assets: kept under an inactive holder, their copies are active roots.
        var prefabs = Obj("Prefabs");
        // Deactivated before the leaf and blade are parented under it, so those prefab objects are
        // inactive in the hierarchy from their creation.
        prefabs.SetActive(false);
        var foliage = Shader.Declare("Universal/FoliageWind", "_BaseColor", "_Color");
        // One leaf material serves both the falling-leaf prefab and the tree's cards.
        var leafMat = Mat("Feuille", foliage);
        // A single 0.1 by 0.1 card centred on the pivot.
        var leaf = Shape("FallingLeaf", prefabs.transform, Vector3.zero, LeafCards("LeafCard", 0.05f, Vector3.zero), leafMat);
        Add<FallingLeaf>(leaf);
        // A blade 0.04 wide at its foot narrowing to 0.02 at 0.3 high, standing in the XY plane
        // with its foot at the pivot.
        var blade = Shape("GrassBlade", prefabs.transform, Vector3.zero, new Mesh
        {
            name = "Blade",
            vertices = new[] { new Vector3(-0.02f, 0f, 0f), new Vector3(0.02f, 0f, 0f), new Vector3(-0.01f, 0.3f, 0f), new Vector3(0.01f, 0.3f, 0f) },
            triangles = new[] { 0, 2, 1, 1, 2, 3 },
        }, Mat("HerbeClaire", foliage));

        // Four 0.6-wide cards around a root at (-6, 4, 6) that has no parent.
        var tree = Shape("TreeFoliage", null, new Vector3(-6f, 4f, 6f),
            LeafCards("TreeLeaves", 0.3f, new Vector3(-1f, 0f, 0f), new Vector3(1.4f, 0.2f, 0.1f), new Vector3(0f, 0.4f, 1.2f), new Vector3(0.3f, -0.2f, -1.1f)), leafMat);
        // The tree and the spawner below share the one leaf prefab but keep separate caps, 12 here
        // and 20 there.
        Add<TreeFoliageWindAndLeaves>(tree, ("leafPrefab", leaf), ("maxActiveLeaves", 12));

        Add<FallingLeafSpawner>(Obj("FallingLeafSpawner", null, new Vector3(5f, 0f, 8f)), ("leafPrefab", leaf), ("maxActiveLeaves", 20));

        var grass = Obj("GrassPatch", null, new Vector3(6f, 0f, 3f));
        // Heights scale by 0.8 to 1.3, so a 0.3 blade ends between 0.24 and 0.39 high, while
        // widths stay at scale 1.
        var patch = Add<GrassPatch>(grass, ("prefabPetit", blade), ("bladeCount", 120), ("radius", 1.5f),
            ("minScale", new Vector3(1f, 0.8f, 1f)), ("maxScale", new Vector3(1f, 1.3f, 1f)), ("meshRotationOffset", Vector3.zero),
            ("randomMaterials", new List<Material> { Mat("HerbeClaire", foliage), Mat("HerbeSeche", foliage) }));
        // Called only after Add has written every field above, so the generation reads these
        // values.
        patch.GenerateGrassPatch(); // the context-menu tool, as the patch was generated in the editor

        Shader.Declare("Universal Render Pipeline/Particles/Unlit", "_BaseMap", "_BaseColor", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull");
        // The 30-second loop becomes 1,323,000 mono samples at 44,100 Hz through
        // AudioClip.OfSeconds.
        Add<RainController>(Obj("RainSystem"), ("rainAudioClip", AudioClip.OfSeconds("RainLoop", 30f)));

        var sablier = Obj("Sablier", null, new Vector3(-2f, 1f, 5f));
        var sand = Mat("Sable", Shader.Declare("Custom/SandFill", "_FillLevel"));
        // Both bulbs are 0.4-square cards 0.25 above and below the hourglass centre and share the
        // one sand Material, so a change to that material shows on both.
        var top = Shape("Top", sablier.transform, new Vector3(0f, 0.25f, 0f), LeafCards("Bulb", 0.2f, Vector3.zero), sand);
        var bottom = Shape("Bottom", sablier.transform, new Vector3(0f, -0.25f, 0f), LeafCards("Bulb", 0.2f, Vector3.zero), sand);
        // The trail effect sits on a child object and is handed to the controller below together
        // with both bulb renderers.
        var trail = Add<VisualEffect>(Obj("Trail", sablier.transform));
        Add<SablierController>(sablier, ("bulbeTop", top.GetComponent<Renderer>()), ("bulbeBottom", bottom.GetComponent<Renderer>()),
            ("trail", trail), ("dureeEcoulement", 4f));

        var painterlyShader = Shader.Declare("Custom/Painterly", "_BaseColor");
        var painterly = new[] { Mat("Painterly_A", painterlyShader), Mat("Painterly_B", painterlyShader), Mat("Painterly_C", painterlyShader) };
        // The rock starts with Painterly_A; the randomizer receives all three materials and is
        // told to pick on Awake.
        var rock = Shape("PainterlyRock", null, new Vector3(3f, 0.5f, 4f), LeafCards("Rock", 0.5f, Vector3.zero), painterly[0]);
        Add<PainterlyMaterialRandomizer>(rock, ("materials", painterly), ("randomizeOnAwake", true));

        // A bush beside the camera's path: it dithers out when the camera comes close.
        var bush = Shape("Bush", null, new Vector3(0.8f, 1.5f, -3f), LeafCards("Bush", 0.4f, Vector3.zero),
            Mat("BushFade", Shader.Declare("Custom/NearCameraFade", "_BaseColor", "_NearCameraFadeAlpha")));
        // The occluder sits on the bush itself, while a single manager object is made for the
        // scene.
        Add<NearCameraOccluder>(bush);
        Add<NearCameraOcclusionManager>(Obj("NearCameraOcclusionManager"));
    }
}
