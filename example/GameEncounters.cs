// The Game scene's world encounters, placed along the path ahead of the player (+Z, the W key):
// a music trigger box, a memory object with its light column, an avoidance field with two
// targets, the puppet strings on a figure with four limb bones, and the giant eye.
using System.Collections.Generic;
using UnityEngine;
using VallaRel.Avoidance;

static partial class Scenes
{
    static partial void JoinEncounters()
    {
        // MusicTrigger: a box the player walks into; the clip plays once, then the trigger goes.
        var music = Obj("MusicTrigger", null, new Vector3(0f, 1f, 3f));
        Add<BoxCollider>(music, ("size", new Vector3(6f, 3f, 1f)));
        Add<MusicTrigger>(music, ("musicClip", AudioClip.OfSeconds("EncounterCue", 6f)), ("volume", 0.8f));

        // MemoryObjectTransition: a decor object turning "Memory" on approach, with its reveal
        // sound and the light column prefab (a plain object holding the light ray material).
        var lightRay = new Material(Shader.Declare("URP_LightRay_Onirique", "_CoreOpacity", "_EdgeOpacity")) { name = "Light Ray" };
        var column = Obj("LightColumn", null, new Vector3(0f, -50f, 0f));
        Add<MeshRenderer>(column).sharedMaterial = lightRay;
        var memory = Obj("MemoryObject", null, new Vector3(2f, 0f, 9f));
        Add<MeshRenderer>(Obj("MemoryObjectMesh", memory.transform));
        Add<MemoryObjectTransition>(memory,
            ("revealAudioClip", AudioClip.OfSeconds("MemoryReveal", 2f)),
            ("lightColumnPrefab", column),
            ("lightRayMaterial", lightRay));

        // AvoidanceField: one target from the Inspector list, one carrying AvoidanceTarget.
        var field = Obj("AvoidanceField", null, new Vector3(0f, 0f, 14f));
        var listed = Obj("AvoidingStone", field.transform, new Vector3(-1f, 0f, 0f));
        Add<AvoidanceField>(field, ("affectedObjects", new List<Transform> { listed.transform }));
        Add<AvoidanceTarget>(Obj("AvoidingFlower", field.transform, new Vector3(1f, 0f, 0.5f)));

        // PuppetStringsEffect: on a figure whose skinned body has the four limb bones, found by name;
        // its Animator holds the rig's pose, so a tug lifts a bone only while it lasts.
        var figure = Obj("PuppetFigure", null, new Vector3(-4f, 0f, 6f));
        var body = Add<SkinnedMeshRenderer>(Obj("Body", figure.transform));
        var spine = Obj("Spine", figure.transform, new Vector3(0f, 1.2f, 0f));
        Obj("LeftShoulder", spine.transform, new Vector3(-0.2f, 0.3f, 0f));
        Obj("RightShoulder", spine.transform, new Vector3(0.2f, 0.3f, 0f));
        Obj("LeftHand", spine.transform, new Vector3(-0.6f, -0.3f, 0f));
        Obj("RightHand", spine.transform, new Vector3(0.6f, -0.3f, 0f));
        body.bones = spine.GetComponentsInChildren<Transform>();
        Add<Animator>(figure);
        Add<PuppetStringsEffect>(figure);

        // GiantEyeController: its parts found by their names; it waits, closed, for the chapel.
        var litShader = Shader.Declare("Universal Render Pipeline/Lit", "_BaseColor", "_EmissionColor");
        var eye = Obj("Oeil_Final", null, new Vector3(0f, 8f, 30f));
        eye.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        Add<MeshRenderer>(Obj("Oeil", eye.transform)).sharedMaterial = new Material(litShader) { name = "Oeil" };
        var pupil = Obj("Pupille", eye.transform, new Vector3(0f, 0f, 0.9f));
        pupil.transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
        Add<MeshRenderer>(pupil).sharedMaterial = new Material(litShader) { name = "Pupille" };
        Obj("paupière haute", eye.transform, new Vector3(0f, 0.2f, 1f));
        Obj("paupière basse", eye.transform, new Vector3(0f, -0.2f, 1f));
        var eyeAudio = Add<AudioSource>(eye, ("playOnAwake", false));
        Add<GiantEyeController>(eye,
            ("upperClosedLocalPosition", new Vector3(0f, 0.2f, 1f)), ("upperOpenLocalPosition", new Vector3(0f, 1.1f, 1f)),
            ("lowerClosedLocalPosition", new Vector3(0f, -0.2f, 1f)), ("lowerOpenLocalPosition", new Vector3(0f, -1.1f, 1f)),
            ("animator", Add<Animator>(eye)), ("useAnimator", true),
            ("audioSource", eyeAudio),
            ("openSound", AudioClip.OfSeconds("EyeOpen", 1.5f)),
            ("madSound", AudioClip.OfSeconds("EyeMad", 2f)),
            ("loopMadSound", AudioClip.OfSeconds("EyeMadLoop", 8f)));
    }
}
