/*
 * Exercises the progression layer of the game from end to end: fragment pickups, the progression
 * manager's per-fragment states and events, the lobby checkpoint, the main painting that installs
 * delivered fragments, painting inspection and colour reveal, the tutorial prompt and the
 * death-to-respawn bridge. Each test builds its objects through shared helpers and attaches
 * listeners to the components' UnityEvents. It then advances simulated time with Run and checks
 * positions, alpha values, text and event counts. The manager holds the shared state. Pickups,
 * checkpoint, painting and death bridge all read or change it as fragments move from obtained to
 * delivered. Timed checks are placed between the phase boundaries set by the durations passed in.
 */
using System.Collections.Generic;
using System.Linq;
using Interaction;
using Progression;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

/// <summary>
/// The helpers Obj, Add, Player, Run, Frame and Host are used unqualified throughout and come from
/// the base class.
/// </summary>
public class ProgressionTests : World
{
    // The manager as the Game scene holds it: a status label and a black fade overlay.
    static GameProgressionManager Manager(out TMP_Text status, out CanvasGroup fade)
    {
        // The label and overlay are children of the manager object and are handed to it through
        // its statusText and fadeOverlay fields. Callers that discard them with out _ still get a
        // manager that can show status and fade.
        var hud = Obj("ProgressionManager");
        status = Add<TextMeshProUGUI>(Obj("StatusText", hud.transform));
        fade = Add<CanvasGroup>(Obj("FadeOverlay", hud.transform));
        return Add<GameProgressionManager>(hud, ("statusText", status), ("fadeOverlay", fade));
    }

    static FragmentObjective Fragment(int index, Vector3 position, params (string, object)[] fields)
    {
        var go = Obj("Fragment" + index, null, position);
        // The trigger sphere is what lets the player's overlap be noticed in the touch tests.
        Add<SphereCollider>(go, ("isTrigger", true));
        var fragment = Add<FragmentObjective>(go, ("fragmentIndex", index));
        // Extra field values are applied after fragmentIndex, so each test can choose the pickup
        // mode, sound or prompt for each fragment.
        foreach (var (f, v) in fields) Host.Set(fragment, f, v);
        return fragment;
    }

    // The text of the on-screen hint (FragmentMessageOverlay), null when none was shown.
    static string Hint()
    {
        var overlay = Object.FindAnyObjectByType<FragmentMessageOverlay>();
        // Only the first overlay found is read. A test that must see that no new hint appears
        // destroys the old overlay first.
        return overlay == null ? null : overlay.GetComponentInChildren<TMP_Text>().text;
    }

