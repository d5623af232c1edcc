/*
 * Integration tests for the third-person camera rig and the triggers that reframe it, run in a
 * simulated scene. Each test builds the player, main camera, brain and follow camera through Rig,
 * moves the player into trigger boxes with MoveTo, advances time with Run, then checks the follow
 * offset, lens, camera pose, controller look angles and logged events. CameraRigBaseline keeps a
 * snapshot of the rig and tracks which trigger owns each framing channel. The pullback and chapel
 * triggers blend away from that snapshot and back. Fields declared between tests hold per-test
 * state: events collects names written by Log listeners, and withController picks which rig Chapel
 * builds.
 */
using System.Collections.Generic;
using StarterAssets;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

public class CameraTests : World
{
    /// <summary>
    /// Follow offset every rig starts from; tests add a trigger's change to it, so the pullback's
    /// (0, 6, -10) gives (0, 6.5, -14).
    /// </summary>
    static readonly Vector3 BaseOffset = new Vector3(0f, 0.5f, -4f);
    GameObject player;
    ThirdPersonController tpc;
    Transform root;
    CinemachineCamera vcam;
    CinemachineFollow follow;
    Camera cam;
    /// <summary>
    /// Names appended by the listeners Log makes, in firing order, so tests can assert both which
    /// events fired and their sequence.
    /// </summary>
    readonly List<string> events = new List<string>();

    // The rig as the Game scene holds it: player with its controller and camera root, a brain on
    // the main camera, the "PlayerFollowCamera" following the root.
    void Rig(bool withController = true)
    {
        player = Obj("Player");
        player.tag = "Player";
        Add<CharacterController>(player, ("center", new Vector3(0f, 1f, 0f)));
        root = Obj("PlayerCameraRoot", player.transform, new Vector3(0f, 1.4f, 0f)).transform;
        // Without the controller no CinemachineCameraTarget is wired, so the chapel tests can
        // exercise the path that turns a bare root.
        if (withController) tpc = Add<ThirdPersonController>(player, ("CinemachineCameraTarget", root.gameObject));
        var camGo = Obj("Main Camera", null, new Vector3(0f, 2f, -4f));
        camGo.tag = "MainCamera";
        cam = Add<Camera>(camGo);
        // The controller-less rig stops here: the camera has no brain and no virtual camera, so
        // nothing drives its transform and it stays at (0, 2, -4).
        if (!withController) return;
        Add<CinemachineBrain>(camGo);
        var v = Obj("PlayerFollowCamera");
        vcam = Add<CinemachineCamera>(v, ("Follow", root), ("LookAt", root));
        follow = Add<CinemachineFollow>(v, ("FollowOffset", BaseOffset));
    }

    /// <summary>
    /// Puts a trigger component on a box at height 1 and depth z. Fields are applied as the
    /// component is added, so they are in place before it runs.
    /// </summary>
    T Box<T>(float z, float depth, params (string, object)[] fields) where T : MonoBehaviour
    {
        var go = Obj(typeof(T).Name, null, new Vector3(0f, 1f, z));
        // The box is 4 wide and 3 tall with the given depth; as a trigger it reports the player's
        // entry and exit without blocking movement.
        Add<BoxCollider>(go, ("size", new Vector3(4f, 3f, depth)), ("isTrigger", true));
        return Add<T>(go, fields);
    }

    /// <summary>
    /// Each call returns a fresh event whose only listener appends name to events, so every trigger
    /// callback can be logged under its own label.
    /// </summary>
    UnityEvent Log(string name)
    {
        var e = new UnityEvent();
        e.AddListener(() => events.Add(name));
        return e;
    }

    int Count(string name) => events.FindAll(e => e == name).Count;
    /// <summary>
    /// Teleports the player to (0, 0, z) and runs 0.05 s so trigger enter and exit have a chance to
    /// fire before the test checks anything.
    /// </summary>
    void MoveTo(float z) { player.transform.position = new Vector3(0f, 0f, z); Run(0.05f); }
    /// <summary>
    /// Holds the key, and Shift when sprint is set, for 0.5 s and returns forward speed along z:
    /// distance over 0.5 s divided by 0.5. A free walk reads about 2 and a sprint about 5.335; a
    /// locked player reads 0.
    /// </summary>
    float Walk(Key key = Key.W, bool sprint = false)
    {
        float z = player.transform.position.z;
        Host.Press(key, 0.5f);
        if (sprint) Host.Press(Key.LeftShift, 0.5f);
        Run(0.5f);
        return (player.transform.position.z - z) / 0.5f;
    }
    /// <summary>
    /// Compares vectors by the length of their difference, so a rounding error on any axis under
    /// eps passes.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float eps = 0.01f) =>
        Assert.True((expected - actual).magnitude < eps, $"expected {expected}, got {actual}");
    static void Near(Vector2 expected, Vector2 actual) => Near((Vector3)expected, (Vector3)actual);

