// The Game scene's camera parts: the Cinemachine rig on the main camera and the player, a pull-back
// box and the chapel entrance box on the player's way (ahead along +z).
using Unity.Cinemachine;
using UnityEngine;

static partial class Scenes
{
    static partial void JoinCamera()
    {
        Transform cameraRoot = player.transform.Find("PlayerCameraRoot");
        Add<CinemachineBrain>(mainCamera);
        var followCamera = Obj("PlayerFollowCamera", null, new Vector3(0f, 2f, -4f));
        Add<CinemachineCamera>(followCamera, ("Follow", cameraRoot), ("LookAt", cameraRoot), ("Priority", (PrioritySettings)10));
        Add<CinemachineFollow>(followCamera, ("FollowOffset", new Vector3(0.5f, 0.5f, -4f)));

        // Box collider marked IsTrigger (see the scripts' Awake): the camera pulls back while the player is inside.
        var pullback = Obj("CameraPullbackBox", null, new Vector3(0f, 1f, 6f));
        Add<BoxCollider>(pullback, ("size", new Vector3(8f, 3f, 4f)), ("isTrigger", true));
        Add<CameraPullbackTrigger>(pullback, ("adjustFov", true), ("debugLogs", true));

        // The chapel entrance: looks up at the chapel's top, slows the player, starts the music, wakes the giant eye.
        var chapelTop = Obj("ChapelTop", null, new Vector3(0f, 14f, 40f));
        var music = Obj("ChapelMusicSource");
        Add<AudioSource>(music, ("playOnAwake", false));
        var chapel = Obj("ChapelEntranceBox", null, new Vector3(0f, 1f, 14f));
        Add<BoxCollider>(chapel, ("size", new Vector3(8f, 3f, 4f)), ("isTrigger", true));
        Add<ChapelEntranceTrigger>(chapel,
            ("lookAtTarget", chapelTop.transform),
            ("musicSource", music.GetComponent<AudioSource>()),
            ("chapelMusic", AudioClip.OfSeconds("ChapelMusic", 120f)),
            ("overridePlayerSpeed", true), ("targetMoveSpeed", 1f), ("targetSprintSpeed", 1.5f),
            ("giantEyeController", Object.FindAnyObjectByType<GiantEyeController>()),
            ("debugLogs", true));
    }
}
