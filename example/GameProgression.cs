// The Game scene's progression: the manager (status label, fade overlay), the main painting,
// four fragments, the lobby checkpoint, a tutorial prompt and the death bridge.
using Interaction;
using Progression;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

static partial class Scenes
{
    static partial void JoinProgression()
    {
        // The manager: a screen canvas with its status label and a full-screen black overlay.
        var hud = Obj("ProgressionManager");
        Add<Canvas>(hud);
        var status = Label("StatusText", hud.transform);
        var fade = Obj("FadeOverlay", hud.transform);
        var black = Add<Image>(fade);
        black.color = Color.black;
        black.raycastTarget = false;
        var manager = Add<GameProgressionManager>(hud, ("statusText", status), ("fadeOverlay", Add<CanvasGroup>(fade)));

        // The main painting in the lobby, facing the player's start (+z); its canvas and four fragment pieces.
        var lit = Shader.Find("Universal Render Pipeline/Lit");
        var painting = Obj("MainPainting", null, new Vector3(0f, 1.5f, -4f));
        Add<MeshFilter>(painting, ("sharedMesh", new Mesh { name = "Canvas", bounds = new Bounds(Vector3.zero, new Vector3(2f, 1.5f, 0.02f)) }));
        var incomplete = new Material(lit) { name = "MainPainting_Incomplete" };
        Add<MeshRenderer>(painting).sharedMaterial = incomplete;
        var pieces = new GameObject[4];
        for (int i = 0; i < 4; i++) pieces[i] = Obj("FragmentPiece" + i, painting.transform, new Vector3(i % 2 == 0 ? -0.5f : 0.5f, i < 2 ? 0.4f : -0.4f, 0.01f));
        var inspectable = Add<PaintingInspectable>(painting, ("paintingId", "main"), ("title", "La toile"),
            ("bodyText", "Quatre fragments manquent."), ("revealSound", AudioClip.OfSeconds("Reveal", 2f)));
        var progress = Add<MainPaintingProgress>(painting, ("debugAutoCompleteOnInteraction", false), ("manager", manager),
            ("targetRenderer", painting.GetComponent<MeshRenderer>()), ("incompleteMaterial", incomplete),
            ("completedMaterial", new Material(lit) { name = "MainPainting_Completed" }), ("fragmentVisuals", pieces),
            ("progressText", Label("ProgressText", hud.transform)), ("fragmentDeliverySound", AudioClip.OfSeconds("FragmentDelivered", 1.5f)),
            ("onFragmentShown", new[] { new UnityEvent(), new UnityEvent(), new UnityEvent(), new UnityEvent() }));
        var message = Add<MainPaintingMessage>(painting, ("manager", manager));
        // Each shown fragment announces its delivery; the completed painting may then be revealed in colour.
        foreach (var shown in progress.onFragmentShown) shown.AddListener(message.ShowDeliveredMessage);
        progress.onPaintingCompleted.AddListener(() => inspectable.SetColorRevealAllowed(true));
        inspectable.onColorReveal.AddListener(message.ShowRevealedMessage);

        // The lobby checkpoint around the player's start; inspecting the painting also delivers what is carried.
        var lobby = Obj("LobbyCheckpoint");
        Add<BoxCollider>(lobby, ("isTrigger", true), ("size", new Vector3(6f, 3f, 6f)));
        var checkpoint = Add<LobbyCheckpoint>(lobby, ("manager", manager), ("activateOnTriggerEnter", true));
        inspectable.onInspectStart.AddListener(checkpoint.ActivateCheckpointAndDeliverFragments);

        // Four fragments around the level, picked up on touch.
        var spots = new[] { new Vector3(0f, 1f, 8f), new Vector3(14f, 1f, 14f), new Vector3(-14f, 1f, 14f), new Vector3(0f, 1f, -16f) };
        for (int i = 0; i < 4; i++)
        {
            var fragment = Obj("Fragment" + i, null, spots[i]);
            Add<SphereCollider>(fragment, ("isTrigger", true));
            Add<MeshRenderer>(fragment);
            Add<FragmentObjective>(fragment, ("fragmentIndex", i), ("manager", manager), ("collectSound", AudioClip.OfSeconds("FragmentPickup", 1f)));
        }

        // A tutorial prompt box across the way out of the lobby.
        var tutorial = Obj("TutorialPrompt", null, new Vector3(0f, 1f, 4f));
        Add<BoxCollider>(tutorial, ("isTrigger", true), ("size", new Vector3(6f, 2f, 1f)));
        var prompt = Obj("PromptLabel", hud.transform);
        Add<TutorialPromptTrigger>(tutorial, ("promptObject", prompt), ("promptLabel", Add<TextMeshProUGUI>(prompt)), ("manager", manager));

        // The death bridge: trauma at the threshold (TraumaManager.Instance) respawns the player at the checkpoint.
        Add<RespawnOnDeathBridge>(Obj("RespawnOnDeathBridge"), ("manager", manager), ("deathMusicClip", AudioClip.OfSeconds("DeathMusic", 20f)));
    }
}
