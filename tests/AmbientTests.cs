/*
 * Checks the ambient scene components against simulated frames supplied by the World base class:
 * the sand timer, foliage wind, falling leaves and their spawners, grass patches, material
 * randomizing, near-camera occlusion and rain. Each test builds objects with Obj, Shape or Prefab
 * and adds components inside Host.Build, giving serialized fields as name and value pairs. It then
 * advances time with Run or a single Host.Step(Frame) and reads transforms, material values,
 * property blocks and global shader vectors. The small meshes are shaped so that heights, island
 * centres and distances come out as round numbers the assertions can be worked out from. Several
 * tests end by requiring Host.Exceptions to be empty, so a component that throws during a frame
 * fails even when its visible state looks right.
 */
using System.Collections.Generic;
using System.Linq;
using Environment;
using PainterlyMaterialLab;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

public class AmbientTests : World
{
    // A Y-up blade of height 1 (roots at y = 0), or a Z-up one.
    static Mesh Blade(bool zUp = false)
    {
        Vector3 P(float x, float h) => zUp ? new Vector3(x, 0f, h) : new Vector3(x, h, 0f);
        // Vertices 0 and 1 are the roots, 2 and 3 sit half way up and 4 is the tip. The grass
        // tests index the tip as 4 and expect a sway that scales with each vertex's height.
        return new Mesh { name = "Blade", vertices = new[] { P(-0.1f, 0f), P(0.1f, 0f), P(-0.05f, 0.5f), P(0.05f, 0.5f), P(0f, 1f) }, triangles = new[] { 0, 2, 1, 1, 2, 3, 2, 4, 3 } };
    }