    static Renderer Canvas(GameObject painting)
    {
        // The mesh bounds give a 2 x 1.5 m canvas, 0.02 m deep, and the camera framing in the
        // inspection test is computed from them.
        Add<MeshFilter>(painting, ("sharedMesh", new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 1.5f, 0.02f)) }));
        return Add<MeshRenderer>(painting);
    }

    // ------------------------------------------------------------ PaintingInspectable

    [Fact]
    public void Painting_registers_itself_and_frames_the_inspection_camera()
    {
        var painting = Obj("Painting", null, new Vector3(0f, 1.5f, -4f));
        PaintingInspectable inspectable = null;
        // Building inside Host.Build lets the painting register as it is enabled, so All contains
        // it straight away.
        Host.Build(() => { Canvas(painting); inspectable = Add<PaintingInspectable>(painting); });
        Assert.Contains(inspectable, PaintingInspectable.All);

        // Fit to view (default): 60° FOV, 16:9, a 2 x 1.5 m canvas framed at 0.55 -> 0.75 / tan 30° * 0.55 in front of it.
        inspectable.GetCameraPose(out Vector3 position, out Quaternion rotation);
        // Worked: tan 30° ≈ 0.577, so 0.75 / 0.577 ≈ 1.299, and times 0.55 that is ≈ 0.714. The
        // camera therefore sits at z ≈ -3.286, in front of the painting, and looks back along -z.
        Assert.Equal(-4f + 0.75f / Mathf.Tan(30f * Mathf.Deg2Rad) * 0.55f, position.z, 3);
        Assert.Equal(1.5f, position.y, 3);
        Assert.Equal(-1f, (rotation * Vector3.forward).z, 3);

        // Manual distance, seen from the flipped side, raised by the framing offset.
        inspectable.fitPaintingToView = false;
        inspectable.flipViewNormal = true;
        inspectable.cameraFramingYOffset = 0.2f;
        inspectable.GetCameraPose(out position, out rotation);
        // With fitting off, the camera lands 1.6 m out on the flipped side, at z = -5.6, and 1.5 +
        // 0.2 = 1.7 high. It now faces +z, and the 1e-4 tolerance allows for float error.
        Assert.True(Vector3.Distance(new Vector3(0f, 1.7f, -5.6f), position) < 1e-4f, position.ToString());
        Assert.Equal(1f, (rotation * Vector3.forward).z, 3);

        // Disabling the object removes it from All.
        painting.SetActive(false);
        Assert.DoesNotContain(inspectable, PaintingInspectable.All);
    }

    [Fact]
    public void Revealing_colour_pulses_then_moves_the_painting_to_the_Memory_layer_with_its_sound()
    {
        var painting = Obj("Painting");
        // The shader declares _BaseColor so the pulse written through a property block can be read
        // back.
        var red = new Material(Shader.Declare("Lit", "_BaseColor"));
        red.SetColor("_BaseColor", new Color(1f, 0f, 0f, 1f));
        var sound = AudioClip.OfSeconds("Reveal", 1f);
        int revealed = 0;
        PaintingInspectable inspectable = null;
        Host.Build(() =>
        {
            Canvas(painting).sharedMaterial = red;
            inspectable = Add<PaintingInspectable>(painting, ("allowColorReveal", true), ("revealSound", sound));
        });
        inspectable.onColorReveal.AddListener(() => revealed++);
        Assert.Equal("Press R to reveal color", inspectable.CurrentRevealHint);

        Assert.True(inspectable.TryRevealColor());
        // At 0.2 s the pulse is still running. The block tints green above 0.05 over the pure red,
        // the layer is still 0, and the reveal clip has played once as a one-shot on the
        // painting's AudioSource.
        Run(0.2f);
        var block = new MaterialPropertyBlock();
        painting.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.True(block.GetColor("_BaseColor").g > 0.05f); // the warm pulse over the red
        Assert.Equal(0, painting.layer);
        Assert.Equal(sound, painting.GetComponent<AudioSource>().oneShots.Single().clip);

        // By 0.7 s in all, the pulse has ended: the painting is on the Memory layer, the block is
        // emptied, the event has fired once, the hint is empty and a second reveal is refused.
        Run(0.5f);
        Assert.Equal(LayerMask.NameToLayer("Memory"), painting.layer);
        painting.GetComponent<Renderer>().GetPropertyBlock(block);
        Assert.True(block.isEmpty);
        Assert.Equal(1, revealed);
        Assert.Equal("", inspectable.CurrentRevealHint);
        Assert.False(inspectable.TryRevealColor());

        // Resetting puts the painting back on layer 0 and clears isRevealed.
        inspectable.ResetColorReveal();
        Assert.Equal(0, painting.layer);
        Assert.False(inspectable.isRevealed);
    }

    // ------------------------------------------------------------ GameProgressionManager

    [Fact]
    public void Manager_keeps_each_fragment_state_and_raises_each_delivery_once()
    {
        // A bare manager with no UI is used, so the per-fragment state and events are checked on
        // their own.
        var m = Add<GameProgressionManager>(Obj("Manager"));
        var completed = new List<int>();
        var progress = new List<int>();
        int all = 0;
        m.onFragmentCompleted.AddListener(completed.Add);
        m.onProgressChanged.AddListener(progress.Add);
        m.onAllFragmentsCompleted.AddListener(() => all++);

        m.DeliverFragment(0); // not obtained: nothing to deliver
        m.ObtainFragment(0);
        m.ObtainFragment(1);
        Assert.True(m.IsFragmentObtainedOrDelivered(1));
        Assert.False(m.IsFragmentCompleted(1));
        // The first delivery of 0 raises completed 0 and progress 1. The repeated call raises
        // nothing.
        m.DeliverFragment(0);
        m.DeliverFragment(0);
        m.ObtainFragment(0); // never downgraded
        Assert.True(m.IsFragmentCompleted(0));
        // Completing 2 directly skips the obtained stage and raises progress 2. The second call is
        // ignored.
        m.CompleteFragment(2);
        m.CompleteFragment(2);
        // Only fragment 1 is still pending, so the first call delivers it, raises progress 3 and
        // returns 1; the second call finds nothing. Events arrive in call order, giving 0, 2, 1.
        Assert.Equal(1, m.DeliverPendingFragments());
        Assert.Equal(0, m.DeliverPendingFragments());
        Assert.Equal(new[] { 0, 2, 1 }, completed);
        Assert.Equal(new[] { 1, 2, 3 }, progress);

        m.ObtainFragment(3);
        m.ClearPendingFragments(); // only the obtained one is lost
        Assert.False(m.IsFragmentObtainedOrDelivered(3));
        // Three fragments stay completed, and the all-fragments event has not fired because only
        // 0, 1 and 2 are done.
        Assert.Equal(3, m.GetCompletedCount());
        Assert.Equal(0, all);
        // Completing 3 makes four and raises progress 4 and the all-fragments event once.
        // Obtaining 4 afterwards raises no progress, and an index of -1 simply reads as not
        // completed.
        m.CompleteFragment(3);
        m.ObtainFragment(4);
        Assert.False(m.IsFragmentCompleted(-1));
        Assert.Equal(4, progress.Last());
        Assert.Equal(1, all);

        // No status label, no overlay, no player, no checkpoint: still harmless, and the callback still comes once.
        m.ShowStatus("status");
        int called = 0;
        // All durations are zero and there is nothing to fade or move, yet the callback still runs
        // within 0.1 s and the respawn flag clears.
        m.RespawnPlayerWithFade(0f, 0f, 0f, 0f, () => called++);
        Run(0.1f);
        Assert.Equal(1, called);
        Assert.False(m.IsRespawning);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Respawn_fades_to_black_moves_the_player_to_the_checkpoint_and_calls_back_once()
    {
        // The player starts 20 m away, so the move to the checkpoint at (1, 0, 2) cannot be
        // mistaken.
        var player = Player(new Vector3(20f, 0f, 20f));
        var checkpoint = Obj("Checkpoint", null, new Vector3(1f, 0f, 2f));
        GameProgressionManager m = null;
        CanvasGroup fade = null;
        Host.Build(() => m = Manager(out _, out fade));
        // Building the manager makes it the static Instance.
        Assert.Same(m, GameProgressionManager.Instance);
        m.SetLobbyCheckpoint(checkpoint.transform);
        int called = 0;

        // Four 1 s phases: wait, fade to black, hold, fade out. Traced: at 0.9 s it is still
        // waiting with alpha 0; at 1.5 s it is halfway through the fade; at 2.1 s the screen is
        // black and the player has moved; at 3.1 s the hold is over and the callback has run; at
        // 4.1 s the fade-out is done and IsRespawning clears.
        m.RespawnPlayerWithFade(1f, 1f, 1f, 1f, () => called++);
        Run(0.9f); // the eyes' delay
        Assert.True(m.IsRespawning);
        Assert.Equal(0f, fade.alpha);
        Run(0.6f);
        Assert.InRange(fade.alpha, 0.4f, 0.6f);
        Assert.Equal(new Vector3(20f, 0f, 20f), player.transform.position);
        Run(0.6f); // black: the player is at the checkpoint, the callback not yet
        Assert.Equal(1f, fade.alpha);
        Assert.Equal(new Vector3(1f, 0f, 2f), player.transform.position);
        // The character controller is left enabled after the move.
        Assert.True(player.GetComponent<CharacterController>().enabled);
        Assert.Equal(0, called);
        Run(1f);
        Assert.Equal(1, called);
        Assert.True(m.IsRespawning);
        Run(1f);
        Assert.Equal(0f, fade.alpha);
        Assert.False(m.IsRespawning);
        Assert.Equal(1, called);
    }

    // ------------------------------------------------------------ FragmentObjective

    [Fact]
    public void Touching_a_fragment_obtains_it_shows_the_hint_and_hides_the_pickup()
    {
        var player = Player(Vector3.zero);
        var sound = AudioClip.OfSeconds("Pickup", 1f);
        GameProgressionManager m = null;
        FragmentObjective fragment = null;
        Host.Build(() => { m = Manager(out _, out _); fragment = Fragment(2, new Vector3(0f, 1f, 6f), ("collectSound", sound)); });
        // With the player 6 m away, 0.1 s passes and the pickup is untouched.
        Run(0.1f);
        Assert.True(fragment.gameObject.activeSelf);

        // Stepping onto the fragment obtains it but does not complete it, because delivery to the
        // main painting is required when that field is left unset.
        player.transform.position = new Vector3(0f, 0f, 6f);
        Run(0.1f);
        Assert.True(m.IsFragmentObtainedOrDelivered(2));
        Assert.False(m.IsFragmentCompleted(2));
        Assert.False(fragment.gameObject.activeSelf);
        // The sound plays at a point rather than from the pickup, which has just been deactivated.
        Assert.Equal(sound, AudioSource.clipsPlayedAtPoint.Single().clip);
        Assert.Equal("The fragment stirs... its color belongs elsewhere.", Hint());
        // Half a second later the hint overlay has faded fully in.
        Run(0.5f);
        Assert.Equal(1f, Object.FindAnyObjectByType<FragmentMessageOverlay>().GetComponentInChildren<CanvasGroup>().alpha);
        Assert.Empty(Host.Exceptions); // no font resolved: the label keeps its own
    }

    [Fact]
    public void Fragment_pickup_by_key_in_legacy_mode_and_carried_over()
    {
        var player = Player(Vector3.zero);
        GameProgressionManager m = null;
        FragmentObjective byKey = null, legacy = null, carried = null;
        var prompt = Obj("Prompt");
        int already = 0, reArmed = 0;
        Host.Build(() =>
        {
            m = Manager(out _, out _);
            // byKey needs the E key while in range, legacy completes on touch, and carried sits 50
            // m away so only the carry-over logic can hide it.
            byKey = Fragment(0, new Vector3(5f, 1f, 0f), ("collectOnTrigger", false), ("collectOnInteract", true), ("interactPrompt", prompt));
            legacy = Fragment(1, new Vector3(-5f, 1f, 0f), ("requireDeliveryToMainPainting", false));
            carried = Fragment(3, new Vector3(0f, 1f, 50f));
        });
        carried.onAlreadyCollected.AddListener(() => already++);
        carried.onReArmed.AddListener(() => reArmed++);
        // Marking 3 as obtained before the first frame means its pickup starts hidden and raises
        // onAlreadyCollected once.
        m.ObtainFragment(3); // carried over before the pickups start
        Run(0.1f);
        Assert.False(carried.gameObject.activeSelf);
        Assert.Equal(1, already);

        player.transform.position = new Vector3(5f, 0f, 0f);
        Run(0.1f); // in range: the prompt, no pickup yet
        Assert.True(prompt.activeSelf);
        Assert.False(m.IsFragmentObtainedOrDelivered(0));
        // One frame after the press the fragment is obtained, and both the prompt and the pickup
        // hide.
        Host.Press(UnityEngine.InputSystem.Key.E);
        Run(Frame);
        Assert.True(m.IsFragmentObtainedOrDelivered(0));
        Assert.False(prompt.activeSelf);
        Assert.False(byKey.gameObject.activeSelf);

        // The earlier overlay is removed so that Hint can show whether the legacy pickup creates a
        // new one.
        Object.Destroy(Object.FindAnyObjectByType<FragmentMessageOverlay>().gameObject);
        Run(Frame);
        player.transform.position = new Vector3(-5f, 0f, 0f);
        Run(0.1f); // legacy: completed at once, no hint
        Assert.True(m.IsFragmentCompleted(1));
        Assert.False(legacy.gameObject.activeSelf);
        Assert.Null(Hint());

        m.ClearPendingFragments(); // both obtained pickups come back; the delivered one stays
        Assert.True(byKey.gameObject.activeSelf);
        Assert.True(carried.gameObject.activeSelf);
        Assert.False(legacy.gameObject.activeSelf);
        // Only carried has a re-arm listener, so this count of 1 covers it alone.
        Assert.Equal(1, reArmed);
    }

    // ------------------------------------------------------------ LobbyCheckpoint

    [Fact]
    public void Checkpoint_records_the_respawn_point_shows_the_objective_once_and_delivers()
    {
        var player = Player(new Vector3(0f, 0f, -10f));
        var lobby = Obj("LobbyCheckpoint", null, new Vector3(0f, 0f, 0f));
        var spawn = Obj("Spawn", lobby.transform, new Vector3(0f, 0f, 1f));
        GameProgressionManager m = null;
        TMP_Text status = null;
        LobbyCheckpoint checkpoint = null;
        Host.Build(() =>
        {
            m = Manager(out status, out _);
            Add<BoxCollider>(lobby, ("isTrigger", true), ("size", new Vector3(4f, 2f, 4f)));
            // The spawn child at (0, 0, 1) is the respawn point, not the lobby's own origin, as
            // the final respawn confirms.
            checkpoint = Add<LobbyCheckpoint>(lobby, ("activateOnTriggerEnter", true), ("spawnPoint", spawn.transform));
        });
        int activated = 0, delivered = 0;
        checkpoint.onCheckpointActivated.AddListener(() => activated++);
        checkpoint.onFragmentsDelivered.AddListener(() => delivered++);

        player.transform.position = Vector3.zero;
        Run(0.1f);
        Assert.Equal(1, activated);
        Assert.Equal("The painting is incomplete. Find the four fragments.", status.text);
        status.text = ""; // to see whether the objective comes back

        checkpoint.ActivateCheckpointAndDeliverFragments(); // nothing carried: no delivery event, no objective again
        Assert.Equal(2, activated);
        Assert.Equal(0, delivered);
        Assert.Equal("", status.text);
        m.ObtainFragment(0);
        m.ObtainFragment(3);
        // With 0 and 3 obtained, the next activation delivers both at once and raises the delivery
        // event a single time.
        checkpoint.ActivateCheckpointAndDeliverFragments();
        Assert.Equal(1, delivered);
        Assert.Equal(2, m.GetCompletedCount());

        player.transform.position = new Vector3(30f, 0f, 30f);
        // Zero durations and no callback. The player goes to the spawn child that the checkpoint
        // registered, although SetLobbyCheckpoint was never called here.
        m.RespawnPlayerWithFade(0f, 0f, 0f, 0f, null);
        Run(0.1f);
        Assert.Equal(new Vector3(0f, 0f, 1f), player.transform.position);
    }

    // ------------------------------------------------------------ MainPaintingProgress, MainPaintingMessage

    static MainPaintingProgress MainPainting(GameObject painting, GameObject[] pieces, Material incomplete, Material completed, TMP_Text text, params (string, object)[] fields)
    {
        // The same renderer is both the inspected canvas and the material target, and it starts
        // with the incomplete material.
        var renderer = Canvas(painting);
        renderer.sharedMaterial = incomplete;
        Add<PaintingInspectable>(painting);
        var progress = Add<MainPaintingProgress>(painting, ("targetRenderer", renderer), ("incompleteMaterial", incomplete),
            ("completedMaterial", completed), ("fragmentVisuals", pieces), ("progressText", text),
            ("onFragmentShown", new[] { new UnityEvent(), new UnityEvent(), new UnityEvent(), new UnityEvent() }));
        foreach (var (f, v) in fields) Host.Set(progress, f, v);
        return progress;
    }

    [Fact]
    public void Inspecting_the_main_painting_installs_the_carried_fragments()
    {
        var painting = Obj("MainPainting");
        var pieces = Enumerable.Range(0, 4).Select(i => Obj("Piece" + i, painting.transform)).ToArray();
        Material incomplete = new Material(Shader.Find("Lit")), completed = new Material(Shader.Find("Lit"));
        var text = Add<TextMeshProUGUI>(Obj("ProgressText"));
        var sound = AudioClip.OfSeconds("Delivered", 1f);
        GameProgressionManager m = null;
        MainPaintingProgress progress = null;
        // The painting's OnEnable comes before the manager's Awake, as it may in the scene.
        Host.Build(() =>
        {
            // Auto-complete is off, so only fragments taken from the manager are installed.
            progress = MainPainting(painting, pieces, incomplete, completed, text, ("debugAutoCompleteOnInteraction", false), ("fragmentDeliverySound", sound));
            m = Manager(out _, out _);
        });
        int done = 0;
        progress.onPaintingCompleted.AddListener(() => done++);
        Run(0.1f);
        // Before any inspection every piece is hidden and the label reads 0/4.
        Assert.All(pieces, p => Assert.False(p.activeSelf));
        Assert.Equal("0/4", text.text);

        var inspect = painting.GetComponent<PaintingInspectable>().onInspectStart;
        m.ObtainFragment(1);
        m.ObtainFragment(3);
        inspect.Invoke(); // as the inspection controller does on entering
        // Only the obtained fragments 1 and 3 are installed and shown, each playing the delivery
        // sound once. With two of four, the incomplete material stays.
        Assert.Equal(new[] { false, true, false, true }, pieces.Select(p => p.activeSelf));
        Assert.Equal("2/4", text.text);
        Assert.Equal(2, AudioSource.clipsPlayedAtPoint.Count(c => c.clip == sound));
        Assert.Same(incomplete, painting.GetComponent<Renderer>().sharedMaterial);

        m.ObtainFragment(0);
        m.ObtainFragment(2);
        // The second invoke finds nothing new: 4/4 stays, completion fires once and no extra sound
        // plays, so four sounds in total.
        inspect.Invoke();
        inspect.Invoke();
        Assert.Equal("4/4", text.text);
        Assert.Same(completed, painting.GetComponent<Renderer>().sharedMaterial);
        Assert.Equal(1, done);
        Assert.Equal(4, AudioSource.clipsPlayedAtPoint.Count);
    }

    [Fact]
    public void Debug_auto_complete_installs_all_four_on_the_first_inspection()
    {
        var painting = Obj("MainPainting");
        var pieces = Enumerable.Range(0, 4).Select(i => Obj("Piece" + i, painting.transform)).ToArray();
        var completed = new Material(Shader.Find("Lit"));
        var text = Add<TextMeshProUGUI>(Obj("ProgressText"));
        GameProgressionManager m = null;
        // debugAutoCompleteOnInteraction is not set here, and with nothing obtained the first
        // inspection completes all four in the manager.
        Host.Build(() => { m = Manager(out _, out _); MainPainting(painting, pieces, new Material(Shader.Find("Lit")), completed, text); });
        Run(0.1f);
        painting.GetComponent<PaintingInspectable>().onInspectStart.Invoke();
        Assert.Equal(4, m.GetCompletedCount());
        Assert.All(pieces, p => Assert.True(p.activeSelf));
        Assert.Equal("4/4", text.text);
        Assert.Same(completed, painting.GetComponent<Renderer>().sharedMaterial);
    }

    [Fact]
    public void Painting_messages_show_the_count_then_the_completion_then_the_reveal()
    {
        GameProgressionManager m = null;
        MainPaintingMessage message = null;
        Host.Build(() => { m = Manager(out _, out _); message = Add<MainPaintingMessage>(Obj("MainPainting")); });
        // Each completion in the manager triggers the delivered message, so the count shown
        // already includes that fragment.
        m.onFragmentCompleted.AddListener(_ => message.ShowDeliveredMessage());
        int completedShown = 0;
        message.onCompletedDeliveryMessageShown.AddListener(() => completedShown++);

        m.CompleteFragment(2);
        Assert.Equal("Un fragment retrouve sa place. (1/4)", Hint()); // the delivery already counts
        m.CompleteFragment(0);
        m.CompleteFragment(1);
        Assert.Equal("Un fragment retrouve sa place. (3/4)", Hint());
        // The fourth completion shows the completion text in place of the count and raises its
        // event once.
        m.CompleteFragment(3);
        Assert.Equal("Les fragments résonnent ensemble. La toile attend d'être révélée.", Hint());
        Assert.Equal(1, completedShown);
        message.ShowRevealedMessage();
        Assert.Equal("La toile est enfin complète.", Hint());

        // With the completion message disabled, the template takes the count path. The {2}
        // placeholder has no matching argument, and the text is shown verbatim.
        message.showCompletedDeliveryMessage = false;
        message.deliveredMessage = "({2})";
        message.ShowDeliveredMessage(); // a bad template is shown as written
        Assert.Equal("({2})", Hint());
    }

    // ------------------------------------------------------------ TutorialPromptTrigger

    [Fact]
    public void Entering_the_prompt_box_shows_the_prompt_once_then_hides_it()
    {
        var player = Player(new Vector3(0f, 0f, -10f));
        var box = Obj("TutorialPrompt", null, new Vector3(0f, 1f, 0f));
        var prompt = Obj("Prompt");
        TMP_Text status = null, label = null;
        TutorialPromptTrigger trigger = null;
        Host.Build(() =>
        {
            Manager(out status, out _);
            // A 4 x 2 x 1 box centred 1 m up covers the origin where the player steps in.
            Add<BoxCollider>(box, ("isTrigger", true), ("size", new Vector3(4f, 2f, 1f)));
            label = Add<TextMeshProUGUI>(prompt);
            // visibleDuration of 1 s sets how long the prompt stays up.
            trigger = Add<TutorialPromptTrigger>(box, ("promptObject", prompt), ("promptLabel", label), ("visibleDuration", 1f));
        });
        int shown = 0;
        trigger.onShown.AddListener(() => shown++);
        Assert.False(prompt.activeSelf);

        player.transform.position = Vector3.zero;
        // On entry the prompt appears with its default text, and the same text goes to the
        // manager's status label.
        Run(0.1f);
        Assert.True(prompt.activeSelf);
        Assert.Equal("Avoid the eyes. Do not get too close.", label.text);
        Assert.Equal(label.text, status.text);
        Run(1f);
        Assert.False(prompt.activeSelf);

        // Leaving and re-entering does not show the prompt again, so onShown has fired only once.
        player.transform.position = new Vector3(0f, 0f, -10f);
        Run(0.1f);
        player.transform.position = Vector3.zero;
        Run(0.1f);
        Assert.False(prompt.activeSelf);
        Assert.Equal(1, shown);
    }

    // ------------------------------------------------------------ RespawnOnDeathBridge

    [Fact]
    public void Trauma_at_the_threshold_respawns_the_player_at_the_checkpoint_and_loses_the_carried_fragment()
    {
        // Player and fragment 1 share a spot, so the fragment is picked up within the first 0.1 s.
        var player = Player(new Vector3(20f, 0f, 20f));
        var camera = Obj("Main Camera");
        camera.tag = "MainCamera";
        var checkpoint = Obj("Checkpoint", null, new Vector3(0f, 0f, 1f));
        var music = AudioClip.OfSeconds("DeathMusic", 10f);
        GameProgressionManager m = null;
        CanvasGroup fade = null;
        TraumaManager trauma = null;
        FragmentObjective fragment = null;
        RespawnOnDeathBridge bridge = null;
        Host.Build(() =>
        {
            Add<Camera>(camera);
            m = Manager(out _, out fade);
            // Passive trauma growth is zeroed so trauma only changes when the test sets it.
            trauma = Add<TraumaManager>(Obj("TraumaManager"), ("passiveTraumaRate", 0f));
            Add<CameraEyeOverlay>(Obj("CameraEyeOverlay"), ("eyePrefab", Obj("Eye")));
            fragment = Fragment(1, new Vector3(20f, 1f, 20f));
            // Death sequence: a 1 s eye delay, a 1 s fade to black, a 1 s hold and a 1 s fade out,
            // with music starting 0.5 s after death.
            bridge = Add<RespawnOnDeathBridge>(Obj("RespawnOnDeathBridge"), ("deathSequenceDelay", 1f), ("fadeToBlackDuration", 1f),
                ("blackHoldDuration", 1f), ("fadeOutDuration", 1f), ("deathMusicClip", music), ("deathMusicDelay", 0.5f));
        });
        m.SetLobbyCheckpoint(checkpoint.transform);
        int deaths = 0;
        bridge.onDeath.AddListener(() => deaths++);
        Run(0.1f);
        Assert.True(m.IsFragmentObtainedOrDelivered(1)); // picked up where the player stands

        // Trauma at 1 triggers the death. After 0.6 s the event has fired once, respawn is under
        // way, eye objects are children of the camera and the music plays at volume 0.5.
        trauma.currentTrauma = 1f;
        Run(0.6f);
        Assert.Equal(1, deaths);
        Assert.True(m.IsRespawning);
        Assert.True(camera.transform.childCount > 0); // the eyes invade the screen
        var death = Object.FindObjectsByType<AudioSource>().Single(s => s.clip == music);
        Assert.True(death.isPlaying);
        Assert.Equal(0.5f, death.volume);
        // At 2.2 s in all, the screen is black and the player is at the checkpoint, while trauma
        // is still 1.
        Run(1.5f);
        Assert.Equal(new Vector3(0f, 0f, 1f), player.transform.position);
        Assert.Equal(1f, fade.alpha);
        Assert.Equal(1f, trauma.currentTrauma);
        // Once the hold ends, trauma resets, the carried fragment is lost so its pickup returns,
        // and the eyes are cleared.
        Run(1f); // after the black hold
        Assert.Equal(0f, trauma.currentTrauma);
        Assert.False(m.IsFragmentObtainedOrDelivered(1));
        Assert.True(fragment.gameObject.activeSelf);
        Assert.Equal(0, camera.transform.childCount);
        Run(1.1f);
        Assert.Equal(0f, fade.alpha);
        Assert.False(m.IsRespawning);
        Assert.Equal(1, deaths);

        // A later death (here the backup call) is quicker, with no eye delay and no music.
        Run(1f);
        player.transform.position = new Vector3(9f, 0f, 9f);
        // The backup call skips the eye delay: the player is moved within 1.6 s, and respawn ends
        // within another 2.6 s. A single music source shows that no second one was created.
        bridge.RespawnPlayerNow();
        Run(1.6f);
        Assert.Equal(new Vector3(0f, 0f, 1f), player.transform.position);
        Run(2.6f);
        Assert.False(m.IsRespawning);
        Assert.Equal(2, deaths);
        Assert.Single(Object.FindObjectsByType<AudioSource>(), s => s.clip == music);
        Assert.Empty(Host.Exceptions);
    }
}