    [Fact]
    public void Baseline_captures_the_rig_tells_owners_and_restores()
    {
        Host.Build(() => Rig());
        vcam.Lens = new LensSettings { FieldOfView = 50f, Dutch = 2f };
        Run(0.1f);
        // First capture, taken after the lens is set to FOV 50 and Dutch 2, so those are the
        // values Restore must bring back.
        CameraRigBaseline.EnsureCaptured();

        follow.FollowOffset = new Vector3(1f, 6f, -12f);
        vcam.Lens = new LensSettings { FieldOfView = 70f, Dutch = 9f };
        vcam.transform.localPosition = new Vector3(3f, 3f, 3f);
        tpc.SetCameraRotationOffset(new Vector2(30f, 10f));
        CameraRigBaseline.EnsureCaptured(); // already captured: keeps the first snapshot
        Assert.True(CameraRigBaseline.TryGetFollowOffset(out var offset));
        Near(BaseOffset, offset);

        // Restore has to undo every change made after the capture: the offset, the lens, the
        // camera's local position and the controller's rotation offset.
        CameraRigBaseline.Restore();
        Run(0.1f);
        Near(BaseOffset, follow.FollowOffset);
        Assert.Equal(50f, cam.fieldOfView);
        Assert.Equal(2f, vcam.Lens.Dutch);
        Near(Vector3.zero, vcam.transform.localPosition);
        Near(Vector2.zero, tpc.GetCameraYawPitch(true));

        // Owners per channel: the asker itself never counts; a false flag or Inactive releases.
        var a = Obj("A").transform;
        var b = Obj("B").transform;
        // The four flags, as these assertions read them, set ownership of follow offset, FOV,
        // Dutch and aim local position in that order. Only the channels flagged true are taken by
        // a.
        CameraRigBaseline.MarkFramingActive(a, true, true, false, false);
        Assert.True(CameraRigBaseline.HasOtherFollowOffsetOwner(b));
        Assert.True(CameraRigBaseline.HasOtherFovOwner(b));
        Assert.False(CameraRigBaseline.HasOtherFollowOffsetOwner(a));
        Assert.False(CameraRigBaseline.HasOtherDutchOwner(b));
        // Calling again with different flags replaces a's set: follow offset is released and aim
        // local position is taken.
        CameraRigBaseline.MarkFramingActive(a, false, true, false, true);
        Assert.False(CameraRigBaseline.HasOtherFollowOffsetOwner(b));
        Assert.True(CameraRigBaseline.HasOtherAimLocalPositionOwner(b));
        CameraRigBaseline.MarkFramingInactive(a);
        Assert.False(CameraRigBaseline.HasOtherFovOwner(b));
        // A destroyed owner no longer blocks.
        CameraRigBaseline.MarkFramingActive(b, true, true, true, true);
        // Destroy is not immediate, so the short run lets the object go before the owner check.
        Object.Destroy(b.gameObject);
        Run(0.05f);
        Assert.False(CameraRigBaseline.HasOtherFollowOffsetOwner(a));
    }

    [Fact]
    public void Baseline_is_retaken_in_a_new_scene_and_absent_without_a_follow()
    {
        Host.Build(() => Rig());
        CameraRigBaseline.EnsureCaptured();
        // After the reset no rig exists, so the capture finds no follow and records nothing, and
        // both getters report failure.
        Host.Reset();
        CameraRigBaseline.EnsureCaptured();
        Assert.False(CameraRigBaseline.HasBaseline);
        Assert.False(CameraRigBaseline.TryGetFollowOffset(out _));
        Assert.False(CameraRigBaseline.TryGetFov(out _));

        Host.Build(() => Rig());
        // The offset is changed before the first capture in this scene, so the new baseline takes
        // (2, 2, -2) and not BaseOffset.
        follow.FollowOffset = new Vector3(2f, 2f, -2f);
        CameraRigBaseline.EnsureCaptured();
        Assert.True(CameraRigBaseline.TryGetFollowOffset(out var offset));
        Near(new Vector3(2f, 2f, -2f), offset);
    }