    // Flat quads in the XZ plane, one island each.
    static Mesh Cards(float half, params Vector3[] centres)
    {
        var v = new List<Vector3>(); var t = new List<int>();
        foreach (var c in centres)
        {
            // Offsetting by the running vertex count makes each quad's triangles use only its own
            // four vertices. No vertex is shared, so every card stays a separate island: two
            // centres give eight vertices, and the second quad's triangles start at index 4.
            int i = v.Count;
            v.AddRange(new[] { c + new Vector3(-half, 0f, -half), c + new Vector3(half, 0f, -half), c + new Vector3(-half, 0f, half), c + new Vector3(half, 0f, half) });
            t.AddRange(new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 });
        }
        return new Mesh { name = "Cards", vertices = v.ToArray(), triangles = t.ToArray() };
    }

    /// <summary>
    /// The shader declares only the listed properties. The occluder tests tell a fade material from
    /// an opaque one purely by whether _NearCameraFadeAlpha is among them.
    /// </summary>
    static Material Mat(string name, params string[] props) => new Material(Shader.Declare("Test/" + name, props)) { name = name };

    static GameObject Shape(string name, Transform parent, Vector3 pos, Mesh mesh, Material mat)
    {
        var go = Obj(name, parent, pos);
        // A null mesh leaves the object with a renderer but no MeshFilter, which is the setup the
        // randomizer and occluder tests use.
        if (mesh != null) Add<MeshFilter>(go, ("sharedMesh", mesh));
        Add<MeshRenderer>(go, ("sharedMaterial", mat));
        return go;
    }

    // A prefab asset: under an inactive holder, its copies are active roots.
    static GameObject Prefab(Mesh mesh, bool withLeaf)
    {
        var holder = Obj("Prefabs");
        // Keeping the holder inactive is why the template's own FallingLeaf is not counted by
        // FindObjectsByType in the spawner tests.
        holder.SetActive(false);
        var go = Shape("Leaf", holder.transform, Vector3.zero, mesh, Mat("Leaf", "_BaseColor"));
        if (withLeaf) Add<FallingLeaf>(go);
        return go;
    }

    static float Fade(GameObject go)
    {
        var b = new MaterialPropertyBlock();
        go.GetComponent<Renderer>().GetPropertyBlock(b);
        // An empty block means the component never wrote to this renderer. Returning NaN lets
        // tests tell an untouched object from one set back to alpha 1.
        return b.isEmpty ? float.NaN : b.GetFloat("_NearCameraFadeAlpha");
    }

    static GameObject MainCamera(Vector3 pos)
    {
        var cam = Obj("Main Camera", null, pos);
        // The MainCamera tag is what lets components that follow or measure from the main camera
        // find this object.
        cam.tag = "MainCamera";
        Add<Camera>(cam);
        return cam;
    }

    // ── SablierController ──
    [Fact]
    public void Hourglass_drains_then_flips_about_z_and_restarts()
    {
        var glass = Obj("Sablier");
        var sand = Mat("Sand", "_FillLevel");
        var top = Shape("Top", glass.transform, new Vector3(0f, 0.25f, 0f), Blade(), sand).GetComponent<Renderer>();
        var bottom = Shape("Bottom", glass.transform, new Vector3(0f, -0.45f, 0f), Blade(), sand).GetComponent<Renderer>();
        var trail = Add<VisualEffect>(Obj("Trail", glass.transform));
        // dureeEcoulement 2 s is the time to empty a bulb and dureeAnimationFlip 0.5 s the time to
        // turn the glass. Every number checked below is worked from these two timings.
        Host.Build(() => Add<SablierController>(glass, ("bulbeTop", top), ("bulbeBottom", bottom), ("trail", trail), ("dureeEcoulement", 2f), ("dureeAnimationFlip", 0.5f)));

        Run(0.8f);
        // After 0.8 s of a 2 s drain, the top holds 1 - 0.8 / 2 = 0.6 and the bottom 0.8 / 2 =
        // 0.4.
        Assert.Equal(0.6f, top.sharedMaterial.GetFloat("_FillLevel"), 2);
        Assert.Equal(0.4f, bottom.sharedMaterial.GetFloat("_FillLevel"), 2);
        Assert.Equal(0f, sand.GetFloat("_FillLevel")); // each bulb drains its own copy
        // The bottom blade's base is at -0.45 and its height is 1, so a 0.4 fill puts the plane at
        // -0.45 + 0.4 × 1 = -0.05.
        Assert.Equal(-0.05f, trail.GetFloat("CollisionHeight"), 2); // 40% up the lower bulb (-0.45 .. 0.55)

        Run(2f); // drained at 2 s, flipped by 2.5 s, then 0.3 s into the next cycle
        // At 2.8 s the half turn about z has finished, leaving the glass at 180 degrees.
        Assert.Equal(180f, glass.transform.localEulerAngles.z, 1);
        // The bottom renderer is now the upper bulb. 0.3 s into a 2 s drain gives 1 - 0.3 / 2 =
        // 0.85.
        Assert.InRange(bottom.sharedMaterial.GetFloat("_FillLevel"), 0.8f, 0.9f); // the full bulb is now on top and drains
        // The trail plays while sand runs, stops once the bulb is empty, and plays again when the
        // next cycle starts after the flip.
        Assert.Equal(new[] { "OnPlay", "OnStop", "OnPlay" }, trail.events);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Hourglass_explosion_mode_sends_its_event_once_and_freezes()
    {
        var glass = Obj("Sablier");
        var top = Shape("Top", glass.transform, Vector3.up, Blade(), Mat("Sand", "_FillLevel")).GetComponent<Renderer>();
        var trail = Add<VisualEffect>(Obj("Trail", glass.transform));
        Host.Build(() => Add<SablierController>(glass, ("bulbeTop", top), ("trail", trail), ("dureeEcoulement", 1f),
            ("modeFinCycle", SablierController.FinDeCycle.ExplosionFinale), ("nomEventExplosion", "Boom")));
        // Three drain periods of 1 s fit in 3 s, yet the events show a single drain and a single
        // explosion, with no restart.
        Run(3f);
        Assert.Equal(new[] { "OnPlay", "Boom" }, trail.events);
        Assert.Equal(0f, top.sharedMaterial.GetFloat("_FillLevel"));
        // This mode never flips, so the glass keeps its starting rotation.
        Assert.Equal(0f, glass.transform.localEulerAngles.z, 3);
        Assert.False(trail.HasFloat("CollisionHeight")); // no lower bulb: no collision plane
    }

    // ── FoliageWindController ──
    [Fact]
    public void Wind_controller_sets_the_global_wind_each_frame_and_zero_when_disabled()
    {
        var wind = Obj("Wind");
        var c = (FoliageWindController)null;
        // The direction (3, 4) has length 5 and normalizes to (0.6, 0.8). The global vector
        // carries this direction in x and y, the strength 2 in z and the speed 1.5 in w.
        Host.Build(() => c = Add<FoliageWindController>(wind, ("windDirection", new Vector2(3f, 4f)), ("strength", 2f), ("speed", 1.5f), ("gustAmount", 0.5f), ("gustFrequency", 0.25f)));
        Assert.Equal(new Vector4(0.6f, 0.8f, 2f, 1.5f), Shader.GetGlobalVector("_GlobalFoliageWind")); // on enable, no gust at t = 0
        Run(1f); // a quarter gust cycle: 1 + 0.5
        var v = Shader.GetGlobalVector("_GlobalFoliageWind");
        // With gustFrequency 0.25, t = 1 s is a quarter cycle, the gust's peak, so the strength is
        // 2 × (1 + 0.5) = 3. The direction stays at (0.6, 0.8).
        Assert.Equal(3f, v.z, 2);
        Assert.Equal(0.6f, v.x, 4);
        c.enabled = false;
        // Disabling zeroes the global at once, without waiting for a frame.
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_GlobalFoliageWind"));
    }

    [Fact]
    public void Wind_without_direction_blows_along_x_and_a_deep_gust_keeps_strength_positive()
    {
        Host.Build(() => Add<FoliageWindController>(Obj("Wind"), ("windDirection", Vector2.zero), ("gustAmount", 2f), ("gustFrequency", 0.25f)));
        Run(3f); // gust trough: 1 - 2
        var v = Shader.GetGlobalVector("_GlobalFoliageWind");
        // A zero direction cannot be normalized, so the wind falls back to +x.
        Assert.Equal(1f, v.x); Assert.Equal(0f, v.y);
        // At t = 3 s, three quarters of a cycle, the gust factor is 1 - 2 = -1. Instead of going
        // negative, the strength comes out at the small positive value 0.0001.
        Assert.Equal(0.0001f, v.z, 5);
    }

    // ── FallingLeaf ──
    [Fact]
    public void Falling_leaf_falls_spins_fades_and_is_destroyed_at_its_lifetime()
    {
        var leaf = Shape("Leaf", null, new Vector3(0f, 10f, 0f), Cards(0.05f, Vector3.zero), Mat("Leaf", "_BaseColor"));
        Host.Build(() => Add<FallingLeaf>(leaf, ("fallSpeed", 1f), ("lifetime", 3f), ("fadeOutDuration", 1f)));
        Run(1f);
        // Falling at 1 per second for 1 s from y = 10 gives 9.
        Assert.Equal(9f, leaf.transform.position.y, 2);
        Assert.NotEqual(Quaternion.identity, leaf.transform.rotation);
        var block = new MaterialPropertyBlock();
        leaf.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.True(block.isEmpty); // no fade before the last second

        // The clock is now at 2.5 s. The fade starts at lifetime - fadeOutDuration = 2 s, so half
        // of the 1 s fade has run and alpha is 0.5, written to both _BaseColor and _Color in the
        // property block.
        Run(1.5f);
        leaf.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.Equal(0.5f, block.GetColor("_BaseColor").a, 1);
        Assert.Equal(0.5f, block.GetColor("_Color").a, 1);
        Run(0.6f);
        // At 3.1 s the 3 s lifetime is over, and the destroyed leaf compares equal to null.
        Assert.True(leaf == null);
    }

    // ── FallingLeafSpawner ──
    [Fact]
    public void Leaf_spawner_drops_copies_in_its_disc_up_to_its_cap()
    {
        var prefab = Prefab(Cards(0.05f, Vector3.zero), withLeaf: true);
        Host.Build(() => Add<FallingLeafSpawner>(Obj("Spawner", null, new Vector3(10f, 0f, 0f)), ("leafPrefab", prefab), ("spawnRadius", 2f), ("spawnHeight", 5f),
            ("spawnInterval", 0.5f), ("maxActiveLeaves", 3), ("fallSpeed", 0f), ("swayAmount", 0f), ("lifetime", 100f)));
        // A 0.5 s interval allows more than three spawns in 2.6 s, so finding exactly three shows
        // the maxActiveLeaves cap at work.
        Run(2.6f);
        var leaves = Object.FindObjectsByType<FallingLeaf>();
        Assert.Equal(3, leaves.Length);
        foreach (var l in leaves)
        {
            // fallSpeed and swayAmount 0 keep each copy where it was placed, so its position still
            // shows the 2 m disc around x = 10 and the 5 m spawnHeight.
            var p = l.transform.position;
            Assert.InRange(new Vector2(p.x - 10f, p.z).magnitude, 0f, 2.0001f);
            Assert.Equal(5f, p.y, 3);
            Assert.Equal(100f, l.lifetime); // the spawner's settings, not the prefab's
        }
        Object.Destroy(leaves[0].gameObject);
        // 0.6 s is longer than one 0.5 s interval, so a spawn is due for the slot that Destroy
        // freed.
        Run(0.6f);
        Assert.Equal(3, Object.FindObjectsByType<FallingLeaf>().Length); // a freed slot is refilled
    }

    // ── TreeFoliageWindAndLeaves ──
    [Fact]
    public void Tree_welds_its_leaf_islands_once_per_mesh_and_drops_leaves_from_their_centres()
    {
        var mesh = Cards(0.1f, new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f));
        var prefab = Prefab(Cards(0.05f, Vector3.zero), withLeaf: false);
        var a = Shape("TreeA", null, new Vector3(0f, 3f, 0f), mesh, Mat("Foliage"));
        var b = Shape("TreeB", null, new Vector3(10f, 3f, 0f), mesh, Mat("Foliage"));
        (string, object)[] settings = { ("leafPrefab", prefab), ("blenderWeldStrength", 0.5f), ("spawnInterval", 0.1f), ("maxActiveLeaves", 2), ("fallSpeed", 0f), ("swayAmount", 0f), ("lifetime", 50f) };
        Host.Build(() => { Add<TreeFoliageWindAndLeaves>(a, settings); Add<TreeFoliageWindAndLeaves>(b, settings); });
        Run(0.5f);

        var welded = a.GetComponent<MeshFilter>().sharedMesh;
        Assert.NotSame(mesh, welded);
        // Both trees use the same source mesh, so the second tree gets back the first tree's
        // welded copy instead of welding again.
        Assert.Same(welded, b.GetComponent<MeshFilter>().sharedMesh); // cached per mesh
        // The left island moves half way to the right one (centre 0), the right one half way back to it (centre 1).
        Assert.Equal(new[] { -0.1f, 0.1f, -0.1f, 0.1f, 0.9f, 1.1f, 0.9f, 1.1f }, welded.vertices.Select(v => (float)System.Math.Round(v.x, 4)));
        Assert.Equal(-2.1f, mesh.vertices[0].x, 4); // the source mesh is untouched

        var leaves = Object.FindObjectsByType<FallingLeaf>();
        // Two leaves per tree. The prefab carries no FallingLeaf, so these four were given one
        // when spawned.
        Assert.Equal(4, leaves.Length);
        // The welded island centres sit at local x 0 and 1. Offset by each tree's position, they
        // give (0, 3, 0) and (1, 3, 0) for TreeA and (10, 3, 0) and (11, 3, 0) for TreeB.
        var spots = new[] { new Vector3(0f, 3f, 0f), new Vector3(1f, 3f, 0f), new Vector3(10f, 3f, 0f), new Vector3(11f, 3f, 0f) };
        Assert.All(leaves, l => Assert.Contains(spots, s => (s - l.transform.position).magnitude < 1e-3f));
        // As with the spawner, each leaf takes the tree's lifetime of 50.
        Assert.All(leaves, l => Assert.Equal(50f, l.lifetime));
    }

    [Fact]
    public void Tree_without_welding_keeps_its_mesh_and_one_without_triangles_drops_nothing()
    {
        var prefab = Prefab(Cards(0.05f, Vector3.zero), withLeaf: true);
        var mesh = Cards(0.1f, new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f));
        var plain = Shape("Plain", null, Vector3.zero, mesh, Mat("Foliage"));
        // One vertex and no triangles means there is no island to drop a leaf from.
        var empty = Shape("Empty", null, new Vector3(50f, 0f, 0f), new Mesh { vertices = new[] { Vector3.zero } }, Mat("Foliage"));
        Host.Build(() =>
        {
            Add<TreeFoliageWindAndLeaves>(plain, ("leafPrefab", prefab), ("fixBlenderFloatingLeaves", false), ("spawnInterval", 0.1f), ("fallSpeed", 0f), ("swayAmount", 0f));
            Add<TreeFoliageWindAndLeaves>(empty, ("leafPrefab", prefab), ("spawnInterval", 0.1f));
        });
        Run(0.5f);
        // With fixBlenderFloatingLeaves false, the filter keeps the very same mesh object.
        Assert.Same(mesh, plain.GetComponent<MeshFilter>().sharedMesh);
        var leaves = Object.FindObjectsByType<FallingLeaf>();
        Assert.NotEmpty(leaves);
        Assert.All(leaves, l => Assert.Equal(2f, Mathf.Abs(l.transform.position.x), 3)); // the unwelded island centres
        // The tree without triangles has to get through its frames without throwing.
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Tree_with_its_pivot_at_the_base_drops_leaves_from_the_foliage_and_a_second_weld_changes_nothing()
    {
        var mesh = Cards(0.1f, new Vector3(-2f, 2f, 0f), new Vector3(2f, 2.5f, 0f)); // foliage 2 m and 2.5 m above the pivot
        var prefab = Prefab(Cards(0.05f, Vector3.zero), withLeaf: false);
        var tree = Shape("Tree", null, new Vector3(0f, 1f, 0f), mesh, Mat("Foliage"));
        TreeFoliageWindAndLeaves foliage = null;
        Host.Build(() => foliage = Add<TreeFoliageWindAndLeaves>(tree, ("leafPrefab", prefab), ("blenderWeldStrength", 0.5f), ("spawnInterval", 0.1f), ("fallSpeed", 0f), ("swayAmount", 0f)));
        Run(0.5f);
        var leaves = Object.FindObjectsByType<FallingLeaf>();
        Assert.NotEmpty(leaves);
        // The heights are not pulled together. The x centres move from -2 to 0 and from 2 to 1,
        // while heights 2 and 2.5 stay and are raised by the tree's y = 1 to 3 and 3.5.
        Assert.All(leaves, l => Assert.Contains(new[] { new Vector3(0f, 3f, 0f), new Vector3(1f, 3.5f, 0f) }, s => (s - l.transform.position).magnitude < 1e-3f));

        var welded = tree.GetComponent<MeshFilter>().sharedMesh;
        var shown = welded.vertices;
        foliage.InitAndWeldMesh(); // the context-menu command, once more
        Assert.Same(welded, tree.GetComponent<MeshFilter>().sharedMesh);
        // A repeated half-way pull would move the islands again, so the second call must leave
        // both the mesh object and its vertices as they were.
        Assert.Equal(shown, tree.GetComponent<MeshFilter>().sharedMesh.vertices);
    }

    // ── GrassPatch ──
    [Fact]
    public void Grass_patch_sways_blade_tips_within_its_strength_and_keeps_the_roots()
    {
        var mesh = Blade();
        var go = Shape("Grass", null, new Vector3(0.3f, 0f, 0.7f), mesh, Mat("Grass"));
        // With bendExponent 1, the height weight is the height itself, which gives the bound 0.1 ×
        // y checked below.
        Host.Build(() => Add<GrassPatch>(go, ("windStrength", 0.1f), ("windSpeed", 1f), ("bendExponent", 1f)));
        Run(1f);
        var shown = go.GetComponent<MeshFilter>().sharedMesh;
        // The patch sways a copy and leaves the source mesh alone.
        Assert.NotSame(mesh, shown);
        var first = shown.vertices;
        Run(0.5f);
        var then = shown.vertices;
        var base0 = mesh.vertices;
        for (int i = 0; i < base0.Length; i++)
        {
            Vector3 d = then[i] - base0[i];
            // The sway is horizontal only, so no vertex changes height.
            Assert.Equal(0f, d.y);
            float bound = 0.1f * base0[i].y; // strength × height weight
            // The tip at y = 1 may move up to 0.1 in x and in z, the middle vertices up to 0.05,
            // and the roots not at all.
            Assert.InRange(Mathf.Abs(d.x), 0f, bound + 1e-6f);
            Assert.InRange(Mathf.Abs(d.z), 0f, bound + 1e-6f);
        }
        Assert.Equal(base0[0], then[0]); // roots stay anchored
        Assert.NotEqual(first[4], then[4]); // the tip keeps moving
        Assert.Equal(new Vector3(0f, 1f, 0f), mesh.vertices[4]); // the source mesh is untouched
    }

    [Fact]
    public void Grass_patch_generator_plants_blades_on_the_ground_per_material_and_clear_removes_them()
    {
        Add<BoxCollider>(Obj("Ground"), ("size", new Vector3(20f, 1f, 20f))); // top at y = 0.5
        var blade = Prefab(Blade(), withLeaf: false);
        var small = Prefab(new Mesh { vertices = new[] { new Vector3(-0.1f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0f, 1f, 0f) }, triangles = new[] { 0, 2, 1 } }, withLeaf: false);
        var go = Obj("Grass");
        // Scale is fixed to one, the rotation offset is zero, and edge height fade, tip tapering
        // and jitter are all off. Every blade therefore stands exactly 1 m tall, so the height
        // checks below can be exact.
        var patch = Add<GrassPatch>(go, ("prefabPetit", blade), ("prefabMoyen", small), ("bladeCount", 30), ("radius", 2f), ("minScale", Vector3.one), ("maxScale", Vector3.one),
            ("meshRotationOffset", Vector3.zero), ("fadeHeightToZeroAtEdge", false), ("enableTipTapering", false), ("edgeOrganicJitter", 0f),
            ("randomMaterials", new List<Material> { Mat("Green"), Mat("Dry") }));
        patch.GenerateGrassPatch();

        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        // 30 blades of at most five vertices each give at most 150 vertices.
        Assert.InRange(mesh.vertexCount, 3, 150);
        var verts = mesh.vertices;
        // The box's top is at y = 0.5 and both prefabs are 1 m tall, so the blades span 0.5 to
        // 1.5.
        Assert.Equal(0.5f, verts.Min(v => v.y), 3); // rooted on the ground found by raycast
        Assert.Equal(1.5f, verts.Max(v => v.y), 3);
        // The bound is the 2 m radius plus the blades' half width of 0.1.
        Assert.All(verts, v => Assert.InRange(new Vector2(v.x, v.z).magnitude, 0f, 2f + 0.1f));
        // The two random materials yield two renderer materials and two sub-meshes.
        Assert.Equal(2, go.GetComponent<MeshRenderer>().sharedMaterials.Length); // one sub-mesh per material
        Assert.Equal(2, mesh.subMeshCount);
        var colors = mesh.colors32;
        Assert.Equal(mesh.vertexCount, colors.Length);
        Assert.Contains(colors, c => c.a < 255); // fading toward the rim
        // Each blade starts with its two roots: both carry the alpha of the blade's own distance to the centre.
        var roots = Enumerable.Range(0, verts.Length).Where(i => Mathf.Abs(verts[i].y - 0.5f) < 1e-4f).ToArray();
        // Stepping by two relies on both prefab meshes listing their roots as vertices 0 and 1, so
        // roots appear in adjacent pairs.
        for (int k = 0; k < roots.Length; k += 2)
        {
            Vector3 root = (verts[roots[k]] + verts[roots[k + 1]]) * 0.5f;
            // The expected alpha is cos²(d / radius × π / 2). A blade rooted 1 m out with radius 2
            // gets cos²(π / 4) = 0.5, about 127 out of 255.
            float fade = Mathf.Pow(Mathf.Cos(new Vector2(root.x, root.z).magnitude / 2f * Mathf.PI * 0.5f), 2f);
            // The window of -2 to +1 allows for rounding the alpha to a byte.
            Assert.InRange(colors[roots[k]].a, fade * 255f - 2f, fade * 255f + 1f);
            Assert.Equal(colors[roots[k]].a, colors[roots[k + 1]].a);
        }
        Run(0.5f);
        Assert.Equal(0, go.transform.childCount); // the temporary blades are gone
        var swayed = go.GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.All(roots, i => Assert.Equal(verts[i], swayed[i])); // roots stay anchored
        // At least one vertex has moved, so the combined mesh is being swayed.
        Assert.Contains(Enumerable.Range(0, verts.Length), i => swayed[i] != verts[i]);

        patch.ClearGrassPatch();
        // Clearing removes the combined mesh from the filter.
        Assert.Null(go.GetComponent<MeshFilter>().sharedMesh);
        // A frame after clearing must not throw on the missing mesh.
        Run(0.1f);
        Assert.Empty(Host.Exceptions);
    }

    // ── InteractiveGrassBlade ──
    [Fact]
    public void Grass_blade_bends_its_tip_by_the_world_wind_and_keeps_its_root()
    {
        var mesh = Blade();
        var go = Shape("Blade", null, Vector3.zero, mesh, Mat("Grass"));
        // The blade is turned 90 degrees about y and stretched 2 × in x and z. The expected
        // numbers only hold if the world wind is turned and scaled back into the blade's local
        // space.
        go.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        go.transform.localScale = new Vector3(2f, 1f, 2f);
        var blade = Add<InteractiveGrassBlade>(go);
        blade.InitBlade(1f);
        // After InitBlade the component stays disabled, so here the blade moves only through
        // direct ApplyWindSway calls.
        Assert.False(blade.enabled);
        // The wind is 0.1 along world x and 0 along world z.
        blade.ApplyWindSway(0.1f, 0f);

        var bent = go.GetComponent<MeshFilter>().sharedMesh.vertices;
        // Displacements are measured in world space, so the rotation and scale drop out of the
        // expected numbers.
        Vector3 Moved(int i) => go.transform.TransformPoint(bent[i]) - go.transform.TransformPoint(mesh.vertices[i]);
        Assert.Equal(0f, Moved(0).magnitude, 4);
        Assert.Equal(0.1f, Moved(4).x, 4); // the tip moves by the wind in world space
        Assert.Equal(0.05f, Moved(2).x, 4); // half way up, half as much
        Assert.Equal(0f, Moved(4).z, 4);
    }

    [Fact]
    public void Z_up_blade_bends_with_world_z_wind_and_nothing_bends_before_init()
    {
        var go = Shape("Blade", null, Vector3.zero, Blade(zUp: true), Mat("Grass"));
        go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f); // stood up as the patch does
        var blade = Add<InteractiveGrassBlade>(go);
        // This call comes before InitBlade, so the tip has to stay at its source position (0, 0,
        // 1).
        blade.ApplyWindSway(0.1f, 0.1f);
        Assert.Equal(new Vector3(0f, 0f, 1f), go.GetComponent<MeshFilter>().sharedMesh.vertices[4]);

        blade.InitBlade(1f);
        // With the blade stood up, local z points along world y, and this wind of 0.1 blows along
        // world z.
        blade.ApplyWindSway(0f, 0.1f);
        var tip = go.transform.TransformPoint(go.GetComponent<MeshFilter>().sharedMesh.vertices[4]);
        // The tip moves 0.1 along world z and stays at height 1.
        Assert.Equal(0.1f, tip.z, 4);
        Assert.Equal(1f, tip.y, 4);
    }

    // ── PainterlyMaterialRandomizer ──
    [Fact]
    public void Painterly_randomizer_assigns_its_seeded_pick_on_awake()
    {
        var mats = new[] { Mat("A"), Mat("B"), Mat("C"), Mat("D") };
        var rock = Shape("Rock", null, Vector3.zero, null, Mat("Plain"));
        Host.Build(() => Add<PainterlyMaterialRandomizer>(rock, ("materials", mats), ("randomizeOnAwake", true), ("seed", 42)));
        // The expectation recomputes the pick with System.Random(42) over the four materials.
        // Build alone, with randomizeOnAwake, has already applied it.
        Assert.Same(mats[new System.Random(42).Next(0, 4)], rock.GetComponent<Renderer>().sharedMaterial);
    }

    [Fact]
    public void Painterly_randomizer_waits_for_its_menu_call_targets_children_and_skips_empty_slots()
    {
        var mats = new[] { Mat("A"), Mat("B"), Mat("C") };
        var plain = Mat("Plain");
        // The group has no renderer of its own, so the picks land on its children's renderers.
        var parent = Obj("Group", null, new Vector3(1f, 2f, 3f));
        var kids = new[] { Shape("K1", parent.transform, Vector3.zero, null, plain), Shape("K2", parent.transform, Vector3.right, null, plain) };
        PainterlyMaterialRandomizer r = null;
        Host.Build(() => r = Add<PainterlyMaterialRandomizer>(parent, ("materials", mats), ("useSharedMaterial", false)));
        // Without randomizeOnAwake, nothing changes until ApplyRandomMaterial is called.
        Assert.All(kids, k => Assert.Same(plain, k.GetComponent<Renderer>().sharedMaterial));

        r.ApplyRandomMaterial();
        var picks = kids.Select(k => k.GetComponent<Renderer>().sharedMaterial).ToArray();
        Assert.All(picks, m => Assert.Contains(m, mats));
        r.ApplyRandomMaterial(); // seed 0: derived from name and place, so the same picks again
        Assert.Equal(picks, kids.Select(k => k.GetComponent<Renderer>().sharedMaterial));

        Host.Set(r, "materials", new Material[] { null });
        Host.Set(r, "targetRenderers", new[] { kids[0].GetComponent<Renderer>() });
        // The list now holds only a null slot and K1 is the only target, so K1 keeps its earlier
        // pick instead of being set to null.
        r.ApplyRandomMaterial();
        Assert.Same(picks[0], kids[0].GetComponent<Renderer>().sharedMaterial);
    }

    // ── NearCameraOccluder + NearCameraOcclusionManager ──
    [Fact]
    public void Occluder_fades_its_object_near_the_camera_and_restores_it_when_disabled()
    {
        var cam = MainCamera(new Vector3(0f, 0f, -2.5f)); // 2 m from the bush's bounds
        var bush = Shape("Bush", null, Vector3.zero, null, Mat("Fade", "_NearCameraFadeAlpha"));
        NearCameraOccluder occ = null;
        // fadeStartDistance 3 and hideDistance 1 map a distance of 2 m to (2 - 1) / (3 - 1) = 0.5.
        // That is full alpha at 3 m or more and 0 at 1 m or less.
        Host.Build(() => occ = Add<NearCameraOccluder>(bush, ("fadeStartDistance", 3f), ("hideDistance", 1f)));
        Host.Step(Frame);
        Assert.Equal(0.9f, Fade(bush), 3); // eased at 6 per second
        Run(0.2f);
        // 0.2 s at 6 per second covers the remaining 0.4, so the fade has reached its 0.5 target.
        Assert.Equal(0.5f, Fade(bush), 3);
        cam.transform.position = new Vector3(0f, 0f, -1f);
        Run(0.2f);
        // The camera is now 0.5 m from the bounds, inside hideDistance, so the alpha goes to 0.
        Assert.Equal(0f, Fade(bush));
        occ.enabled = false;
        // Disabling writes alpha 1 back at once.
        Assert.Equal(1f, Fade(bush));
    }

    [Fact]
    public void Occluder_without_fade_material_hides_with_hysteresis_only_when_allowed()
    {
        var cam = MainCamera(new Vector3(0f, 0f, -0.9f));
        var rock = Shape("Rock", null, Vector3.zero, null, Mat("Opaque"));
        var plain = Shape("Plain", null, new Vector3(0f, 0f, 0.1f), null, Mat("Opaque"));
        Host.Build(() =>
        {
            // 0.8 + 0.35 = 1.15 m: once hidden, the rock is shown again only beyond that distance.
            Add<NearCameraOccluder>(rock, ("hideDistance", 0.8f), ("hysteresis", 0.35f), ("fallbackDisableRenderer", true));
            Add<NearCameraOccluder>(plain, ("hideDistance", 0.8f));
        });
        // A camera 0.9 m in front of the origin is 0.4 m from the rock's bounds, under
        // hideDistance 0.8.
        Run(0.1f);
        Assert.False(rock.GetComponent<Renderer>().enabled);
        Assert.True(plain.GetComponent<Renderer>().enabled); // no fallback: left alone
        cam.transform.position = new Vector3(0f, 0f, -1.5f); // 1.0 m: inside the hysteresis band
        Run(0.1f);
        Assert.False(rock.GetComponent<Renderer>().enabled);
        // At -1.7 the camera is 1.2 m from the bounds, past the 1.15 m band, so the renderer comes
        // back.
        cam.transform.position = new Vector3(0f, 0f, -1.7f);
        Run(0.1f);
        Assert.True(rock.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Occluder_on_a_camera_fades_the_scene_near_it_and_hides_only_unprotected_small_renderers()
    {
        var near = Shape("Near", null, new Vector3(0f, 0f, 2.5f), null, Mat("Fade", "_NearCameraFadeAlpha"));
        var far = Shape("Far", null, new Vector3(0f, 0f, 20f), null, Mat("Fade", "_NearCameraFadeAlpha"));
        var rock = Shape("Rock", null, new Vector3(0.5f, 0f, 0.5f), null, Mat("Opaque"));
        var player = Shape("PlayerBody", null, new Vector3(-0.5f, 0f, 0.5f), null, Mat("Opaque"));
        player.tag = "Player";
        var cam = Obj("Cam");
        var own = Shape("OwnLens", cam.transform, Vector3.zero, null, Mat("Fade", "_NearCameraFadeAlpha"));
        NearCameraOccluder occ = null;
        // hideNonFadeMaterials lets this camera-held occluder switch off opaque renderers near the
        // camera, not just fade the ones that can fade.
        Host.Build(() => { Add<Camera>(cam); occ = Add<NearCameraOccluder>(cam, ("fadeStartDistance", 3f), ("hideDistance", 1f), ("hideNonFadeMaterials", true)); });
        Host.Step(Frame);
        Assert.Equal(0.5f, Fade(near), 3); // 2 m away: half, at once
        Assert.Equal(1f, Fade(far));
        Assert.True(float.IsNaN(Fade(own))); // the camera's own objects are never touched
        // The rock is opaque and close, so it is switched off. The body at the mirrored spot is
        // kept because it is tagged Player.
        Assert.False(rock.GetComponent<Renderer>().enabled);
        Assert.True(player.GetComponent<Renderer>().enabled);

        occ.enabled = false;
        // Disabling undoes both the fade and the hiding.
        Assert.Equal(1f, Fade(near));
        Assert.True(rock.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Manager_drives_registered_occluders_at_its_interval_and_hands_them_back_when_it_leaves()
    {
        MainCamera(new Vector3(0f, 0f, -1f));
        var bush = Shape("Bush", null, Vector3.zero, null, Mat("Fade", "_NearCameraFadeAlpha"));
        NearCameraOccluder occ = null; NearCameraOcclusionManager mgr = null;
        Host.Build(() =>
        {
            occ = Add<NearCameraOccluder>(bush, ("fadeStartDistance", 3f), ("hideDistance", 1f));
            // Once the manager takes over, alpha changes only on its updates every 0.1 s, by
            // fadeSpeed 2 per second.
            mgr = Add<NearCameraOcclusionManager>(Obj("Manager"), ("updateInterval", 0.1f), ("fadeSpeed", 2f));
        });
        Run(0.05f);
        Assert.True(float.IsNaN(Fade(bush))); // not the occluder's own pass
        // By 0.15 s the first update has run, taking 2 × 0.1 = 0.2 off the starting alpha of 1.
        Run(0.1f);
        Assert.InRange(Fade(bush), 0.75f, 0.82f); // one step of 2/s over the interval
        Run(0.1f);
        // A second update takes it to 0.8 - 0.2 = 0.6.
        Assert.InRange(Fade(bush), 0.55f, 0.65f);

        occ.enabled = false;
        mgr.enabled = false;
        occ.enabled = true; // re-enabled with no manager: back to its own pass
        Run(0.2f);
        // On its own pass the occluder eases at 6 per second, so 0.2 s is enough to go from 1 to
        // the 0 called for at 0.5 m from the bounds.
        Assert.Equal(0f, Fade(bush));
    }

    [Fact]
    public void Occluder_leaves_off_a_renderer_other_code_switched_off()
    {
        MainCamera(new Vector3(0f, 0f, -2.5f));
        var bush = Shape("Bush", null, Vector3.zero, null, Mat("Fade", "_NearCameraFadeAlpha"));
        Host.Build(() => Add<NearCameraOccluder>(bush, ("fadeStartDistance", 3f), ("hideDistance", 1f)));
        Run(0.1f);
        // The renderer is switched off from outside while only partly faded, and the occluder does
        // not turn it back on.
        bush.GetComponent<Renderer>().enabled = false;
        Run(0.1f);
        Assert.False(bush.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Disabling_an_older_manager_leaves_the_occluders_with_the_newer_one()
    {
        MainCamera(new Vector3(0f, 0f, -1f));
        var bush = Shape("Bush", null, Vector3.zero, null, Mat("Fade", "_NearCameraFadeAlpha"));
        NearCameraOcclusionManager older = null;
        Host.Build(() =>
        {
            Add<NearCameraOccluder>(bush, ("fadeStartDistance", 3f), ("hideDistance", 1f));
            older = Add<NearCameraOcclusionManager>(Obj("Level A"), ("updateInterval", 0.1f));
            Add<NearCameraOcclusionManager>(Obj("Level B"), ("updateInterval", 0.1f));
        });
        // This runs before any frame, so the occluder has to stay with Level B's manager.
        older.enabled = false;
        // 0.05 s is shorter than the 0.1 s interval, so Level B's manager has not written yet.
        Run(0.05f);
        Assert.True(float.IsNaN(Fade(bush))); // still the newer manager's, not its own pass
    }

    // ── RainController ──
    [Fact]
    public void Rain_builds_on_enable_follows_the_player_and_stops_smoothly()
    {
        // Declares the particle shader the rain material is made from, with the two properties the
        // test reads back.
        Shader.Declare("Universal Render Pipeline/Particles/Unlit", "_BaseMap", "_Surface");
        var player = Obj("Player", null, new Vector3(5f, 0f, 3f));
        player.tag = "Player";
        var root = Obj("RainSystem");
        RainController rain = null;
        // enableRain keeps its default here, so Build alone starts both emission and audio.
        Host.Build(() => rain = Add<RainController>(root, ("rainAudioClip", AudioClip.OfSeconds("Rain", 30f))));

        var ps = root.transform.Find("RainStreaks").GetComponent<ParticleSystem>();
        Assert.Same(ps, rain.ActiveRainSystem);
        Assert.True(ps.isEmitting);
        // The streaks sit 12 m above the root, and the root has already been moved onto the
        // Player-tagged object.
        Assert.Equal(new Vector3(0f, 12f, 0f), ps.transform.localPosition);
        Assert.Equal(new Vector3(5f, 0f, 3f), root.transform.position);
        Assert.Equal(12f * 14f * 0.6f, ps.emission.rateOverTime.constant, 3);
        var mat = ps.GetComponent<ParticleSystemRenderer>().sharedMaterial;
        var tex = (Texture2D)mat.GetTexture("_BaseMap");
        // The streak texture is generated at 8 × 64.
        Assert.Equal((8, 64), (tex.width, tex.height));
        // _Surface 1 is URP's transparent surface type, and 3000 is Unity's Transparent render
        // queue.
        Assert.Equal(1f, mat.GetFloat("_Surface"));
        Assert.Equal(3000, mat.renderQueue);
        var audio = root.GetComponent<AudioSource>();
        Assert.True(audio.isPlaying && audio.loop);
        Assert.Equal(0.3f, audio.volume, 4);

        player.transform.position = new Vector3(20f, 1f, -4f);
        Host.Step(Frame);
        // One frame is enough for the root to catch up with the moved player.
        Assert.Equal(player.transform.position, root.transform.position);

        // Emission stops at once, while the audio fades out over 1 s.
        rain.StopRainSmooth(1f);
        Assert.False(ps.isEmitting);
        Assert.True(ps.isPlaying); // drops in flight finish their fall
        Run(0.5f);
        // Half way through a 1 s fade from 0.3 leaves about 0.15.
        Assert.InRange(audio.volume, 0.14f, 0.16f); // half way down
        // By 1.1 s the fade is over: the audio has stopped and no particles remain in play.
        Run(0.6f);
        Assert.False(audio.isPlaying);
        Assert.False(ps.isPlaying);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Rain_off_at_start_stays_silent_caps_its_emission_and_can_follow_the_camera()
    {
        MainCamera(new Vector3(1f, 2f, 3f));
        var root = Obj("RainSystem");
        // With followPlayerInsteadOfCamera false, the root tracks the MainCamera-tagged object at
        // (1, 2, 3).
        Host.Build(() => Add<RainController>(root, ("enableRain", false), ("followPlayerInsteadOfCamera", false), ("rainRadius", 100f),
            ("rainIntensity", 1f), ("quality", RainController.QualityPreset.Low), ("rainAudioClip", AudioClip.OfSeconds("Rain", 30f))));
        var ps = root.GetComponentInChildren<ParticleSystem>();
        // With enableRain false, the system is built but neither emits nor plays sound.
        Assert.False(ps.isEmitting);
        Assert.False(root.GetComponent<AudioSource>().isPlaying);
        Assert.Equal(350f / 0.9f * 0.95f, ps.emission.rateOverTime.constant, 2); // capped by the Low pool
        Assert.Equal(new Vector3(1f, 2f, 3f), root.transform.position);
    }
}
