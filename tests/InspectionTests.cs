/*
 * Tests that build small scenes with the World helpers and drive them in simulated time with Run,
 * Host.Press and Host.Click. They cover the inspection prompt and when a painting qualifies for
 * it, entering and leaving the inspection pose in direct and vcam mode, the forced exit on dying
 * trauma, the panel's styling, typewriter and fades, and the ending sequence. Scene and
 * EndingScene fill the shared fields that the asserts read back through PromptShown and Panel.
 * Each Run duration is chosen to land just before or just after a duration that an assert depends
 * on.
 */
using System.Linq;
using Environment;
using Interaction;
using StarterAssets;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

public class InspectionTests : World
{
    /// <summary>
    /// Declared with the _BaseColor property, so every material made from it can be read back with
    /// GetColor to check fades and the ground colour.
    /// </summary>
    static readonly Shader Lit = Shader.Declare("Universal Render Pipeline/Lit", "_BaseColor");

    GameObject player;
    Camera cam;
    PaintingInspectable painting;
    PaintingInspectionController controller;
    MeshRenderer body;
    /// <summary>
    /// Counts calls to the painting's onInspectStart event. One entry must raise it exactly once.
    /// </summary>
    int started;

    /// <summary>
    /// Only the bounds are set, 1.2 by 0.8 by 0.02, so nothing in the painting logic gets vertices
    /// from this mesh.
    /// </summary>
    static Mesh Quad() => new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(1.2f, 0.8f, 0.02f)) };

    /// <summary>
    /// Each (name, value) pair in fields is handed to Add, which sets the serialized field of that
    /// name on the new PaintingInspectable.
    /// </summary>
    static PaintingInspectable Painting(string name, Vector3 position, params (string, object)[] fields)
    {
        var go = Obj(name, null, position);
        go.transform.rotation = Quaternion.Euler(0f, 180f, 0f); // its face looks back at -z, toward the player
        Add<MeshFilter>(go).sharedMesh = Quad();
        Add<MeshRenderer>(go).sharedMaterial = new Material(Lit);
        return Add<PaintingInspectable>(go, fields);
    }

    // The player at the origin, the camera at eye height looking +z, a painting 3 m ahead, the controller on a rig.
    void Scene(bool direct = true, CinemachineBrain brain = null)
    {
        Host.Build(() =>
        {
            player = Obj("Player");
            player.tag = "Player";
            Add<ThirdPersonController>(player);
            Add<PlayerInput>(player);
            body = Add<MeshRenderer>(Obj("Body", player.transform, new Vector3(0f, 1f, 0f)));
            body.sharedMaterial = new Material(Lit);
            body.sharedMaterial.SetColor("_BaseColor", Color.white);
            // The MainCamera tag is what makes this camera Camera.main.
            var camGo = Obj("Main Camera", null, new Vector3(0f, 1.6f, 0f));
            camGo.tag = "MainCamera";
            cam = Add<Camera>(camGo);
            // In vcam mode a CinemachineBrain drives this camera, so its pose follows whichever
            // virtual camera is live.
            if (!direct) Add<CinemachineBrain>(camGo);
            var start = new UnityEvent();
            start.AddListener(() => started++);
            // The painting is 3 m ahead and 1.5 m up from the player at the origin, which is
            // inside range and straight along the camera's view.
            painting = Painting("Painting", new Vector3(0f, 1.5f, 3f),
                ("title", "Le Jardin"), ("bodyText", "Un jardin sous la pluie."),
                ("allowColorReveal", true), ("onInspectStart", start));
            // Added last, after the player, camera and painting it works with already exist. Its
            // directCameraOverride flag matches the mode Scene was given.
            controller = Add<PaintingInspectionController>(Obj("CameraRig"), ("directCameraOverride", direct));
        });
    }

    /// <summary>
    /// Uses activeInHierarchy, so the prompt also counts as hidden when only a parent is inactive.
    /// </summary>
    bool PromptShown => controller.promptUI.label.gameObject.activeInHierarchy;
    /// <summary>
    /// Passing true includes inactive children, so labels are found even while the panel is hidden.
    /// First throws if no label has that name.
    /// </summary>
    TMP_Text Panel(string name) => controller.inspectionUI.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name);
    bool PanelShown => Panel("Title").gameObject.activeInHierarchy;

    [Fact]
    public void Prompt_in_view_E_enters_R_reveals_any_key_exits()
    {
        Scene();
        // One short step so the controller can detect the painting before the prompt is checked.
        Run(0.1f);
        Assert.True(PromptShown);
        Assert.Equal("Press E to inspect", controller.promptUI.label.text);

        Host.Press(Key.E);
        // One second covers the entry blend and the typing, since 24 characters at 55 chars/s take
        // about 0.44 s.
        Run(1f);
        // The expected end pose comes from the painting itself for the camera's aspect. Position
        // is compared exactly, so the blend must land on the pose, not near it.
        painting.GetCameraPose(out var pose, out var rot, cam.aspect);
        Assert.Equal(pose, cam.transform.position);
        Assert.True(Quaternion.Angle(rot, cam.transform.rotation) < 0.01f);
        Assert.False(PromptShown);
        Assert.True(PanelShown);
        Assert.Equal("Le Jardin", Panel("Title").text);
        Assert.True(Panel("Body").maxVisibleCharacters >= "Un jardin sous la pluie.".Length); // typed out at 55 chars/s
        Assert.Equal("Press R to reveal color", Panel("Hint").text);
        Assert.Equal(1, started);
        Assert.False(player.GetComponent<ThirdPersonController>().enabled);
        Assert.False(body.enabled); // faded to alpha 0, then switched off
        Assert.Equal(0f, body.sharedMaterial.GetColor("_BaseColor").a);

        Host.Press(Key.R);
        Run(1f);
        Assert.Equal("Memory", LayerMask.LayerToName(painting.gameObject.layer));
        Assert.Equal("Color restored", Panel("Hint").text);
        Assert.True(controller.IsInspecting); // R only reveals

        Host.Press(Key.Escape);
        Run(1.3f); // a 0.9 s return blend, then the player fades back in 0.35 s
        Assert.False(controller.IsInspecting);
        // The camera must return exactly to its starting eye position.
        Assert.Equal(new Vector3(0f, 1.6f, 0f), cam.transform.position);
        Assert.True(player.GetComponent<ThirdPersonController>().enabled);
        Assert.True(body.enabled);
        Assert.Equal(1f, body.sharedMaterial.GetColor("_BaseColor").a);
        Assert.False(PanelShown);
        Assert.True(PromptShown);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Entering_again_during_the_return_blend_gives_the_player_back_on_the_next_exit()
    {
        Scene();
        Run(0.1f);
        Host.Press(Key.E);
        Run(1f);
        Host.Press(Key.Escape);
        // The second E arrives while the first exit is still under way. The second exit must still
        // re-enable the player controller.
        Run(0.3f); // inside the 0.9 s return blend
        Host.Press(Key.E);
        Run(1f);
        Assert.True(controller.IsInspecting);
        Host.Press(Key.Escape);
        Run(1.5f);
        Assert.True(player.GetComponent<ThirdPersonController>().enabled);
    }

    [Fact]
    public void Only_a_painting_in_range_in_view_on_its_front_and_unoccluded_is_offered_nearest_first()
    {
        Scene();
        // A 3 by 3 m box at z 1.5 sits across the line from the camera to the painting.
        var wall = Obj("Wall", null, new Vector3(0f, 1.5f, 1.5f));
        Add<BoxCollider>(wall, ("size", new Vector3(3f, 3f, 0.2f)));
        Run(0.1f);
        Assert.False(PromptShown); // occluded
        Object.DestroyImmediate(wall);
        Run(0.1f);
        Assert.True(PromptShown);

        // A 90 degree yaw points the camera along +x, so the painting straight ahead on +z is far
        // off its view direction.
        cam.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Run(0.1f);
        Assert.False(PromptShown); // outside the view cone
        cam.transform.rotation = Quaternion.identity;

        player.transform.position = new Vector3(0f, 0f, -2f); // 5.1 m away, range 4
        Run(0.1f);
        Assert.False(PromptShown);

        // At about 1.8 m, with the camera 1 m in front looking at the painting, range and view
        // still pass. Only the player's side of the face can reject it.
        player.transform.position = new Vector3(0f, 0f, 4f); // behind the painting's face
        cam.transform.position = new Vector3(0f, 1.6f, 2f);
        Run(0.1f);
        Assert.False(PromptShown);

        player.transform.position = Vector3.zero;
        cam.transform.position = new Vector3(0f, 1.6f, 0f);
        // "Near" stands at z 2, closer than the first painting at z 3, and both are in view. E
        // must pick this one.
        Host.Build(() => Painting("Near", new Vector3(0.3f, 1.5f, 2f), ("title", "Proche")));
        Run(0.1f);
        Host.Press(Key.E);
        Run(0.1f);
        Assert.Equal("Proche", controller.Current.title);
    }

    [Fact]
    public void A_camera_behind_the_player_sees_past_the_players_own_collider_but_not_past_a_wall()
    {
        Scene();
        // A CharacterController centred 1 m up gives the player a collider on the
        // camera-to-painting ray.
        Host.Build(() => Add<CharacterController>(player, ("center", new Vector3(0f, 1f, 0f))));
        cam.transform.position = new Vector3(0f, 1.6f, -2f); // the ray to the painting crosses the player
        Run(0.1f);
        Assert.True(PromptShown);

        // The same wall as in the occlusion test, this time between the player and the painting.
        var wall = Obj("Wall", null, new Vector3(0f, 1.5f, 1.5f));
        Add<BoxCollider>(wall, ("size", new Vector3(3f, 3f, 0.2f)));
        Run(0.1f);
        Assert.False(PromptShown); // between the player and the painting
    }

    [Fact]
    public void Vcam_mode_gives_the_inspection_camera_priority_and_puts_it_to_rest_after_the_blend()
    {
        // A brain on the camera and directCameraOverride false, so the controller works through
        // its inspection vcam.
        Scene(direct: false);
        Run(0.1f);
        Host.Press(Key.E);
        Run(0.2f);
        var vcam = controller.inspectionCamera;
        Assert.True(vcam.gameObject.activeSelf);
        // While inspecting, the vcam holds priority 100.
        Assert.Equal(100, vcam.Priority.Value);
        painting.GetCameraPose(out var pose, out _, cam.aspect);
        Assert.Equal(pose, cam.transform.position); // the brain follows the live vcam
        Assert.Equal(painting.cameraFieldOfView, cam.fieldOfView);

        // Button 1 is the right mouse button, another exit input besides Escape.
        Host.Click(1); // right click exits
        Run(0.5f);
        // After the exit the priority drops to -100. The player is already back at 0.5 s, while
        // the vcam stays active until the blend out ends.
        Assert.Equal(-100, vcam.Priority.Value);
        Assert.True(vcam.gameObject.activeSelf); // still blending out
        Assert.True(player.GetComponent<ThirdPersonController>().enabled);
        Run(0.7f);
        // By 1.2 s after the exit the vcam object has been deactivated.
        Assert.False(vcam.gameObject.activeSelf);
    }

    // The skeleton GameProgressionManager never sets its Instance, so the respawn flag cannot be raised
    // here; the dying trauma level takes the same branch of the controller.
    [Fact]
    public void Dying_forces_the_exit_at_once_and_refuses_a_new_inspection()
    {
        Scene();
        TraumaManager trauma = null;
        // Both rates are zero so trauma stays at whatever value the test writes.
        Host.Build(() => trauma = Add<TraumaManager>(Obj("Trauma"), ("externalRateMultiplier", 0f), ("passiveTraumaRate", 0f)));
        Run(0.1f);
        Host.Press(Key.E);
        Run(0.5f);
        Assert.True(controller.IsInspecting);

        // The trauma value 1 is what the test treats as dying. A single frame must be enough to
        // force the exit.
        trauma.currentTrauma = 1f;
        Run(Frame);
        Assert.False(controller.IsInspecting);
        Assert.Equal(new Vector3(0f, 1.6f, 0f), cam.transform.position); // snapped back, no blend
        Assert.True(player.GetComponent<ThirdPersonController>().enabled);
        Assert.False(PanelShown);

        // After dying, E opens nothing and no prompt is offered.
        Host.Press(Key.E);
        Run(0.2f);
        Assert.False(controller.IsInspecting);
        Assert.False(PromptShown);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Panel_styled_by_profile_types_on_unscaled_time_fades_out_and_can_be_shown_again_meanwhile()
    {
        PaintingInspectionUI ui = null;
        var font = new TMP_FontAsset();
        // The panel is built alone, without a controller, typing at 10 characters per second.
        Host.Build(() => ui = Add<PaintingInspectionUI>(new GameObject("UI"), ("typewriterSpeed", 10f), ("defaultFont", font)));
        // ApplyStyle builds the styled labels. HideImmediate then starts the panel hidden with no
        // fade.
        ui.ApplyStyle();
        ui.HideImmediate();
        TMP_Text Label(string name) => ui.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name);
        Assert.Same(font, Label("Body").font); // no profile: defaultFont

        var profile = ScriptableObject.CreateInstance<InteractionUIStyleProfile>();
        profile.font = new TMP_FontAsset();
        profile.textColor = new Color(1f, 0f, 0f, 1f);
        ui.styleProfile = profile;
        ui.ApplyStyle();
        Assert.Same(profile.font, Label("Title").font); // the profile's font wins
        Assert.Equal(new Color(1f, 0f, 0f, 1f), Label("Title").color);
        Assert.Equal(40f, Label("Title").fontSize);
        var group = ui.GetComponentInChildren<CanvasGroup>(true);
        Assert.False(group.gameObject.activeInHierarchy);

        // With timeScale 0 only unscaled time moves. 0.55 s at 10 chars/s gives 5.5, and 5
        // characters are visible.
        Time.timeScale = 0f;
        ui.Show("Titre", "abcdefghij", "Press any key to close");
        var text = Label("Body");
        Run(0.55f);
        Assert.Equal(5, text.maxVisibleCharacters);
        ui.SetHint("Color restored");
        Assert.Equal("Color restored", Label("Hint").text);

        ui.Hide();
        Run(0.1f);
        // Partway through the fade out, alpha is between the two ends.
        Assert.InRange(group.alpha, 0.1f, 0.9f);
        // Calling Show in mid-fade turns the fade back up. Alpha returns to 1 and the group stays
        // active.
        ui.Show("Titre", "abc", "");
        Run(0.3f);
        Assert.Equal(1f, group.alpha);
        Assert.True(group.gameObject.activeInHierarchy);
        ui.Hide();
        Run(0.3f);
        // An uninterrupted Hide finishes within 0.3 s and deactivates the group.
        Assert.False(group.gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Filled by EndingScene for the ending tests.
    /// </summary>
    EndingManager ending;
    RainController rain;
    GameObject ground;

    void EndingScene()
    {
        Scene();
        // Empty builders, so loading "MainMenu" by name succeeds and the active scene name can be
        // checked.
        Host.RegisterScene("Game", () => { });
        Host.RegisterScene("MainMenu", () => { });
        Host.Build(() =>
        {
            ground = Obj("Ground");
            Add<MeshRenderer>(ground);
            // Rock1, Rock2 and Rock3 stand 10, 20 and 30 m behind the player, so nearest-first
            // order reaches Rock1 first and Rock3 last.
            for (int i = 1; i <= 3; i++)
                Add<MeshRenderer>(Obj("Rock" + i, null, new Vector3(0f, 0f, -10f * i)));
            var rainGo = Obj("RainSystem");
            var rainAudio = Add<AudioSource>(rainGo, ("clip", AudioClip.OfSeconds("Rain", 60f)));
            rain = Add<RainController>(rainGo, ("audioSource", rainAudio));
            // delayPerObject 0.5 s spaces the propagation steps. endingLines holds the single line
            // expected later on the overlay.
            ending = Add<EndingManager>(Obj("EndingManager"),
                ("groundObject", ground), ("groundMemoryMaterial", new Material(Lit)),
                ("groundColorFadeDuration", 1f), ("delayPerObject", 0.5f),
                ("endingMusicClip", AudioClip.OfSeconds("Fin", 60f)),
                ("stringCutAudioClip", AudioClip.OfSeconds("Cut", 1f)),
                ("endingLines", new[] { "Libre." }),
                ("useSceneNameInsteadOfIndex", true), ("menuSceneName", "MainMenu"));
        });
        // Lets every component run its first update before the test begins.
        Run(0.1f);
    }

    /// <summary>
    /// Searches every Transform at call time, so it finds objects the ending creates at runtime. It
    /// returns null when none matches.
    /// </summary>
    static GameObject Find(string name) => Object.FindObjectsByType<Transform>().FirstOrDefault(t => t.name == name)?.gameObject;
    static string Layer(string name) => LayerMask.LayerToName(Find(name).layer);

    [Fact]
    public void Ending_switches_the_world_to_Memory_stops_the_rain_types_its_lines_and_loads_the_menu()
    {
        EndingScene();
        Assert.True(rain.audioSource.isPlaying);
        ending.StartEndingSequence();
        // After 1.1 s the painting, the player controller and PlayerInput must all be disabled.
        Run(1.1f);
        Assert.False(painting.enabled);
        Assert.False(player.GetComponent<ThirdPersonController>().enabled);
        Assert.False(player.GetComponent<PlayerInput>().enabled);

        // At a total of 3.1 s the ground has switched layer and Rock3 has not. Rock1 has switched
        // by 4.1 s and Rock3 by 6.1 s.
        Run(2f); // propagation starts at 3 s: ground first, then the nearest renderer
        Assert.Equal("Memory", LayerMask.LayerToName(ground.layer));
        Assert.Equal("Default", Layer("Rock3"));
        var music = Find("EndingMusic_AudioSource").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.False(rain.GetComponentInChildren<ParticleSystem>().isEmitting);
        Run(1f);
        Assert.Equal("Memory", Layer("Rock1"));
        Assert.Equal("Default", Layer("Rock3"));
        Run(2f);
        Assert.Equal("Memory", Layer("Rock3"));
        Assert.False(rain.audioSource.isPlaying);
        // The ground colour is checked after its 1 s fade duration has passed.
        Assert.Equal(new Color(0.15f, 0.75f, 0.25f, 1f), ground.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_BaseColor"));

        // Total elapsed time here is 10.6 s, then 16.1 s at the overlay check and 26.1 s when the
        // menu must be loaded.
        Run(4.5f); // strings cut 2 s after the propagation
        Assert.Contains(AudioSource.clipsPlayedAtPoint, c => c.clip.name == "Cut");
        Run(5.5f); // black fade 2 s, 1.5 s of black, then the line typed
        var canvas = Find("Ending_CanvasOverlay");
        Assert.Equal(1f, canvas.GetComponent<CanvasGroup>().alpha);
        Assert.Equal("Libre.", canvas.GetComponentInChildren<TMP_Text>().text);
        Run(10f);
        Assert.Equal("MainMenu", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // Compared with == because Unity's equality reports a destroyed object as null.
        Assert.True(music == null);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Ending_switches_the_grounds_child_renderers_to_Memory_with_the_ground()
    {
        EndingScene();
        // A renderer parented under the ground, which must change layer along with it.
        Host.Build(() => Add<MeshRenderer>(Obj("GroundTile", ground.transform)));
        ending.StartEndingSequence();
        Run(5f); // the propagation has started at 3 s and reached the rocks
        Assert.Equal("Memory", Layer("Rock1"));
        Assert.Equal("Memory", Layer("GroundTile"));
    }

    [Fact]
    public void Ending_runs_once_holds_trauma_at_zero_and_keeps_the_player_locked_after_the_inspection_returns()
    {
        EndingScene();
        TraumaManager trauma = null;
        Host.Build(() => trauma = Add<TraumaManager>(Obj("Trauma")));
        Host.Press(Key.E);
        Run(1f);
        Assert.True(controller.IsInspecting);

        ending.StartEndingSequence();
        // Trauma is written after the ending starts. The ending must bring it back to 0.
        trauma.currentTrauma = 0.5f;
        Run(1.1f);
        // A second call while the ending runs must be ignored. The single Cut clip and single
        // music source checked at the end prove it.
        ending.StartEndingSequence();
        Assert.False(controller.IsInspecting);
        trauma.currentTrauma = 0.9f;
        Run(1.5f); // the return blend is over
        Assert.Equal(0f, trauma.currentTrauma);
        Assert.Equal(new Vector3(0f, 1.6f, 0f), cam.transform.position);
        // W is held for 1 s. An unchanged player position shows input stays locked after the
        // inspection has returned.
        Host.Press(Key.W, 1f);
        Run(1f);
        Assert.Equal(Vector3.zero, player.transform.position);
        Run(8f);
        Assert.Single(AudioSource.clipsPlayedAtPoint, c => c.clip.name == "Cut");
        Assert.Single(Object.FindObjectsByType<Transform>(), t => t.name == "EndingMusic_AudioSource");
        Assert.Empty(Host.Exceptions);
    }
}
