/*
 * Runs the trauma system's components in a simulated world and checks how they behave over time:
 * the TraumaManager gauge, its screen effects, body eyes, fear texts and whispers, EyeBlinker
 * detection and gaze, the camera eye overlay, the worm trail and the intro. Each test builds a
 * scene from the helpers below, advances time with Run or Host.Step, and then asserts on component
 * state. The expected numbers follow from the rates and durations each test sets. Helpers add
 * components inside Host.Build, so the named fields passed to them are in place alongside the
 * component.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Obj, Add, Run, Frame and Host come from World. xUnit makes a new instance for every test, so
/// each test gets a fresh player and camera from the constructor.
/// </summary>
public class TraumaTests : World
{
    // The player stands at the origin; the main camera is behind him.
    readonly GameObject player, cam;
    /// <summary>
    /// This point is at chest height, 5 m straight in front of the player, so an eye placed here by
    /// Eye looks back along -z at him.
    /// </summary>
    static readonly Vector3 Ahead = new Vector3(0f, 1.2f, 5f);

    public TraumaTests()
    {
        // Seeds Unity's random generator so random timings and placements repeat on every run,
        // which the exact counts and ranges below depend on.
        Random.InitState(7);
        player = Obj("Player");
        player.tag = "Player";
        cam = Obj("Main Camera", null, new Vector3(0f, 2f, -4f));
        cam.tag = "MainCamera";
        Add<Camera>(cam);
    }

    // A prefab asset: held under an inactive object, so it never runs, and its copies come out active.
    static GameObject Prefab(string name)
    {
        var assets = Obj("Assets");
        assets.SetActive(false);
        return Obj(name, assets.transform);
    }

    // An eye with its lids and pupil, turned toward the player's chest; it does not blink unless told to.
    static EyeBlinker Eye(Vector3 position, EyeBlinker.EyeMode mode = EyeBlinker.EyeMode.Normal, Transform parent = null, params (string, object)[] fields)
    {
        var go = Obj("Eye", parent, position);
        // Aims the eye's forward axis at (0, 1.2, 0), the chest of a player standing at the
        // origin; from Ahead this is the -z direction.
        go.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1.2f, 0f) - go.transform.position);
        EyeBlinker eye = null;
        Host.Build(() =>
        {
            eye = Add<EyeBlinker>(go, ("eyeMode", mode), ("minTempsEntreClignements", 100f), ("maxTempsEntreClignements", 100f),
                ("paupiereHaute", Obj("Haute", go.transform).transform), ("paupiereBasse", Obj("Basse", go.transform).transform),
                ("centreOeilViseur", Obj("Centre", go.transform).transform));
            // Extra fields are set after the defaults above, so a caller can override the mode or
            // the blink interval.
            foreach (var (f, v) in fields) Host.Set(eye, f, v);
        });
        return eye;
    }

    /// <summary>
    /// Adds a TraumaManager with the given named fields. Most tests zero its rates so that only the
    /// trauma they set by hand matters.
    /// </summary>
    static TraumaManager Trauma(params (string, object)[] fields)
    {
        TraumaManager tm = null;
        Host.Build(() => tm = Add<TraumaManager>(Obj("Trauma"), fields));
        return tm;
    }

    // ---- TraumaManager: the gauge ----
    [Fact]
    public void Gauge_rises_faster_while_watched_scaled_clamped_shown_and_lockable()
    {
        var slider = Add<Slider>(Obj("Gauge"));
        var tm = Trauma(("traumaSlider", slider), ("passiveTraumaRate", 0.1f), ("watchedTraumaRate", 0.4f), ("maxTrauma", 0.6f));
        // With no eye present, only the passive rate applies: 0.1 per second for 1 s gives 0.1,
        // and the slider shows the same value.
        Run(1f);
        Assert.Equal(0.1f, tm.currentTrauma, 3);
        Assert.Equal(tm.currentTrauma, slider.value);
        Eye(Ahead);
        // This half second lets the new eye open before the gain is measured.
        Run(0.5f);
        float before = tm.currentTrauma;
        Run(0.5f);
        // While watched, the gain over 0.5 s is 0.4 × 0.5 = 0.2. The watched rate therefore
        // replaces the passive one; adding both would give 0.25.
        Assert.Equal(0.2f, tm.currentTrauma - before, 3);
        tm.externalRateMultiplier = 0.5f;
        before = tm.currentTrauma;
        // The external multiplier scales the rate: 0.4 × 0.5 × 0.25 s = 0.05.
        Run(0.25f);
        Assert.Equal(0.05f, tm.currentTrauma - before, 3);
        // Two more seconds would pass maxTrauma, so the value clamps at 0.6, which is also the
        // slider's maximum.
        Run(2f);
        Assert.Equal(0.6f, tm.currentTrauma);
        Assert.Equal(0.6f, slider.maxValue);
        Assert.Equal(0.6f, slider.value);
        // Locking at zero drives the displayed value to 0 and reports the gauge as frozen.
        tm.isTraumaPermanentlyLockedAtZero = true;
        Run(0.5f);
        Assert.Equal(0f, slider.value);
        Assert.True(tm.IsFrozen);
        Assert.Empty(Host.Exceptions);
    }

    /// <summary>
    /// Instance stays on the first manager. After one step the duplicate and its game object
    /// compare equal to null, the way destroyed Unity objects do.
    /// </summary>
    [Fact]
    public void A_second_TraumaManager_destroys_its_own_object()
    {
        var first = Trauma();
        var second = Trauma();
        Host.Step();
        Assert.Same(first, TraumaManager.Instance);
        Assert.True(second == null && second.gameObject == null);
    }

    // ---- TraumaManager: watchers and haunting ----
    [Fact]
    public void Only_enemy_eyes_watch_and_a_whisperer_haunts_the_player_slower()
    {
        // Zero rates keep the gauge still, so only the watcher count is under test.
        var tm = Trauma(("passiveTraumaRate", 0f), ("watchedTraumaRate", 0f));
        var eye = Eye(Ahead);
        // A decorative eye off to the side never counts as a watcher.
        Eye(new Vector3(2f, 1.2f, 5f), fields: new (string, object)[] { ("isDecorativeOrBodyEye", true) });
        // An eye carried under the player's own transform does not count either.
        Eye(new Vector3(0f, 1.2f, 3f), parent: player.transform);
        Run(0.5f);
        Assert.Equal(1, tm.ActiveWatchingEyesCount);
        // Disabling the only counting eye clears IsBeingWatched at once, without another frame.
        eye.enabled = false;
        Assert.False(tm.IsBeingWatched);

        // A Whisperer-mode eye haunts the player instead of watching him.
        var whisperer = Eye(new Vector3(-2f, 1.2f, 5f), EyeBlinker.EyeMode.Whisperer);
        Run(1.5f);
        Assert.True(tm.IsBeingHaunted);
        Assert.False(tm.IsBeingWatched);
        // At zero trauma, haunting alone slows the player to 0.85.
        Assert.Equal(0.85f, tm.GetCurrentPlayerSpeedMultiplier(), 2);
        tm.currentTrauma = 1f;
        Assert.Equal(0.425f, tm.GetCurrentPlayerSpeedMultiplier(), 2); // trauma's own slowdown times the haunt's
        Object.Destroy(whisperer.gameObject);
        Run(1.5f);
        Assert.False(tm.IsBeingHaunted);
        // Once the whisperer is gone, only trauma's own factor of 0.5 at full trauma remains.
        Assert.Equal(0.5f, tm.GetCurrentPlayerSpeedMultiplier(), 2);
        Add<StarterAssets.ThirdPersonController>(player); // walks at MoveSpeed 2 times the multiplier
        Host.Step(Frame);
        // Holding W through the 1 s run moves the player 2 × 0.5 = 1 m along +z.
        Host.Press(Key.W, 1f);
        Run(1f);
        Assert.Equal(1f, player.transform.position.z, 1);
    }

    [Fact]
    public void A_frozen_gauge_ignores_watchers_and_haunts()
    {
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var vignette = profile.Add<Vignette>();
        var voice = Add<AudioSource>(Obj("Voice", player.transform));
        var go = Obj("Trauma");
        TraumaManager tm = null;
        // The Volume sits on the manager's own object, so its profile's vignette shows the
        // manager's effect.
        Host.Build(() => { Add<Volume>(go, ("profile", profile)); tm = Add<TraumaManager>(go, ("passiveTraumaRate", 0.5f), ("whisperAudioClip", AudioClip.OfSeconds("w", 5f))); });
        // A multiplier of zero freezes the gauge, even though passiveTraumaRate 0.5 and the
        // watchers would otherwise raise it.
        tm.externalRateMultiplier = 0f;
        Eye(Ahead);
        Eye(new Vector3(-2f, 1.2f, 5f), EyeBlinker.EyeMode.Whisperer);
        Run(1.5f);
        // Detection still works while frozen; only its effects are held back. The test expects no
        // trauma, the same 0.2 vignette seen unwatched elsewhere, full speed and silent whispers.
        Assert.True(tm.IsBeingWatched && tm.IsBeingHaunted);
        Assert.Equal(0f, tm.currentTrauma);
        Assert.Equal(0.2f, vignette.intensity.value, 2);
        Assert.Equal(1f, tm.GetCurrentPlayerSpeedMultiplier(), 3);
        Assert.False(voice.isPlaying);
    }

    // ---- TraumaManager: screen effects ----
    [Fact]
    public void Watching_eyes_push_the_volume_effects_pixelate_and_shake_the_camera()
    {
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        var chroma = profile.Add<ChromaticAberration>();
        var vignette = profile.Add<Vignette>();
        // The target texture's size shows the pixelation. 1056/1920 and 594/1080 are both 0.55 at
        // trauma 0.5; 768 and 432 are both 0.4 once watched.
        var pixels = new RenderTexture(1920, 1080, 24);
        cam.GetComponent<Camera>().targetTexture = pixels;
        var go = Obj("Trauma");
        TraumaManager tm = null;
        Host.Build(() => { Add<Volume>(go, ("profile", profile)); tm = Add<TraumaManager>(go, ("passiveTraumaRate", 0f), ("watchedTraumaRate", 0f)); });
        // Trauma is fixed at 0.5 with zero rates, so only watching changes the effects.
        tm.currentTrauma = 0.5f;
        Run(1.5f);
        // Unwatched, there is no chromatic aberration, the vignette is 0.2 and the camera stays
        // where it was.
        Assert.Equal(0f, chroma.intensity.value, 2);
        Assert.Equal(0.2f, vignette.intensity.value, 2);
        Assert.Equal((1056, 594), (pixels.width, pixels.height));
        Assert.True(cam.transform.position == new Vector3(0f, 2f, -4f));

        Eye(Ahead);
        Run(2f);
        // Watched, chromatic aberration reaches 0.75, the vignette reaches 0.6 and the shake moves
        // the camera.
        Assert.Equal(0.75f, chroma.intensity.value, 2);
        Assert.Equal(0.6f, vignette.intensity.value, 2);
        Assert.Equal((768, 432), (pixels.width, pixels.height)); // the eye's boost adds 0.2 to the trauma's 0.5
        Assert.True(cam.transform.position != new Vector3(0f, 2f, -4f));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void The_shake_of_a_camera_no_script_moves_stays_around_its_pose_and_ends_on_it()
    {
        Trauma(("passiveTraumaRate", 0f), ("watchedTraumaRate", 0f));
        var eye = Eye(Ahead);
        // Four one-second samples are taken while watched. The shake never moves the camera more
        // than 0.03 m or 1° from its starting pose.
        for (int i = 0; i < 4; i++)
        {
            Run(1f);
            Assert.InRange(Vector3.Distance(cam.transform.position, new Vector3(0f, 2f, -4f)), 0f, 0.03f);
            Assert.InRange(Quaternion.Angle(cam.transform.rotation, Quaternion.identity), 0f, 1f);
        }
        // One second after no eye watches, position and rotation equal the starting pose exactly,
        // so the shake leaves no drift.
        eye.enabled = false;
        Run(1f);
        Assert.True(cam.transform.position == new Vector3(0f, 2f, -4f) && cam.transform.rotation == Quaternion.identity);
    }

    // ---- TraumaManager: body eyes ----
    [Fact]
    public void Body_eyes_grow_on_the_bones_feet_first_with_trauma_and_hide_when_suppressed()
    {
        // Bones at head, hip and foot height under the player are handed to a skinned mesh
        // renderer for the eyes to grow on.
        Transform Bone(string name, float y) => Obj(name, player.transform, new Vector3(0f, y, 0f)).transform;
        var bones = new[] { Bone("Head", 1.7f), Bone("Hips", 1f), Bone("Foot", 0.1f) };
        Host.Set(Add<SkinnedMeshRenderer>(Obj("Body", player.transform)), "bones", bones);
        var prefab = Prefab("BodyEye");
        Add<SphereCollider>(prefab);
        // The prefab carries a collider and an EyeBlinker so the test can check that spawned body
        // eyes lose the collider and are marked decorative.
        Add<EyeBlinker>(prefab);
        var tm = Trauma(("bodyEyePrefab", prefab), ("maxBodyEyeCount", 10), ("passiveTraumaRate", 0f));
        // With a maximum of 10, trauma 0.5 gives 5 eyes. The lowest bones fill first: three on
        // Foot, two on Hips, none on Head.
        tm.currentTrauma = 0.5f;
        Host.Step();
        var eyes = player.GetComponentsInChildren<EyeBlinker>();
        Assert.Equal(5, eyes.Length);
        Assert.All(eyes, e => Assert.True(e.isDecorativeOrBodyEye && e.GetComponent<Collider>() == null));
        Assert.Equal(new[] { "Foot", "Foot", "Foot", "Hips", "Hips" }, eyes.Select(e => e.transform.parent.name).OrderBy(n => n).ToArray());
        // lossyScale includes the parents' scale, so this checks the eyes' world size.
        Assert.All(eyes, e => Assert.InRange(e.transform.lossyScale.x, 15f, 35f));

        // Falling trauma to 0.2 removes eyes until 2 remain.
        tm.currentTrauma = 0.2f;
        Host.Step();
        Assert.Equal(2, player.GetComponentsInChildren<EyeBlinker>().Length);
        // While suppressed, raising trauma to 1 adds no eyes. The two existing eyes are
        // deactivated, not destroyed, so the includeInactive overload still finds them.
        tm.SetVisualsSuppressed(true);
        tm.currentTrauma = 1f;
        Host.Step();
        Assert.Empty(player.GetComponentsInChildren<EyeBlinker>());
        Assert.Equal(2, player.GetComponentsInChildren<EyeBlinker>(true).Length);
        // Lifting suppression shows the eyes again and grows the set to 10 for trauma 1; none of
        // them adds to the watcher count.
        tm.SetVisualsSuppressed(false);
        Host.Step();
        Assert.Equal(10, player.GetComponentsInChildren<EyeBlinker>().Length);
        Assert.Equal(0, tm.ActiveWatchingEyesCount);
    }

    [Fact]
    public void A_suppression_fade_shrinks_body_eyes_away_and_back_to_their_size()
    {
        var spine = Obj("Spine", player.transform, new Vector3(0f, 1f, 0f)).transform;
        Host.Set(Add<SkinnedMeshRenderer>(Obj("Body", player.transform)), "bones", new[] { spine });
        var tm = Trauma(("bodyEyePrefab", Prefab("BodyEye")), ("maxBodyEyeCount", 4), ("passiveTraumaRate", 0f));
        tm.currentTrauma = 1f;
        Host.Step();
        // The prefab has no children, so the last Transform under the spine is one of the four
        // body eyes.
        var eye = spine.GetComponentsInChildren<Transform>().Last();
        var size = eye.localScale.x;
        // A suppression with a duration shrinks the eyes over 0.5 s and then deactivates them; the
        // two runs total 0.6 s, past the end.
        tm.SetVisualsSuppressed(true, 0.5f);
        Run(0.25f);
        Assert.InRange(eye.localScale.x, 0.3f * size, 0.7f * size); // halfway through the shrink
        Run(0.35f);
        Assert.False(eye.gameObject.activeSelf);
        // Unsuppressing over 0.5 s reactivates the eye and regrows it to its recorded scale. The
        // spine keeps 4 children, so the eyes are reused rather than spawned again.
        tm.SetVisualsSuppressed(false, 0.5f);
        Run(0.6f);
        Assert.True(eye.gameObject.activeSelf);
        Assert.Equal(size, eye.localScale.x, 3);
        Assert.Equal(4, spine.childCount);
    }

    // ---- TraumaManager: fear texts ----
    [Fact]
    public void Fear_texts_appear_around_the_watched_player_type_in_face_the_camera_and_fade_out()
    {
        // The text prefab has its WorldTextSpawner at the root and the label on a child.
        var prefab = Prefab("World Text");
        Add<WorldTextSpawner>(prefab);
        Add<TextMeshProUGUI>(Obj("Label", prefab.transform));
        // While watched, a text spawns every 0.5 s, at most three at once, each fading in over 0.5
        // s.
        var tm = Trauma(("fearTextPrefab", prefab), ("fearPhrases", new[] { "Ils te regardent" }), ("fearSpawnInterval", 0.5f),
            ("maxFearTextCount", 3), ("fearFadeInDuration", 0.5f), ("passiveTraumaRate", 0f));
        var eye = Eye(Ahead);
        // 0.9 s lets the eye open and one text spawn. That text is still partway through its
        // fade-in and its typing.
        Run(0.9f);
        var first = Object.FindObjectsByType<TextMeshProUGUI>().Single();
        Assert.Equal("Ils te regardent", first.text);
        Assert.InRange(first.color.a, 0.05f, 0.95f);
        Assert.InRange(first.maxVisibleCharacters, 1, 15);
        // No WorldTextSpawner remains above the spawned label.
        Assert.True(first.GetComponentInParent<WorldTextSpawner>() == null);

        Run(2f);
        var texts = Object.FindObjectsByType<TextMeshProUGUI>();
        Assert.Equal(3, texts.Length);
        // Two seconds later the first text is fully opaque and shows all 16 characters of its
        // phrase, and the count has stopped at maxFearTextCount.
        Assert.Equal((1f, 16), (first.color.a, first.maxVisibleCharacters));
        // Each text root must be 2 to 4 m from the player horizontally and 0.5 to 1.5 m high, with
        // its forward axis pointing away from the camera in the horizontal plane.
        foreach (var t in texts.Select(x => x.transform.parent))
        {
            var flat = new Vector3(t.position.x, 0f, t.position.z);
            Assert.InRange(flat.magnitude, 2f, 4f);
            Assert.InRange(t.position.y, 0.5f, 1.5f);
            var toCam = cam.transform.position - t.position;
            toCam.y = 0f;
            Assert.True(Vector3.Angle(t.forward, -toCam) < 10f);
        }
        // No two texts may be closer than 1.8 m.
        Assert.All(texts, a => Assert.All(texts, b => Assert.True(a == b || Vector3.Distance(a.transform.position, b.transform.position) >= 1.8f)));

        // Unwatched, texts fade out from the oldest. After 0.35 s the first has started fading
        // while the newest is still opaque, and within 1.5 s more all are destroyed.
        eye.enabled = false;
        Run(0.35f);
        Assert.True(first.color.a < 1f);
        Assert.Equal(1f, texts.Last().color.a);
        Run(1.5f);
        Assert.Empty(Object.FindObjectsByType<TextMeshProUGUI>());
    }

    // ---- TraumaManager: whispers ----
    [Fact]
    public void Whispers_fade_in_while_watched_and_out_to_a_pause_otherwise()
    {
        var voice = Add<AudioSource>(Obj("Voice", player.transform));
        var clip = AudioClip.OfSeconds("Chuchotements", 10f);
        // Whispers fade in over 1 s and out over 0.5 s; the volume they reach is 0.8, as checked
        // below.
        var tm = Trauma(("whisperAudioClip", clip), ("passiveTraumaRate", 0f), ("whisperFadeInDuration", 1f), ("whisperFadeOutDuration", 0.5f));
        Run(0.5f);
        Assert.False(voice.isPlaying);
        var eye = Eye(Ahead);
        // The clip loops once the eye opens. Partway through the 1 s fade-in, the volume lies
        // between 0.3 and 0.5.
        Run(0.6f);
        Assert.True(voice.isPlaying && voice.loop && voice.clip == clip);
        Assert.InRange(voice.volume, 0.3f, 0.5f);
        Run(1f);
        Assert.Equal(0.8f, voice.volume, 3);

        // Once unwatched, the volume falls toward 0 over 0.5 s, and then playback stops.
        eye.enabled = false;
        Run(0.25f);
        Assert.Equal(0.3f, voice.volume, 1);
        Run(0.25f);
        Assert.False(voice.isPlaying);
        Assert.Equal(0f, voice.volume);

        eye.enabled = true;
        Run(1.5f);
        // A forced fade of 0.4 s lowers the whispers even while the eye keeps watching.
        tm.FadeOutWhispers(0.4f);
        Run(0.2f);
        Assert.Equal(0.3f, voice.volume, 1); // forced down although still watched
        Run(1.5f);
        // The respawn reset stops playback and zeroes the volume at once.
        tm.ResetWhisperStateOnRespawn();
        Assert.False(voice.isPlaying);
        Assert.Equal(0f, voice.volume);

        // A forced fade requested while the whispers are silent does not hold them down: when
        // watching resumes, they return above 0.5 within 1.5 s.
        eye.enabled = false;
        Run(0.1f);
        tm.FadeOutWhispers(); // a death while they are silent
        Run(0.1f);
        eye.enabled = true;
        Run(1.5f);
        Assert.True(voice.isPlaying && voice.volume > 0.5f); // the forced fade is over
    }

    // ---- EyeBlinker ----
    [Fact]
    public void Eye_opens_for_the_player_in_its_cone_blinks_follows_him_and_reports_watching()
    {
        var tm = Trauma(("passiveTraumaRate", 0f));
        // Seen from the eye, the player's chest is 45° up its forward axis.
        var eye = Eye(new Vector3(0f, -1.8f, -3f), fields: new (string, object)[] { ("minTempsEntreClignements", 2.5f), ("maxTempsEntreClignements", 2.5f) });
        // Facing -z puts the chest behind the eye, so the eye stays shut.
        eye.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -1f));
        Transform lid = eye.paupiereHaute, pupil = eye.centreOeilViseur;
        Run(0.5f);
        Assert.Equal(90f, lid.localEulerAngles.y, 1); // shut: the player is behind it
        Assert.False(tm.IsBeingWatched);

        // Identity faces +z, which puts the chest 45° up, inside the eye's cone.
        eye.transform.rotation = Quaternion.identity;
        Run(1.8f);
        // 150° is the open lid; 90° is shut.
        Assert.Equal(150f, lid.localEulerAngles.y, 0);
        Assert.True(tm.IsBeingWatched);
        // The pupil turns to Euler(0, 45, 270) to track the chest.
        Assert.True(Quaternion.Angle(pupil.localRotation, Quaternion.Euler(0f, 45f, 270f)) < 1f);

        bool shut = false, unwatched = false;
        // With a 2.5 s blink interval, 40 frames from here must catch the lid below 100° and at
        // least one frame where nothing counts as watching.
        for (int i = 0; i < 40; i++) { Host.Step(); shut |= lid.localEulerAngles.y < 100f; unwatched |= !tm.IsBeingWatched; }
        Assert.True(shut && unwatched); // a blink
        Run(0.3f);
        Assert.True(tm.IsBeingWatched);

        // The chest is now about 43 m from the eye, out of range. Within 2 s the pupil returns to
        // its rest rotation.
        player.transform.position = new Vector3(0f, 0f, 40f);
        Run(2f);
        Assert.True(Quaternion.Angle(pupil.localRotation, Quaternion.identity) < 1f); // back to rest
        player.transform.position = Vector3.zero;
        Run(1f);
        Assert.True(tm.IsBeingWatched);
        // Disabling the eye stops its watching immediately.
        eye.enabled = false;
        Assert.False(tm.IsBeingWatched);
    }

    [Fact]
    public void The_scenes_eye_model_aims_its_pupil_at_the_player_wherever_he_stands_in_its_cone()
    {
        var eye = EyeModel("Oeil", null, new Vector3(0f, 3f, 6f)).GetComponent<EyeBlinker>();
        eye.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1.2f, 0f) - eye.transform.position);
        // Blinks are pushed 100 s apart so that none interrupts the 3 s settling at each stand
        // point.
        Host.Set(eye, "minTempsEntreClignements", 100f);
        Host.Set(eye, "maxTempsEntreClignements", 100f);
        // The player stands right, left, nearer and up-left in turn. After 3 s each, the pupil's
        // rest axis must point within 2° of his chest.
        foreach (var at in new[] { new Vector3(2f, 0f, 0f), new Vector3(-2f, 0f, 0f), new Vector3(0f, 0f, 3f), new Vector3(-1.5f, 1.5f, 1f) })
        {
            player.transform.position = at;
            Run(3f);
            Vector3 gaze = eye.centreOeilViseur.TransformDirection(Vector3.left); // the pupil's rest axis
            Assert.InRange(Vector3.Angle(gaze, at + Vector3.up * 1.2f - eye.transform.position), 0f, 2f);
        }
    }

    [Fact]
    public void The_scenes_mad_eye_wanders_sideways_by_its_horizontal_amplitude_and_up_and_down_by_its_vertical_one()
    {
        var eye = EyeModel("Oeil", null, new Vector3(0f, 3f, 6f)).GetComponent<EyeBlinker>();
        eye.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1.2f, 0f) - eye.transform.position);
        // Tremor and bursts are off, so only the two wander amplitudes move the pupil.
        foreach (var (f, v) in new (string, object)[] { ("eyeMode", EyeBlinker.EyeMode.MadEye), ("madMicroTremor", 0f), ("enableBursts", false) })
            Host.Set(eye, f, v);
        (float sideways, float upDown) Wander(float h, float v)
        {
            // Sets both amplitudes and lets the eye settle for 1 s. It then samples the gaze 40
            // times, 0.1 s apart, in the eye's own frame, and returns the spread of yaw (atan2 of
            // x over z) and of pitch (asin of y).
            Host.Set(eye, "madAmplitudeH", h);
            Host.Set(eye, "madAmplitudeV", v);
            Run(1f);
            var yaws = new List<float>();
            var pitches = new List<float>();
            for (int i = 0; i < 40; i++)
            {
                Run(0.1f);
                Vector3 gaze = eye.transform.InverseTransformDirection(eye.centreOeilViseur.TransformDirection(Vector3.left));
                yaws.Add(Mathf.Atan2(gaze.x, gaze.z) * Mathf.Rad2Deg);
                pitches.Add(Mathf.Asin(gaze.y) * Mathf.Rad2Deg);
            }
            return (yaws.Max() - yaws.Min(), pitches.Max() - pitches.Min());
        }
        // The horizontal amplitude alone must give more than 10° of yaw spread and under 1° of
        // pitch; the vertical amplitude alone must give the reverse.
        var (sideways, upDown) = Wander(55f, 0f);
        Assert.True(sideways > 10f && upDown < 1f, $"{sideways} {upDown}");
        (sideways, upDown) = Wander(0f, 40f);
        Assert.True(sideways < 1f && upDown > 10f, $"{sideways} {upDown}");
    }

    [Fact]
    public void Detection_keeps_the_eye_open_within_the_exit_margin_only()
    {
        var tm = Trauma(("passiveTraumaRate", 0f));
        // The eye is at Ahead, so its distance to the chest is 5 m plus however far behind the
        // origin the player stands.
        var eye = Eye(Ahead);
        Run(0.5f);
        player.transform.position = new Vector3(0f, 0f, -8f); // 13 m: past 12, within the 2 m margin
        Run(0.5f);
        Assert.True(eye.IsCurrentlyWatching);
        // 15 m is beyond the 14 m limit, so the eye closes.
        player.transform.position = new Vector3(0f, 0f, -10f);
        Run(0.5f);
        Assert.False(eye.IsCurrentlyWatching);
        player.transform.position = new Vector3(0f, 0f, -8f); // not near enough to open again
        Run(0.5f);
        Assert.False(tm.IsBeingWatched);
        // The lid stays at 90°, shut.
        Assert.Equal(90f, eye.paupiereHaute.localEulerAngles.y, 0);
    }

    [Fact]
    public void Mad_and_crazy_eyes_dart_about_but_only_the_mad_one_counts()
    {
        var tm = Trauma(("passiveTraumaRate", 0f));
        var mad = Eye(Ahead, EyeBlinker.EyeMode.MadEye);
        var crazy = Eye(new Vector3(2f, 1.2f, 5f), EyeBlinker.EyeMode.Crazy);
        Run(1f);
        var m = mad.centreOeilViseur.localRotation;
        var c = crazy.centreOeilViseur.localRotation;
        // Both pupils move visibly within half a second. The mad eye watches and counts; the crazy
        // eye never reports watching.
        Run(0.5f);
        Assert.True(Quaternion.Angle(m, mad.centreOeilViseur.localRotation) > 1f);
        Assert.True(Quaternion.Angle(c, crazy.centreOeilViseur.localRotation) > 1f);
        Assert.True(mad.IsCurrentlyWatching);
        Assert.False(crazy.IsCurrentlyWatching);
        Assert.Equal(1, tm.ActiveWatchingEyesCount);
    }

    // ---- CameraEyeOverlay ----
    CameraEyeOverlay Overlay(int count)
    {
        // The prefab carries a collider and an EyeBlinker so the test can check how spawned eyes
        // are reconfigured; eyes pop one every 0.05 s, up to count.
        var prefab = Prefab("CameraEye");
        Add<SphereCollider>(prefab);
        Add<EyeBlinker>(prefab);
        CameraEyeOverlay overlay = null;
        Host.Build(() => overlay = Add<CameraEyeOverlay>(cam, ("eyePrefab", prefab), ("deathEyeCount", count), ("popInterval", 0.05f)));
        return overlay;
    }

    [Fact]
    public void At_maximum_trauma_eyes_fill_the_view_from_the_edges_without_overlap_facing_the_camera()
    {
        // 12 eyes × 0.05 s = 0.6 s, which fits inside the 1 s run.
        var overlay = Overlay(12);
        var tm = Trauma(("passiveTraumaRate", 0f));
        // 0.98 is not enough to bring up the overlay; trauma 1 is.
        tm.currentTrauma = 0.98f;
        Run(0.5f);
        Assert.False(overlay.HasActiveCameraEyes);
        tm.currentTrauma = 1f;
        Run(1f);
        var camera = cam.GetComponent<Camera>();
        var eyes = cam.GetComponentsInChildren<EyeBlinker>();
        Assert.Equal(12, eyes.Length);
        var spots = eyes.Select(e => camera.WorldToViewportPoint(e.transform.position)).ToList();
        // Every eye must sit 1.2 units in front of the camera and inside the viewport.
        Assert.All(spots, v => { Assert.Equal(1.2f, v.z, 3); Assert.InRange(v.x, 0f, 1f); Assert.InRange(v.y, 0f, 1f); });
        // Gap scales viewport x by the aspect ratio so distances match on screen. Eyes stay at
        // least 0.15 apart, and each later eye is no farther from the centre than the one before
        // (within 1e-4), so they fill in from the edges.
        float Gap(Vector3 a, Vector3 b) => new Vector2((a.x - b.x) * camera.aspect, a.y - b.y).magnitude;
        for (int i = 0; i < spots.Count; i++)
        {
            for (int j = i + 1; j < spots.Count; j++) Assert.True(Gap(spots[i], spots[j]) >= 0.15f);
            if (i > 0) Assert.True(Gap(spots[i - 1], new Vector3(0.5f, 0.5f)) >= Gap(spots[i], new Vector3(0.5f, 0.5f)) - 1e-4f);
        }
        Assert.All(eyes, e =>
        {
            // Each eye must face the camera, be a decorative Crazy eye on the "Memory" layer, and
            // have no collider.
            Assert.True(Vector3.Angle(e.transform.forward, cam.transform.position - e.transform.position) < 1f);
            Assert.True(e.isDecorativeOrBodyEye && e.eyeMode == EyeBlinker.EyeMode.Crazy && e.gameObject.layer == LayerMask.NameToLayer("Memory"));
            Assert.True(e.GetComponent<Collider>() == null);
        });
        Assert.True(overlay.HasActiveCameraEyes);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Camera_eyes_clear_when_trauma_falls_and_stay_away_while_suppressed()
    {
        var overlay = Overlay(30);
        var tm = Trauma(("passiveTraumaRate", 0f));
        tm.currentTrauma = 1f;
        // 30 eyes at 0.05 s each cannot all pop within 0.3 s, so only some are present here.
        Run(0.3f);
        Assert.NotEmpty(cam.GetComponentsInChildren<EyeBlinker>());
        // Dropping below 1 clears every eye within one step.
        tm.currentTrauma = 0.9f;
        Host.Step();
        Assert.False(overlay.HasActiveCameraEyes);
        Assert.Empty(cam.GetComponentsInChildren<EyeBlinker>());

        tm.currentTrauma = 1f;
        Run(0.3f);
        // Suppression clears the eyes and keeps them away. Lifting it brings them back within 0.3
        // s while trauma is still 1.
        tm.SetVisualsSuppressed(true);
        Run(0.5f);
        Assert.False(overlay.HasActiveCameraEyes);
        Assert.Empty(cam.GetComponentsInChildren<EyeBlinker>());
        tm.SetVisualsSuppressed(false);
        Run(0.3f);
        Assert.True(overlay.HasActiveCameraEyes);
    }

    // ---- WormEyeTrail ----
    [Fact]
    public void Worm_crawls_its_path_dropping_eyes_on_the_ground_and_halts_while_one_faces_the_camera()
    {
        var ground = Obj("Ground", null, new Vector3(0f, -0.5f, 0f));
        // The box is 1 m tall and centred at y = -0.5, so the ground's top is at y = 0.
        Add<BoxCollider>(ground, ("size", new Vector3(100f, 1f, 100f)));
        // The camera starts far back so no eye faces it at first.
        cam.transform.position = new Vector3(0f, 2f, -40f);
        var nodes = new List<Transform> { Obj("N0", null, new Vector3(10f, 0f, 0f)).transform, Obj("N1", null, new Vector3(20f, 0f, 0f)).transform, Obj("N2", null, new Vector3(20f, 0f, 5f)).transform };
        var prefab = Prefab("WormEye");
        Add<SphereCollider>(prefab);
        WormEyeTrail worm = null;
        // The worm moves at 5 m/s and drops 10 eyes per second along a path that does not loop.
        Host.Build(() => worm = Add<WormEyeTrail>(Obj("Worm"), ("pathNodes", nodes), ("eyePrefab", prefab), ("movementSpeed", 5f), ("eyesPerSecond", 10f), ("loopPath", false)));
        Run(1f);
        // Starting on N0 at x = 10, 1 s at 5 m/s brings the worm to x = 15, having dropped 8 to 10
        // eyes.
        Assert.Equal(15f, worm.transform.position.x, 3);
        var eyes = Object.FindObjectsByType<TimedEye>();
        Assert.InRange(eyes.Length, 8, 10);
        Assert.All(eyes, e =>
        {
            // Eyes are parented to the ground they land on, lose their collider and lie along the
            // stretch covered. They sit between -0.33 and 0.025 while rising; the oldest has
            // reached 0.025.
            Assert.Same(ground.transform, e.transform.parent);
            Assert.True(e.GetComponent<Collider>() == null);
            Assert.InRange(e.transform.position.x, 8.5f, 16.5f);
            Assert.InRange(e.transform.position.y, -0.33f, 0.026f);
        });
        var oldest = eyes.OrderBy(e => e.transform.position.x).First();
        Assert.Equal(0.025f, oldest.transform.position.y, 3); // risen out of the ground

        cam.transform.position = oldest.transform.position + Vector3.up * 3f; // in front of that eye
        Run(0.5f);
        // While an eye faces the camera, the worm does not move, no eyes are added and every eye
        // reports isFrozen.
        Assert.Equal(15f, worm.transform.position.x, 3);
        Assert.Equal(eyes.Length, Object.FindObjectsByType<TimedEye>().Length);
        Assert.All(Object.FindObjectsByType<TimedEye>(), e => Assert.True(e.isFrozen));

        cam.transform.position = new Vector3(0f, 2f, -40f);
        // One step after the camera moves away, the eyes unfreeze.
        Host.Step();
        Assert.False(oldest.isFrozen);
        // The 10 m left on the path take 2 s at 5 m/s, so 3 s is enough to reach N2.
        Run(3f);
        Assert.True(worm.transform.position == nodes[2].position); // not looping: it rests on the last node
        Assert.Empty(Host.Exceptions);
    }

    // ---- IntroManager ----
    IntroManager Intro(out StarterAssets.ThirdPersonController controller, out PlayerInput input, out int[] finished)
    {
        controller = Add<StarterAssets.ThirdPersonController>(player);
        input = Add<PlayerInput>(player);
        IntroManager intro = null;
        // After 0.5 s of black, two lines are typed at 0.1 s per character, held 0.5 s and erased
        // at 0.05 s per character. Then come 0.5 s of final black and a 0.5 s fade.
        Host.Build(() => intro = Add<IntroManager>(Obj("Intro"), ("introLines", new[] { "Un", "Deux" }), ("lineSpawnAudioClip", AudioClip.OfSeconds("line", 0.5f)),
            ("initialBlackDelay", 0.5f), ("finalBlackDelay", 0.5f), ("typewriterCharDelay", 0.1f), ("lineHoldDuration", 0.5f),
            ("eraseCharDelay", 0.05f), ("blackFadeOutDuration", 0.5f), ("audioFadeInDuration", 1f)));
        // Lambdas cannot capture out parameters, so the listener counts into a one-element array
        // that the caller also receives through finished.
        var count = finished = new int[1];
        intro.onIntroFinished.AddListener(() => count[0]++);
        return intro;
    }

    [Fact]
    public void Intro_types_its_lines_on_black_with_the_player_locked_then_fades_and_hands_over()
    {
        // The passive rate is 1, yet trauma must stay at 0 for the whole intro.
        var tm = Trauma(("passiveTraumaRate", 1f));
        var intro = Intro(out var controller, out var input, out var finished);
        var text = intro.introTextMesh;
        var group = intro.targetCanvas.GetComponent<CanvasGroup>();
        // At the start the controller and input are disabled and the listener volume is 0.
        Assert.False(controller.enabled || input.enabled);
        Assert.Equal(0f, AudioListener.volume);
        // At 0.75 s, which is 0.5 s of black plus 0.25 s of typing, one or two characters of "Un"
        // show. Its line sound has played once and the 1 s audio fade-in is partway done.
        Run(0.75f);
        Assert.Equal("Un", text.text);
        Assert.InRange(text.maxVisibleCharacters, 1, 2);
        Assert.Single(intro.introAudioSource.oneShots);
        Assert.InRange(AudioListener.volume, 0.6f, 0.9f);
        Assert.Equal(1f, group.alpha);
        // By 2 s the second line is showing with its own sound, and the audio is fully up.
        Run(1.25f);
        Assert.Equal("Deux", text.text);
        Assert.Equal(2, intro.introAudioSource.oneShots.Count);
        Assert.Equal(1f, AudioListener.volume);
        // At 3.5 s the intro has still not handed over.
        Run(1.5f);
        Assert.Equal(0, finished[0]);
        Assert.Equal(0f, tm.currentTrauma);
        Assert.False(controller.enabled);
        // By 5 s onIntroFinished has fired once. The canvas is faded out and inactive, the
        // controls are back on and the multiplier is back to 1.
        Run(1.5f);
        Assert.Equal(1, finished[0]);
        Assert.Equal(0f, group.alpha);
        Assert.False(intro.targetCanvas.gameObject.activeSelf);
        Assert.True(controller.enabled && input.enabled);
        Assert.Equal(1f, tm.externalRateMultiplier);
        // Half a second at passive rate 1 then lifts trauma above 0.3.
        Run(0.5f);
        Assert.True(tm.currentTrauma > 0.3f);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void In_the_Game_scene_trauma_stays_at_zero_until_the_intro_hands_over()
    {
        // The listener records trauma at the moment of hand-over, which must still be 0.
        GameScene();
        float traumaAtHandOver = -1f;
        Object.FindAnyObjectByType<IntroManager>().onIntroFinished.AddListener(() => traumaAtHandOver = TraumaManager.Instance.currentTrauma);
        Run(8f);
        Assert.Equal(0f, traumaAtHandOver);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Intro_skips_to_its_fade_on_a_key_or_a_click(bool click)
    {
        var intro = Intro(out var controller, out _, out var finished);
        // At 0.75 s the first line is being typed.
        Run(0.75f);
        if (click) Host.Click(); else Host.Press(Key.E);
        // The skip clears the text and raises the listener volume to 1 at once. The remaining 0.5
        // s fade finishes within the next 0.6 s.
        Run(0.15f);
        Assert.Equal("", intro.introTextMesh.text);
        Assert.Equal(1f, AudioListener.volume);
        Run(0.6f);
        Assert.Equal(1, finished[0]);
        Assert.True(controller.enabled);
    }
}
