/*
 * Integration tests for the encounter pieces run in a simulated scene: MusicTrigger,
 * MemoryObjectTransition, AvoidanceField with AvoidanceTarget, PuppetStringsEffect, TimedEye and
 * GiantEyeController. Each test builds objects with Obj, adds components with their fields inside
 * Host.Build, then advances time with Run or Host.Step. It checks transforms, materials, audio
 * state, layers and destruction, and ends by requiring that no exceptions were logged. Static
 * helpers build shared fixtures: a light column prefab, a figure with limb bones and a full giant
 * eye. The builders return their parts so the assertions can reach the materials, sources and
 * transforms created during the build.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VallaRel.Avoidance;
using Xunit;

public class EncounterTests : World
{
    /// <summary>
    /// Distance check with a caller-chosen tolerance; the string shows both vectors when it fails.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
    /// <summary>
    /// Colours are compared with Color's own equality operator rather than channel by channel.
    /// </summary>
    static void Same(Color expected, Color actual) => Assert.True(expected == actual, $"expected {expected}, got {actual}");

    // ---- MusicTrigger ----

    [Fact]
    public void MusicTrigger_plays_its_clip_once_when_the_player_walks_in_then_goes_after_it()
    {
        // The player starts 5 m in front of the box and out of it, so nothing should fire at
        // first.
        var player = Player(new Vector3(0f, 0f, -5f));
        var box = Obj("MusicTrigger", null, new Vector3(0f, 1f, 0f));
        var clip = AudioClip.OfSeconds("Cue", 1f);
        Host.Build(() =>
        {
            Add<BoxCollider>(box, ("size", new Vector3(4f, 3f, 1f)));
            Add<MusicTrigger>(box, ("musicClip", clip), ("volume", 0.5f));
        });
        Run(0.5f);
        // No source is made before the player enters, so the trigger creates one at that point.
        Assert.Null(box.GetComponent<AudioSource>());

        // One frame after the player steps in, the created source already plays the clip at volume
        // 0.5 without looping.
        player.transform.position = Vector3.zero;
        Host.Step(Frame);
        var source = box.GetComponent<AudioSource>();
        Assert.True(source.isPlaying);
        Assert.Equal((clip, 0.5f, false), (source.clip, source.volume, source.loop));

        // Out and back in: the cue goes on, it does not restart.
        player.transform.position = new Vector3(0f, 0f, -5f);
        Run(0.3f);
        player.transform.position = Vector3.zero;
        Run(0.3f);
        // Total time since the start is about 0.6 s, so the source time falls in 0.6 to 0.64; a
        // restart on re-entry would read near 0.3.
        Assert.InRange(source.time, 0.6f, 0.64f);

        Run(0.5f); // the clip is over, the object waits 0.2 s more
        Assert.False(source.isPlaying);
        Assert.True(box != null);
        // The 1 s clip ended within the 1.1 s run, and the extra 0.2 s delay then removes the
        // trigger object.
        Run(0.2f);
        Assert.True(box == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void MusicTrigger_ignores_others_knows_the_players_parts_and_handles_its_source_options()
    {
        // The stranger has a collider but no Player tag. The rig is tagged, but its only collider
        // sits on the child foot.
        GameObject stranger = Obj("Stranger", null, new Vector3(0f, 0f, -5f)), rig = Obj("Rig", null, new Vector3(10f, 0f, -5f));
        rig.tag = "Player";
        GameObject foot = Obj("Foot", rig.transform), radio = Obj("Radio", null, new Vector3(50f, 0f, 0f));
        // An empty mixer group that only has to arrive on the outside source's output.
        var group = new UnityEngine.Audio.AudioMixerGroup();
        var clip = AudioClip.OfSeconds("Cue", 5f);
        GameObject a = Obj("A"), b = Obj("B", null, new Vector3(10f, 0f, 0f)), c = Obj("C", null, new Vector3(20f, 0f, 0f));
        GameObject d = Obj("D", null, new Vector3(30f, 0f, 0f));
        AudioSource outside = null, own = null, child = null;
        Host.Build(() =>
        {
            // Colliders are added only to the stranger and to the foot. The rig root itself has
            // none, so detection has to follow the foot up to its tagged root.
            Add<BoxCollider>(stranger);
            Add<BoxCollider>(foot);
            outside = Add<AudioSource>(radio, ("playOnAwake", false));
            Add<MusicTrigger>(a, ("musicClip", clip), ("targetAudioSource", outside), ("outputMixerGroup", group));
            own = Add<AudioSource>(b, ("playOnAwake", false));
            Add<MusicTrigger>(b, ("musicClip", clip), ("destroyGameObjectOnTrigger", false));
            // A trigger with no clip, used to check that it is removed at once.
            Add<MusicTrigger>(c); // no clip
            child = Add<AudioSource>(Obj("Speaker", d.transform), ("playOnAwake", false));
            Add<MusicTrigger>(d, ("musicClip", clip), ("targetAudioSource", child));
        });
        // The untagged stranger walks into a at the origin, and a stays with its target source
        // silent.
        stranger.transform.position = Vector3.zero;
        Run(0.2f);
        Assert.False(outside.isPlaying);
        Assert.True(a != null);

        // The player's collider on a child of the tagged root counts; the outside source plays on
        // through its group while the trigger goes at once.
        rig.transform.position = new Vector3(0f, 0f, 0f);
        Host.Step(Frame);
        Assert.True(outside.isPlaying && outside.outputAudioMixerGroup == group && a == null);

        // A source already on the trigger is reused; kept, it plays once.
        rig.transform.position = new Vector3(10f, 0f, 0f);
        Host.Step(Frame);
        Assert.True(own.isPlaying);
        Assert.Single(b.GetComponents<AudioSource>());
        // The 5 s clip has ended within 6 s; b survives because destroyGameObjectOnTrigger is off.
        Run(6f);
        Assert.True(b != null && !own.isPlaying);

        // Without a clip: nothing plays and the trigger goes at once.
        rig.transform.position = new Vector3(20f, 0f, 0f);
        Host.Step(Frame);
        Assert.True(c == null);

        // A source on a child of the trigger plays to its end before the trigger goes with it.
        rig.transform.position = new Vector3(30f, 0f, 0f);
        Host.Step(Frame);
        // At 4 s the 5 s clip is still playing, so d waits; by 5.3 s the clip has ended and d is
        // removed.
        Run(4f);
        Assert.True(d != null && child.isPlaying);
        Run(1.3f);
        Assert.True(d == null);
        Assert.Empty(Host.Exceptions);
    }

    // ---- MemoryObjectTransition ----

    static (GameObject prefab, Material shared) Column(string shaderName, params string[] properties)
    {
        // The prefab sits at y -50 so it cannot be confused with the spawned clone.
        var prefab = Obj("Column", null, new Vector3(0f, -50f, 0f));
        // The shader declares only the property names given, so a test can choose whether the
        // column material has the opacity properties.
        var shared = new Material(Shader.Declare(shaderName, properties));
        Add<MeshRenderer>(prefab).sharedMaterial = shared;
        return (prefab, shared);
    }

    [Fact]
    public void MemoryObject_turns_Memory_near_the_player_with_its_sound_and_a_fading_light_column()
    {
        // At z 10 the player is about 10 m from the vase, too far to convert it.
        var player = Player(new Vector3(0f, 0f, 10f));
        var (prefab, shared) = Column("LightRay", "_CoreOpacity", "_EdgeOpacity");
        var clip = AudioClip.OfSeconds("Reveal", 1f);
        var vase = Obj("Vase", null, new Vector3(1f, 0f, 0f));
        var handle = Obj("Handle", vase.transform);
        Host.Build(() => Add<MemoryObjectTransition>(vase, ("revealAudioClip", clip), ("revealAudioVolume", 0.7f),
            ("lightColumnPrefab", prefab), ("lightColumnOffset", Vector3.up)));
        Run(0.5f);
        Assert.Equal(0, vase.layer);
        player.transform.position = new Vector3(0f, 0f, 3f); // 3.16 m from the vase
        Host.Step(Frame);
        Assert.Equal(LayerMask.NameToLayer("Memory"), vase.layer);
        Assert.Equal(vase.layer, handle.layer);
        // With no target source the reveal clip plays at the vase's position at volume 0.7.
        var sound = Assert.Single(AudioSource.clipsPlayedAtPoint);
        Assert.Equal((clip, vase.transform.position, 0.7f), (sound.clip, sound.position, sound.volume));
        var column = GameObject.Find("Column(Clone)");
        Assert.Equal(new Vector3(1f, 1f, 0f), column.transform.position);
        var mat = column.GetComponent<MeshRenderer>().sharedMaterial;

        Run(0.3f); // half the 0.6 s fade in
        Assert.InRange(mat.GetFloat("_CoreOpacity"), 0.11f, 0.14f);
        Run(1.5f); // held
        // While held, the clone's material reads core 0.25 and edge 0.2, and the shared material's
        // core is still 0, so the fade runs on its own copy.
        Assert.Equal((0.25f, 0.2f, 0f), (mat.GetFloat("_CoreOpacity"), mat.GetFloat("_EdgeOpacity"), shared.GetFloat("_CoreOpacity")));
        Run(1.2f); // in the 0.8 s fade out
        Assert.InRange(mat.GetFloat("_CoreOpacity"), 0.01f, 0.24f);
        Run(0.6f);
        // After about 3.6 s the fade-out has finished and the column is destroyed.
        Assert.True(column == null);

        // One way: walking off does not turn it back nor replay anything.
        player.transform.position = new Vector3(0f, 0f, 30f);
        Run(0.2f);
        player.transform.position = new Vector3(1f, 0f, 1f);
        Run(0.2f);
        // The conversion is one way: the vase stays on layer 8, the Memory layer, and no second
        // sound plays on re-entry.
        Assert.True(vase.layer == 8 && AudioSource.clipsPlayedAtPoint.Count == 1);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void MemoryObject_options_root_only_unknown_layer_own_source_ray_material_and_one_conversion()
    {
        var (prefab, shared) = Column("Plain");
        var ray = new Material(Shader.Declare("LightRay2", "_CoreOpacity", "_EdgeOpacity"));
        var clip = AudioClip.OfSeconds("Reveal", 1f);
        GameObject root = Obj("Root"), child = Obj("Child", root.transform), odd = Obj("Odd", null, new Vector3(5f, 0f, 0f));
        MemoryObjectTransition onlyRoot = null, unknown = null;
        AudioSource source = null;
        Host.Build(() =>
        {
            source = Add<AudioSource>(root, ("playOnAwake", false));
            // Root only, with its own source and a ray material. The second trigger names a layer
            // that does not exist.
            onlyRoot = Add<MemoryObjectTransition>(root, ("includeChildren", false), ("revealAudioClip", clip),
                ("targetAudioSource", source), ("revealAudioVolume", 0.4f), ("lightColumnPrefab", prefab), ("lightRayMaterial", ray));
            unknown = Add<MemoryObjectTransition>(odd, ("targetLayerName", "Nowhere"), ("revealAudioClip", clip), ("lightColumnPrefab", prefab));
        });
        // Called twice: the second call does nothing, so one one-shot and one column result.
        onlyRoot.ConvertToMemoryLayer();
        onlyRoot.ConvertToMemoryLayer();
        // includeChildren is off, so only the root moves to layer 8 and the child stays on 0.
        Assert.Equal((8, 0), (root.layer, child.layer));
        // With a target source the clip plays as a one-shot at volume scale 0.4 instead of at a
        // point.
        Assert.Equal(0.4f, Assert.Single(source.oneShots).volumeScale);
        Assert.Empty(AudioSource.clipsPlayedAtPoint);
        Assert.Single(Object.FindObjectsByType<MeshRenderer>(), r => r.name == "Column(Clone)");
        var rayColumn = GameObject.Find("Column(Clone)").GetComponent<MeshRenderer>();

        // An unknown layer: the layer stays, the sound and the column still come.
        unknown.ConvertToMemoryLayer();
        // The unknown layer leaves odd on layer 0, yet the point sound and a second column still
        // appear.
        Assert.Equal(0, odd.layer);
        Assert.Single(AudioSource.clipsPlayedAtPoint);
        var plainColumn = Object.FindObjectsByType<MeshRenderer>().Single(r => r.name == "Column(Clone)" && r != rayColumn);

        Run(1.5f);
        // The ray material replaced the column's own and fades; a material without the opacity
        // properties keeps its look.
        Assert.Equal((0.25f, 0f), (rayColumn.sharedMaterial.GetFloat("_CoreOpacity"), ray.GetFloat("_CoreOpacity")));
        Assert.False(plainColumn.sharedMaterial.HasProperty("_CoreOpacity"));
        // By 4 s in, both columns have faded and been destroyed.
        Run(2.5f);
        Assert.True(rayColumn == null && plainColumn == null);
        Assert.Empty(Host.Exceptions);
    }

    // ---- AvoidanceField + AvoidanceTarget ----

    [Fact]
    public void AvoidanceField_slides_targets_away_from_the_player_and_home_again()
    {
        // At z -20 the player is far outside the field, so targets stay at home.
        var player = Player(new Vector3(0f, 0f, -20f));
        var field = Obj("Field");
        GameObject listed = Obj("Stone", field.transform, new Vector3(-1f, 0f, 0f)), marked = Obj("Flower", field.transform, new Vector3(1f, 0.5f, 0f));
        Host.Build(() =>
        {
            Add<AvoidanceTarget>(marked); // before its field: it still finds it
            // A null-free list with one entry; the flower is found through its AvoidanceTarget,
            // not through this list.
            Add<AvoidanceField>(field, ("affectedObjects", new List<Transform> { listed.transform }));
        });
        Run(1f);
        // Unchanged after a second, since the player is 20 m away.
        Assert.Equal(new Vector3(-1f, 0f, 0f), listed.transform.position);

        // 1.41 m away: pushed straight away from the player, on the ground plane, by
        // 1.5 × smoothstep(1 − 1.41/4) = 1.07 m.
        player.transform.position = new Vector3(0f, 3f, -1f);
        Run(0.3f);
        Assert.InRange(listed.transform.position.x, -1.6f, -1.01f); // on its way, smoothly
        Run(4f);
        // The test divides the push by √2 to get its share per axis, since the push runs along the
        // diagonal (-1, 1)/√2. That is about 1.07 / 1.414 ≈ 0.757 m on each of x and z.
        float push = 1.5f * Mathf.SmoothStep(0f, 1f, 1f - Mathf.Sqrt(2f) / 4f) / Mathf.Sqrt(2f);
        Near(new Vector3(-1f - push, 0f, push), listed.transform.position);
        // The flower is also √2 away along (1, 1)/√2, so it gets the same push on x and z, and its
        // y of 0.5 is kept.
        Near(new Vector3(1f + push, 0.5f, push), marked.transform.position);

        player.transform.position = new Vector3(0f, 0f, -20f);
        Run(8f);
        // Eight seconds after the player leaves, both targets have slid back to their starting
        // positions.
        Near(new Vector3(-1f, 0f, 0f), listed.transform.position);
        Near(new Vector3(1f, 0.5f, 0f), marked.transform.position);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void AvoidanceField_buffer_zone_a_player_on_the_spot_and_unregistered_targets()
    {
        var player = Player(new Vector3(0f, 0f, 5f)); // between the 4 m and 6 m radii
        GameObject field = Obj("Field"), stone = Obj("Stone"), flower = Obj("Flower", null, new Vector3(8f, 0f, 5f));
        AvoidanceTarget target = null;
        Host.Build(() =>
        {
            // The list holds a null entry, which the field must skip without throwing.
            Add<AvoidanceField>(field, ("affectedObjects", new List<Transform> { stone.transform, null }));
            target = Add<AvoidanceTarget>(flower);
        });
        Run(1f);
        // The player is 5 m from the stone, inside the buffer band, and the stone does not move.
        Assert.Equal(Vector3.zero, stone.transform.position);

        // Standing on the flower's home: it is pushed out all the same, the full 1.5 m.
        player.transform.position = new Vector3(8f, 0f, 5f);
        Run(5f);
        // With the player exactly on the home spot there is no direction to push in, yet the
        // flower still ends 1.5 m away.
        Assert.Equal(1.5f, Vector3.Distance(flower.transform.position, new Vector3(8f, 0f, 5f)), 2);

        // Unregistered, it stays where it is; enabled again, that spot is its new home.
        target.enabled = false;
        var spot = flower.transform.position;
        player.transform.position = new Vector3(0f, 0f, 40f);
        Run(3f);
        Assert.Equal(spot, flower.transform.position);
        // Re-enabled, it registers with its current position as home and stays there.
        target.enabled = true;
        Run(3f);
        Near(spot, flower.transform.position);
        Assert.Empty(Host.Exceptions);
    }

    // ---- PuppetStringsEffect ----

    static GameObject Figure(out Transform[] bones, params string[] boneNames)
    {
        // The figure sits at x 2 with a skinned Body child; the named bones are added alongside
        // Body as plain children.
        var figure = Obj("Figure", null, new Vector3(2f, 0f, 0f));
        Add<SkinnedMeshRenderer>(Obj("Body", figure.transform));
        // Bone i sits at x i - 1.5 and y 1.5, so four bones lie at -1.5, -0.5, 0.5 and 1.5
        // relative to the figure.
        bones = boneNames.Select((n, i) => Obj(n, figure.transform, new Vector3(i - 1.5f, 1.5f, 0f)).transform).ToArray();
        return figure;
    }

    /// <summary>
    /// Gets every line under the effect's container, including disabled ones, so hidden strings are
    /// still counted.
    /// </summary>
    static LineRenderer[] Strings(GameObject owner) =>
        owner.transform.Find("PuppetStrings_Container").GetComponentsInChildren<LineRenderer>(true);

    [Fact]
    public void PuppetStrings_hang_from_the_limb_bones_to_the_sky_and_wave()
    {
        var figure = Figure(out var bones, "LeftHand", "RightHand", "LeftShoulder", "RightShoulder");
        // Tugs are off here so the bones stay still and only the wave moves the lines.
        Host.Build(() => Add<PuppetStringsEffect>(figure, ("enablePuppetMasterTugs", false)));
        Host.Step(Frame);
        var strings = Strings(figure);
        Assert.Equal(4, strings.Length);
        for (int i = 0; i < 4; i++)
        {
            var line = strings[i];
            Assert.True(line.enabled);
            // Each string has 28 points, running from its bone at point 0 to 250 m straight up at
            // point 27.
            Assert.Equal(28, line.positionCount);
            Near(bones[i].position, line.GetPosition(0), 0.04f);
            Near(bones[i].position + Vector3.up * 250f, line.GetPosition(27), 0.001f);
        }
        Assert.Equal(0.85f, strings[0].colorGradient.Evaluate(0f).a, 3);
        Assert.Equal(0.15f, strings[0].colorGradient.Evaluate(1f).a, 3);
        Assert.Equal((0.025f, 0.012f), (strings[0].startWidth, strings[0].endWidth));
        Assert.True(strings[0].sharedMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));

        // A middle point is sampled so the check can see the wave move it over 0.1 s.
        var before = strings[0].GetPosition(4);
        Run(0.1f);
        Assert.NotEqual(before, strings[0].GetPosition(4));
        // The effect registers itself as the static Instance.
        Assert.Same(figure.GetComponent<PuppetStringsEffect>(), PuppetStringsEffect.Instance);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void PuppetStrings_tugs_lift_a_bone_and_cut_strings_rise_and_fade_out()
    {
        var figure = Figure(out var bones, "LeftHand", "RightHand", "LeftShoulder", "RightShoulder");
        PuppetStringsEffect strings = null;
        Host.Build(() =>
        {
            figure.GetComponentInChildren<SkinnedMeshRenderer>().bones = bones;
            Add<Animator>(figure); // puts the rig back to its pose each frame before the strings' LateUpdate
            // Equal minimum and maximum intervals make the first automatic tug come at exactly 1
            // s.
            strings = Add<PuppetStringsEffect>(figure, ("minTugInterval", 1f), ("maxTugInterval", 1f));
        });
        // Lift is each bone's height above its rest at 1.5.
        float[] Lift() => bones.Select(b => b.position.y - 1.5f).ToArray();

        // The puppet master's tug comes after its 1 s interval, on one limb: half a sine of 0.55 m.
        Run(0.9f);
        // At 0.9 s, before the 1 s interval, no bone has moved.
        Assert.All(Lift(), l => Assert.Equal(0f, l, 3));
        Run(0.45f);
        // At 1.35 s one bone is lifted more than 0.5 while the other three are at exactly zero.
        Assert.Single(Lift(), l => l > 0.5f);
        Assert.Equal(3, Lift().Count(l => l == 0f));
        strings.enablePuppetMasterTugs = false;

        // A called tug replaces it; the string follows the lifted bone.
        strings.TriggerPuppetStringTug(2);
        Run(0.35f);
        // 0.35 s after the call the lift reads 0.55 to two places, and 0.4 s later it is zero, so
        // the half sine finishes within 0.75 s.
        Assert.Equal(0.55f, Lift()[2], 2);
        Near(bones[2].position, Strings(figure)[2].GetPosition(0), 0.2f);
        Run(0.4f);
        Assert.All(Lift(), l => Assert.Equal(0f, l, 3));

        // Cut: no more tugs; the strings leave the bones, rise slowly and fade to nothing.
        strings.CutAllStrings();
        var cutBase = bones[0].position;
        figure.GetComponent<Animator>().enabled = false;
        // The Animator is off and bone 0 is moved away, so the cut string must stay at its cut
        // point rather than follow the bone.
        bones[0].position += Vector3.forward * 3f;
        Run(2f);
        Assert.All(Lift(), l => Assert.Equal(0f, l, 3));
        var line = Strings(figure)[0];
        // After 2 s the string's lower end has risen 0.1 m above where the bone was at the cut.
        Near(cutBase + Vector3.up * 0.1f, line.GetPosition(0), 0.04f);
        Assert.InRange(line.colorGradient.Evaluate(0f).a, 0.76f, 0.77f); // 0.85 × (1 − 2 × 0.05)
        // Twenty-one seconds after the cut, every string has faded out and been disabled.
        Run(19f);
        Assert.All(Strings(figure), l => Assert.False(l.enabled));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void PuppetStrings_without_a_skinned_body_take_the_players_bones_hide_a_missing_one_and_never_stack()
    {
        var player = Player(Vector3.zero);
        // Bones are found on the player by these names when the effect has no skinned body of its
        // own.
        var arm = Obj("mixamorig:LeftArm", player.transform, new Vector3(-0.3f, 1.4f, 0f));
        var hand = Obj("mixamorig:LeftHand", arm.transform, new Vector3(-0.4f, 0f, 0f));
        Obj("mixamorig:RightForeArm", player.transform, new Vector3(0.5f, 1.3f, 0f));
        Obj("mixamorig:LeftUpLeg", player.transform, new Vector3(-0.1f, 0.9f, 0f));
        var effectObj = Obj("Strings", player.transform);
        PuppetStringsEffect effect = null;
        Host.Build(() => effect = Add<PuppetStringsEffect>(effectObj, ("enablePuppetMasterTugs", false)));
        Host.Step(Frame);
        Assert.Same(hand.transform, effect.boneLeftHand); // the hand is preferred to the arm listed first
        Assert.Equal("mixamorig:RightForeArm", effect.boneRightHand.name);
        // No right shoulder bone exists, so the field is null and the fourth string is disabled
        // instead of failing.
        Assert.Null(effect.boneRightShoulder);
        Assert.Equal(new[] { true, true, true, false }, Strings(effectObj).Select(l => l.enabled));

        // Toggling must not create a second container or duplicate the strings.
        effect.enabled = false;
        effect.enabled = true;
        Host.Step(Frame);
        Assert.Equal(4, Strings(effectObj).Length);
        Assert.Single(effectObj.transform.Cast<Transform>()); // one container
        Assert.Empty(Host.Exceptions);
    }

    // ---- TimedEye ----

    [Fact]
    public void TimedEye_rises_out_of_the_ground_holds_sinks_and_goes()
    {
        var go = Obj("Eye");
        // A hit on a surface facing +x at (2, 1, 0), with a 2 s lifetime.
        Host.Build(() => Add<TimedEye>(go, ("hitPoint", new Vector3(2f, 1f, 0f)), ("hitNormal", Vector3.right), ("lifetime", 2f)));
        Host.Step(Frame);
        // The eye starts buried 0.3 to 0.325 below the hit point along the normal.
        Assert.InRange(go.transform.position.x, 2f - 0.325f, 2f - 0.3f);
        Run(0.4f);
        // By about 0.4 s it has risen to 0.025 above the surface.
        Near(new Vector3(2.025f, 1f, 0f), go.transform.position, 1e-5f);
        Run(1.2f);
        Assert.Equal(2.025f, go.transform.position.x, 4);
        Run(0.25f); // sinking
        Assert.InRange(go.transform.position.x, 2f - 0.3f, 2.0f);
        // Ending near 2.05 s, it has sunk and been destroyed just past its 2 s lifetime.
        Run(0.2f);
        Assert.True(go == null);
    }

    [Fact]
    public void TimedEye_frozen_holds_its_height_past_its_lifetime_then_resumes()
    {
        var go = Obj("Eye");
        TimedEye eye = null;
        Host.Build(() => eye = Add<TimedEye>(go, ("hitPoint", Vector3.zero), ("hitNormal", Vector3.up), ("lifetime", 1f)));
        Run(0.15f);
        eye.isFrozen = true;
        var held = go.transform.position;
        Assert.InRange(held.y, -0.3f, 0f);
        // Frozen for 3 s, well past the 1 s lifetime, it keeps its height exactly.
        Run(3f);
        Assert.Equal(held, go.transform.position);
        eye.isFrozen = false;
        // Frozen time does not count: after 0.15 s before freezing and 0.8 s after, 0.95 s has
        // elapsed and it remains; at 1.05 s it is gone.
        Run(0.8f);
        Assert.True(go != null);
        Run(0.1f);
        Assert.True(go == null);
    }

    // ---- GiantEyeController ----

    static readonly Vector3 UpperClosed = new Vector3(0f, 0.2f, 1f), UpperOpen = new Vector3(0f, 1.1f, 1f);
    static readonly Vector3 LowerClosed = new Vector3(0f, -0.2f, 1f), LowerOpen = new Vector3(0f, -1.1f, 1f);
    /// <summary>
    /// Pink is the mad white colour; the emission checks expect it multiplied by 2.5.
    /// </summary>
    static readonly Color Pink = new Color(1f, 0.35f, 0.7f, 1f);

    /// <summary>
    /// Holds the pieces BuildEye makes so tests can reach materials, lids, the audio source and the
    /// clips.
    /// </summary>
    class EyeParts
    {
        public GameObject root; public Transform pupil, upper, lower; public Material white, black;
        public Animator animator; public AudioSource source; public AudioClip open, mad, loop; public GiantEyeController eye;
    }

    /// <summary>
    /// Builds the eye with named parts, lids at their closed positions, and the pupil at 0.9
    /// forward with scale 0.15. Extra fields are applied after the defaults.
    /// </summary>
    static EyeParts BuildEye(Vector3 position, float yaw, params (string, object)[] fields)
    {
        var p = new EyeParts { root = Obj("Oeil_Final", null, position) };
        p.root.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // The eye and pupil materials both declare _BaseColor and _EmissionColor, which the
        // controller writes.
        var lit = Shader.Declare("Lit", "_BaseColor", "_EmissionColor");
        var eyeBall = Obj("Oeil", p.root.transform);
        p.pupil = Obj("Pupille", p.root.transform, new Vector3(0f, 0f, 0.9f)).transform;
        p.pupil.localScale = Vector3.one * 0.15f;
        p.upper = Obj("paupière haute", p.root.transform, UpperClosed).transform;
        p.lower = Obj("PAUPIERE BASSE", p.root.transform, LowerClosed).transform;
        (p.open, p.mad, p.loop) = (AudioClip.OfSeconds("Open", 1f), AudioClip.OfSeconds("Mad", 1f), AudioClip.OfSeconds("Loop", 4f));
        Host.Build(() =>
        {
            // Each renderer gets its own material, so the eye white and the pupil can be checked
            // apart.
            Add<MeshRenderer>(eyeBall).sharedMaterial = new Material(lit);
            Add<MeshRenderer>(p.pupil.gameObject).sharedMaterial = new Material(lit);
            p.animator = Add<Animator>(p.root);
            p.source = Add<AudioSource>(p.root, ("playOnAwake", false), ("volume", 0f));
            p.eye = Add<GiantEyeController>(p.root,
                ("upperClosedLocalPosition", UpperClosed), ("upperOpenLocalPosition", UpperOpen),
                ("lowerClosedLocalPosition", LowerClosed), ("lowerOpenLocalPosition", LowerOpen),
                ("animator", p.animator), ("useAnimator", true), ("audioSource", p.source),
                ("openSound", p.open), ("madSound", p.mad), ("loopMadSound", p.loop));
            // Overrides go on after the component is added with its defaults, so a test can change
            // those defaults.
            foreach (var (f, v) in fields) Host.Set(p.eye, f, v);
        });
        // Read after the build, so these are the materials the renderers hold once the controller
        // has started.
        p.white = eyeBall.GetComponent<MeshRenderer>().sharedMaterial;
        p.black = p.pupil.GetComponent<MeshRenderer>().sharedMaterial;
        return p;
    }

    [Fact]
    public void GiantEye_finds_its_parts_and_opens_fully()
    {
        var p = BuildEye(new Vector3(0f, 5f, 10f), 180f);
        Host.Step(Frame);
        Assert.Same(p.pupil, p.eye.pupilTransform);
        Assert.Same(p.lower, p.eye.lowerEyelidTransform);
        // The white gets base colour (0.9, 0.9, 0.88) with emission at 0.3 times that and the
        // emission keyword enabled, while the pupil emits black.
        Same(new Color(0.9f, 0.9f, 0.88f, 1f), p.white.GetColor("_BaseColor"));
        Same(new Color(0.9f, 0.9f, 0.88f, 1f) * 0.3f, p.white.GetColor("_EmissionColor"));
        Assert.True(p.white.IsKeywordEnabled("_EMISSION"));
        Same(Color.black, p.black.GetColor("_EmissionColor"));

        // Opening sets the animator's OpenPupil flag and plays the open sound once.
        p.eye.OpenEyeFully();
        Assert.True(p.animator.GetBool("OpenPupil"));
        Assert.Same(p.open, Assert.Single(p.source.oneShots).clip);
        Run(0.5f);
        // Halfway through, the pupil scale lies between its start of 0.15 and its full size of 1.
        Assert.InRange(p.pupil.localScale.x, 0.2f, 0.9f);
        Run(1.1f);
        // After 1.6 s the pupil is at scale 1 and both lids are at their open positions.
        Assert.Equal(Vector3.one, p.pupil.localScale);
        Near(UpperOpen, p.upper.localPosition, 1e-5f);
        Near(LowerOpen, p.lower.localPosition, 1e-5f);
        Assert.False(p.animator.GetBool("Mad"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void GiantEye_of_the_Game_scene_glows_and_its_pupil_is_black()
    {
        // The same glow and black pupil must hold on the eye placed in the Game scene.
        GameScene();
        var eye = Object.FindAnyObjectByType<GiantEyeController>();
        Same(new Color(0.9f, 0.9f, 0.88f, 1f) * 0.3f, eye.transform.Find("Oeil").GetComponent<Renderer>().sharedMaterial.GetColor("_EmissionColor"));
        Same(Color.black, eye.pupilTransform.GetComponent<Renderer>().sharedMaterial.GetColor("_EmissionColor"));
    }

    [Fact]
    public void GiantEye_goes_mad_pink_loud_slit_and_watching_then_restores_its_pose_when_disabled()
    {
        var player = Player(new Vector3(0f, 1f, 0f));
        // The eye is rotated 180 degrees, so it faces the player placed behind it along -z.
        var p = BuildEye(new Vector3(0f, 5f, 10f), 180f);
        Host.Step(Frame);
        p.eye.EnterMadMode();
        Assert.True(p.animator.GetBool("Mad"));
        Assert.Same(p.mad, Assert.Single(p.source.oneShots).clip);
        // Besides the one-shot, the mad loop is set as the source's clip, playing and looping.
        Assert.True(p.source.clip == p.loop && p.source.isPlaying && p.source.loop);
        Run(0.5f);
        // The loop fades up from volume 0, reaching 1 by 1.1 s.
        Assert.InRange(p.source.volume, 0.2f, 0.8f);
        Run(0.6f);
        Assert.Equal(1f, p.source.volume);
        Same(Pink, p.white.GetColor("_BaseColor"));
        Same(Pink * 2.5f, p.white.GetColor("_EmissionColor"));
        Same(Color.black, p.black.GetColor("_BaseColor"));
        Run(0.9f); // opened in 1.5 s, then the 0.35 s slit
        // The pupil is a thin vertical slit of (0.08, 0.8, 0.08) after it has opened fully.
        Assert.Equal(new Vector3(0.08f, 0.8f, 0.08f), p.pupil.localScale);
        Near(UpperOpen, p.upper.localPosition, 1e-5f);

        Run(2f);
        var toPlayer = player.transform.position - p.root.transform.position;
        Assert.InRange(Vector3.Angle(p.root.transform.forward, toPlayer), 0f, 3f);
        // The eye has turned to within 3 degrees of the player and pulses in scale by up to 8
        // percent.
        Assert.InRange(p.root.transform.localScale.x, 0.92f, 1.08f);

        // Disabling restores the 180 degree rotation, the scales, the closed lids, and stops the
        // loop.
        p.eye.enabled = false;
        Assert.True(Quaternion.Euler(0f, 180f, 0f) == p.root.transform.localRotation);
        Assert.Equal((Vector3.one, Vector3.one * 0.15f), (p.root.transform.localScale, p.pupil.localScale));
        Assert.Equal((UpperClosed, LowerClosed), (p.upper.localPosition, p.lower.localPosition));
        Assert.False(p.source.isPlaying);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void GiantEye_calming_down_without_its_mad_loop_leaves_the_sources_volume_and_clip_alone()
    {
        // No mad loop: calming down must not touch a source playing something else.
        var p = BuildEye(Vector3.zero, 0f, ("loopMadAudio", false));
        Host.Step(Frame);
        var ambient = AudioClip.OfSeconds("Ambient", 60f);
        p.source.volume = 1f;
        p.source.clip = ambient;
        p.source.Play();
        p.eye.SetMadMode(false); // never mad
        Run(1.5f);
        p.eye.ToggleMadMode(); // mad with no loop, then calm again
        Run(0.5f);
        p.eye.ToggleMadMode();
        Run(1.5f);
        // The ambient clip is still playing at volume 1 after the mad toggle went on and off.
        Assert.True(p.source.isPlaying && p.source.clip == ambient);
        Assert.Equal(1f, p.source.volume);
    }

    [Fact]
    public void GiantEye_looks_only_when_mad_in_range_in_sight_and_within_its_yaw_limit()
    {
        var player = Player(new Vector3(10f, 0f, 1f)); // 84° to the eye's right
        // Shake, pulse and breathing are off so the rotation reflects only the look, which needs a
        // clear line of sight.
        var p = BuildEye(Vector3.zero, 0f, ("shakeWhenMad", false), ("pulseWhenMad", false), ("breatheWhenCalm", false), ("requireLineOfSight", true));
        Run(2f);
        Assert.True(Quaternion.identity == p.root.transform.localRotation); // calm: no look

        p.eye.EnterMadMode();
        Run(3f);
        // The player is 84 degrees off, beyond the limit, so the yaw stops at 70.
        Assert.Equal(70f, p.root.transform.localEulerAngles.y, 1);

        // A wall in between, then the player out of range: the eye turns back to rest.
        var wall = Obj("Wall", null, new Vector3(5f, 0f, 0.5f));
        // The wall between the eye and the player blocks sight, so the eye turns back toward rest.
        Add<BoxCollider>(wall, ("size", new Vector3(1f, 4f, 4f)));
        Run(3f);
        Assert.InRange(Quaternion.Angle(Quaternion.identity, p.root.transform.localRotation), 0f, 1f);
        // With the wall removed the eye turns back to the 70 degree limit.
        Object.DestroyImmediate(wall);
        Run(3f);
        Assert.Equal(70f, p.root.transform.localEulerAngles.y, 1);
        // At x 50 the player is out of range, so the eye returns to rest.
        player.transform.position = new Vector3(50f, 0f, 1f);
        Run(3f);
        Assert.InRange(Quaternion.Angle(Quaternion.identity, p.root.transform.localRotation), 0f, 1f);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void GiantEye_started_mad_with_property_blocks_calms_down_and_a_Color_only_material_gets_Color()
    {
        // Without runtime material instances the colours go through a property block and the
        // shared material is left untouched.
        var p = BuildEye(Vector3.zero, 0f, ("useRuntimeMaterialInstance", false), ("forceEnableEmissionKeyword", false), ("startsMad", true));
        var renderer = p.root.transform.Find("Oeil").GetComponent<MeshRenderer>();
        var block = new MaterialPropertyBlock();
        Host.Step(Frame);
        renderer.GetPropertyBlock(block);
        Same(Pink, block.GetColor("_BaseColor")); // started mad: no fade in
        Same(Pink * 2.5f, block.GetColor("_EmissionColor"));
        // The material keeps its default colour, so the pink is only in the property block.
        Assert.Equal(default(Color), p.white.GetColor("_BaseColor"));

        // Leaving mad mode fades the loop out, then stops it, and the colours go back.
        Run(1.5f);
        p.eye.ToggleMadMode();
        Assert.False(p.animator.GetBool("Mad"));
        Run(0.5f);
        // 0.5 s into the fade-out the loop is still playing; by 1.1 s it has stopped at volume 0.
        Assert.True(p.source.isPlaying);
        Run(0.6f);
        Assert.False(p.source.isPlaying);
        Assert.Equal(0f, p.source.volume);
        renderer.GetPropertyBlock(block);
        Same(new Color(0.9f, 0.9f, 0.88f, 1f), block.GetColor("_BaseColor"));

        // With runtime instances on, a material that has only _Color receives the calm colour
        // there.
        p.eye.useRuntimeMaterialInstance = true;
        renderer.sharedMaterial = new Material(Shader.Declare("Legacy", "_Color"));
        Host.Step(Frame);
        Same(new Color(0.9f, 0.9f, 0.88f, 1f), renderer.sharedMaterial.GetColor("_Color"));
        Assert.Empty(Host.Exceptions);
    }
}
