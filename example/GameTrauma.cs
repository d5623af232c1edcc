// The trauma area of the Game scene: TraumaManager (gauge, volume, pixel texture, fear texts, body eyes,
// whispers), an eye watching the player's start, the camera eyes, a worm trail and the intro.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

static partial class Scenes
{
    // An eye as its prefab holds it: a collider, the lids and the pupil's aiming centre. As in the
    // imported model, the centre hangs in a Z-up frame whose -X (the pupil's rest axis) is the
    // eye's +Z, the way its detection cone looks.
    internal static GameObject EyeModel(string name, Transform parent, Vector3 position)
    {
        var go = Obj(name, parent, position);
        Add<SphereCollider>(go, ("radius", 0.3f));
        var armature = Obj("Armature", go.transform);
        armature.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.left);
        Add<EyeBlinker>(go,
            ("paupiereHaute", Obj("Paupiere_Haute", go.transform).transform),
            ("paupiereBasse", Obj("Paupiere_Basse", go.transform).transform),
            ("centreOeilViseur", Obj("Centre_Oeil_Viseur", armature.transform).transform));
        return go;
    }

    static partial void JoinTrauma()
    {
        // Prefab assets: held under an inactive object, so they never run, and their copies come out active.
        var assets = Obj("TraumaAssets");
        assets.SetActive(false);
        var bodyEye = EyeModel("BodyEye", assets.transform, Vector3.zero);
        var cameraEye = EyeModel("CameraEye", assets.transform, Vector3.zero);
        var groundEye = EyeModel("WormEye", assets.transform, Vector3.zero);
        var fearText = Obj("World Text Canva", assets.transform);
        Add<Canvas>(fearText);
        Add<WorldTextSpawner>(fearText);
        Add<TextMeshProUGUI>(Obj("Text", fearText.transform));

        // The player's skinned body (the bones the eyes grow on) and the whisper source.
        var rig = Obj("Rig", player.transform);
        var hips = Obj("Hips", rig.transform, new Vector3(0f, 1f, 0f));
        var spine = Obj("Spine", hips.transform, new Vector3(0f, 0.3f, 0f));
        var bones = new[]
        {
            hips.transform, spine.transform, Obj("Head", spine.transform, new Vector3(0f, 0.4f, 0f)).transform,
            Obj("LeftFoot", hips.transform, new Vector3(-0.1f, -0.9f, 0f)).transform, Obj("RightFoot", hips.transform, new Vector3(0.1f, -0.9f, 0f)).transform,
        };
        Add<SkinnedMeshRenderer>(Obj("Body", player.transform), ("bones", bones));
        var whispers = Add<AudioSource>(Obj("Whispers", player.transform));

        var hud = Obj("TraumaCanvas");
        Add<Canvas>(hud);
        var gauge = Add<Slider>(Obj("TraumaSlider", hud.transform));
        var profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.Add<ChromaticAberration>();
        profile.Add<Vignette>();
        var trauma = Obj("TraumaManager");
        Add<Volume>(trauma, ("profile", profile));
        Add<TraumaManager>(trauma,
            ("traumaSlider", gauge),
            ("pixelRenderTexture", new RenderTexture(1920, 1080, 24) { name = "Filtre pixel" }),
            ("fearTextPrefab", fearText),
            ("bodyEyePrefab", bodyEye),
            ("whisperAudioSource", whispers),
            ("whisperAudioClip", AudioClip.OfSeconds("Chuchotements", 20f)));

        // An eye facing the player's start.
        var watcher = EyeModel("Oeil", null, new Vector3(3f, 1.5f, 9f));
        watcher.transform.rotation = Quaternion.LookRotation(new Vector3(0f, 1.2f, 0f) - watcher.transform.position);

        Add<CameraEyeOverlay>(mainCamera, ("eyePrefab", cameraEye));

        var nodes = new List<Transform>
        {
            Obj("WormNode0", null, new Vector3(-30f, 0f, 30f)).transform,
            Obj("WormNode1", null, new Vector3(-40f, 0f, 36f)).transform,
            Obj("WormNode2", null, new Vector3(-28f, 0f, 42f)).transform,
        };
        Add<WormEyeTrail>(Obj("WormEyeTrail"), ("pathNodes", nodes), ("eyePrefab", groundEye));

        var intro = Add<IntroManager>(Obj("IntroManager"),
            ("introLines", new[] { "Tu es enfermé dans ton esprit...", "Échappe-toi." }),
            ("lineSpawnAudioClip", AudioClip.OfSeconds("TextSpawn", 0.5f)),
            ("initialBlackDelay", 0.5f), ("finalBlackDelay", 0.5f),
            ("typewriterCharDelay", 0.03f), ("lineHoldDuration", 0.6f), ("eraseCharDelay", 0.015f),
            ("blackFadeOutDuration", 0.8f));
        intro.onIntroFinished.AddListener(() => Debug.Log("Intro finished: the player has control, trauma runs from " + TraumaManager.Instance.currentTrauma));
    }
}
