// The Game scene's painting inspection and ending: the PaintingInspectionController on the camera
// rig, the EndingManager started by the main painting's completion and returning to "MainMenu".
// Runs last, so the other areas' objects are found here.
using Interaction;
using Progression;
using UnityEngine;

static partial class Scenes
{
    static partial void JoinInspection()
    {
        // The controller finds the player by tag, the camera as Camera.main (and its brain, if
        // any), and builds its prompt, panel and inspection vcam under the rig.
        var rig = Obj("CameraRig");
        Add<PaintingInspectionController>(rig);

        // The ground's colour fade needs a renderer on the ground to carry the memory material
        // (the Lit shader, declared with the giant eye's).
        Add<MeshRenderer>(ground);
        var groundMemory = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "GroundMemory" };

        var progress = Object.FindAnyObjectByType<MainPaintingProgress>(FindObjectsInactive.Include);
        var ending = Add<EndingManager>(Obj("EndingManager"),
            ("mainPainting", progress != null ? progress.GetComponent<PaintingInspectable>() : null),
            ("groundObject", ground),
            ("groundMemoryMaterial", groundMemory),
            ("endingMusicClip", AudioClip.OfSeconds("EndingMusic", 60f)),
            ("stringCutAudioClip", AudioClip.OfSeconds("StringCut", 1f)),
            ("lineSpawnAudioClip", AudioClip.OfSeconds("LineSpawn", 0.5f)),
            ("useSceneNameInsteadOfIndex", true),
            ("menuSceneName", "MainMenu"));

        if (progress != null)
        {
            progress.onPaintingCompleted ??= new UnityEngine.Events.UnityEvent();
            progress.onPaintingCompleted.AddListener(ending.StartEndingSequence);
        }
    }
}