    [Fact]
    public void Pullback_blends_out_tilts_and_returns_to_the_baseline()
    {
        Host.Build(() =>
        {
            Rig();
            // The default pullback change is (0, 6, -10). With FOV, Dutch and aim position enabled
            // it ends at FOV 55, Dutch 8 and the camera lifted by Vector3.up, while the four Log
            // listeners record both blends.
            Box<CameraPullbackTrigger>(6f, 2f, ("adjustFov", true), ("adjustDutch", true),
                ("adjustAimLocalPosition", true), ("aimLocalPositionOffset", Vector3.up),
                ("onPullbackStarted", Log("started")), ("onPullbackFinished", Log("finished")),
                ("onReturnStarted", Log("return")), ("onReturnFinished", Log("returned")));
        });
        Run(0.1f);
        MoveTo(6f);
        Assert.Equal(new[] { "started" }, events);
        // 0.6 s after entry the offset z lies strictly between the base -4 and the target -14.
        Run(0.6f); // mid-blend
        Assert.InRange(follow.FollowOffset.z, -13.9f, -4.1f);
        Run(0.7f);
        Assert.Equal(new[] { "started", "finished" }, events);
        // 0.6 + 0.7 s has passed, past the default blend, so the full change holds: BaseOffset
        // plus (0, 6, -10) is (0, 6.5, -14).
        Near(BaseOffset + new Vector3(0f, 6f, -10f), follow.FollowOffset);
        Assert.Equal(55f, cam.fieldOfView);
        Assert.Equal(8f, vcam.Lens.Dutch);
        Near(Vector3.up, vcam.transform.localPosition);
        // Placed by the follow offset, then tilted 12 degrees up from looking at the root.
        Near(root.position + follow.FollowOffset, cam.transform.position);
        Vector3 toRoot = (root.position - cam.transform.position).normalized;
        // The angle between the camera's forward and the line to the root is about 12 degrees, and
        // the forward points higher than that line does.
        Assert.Equal(12f, Vector3.Angle(toRoot, cam.transform.forward), 1);
        Assert.True(cam.transform.forward.y > toRoot.y);

        // Leaving the box fires the return event at once; after 1.1 s more the offset, FOV 40,
        // Dutch 0 and position are all back and the camera looks straight at the root again.
        MoveTo(0f);
        Assert.Equal("return", events[2]);
        Run(1.1f);
        Assert.Equal("returned", events[3]);
        Near(BaseOffset, follow.FollowOffset);
        Assert.Equal(40f, cam.fieldOfView);
        Assert.Equal(0f, vcam.Lens.Dutch);
        Near(Vector3.zero, vcam.transform.localPosition);
        Assert.Equal(0f, Vector3.Angle((root.position - cam.transform.position).normalized, cam.transform.forward), 1);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Pullback_leaving_a_box_leaves_alone_the_channels_another_box_still_holds()
    {
        Host.Build(() =>
        {
            Rig();
            // Big box of depth 16 with the default change and 0.2 s blends both ways; it covers z
            // 4 and z 10.
            Box<CameraPullbackTrigger>(10f, 16f, ("transitionDuration", 0.2f), ("returnDuration", 0.2f));
            // Small box at the same z with depth 2, so only z 10 is inside it. It adds (0, 0, -5)
            // and sets FOV to 30.
            Box<CameraPullbackTrigger>(10f, 2f, ("followOffsetChange", new Vector3(0f, 0f, -5f)),
                ("adjustFov", true), ("targetFov", 30f), ("transitionDuration", 0.2f), ("returnDuration", 0.2f));
        });
        Run(0.1f);
        MoveTo(4f); // the big box only
        Run(0.3f);
        MoveTo(10f); // inside both
        Run(0.3f);
        // Changes from both boxes add up: (0, 6, -10) + (0, 0, -5) on top of BaseOffset gives (0,
        // 6.5, -19).
        Vector3 both = BaseOffset + new Vector3(0f, 6f, -15f);
        Near(both, follow.FollowOffset);
        Assert.Equal(30f, cam.fieldOfView);

        MoveTo(4f); // leaves the small box: its FOV returns, the follow offset the big box holds stays
        Run(0.3f);
        Assert.Equal(40f, cam.fieldOfView);
        Near(both, follow.FollowOffset);

        MoveTo(-10f); // leaves the big box: back to the baseline
        Run(0.3f);
        Near(BaseOffset, follow.FollowOffset);
    }

    [Fact]
    public void Pullback_delayed_return_once_only_locks_and_forced_reset()
    {
        Host.Build(() =>
        {
            Rig();
            // Once only, with no return on exit; instead it returns 1 s after the blend, and
            // movement stays locked while it blends.
            Box<CameraPullbackTrigger>(6f, 2f, ("triggerOnce", true), ("returnOnExit", false),
                ("returnAfterDelay", true), ("returnDelay", 1f), ("lockMovementDuringTransition", true),
                ("onPullbackStarted", Log("started")));
        });
        Run(0.1f);
        MoveTo(6f);
        Assert.Equal(0f, Walk()); // locked during the blend
        Run(0.8f);
        Near(BaseOffset + new Vector3(0f, 6f, -10f), follow.FollowOffset);
        Assert.Equal(2f, Walk(), 1); // released once blended
        // The player never leaves the box, so the offset comes back only through the delayed
        // return.
        Run(2f); // still inside: returns after its delay
        Near(BaseOffset, follow.FollowOffset);

        MoveTo(0f);
        MoveTo(6f); // triggerOnce: no second pullback
        Assert.Equal(1, Count("started"));

        // ResetAllToBase clears the used-up triggerOnce state, so the next entry fires the
        // pullback again.
        CameraPullbackTrigger.ResetAllToBase(); // re-arms
        MoveTo(0f);
        MoveTo(6f);
        Assert.Equal(2, Count("started"));
        Run(0.3f);
        Assert.True(follow.FollowOffset.z < BaseOffset.z - 0.1f);
        // Called 0.3 s into a blend, the reset puts the offset straight back to the base on the
        // same call and releases the movement lock that blend set.
        CameraPullbackTrigger.ResetAllToBase(); // mid-blend: snaps back and unlocks
        Near(BaseOffset, follow.FollowOffset);
        Run(0.1f);
        Assert.Equal(2f, Walk(), 1);
    }

    [Fact]
    public void Pullback_entering_again_while_the_return_blends_does_not_stack_the_change()
    {
        Host.Build(() =>
        {
            Rig();
            Box<CameraPullbackTrigger>(6f, 2f, ("adjustDutch", true), ("transitionDuration", 0.5f));
        });
        Run(0.1f);
        // The box takes 0.5 s to blend in; the exit that follows starts the return.
        MoveTo(6f);
        Run(0.6f);
        MoveTo(0f);
        // Re-entry halfway through the return must blend toward the base plus the change, not add
        // the change again onto the half-returned offset.
        Run(0.4f); // half way back
        MoveTo(6f);
        Run(0.6f);
        // Offset and Dutch land on the single change (0, 6.5, -14) and 8; a stacked change would
        // overshoot both.
        Near(BaseOffset + new Vector3(0f, 6f, -10f), follow.FollowOffset);
        Assert.Equal(8f, vcam.Lens.Dutch, 3);
        MoveTo(0f);
        Run(1.1f);
        Near(BaseOffset, follow.FollowOffset);
        Assert.Equal(0f, vcam.Lens.Dutch, 3);
    }

    /// <summary>
    /// Set before calling Chapel to build the rig without the controller, brain and virtual camera.
    /// </summary>
    bool withController = true;
    GiantEyeController eye;
    AudioSource music;
    Transform target;

    /// <summary>
    /// Builds the chapel scene: the rig, a giant eye with its pupil at scale 0.15, a target at (0,
    /// 11.4, 20), a music source with a 60 s clip and a trigger at z 10 whose every event goes
    /// through Log. Test-specific fields are then applied over those defaults.
    /// </summary>
    ChapelEntranceTrigger Chapel(params (string, object)[] fields)
    {
        ChapelEntranceTrigger chapel = null;
        Host.Build(() =>
        {
            Rig(withController);
            var eyeGo = Obj("GiantEye", null, new Vector3(0f, 10f, 30f));
            Obj("Pupille", eyeGo.transform).transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
            // Eyelid animation and hierarchy checks are off, since the eye here has only a pupil
            // object under it.
            eye = Add<GiantEyeController>(eyeGo, ("animateEyelids", false), ("validateHierarchyOnStart", false));
            target = Obj("ChapelTop", null, new Vector3(0f, 11.4f, 20f)).transform;
            music = Add<AudioSource>(Obj("Music"), ("playOnAwake", false));
            chapel = Box<ChapelEntranceTrigger>(10f, 2f, ("lookAtTarget", target), ("musicSource", music),
                ("chapelMusic", AudioClip.OfSeconds("Chapel", 60f)),
                ("onChapelEntered", Log("entered")), ("onMusicStarted", Log("music")),
                ("onEyeAwakenRequested", Log("awaken")), ("onEyeMadRequested", Log("mad")),
                ("onImpact", Log("impact")), ("onCameraReorientationStarted", Log("turn")),
                ("onCameraReorientationFinished", Log("turned")), ("onSpeedOverrideStarted", Log("slow")),
                ("onSpeedOverrideEnded", Log("speed")), ("onPlayerStopStarted", Log("stop")),
                ("onPlayerStopEnded", Log("go")));
            // Runs inside the build, after the defaults are set, so a test's fields override them
            // before the trigger starts.
            foreach (var (f, v) in fields) Host.Set(chapel, f, v);
        });
        // Lets the scene settle for 0.1 s so the brain places the camera before the first move.
        Run(0.1f);
        return chapel;
    }

    [Fact]
    public void Chapel_beat_runs_on_first_entry_and_the_camera_returns_on_exit()
    {
        Chapel(("overridePlayerSpeed", true), ("targetMoveSpeed", 1f), ("targetSprintSpeed", 1.5f));
        MoveTo(10f);
        // All of these fire on the same entry in this order; "turned" comes later, when the
        // reorientation ends.
        Assert.Equal(new[] { "entered", "slow", "music", "awaken", "impact", "mad", "turn" }, events);
        Assert.True(music.isPlaying);
        // The music starts near silent and fades up; by the next checks it is at full volume.
        Assert.InRange(music.volume, 0f, 0.1f);
        // The impact shake moves the camera off where the brain placed it.
        Vector3 placed = root.position + Quaternion.Euler(0f, root.eulerAngles.y, 0f) * follow.FollowOffset;
        Assert.True((placed - cam.transform.position).magnitude > 1e-4f);
        Assert.True((bool)Host.Get(tpc, "_lookLocked"));

        // 1.6 s is enough for the turn to finish, which releases the look lock and lets the music
        // reach volume 1.
        Run(1.6f);
        Assert.Equal("turned", events[7]);
        Assert.False((bool)Host.Get(tpc, "_lookLocked"));
        Assert.Equal(1f, music.volume);
        Assert.Equal(1f, tpc.MoveSpeed);
        Assert.Equal(1.5f, tpc.SprintSpeed);
        // Straight ahead and 45 degrees up at the chapel's top, then 15 more up.
        Near(new Vector2(0f, -60f), tpc.GetCameraYawPitch(false));
        // A pitch of -60 degrees is read back by the root's Euler angles as 300.
        Assert.Equal(300f, root.eulerAngles.x, 1);
        Near(root.position + follow.FollowOffset, cam.transform.position);
        Assert.True(eye.madMode);
        Run(1f);
        Near(eye.madPupilScale, eye.pupilTransform.localScale);

        MoveTo(0f);
        Run(1.1f);
        Near(Vector2.zero, tpc.GetCameraYawPitch(true));
        // On exit the speed override ends and the controller's own speeds, 2 and 5.335, come back,
        // with the "speed" event fired only once.
        Assert.Equal(2f, tpc.MoveSpeed, 3);
        Assert.Equal(5.335f, tpc.SprintSpeed, 3);
        Assert.Equal(1, Count("speed"));

        // Re-entry turns the camera again but the beat does not run twice.
        float musicTime = music.time;
        MoveTo(10f);
        Assert.Equal(1, Count("entered"));
        Assert.Equal(2, Count("turn"));
        Assert.True(music.time >= musicTime);
        Assert.Equal(1, Count("impact"));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Chapel_once_only_without_return_keeps_the_angle_and_ignores_reentry()
    {
        // Rotation offset is zero, so the turn stops at the raw 45 degree look at the chapel top.
        Chapel(("returnCameraOnExit", false), ("rotationOffset", Vector2.zero), ("transitionDuration", 0.2f));
        MoveTo(10f);
        Run(0.3f);
        Near(new Vector2(0f, -45f), tpc.GetCameraYawPitch(true));
        MoveTo(0f);
        Run(0.5f);
        Near(new Vector2(0f, -45f), tpc.GetCameraYawPitch(true));
        // Re-entry does not turn the camera again: "turn" stays at one.
        MoveTo(10f);
        Assert.Equal(1, Count("turn"));
    }

    [Fact]
    public void Chapel_temporary_stop_locks_then_releases_on_its_timer_or_on_exit()
    {
        // Stops the player for 1 s, with look locked too, and no camera turn to interfere.
        Chapel(("stopPlayerOnEnter", true), ("playerStopDuration", 1f), ("allowCameraLookWhileStopped", false),
            ("reorientCamera", false));
        MoveTo(10f);
        Assert.Equal(1, Count("stop"));
        Assert.Equal(0f, Walk());
        Assert.True((bool)Host.Get(tpc, "_lookLocked"));
        // MoveTo 0.05 s, Walk 0.5 s and this 0.6 s add up to 1.15 s, past the 1 s stop, so "go"
        // has fired and both locks are gone.
        Run(0.6f);
        Assert.Equal(1, Count("go"));
        Assert.False((bool)Host.Get(tpc, "_lookLocked"));
        Assert.Equal(2f, Walk(), 1);

        // Sprint only, released by leaving before the timer.
        Host.Reset();
        events.Clear();
        // Five second stop that blocks sprinting only; z 9 is still inside the box, which spans z
        // 9 to 11.
        Chapel(("stopPlayerOnEnter", true), ("stopSprintOnly", true), ("playerStopDuration", 5f), ("reorientCamera", false));
        MoveTo(9f);
        // Sprinting inside the box gives only walk speed, about 2.
        Assert.Equal(2f, Walk(sprint: true), 1);
        MoveTo(0f);
        Assert.Equal(1, Count("go"));
        // Leaving before the timer has released the stop, so sprint speed 5.335 is back.
        Assert.Equal(5.335f, Walk(sprint: true), 1);
    }

    [Fact]
    public void Chapel_temporary_offset_mode_leaves_the_base_and_clears_the_offset()
    {
        Chapel(("keepNewAngleAfterTransition", false), ("rotationOffset", Vector2.zero));
        // A yaw of 20 degrees before entry is the base that must survive in offset mode.
        tpc.SetCameraYawPitch(20f, 0f);
        MoveTo(10f);
        Run(1.3f);
        // The false reading keeps the 20 degree base; the true reading holds the turned view of 0
        // yaw and 45 up.
        Near(new Vector2(20f, 0f), tpc.GetCameraYawPitch(false));
        Near(new Vector2(0f, -45f), tpc.GetCameraYawPitch(true));
        MoveTo(0f);
        Run(1.1f);
        // Once the offset clears after exit, the view is the untouched base of 20 degrees.
        Near(new Vector2(20f, 0f), tpc.GetCameraYawPitch(true));
    }

    [Fact]
    public void Chapel_forced_reset_mid_turn_puts_angle_framing_speed_and_locks_back()
    {
        Chapel(("overridePlayerSpeed", true), ("targetMoveSpeed", 1f), ("adjustCameraFov", true),
            ("lockPlayerDuringTransition", true));
        // 0.4 s into a turn that also changes FOV and locks the player, so the reset below lands
        // in the middle of a blend.
        MoveTo(10f);
        Run(0.4f);
        Assert.NotEqual(40f, cam.fieldOfView);
        // Backing away with S gives no movement, which shows the lock is active.
        Assert.Equal(0f, Walk(Key.S));
        // The reset must put the angle, lens FOV, move speed and look lock back on the same call.
        ChapelEntranceTrigger.ResetAllToBase();
        Near(Vector2.zero, tpc.GetCameraYawPitch(true));
        Assert.Equal(40f, vcam.Lens.FieldOfView);
        Assert.Equal(2f, tpc.MoveSpeed);
        Assert.False((bool)Host.Get(tpc, "_lookLocked"));
        // After 1.5 s the view is still at the base, so the reset also ended the turn and it does
        // not resume.
        Run(1.5f);
        Near(Vector2.zero, tpc.GetCameraYawPitch(true));
        Assert.Equal(2f, Walk(), 1);
    }

    [Fact]
    public void Chapel_entering_again_while_the_camera_returns_keeps_the_first_view_as_origin()
    {
        // Relative follow offset adds (0, 2, -2) to the offset at entry, and the turn is a pure
        // -20 pitch with no look target.
        Chapel(("rotationOffset", new Vector2(0f, -20f)), ("useLookAtTarget", false), ("transitionDuration", 0.5f),
            ("adjustCameraFollowOffset", true), ("useRelativeFollowOffset", true), ("targetFollowOffset", new Vector3(0f, 2f, -2f)));
        MoveTo(10f);
        Run(0.6f);
        Near(new Vector2(0f, -20f), tpc.GetCameraYawPitch(true));
        MoveTo(0f);
        Run(0.4f); // half way back
        // Re-entry halfway back must keep the first entry's view as the origin, so neither the
        // pitch nor the relative offset stacks.
        MoveTo(10f);
        Run(0.6f);
        Near(new Vector2(0f, -20f), tpc.GetCameraYawPitch(true));
        // One relative offset on the base: (0, 2.5, -6), not a second (0, 2, -2) on top.
        Near(BaseOffset + new Vector3(0f, 2f, -2f), follow.FollowOffset);
        MoveTo(0f);
        Run(1.1f);
        Near(Vector2.zero, tpc.GetCameraYawPitch(true));
        Near(BaseOffset, follow.FollowOffset);
    }

    [Fact]
    public void Chapel_a_yaw_beyond_180_turns_the_short_way_to_the_target()
    {
        Chapel(("rotationOffset", Vector2.zero));
        // Starting at yaw 350 while the target is straight ahead at yaw 0 or 360.
        tpc.SetCameraYawPitch(350f, 0f);
        MoveTo(10f);
        Run(0.6f); // mid-turn
        // Mid-turn the yaw lies between 350 and 360, so it climbs up through 360 rather than going
        // the 350 degrees down to 0.
        Assert.InRange(tpc.GetCameraYawPitch(true).x, 350f, 360.01f);
        Run(1f);
        Near(new Vector2(360f, -45f), tpc.GetCameraYawPitch(true));
    }

    [Fact]
    public void Chapel_impact_shake_on_an_undriven_camera_keeps_it_in_place()
    {
        // No brain drives the camera, so only the shake itself can move it.
        withController = false;
        Chapel(("reorientCamera", false));
        MoveTo(10f);
        Assert.Equal(1, Count("impact"));
        Run(0.5f); // the shake is over
        // After the shake the camera is back where Rig placed it.
        Near(new Vector3(0f, 2f, -4f), cam.transform.position);
    }

    [Fact]
    public void Chapel_without_a_controller_the_root_turns_and_returns_after_its_delay()
    {
        // The root is made outside the build and tied only through cameraRootOverride, so the
        // trigger turns it directly, with no controller.
        var camRoot = new GameObject("CameraRoot").transform;
        withController = false;
        Chapel(("cameraRootOverride", camRoot), ("rotationOffset", Vector2.zero), ("returnCameraOnExit", false),
            ("returnAfterDelay", true), ("returnDelay", 1f), ("transitionDuration", 0.5f), ("returnDuration", 0.5f));
        // Same height as the rig's root at the trigger's z. The chapel top is 10 up and 10 ahead
        // of it, so the look direction is 45 degrees up.
        camRoot.position = new Vector3(0f, 1.4f, 10f);
        MoveTo(10f);
        Run(0.6f);
        // Forward (0, 0.707, 0.707) is the unit vector of (0, 10, 10), after the 0.5 s transition.
        Near(new Vector3(0f, 0.707f, 0.707f), camRoot.forward);
        // 1.5 s more covers the 1 s delay and the 0.5 s return, so the root faces straight ahead
        // again.
        Run(1.5f);
        Near(Vector3.forward, camRoot.forward);
        Assert.Empty(Host.Exceptions);
    }
}
