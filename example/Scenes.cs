// The game's scenes as the scene files would hold them: objects, components, serialized values
// (set by name with Host.Set) and the UnityEvents the scripts' comments name.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using VallaRel.Audio;
using VallaRel.Boot;
using VallaRel.MainMenu;
using VallaRel.SceneTransition;
using VallaRel.UI;

static partial class Scenes
{
    /// <summary>
    /// The local position is set after parenting without keeping the world position, so it is
    /// relative to the parent, or world space when there is none; the default puts the object at
    /// the origin.
    /// </summary>
    internal static GameObject Obj(string name, Transform parent = null, Vector3 position = default)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        return go;
    }

    internal static T Add<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        // An existing component of type T is reused rather than a second one being added, and the
        // given fields are then written on it by name through Host.Set, in the order listed.
        var c = go.GetComponent<T>() ?? go.AddComponent<T>();
        foreach (var (field, value) in fields) Host.Set(c, field, value);
        return c;
    }

    /// <summary>
    /// Each label gets its own new child object under parent.
    /// </summary>
    static TMP_Text Label(string name, Transform parent) => Add<TextMeshProUGUI>(Obj(name, parent));

    /// <summary>
    /// Every call in this file leaves mixer null, so both faders get no mixer even though the
    /// exposed parameter name is set.
    /// </summary>
    static AudioSourceFader Music(string name, float seconds, AudioMixer mixer = null)
    {
        var go = Obj(name);
        Add<AudioSource>(go, ("clip", AudioClip.OfSeconds(name, seconds)));
        return Add<AudioSourceFader>(go, ("mixer", mixer), ("exposedParameter", "MusiquesVolume"));
    }

    public static void Boot()
    {
        var canvas = Obj("BootCanvas");
        Add<Canvas>(canvas);
        var content = Obj("Content", canvas.transform);
        // The CanvasGroup sits on Content, the parent of every label and the logo, so the group
        // covers all of them.
        var group = Add<CanvasGroup>(content);
        // The manager goes on the canvas root itself, not on Content; each splash's fade-in,
        // display and fade-out add up to 2.5 s.
        var boot = Add<BootSequenceManager>(canvas,
            ("contentGroup", group),
            ("mainText", Label("MainText", content.transform)),
            ("upperSubText", Label("UpperSubText", content.transform)),
            ("lowerSubText", Label("LowerSubText", content.transform)),
            ("logoImage", Add<Image>(Obj("Logo", content.transform))),
            ("finalBlankScreenDuration", 0.5f),
            ("splashScreens", new List<SplashScreenData>
            {
                new SplashScreenData { mainText = "Studio", lowerSubText = "présente", displayDuration = 1.5f, fadeInDuration = 0.5f, fadeOutDuration = 0.5f },
                new SplashScreenData { mainText = "Un jeu", upperSubText = "Unity", displayDuration = 1.5f, fadeInDuration = 0.5f, fadeOutDuration = 0.5f },
            }));
        // Only Boot adds a SceneTransitionManager; MainMenu's start listener calls
        // SceneTransitionManager.Instance without making one.
        Add<SceneTransitionManager>(Obj("SceneTransitionManager"));
        var music = Music("BootMusic", 60f);
        // A new UnityEvent replaces whatever the component held before the listener is added; the
        // finish event here and the start event in MainMenu are handled the same way.
        boot.OnBootStart = new UnityEngine.Events.UnityEvent();
        boot.OnBootStart.AddListener(music.FadeIn);
        boot.OnBootSequenceFinished = new UnityEngine.Events.UnityEvent();
        // Instance is read when the event fires, not when the listener is built.
        boot.OnBootSequenceFinished.AddListener(() => SceneTransitionManager.Instance.LoadSceneWithTransition("MainMenu"));
    }

    public static void MainMenu()
    {
        // MasterVolume starts exposed at 0; this mixer goes only to the audio slider, not to the
        // menu music.
        var mixer = new AudioMixer { name = "MainMixer" };
        mixer.Expose("MasterVolume", 0f);
        var canvas = Obj("MenuCanvas");
        Add<Canvas>(canvas);
        var mainPanel = Obj("MainPanel", canvas.transform);
        Add<ArchetSway>(Obj("Archet", mainPanel.transform));

        var panel = Obj("SettingsPanel", canvas.transform);
        Add<CanvasGroup>(panel);
        var fader = Add<CanvasGroupFader>(panel);
        var tabs = new List<SettingsTab>();
        // Each tab builds an object with a content child and a button, records its SettingsTab in
        // tabs, and returns the content so that the settings components are placed there.
        GameObject Tab(string name)
        {
            var go = Obj(name, panel.transform);
            var content = Obj(name + "Content", go.transform);
            tabs.Add(Add<SettingsTab>(go, ("tabName", name), ("content", content), ("tabButton", Add<Button>(Obj(name + "Button", go.transform)))));
            return content;
        }
        var screenTab = Tab("Écran");
        // The fullscreen and resolution components share the one Écran content object.
        Add<FullscreenSettingsTab>(screenTab, ("toggle", Add<Toggle>(Obj("FullscreenToggle", screenTab.transform))));
        Add<ResolutionSettingsTab>(screenTab, ("dropdown", Add<TMP_Dropdown>(Obj("ResolutionDropdown", screenTab.transform))));
        var audioTab = Tab("Audio");
        Add<MixerBusSlider>(audioTab, ("mixer", mixer), ("slider", Add<Slider>(Obj("MasterSlider", audioTab.transform))));
        // Runs after both Tab calls, so the array holds Écran then Audio; a tab made after this
        // line would not be in it.
        var settings = Add<SettingsMenu>(panel, ("canvasFade", fader), ("tabs", tabs.ToArray()));

        var menu = Add<MainMenuController>(canvas, ("mainPanel", mainPanel), ("settingsMenu", settings));
        var music = Music("MenuMusic", 90f);
        // The menu music's fader gets playOnAwake set to true, which Boot's fader does not.
        Host.Set(music, "playOnAwake", true);
        menu.OnStartRequested = new UnityEngine.Events.UnityEvent();
        // Listeners run in the order they were added: the music starts its fade-out, then the Game
        // scene load is requested.
        menu.OnStartRequested.AddListener(music.FadeOutPersistent);
        menu.OnStartRequested.AddListener(() => SceneTransitionManager.Instance.LoadSceneWithTransition("Game"));
    }

    // The Game scene: the ground, the player and the main camera, then each part of the game
    // joined the way its comments describe, one object each (one file per area).
    internal static GameObject player, mainCamera, ground;

    public static void Game()
    {
        // The 1-unit-thick box centred at y -0.5 puts the ground's top face at y 0 over 200 by 200
        // units.
        ground = Obj("Ground", null, new Vector3(0f, -0.5f, 0f));
        Add<BoxCollider>(ground, ("size", new Vector3(200f, 1f, 200f)));
        player = Obj("Player");
        player.tag = "Player";
        // With the default height of 2, a centre lifted 1 unit puts the controller's bottom at the
        // pivot.
        Add<CharacterController>(player, ("center", new Vector3(0f, 1f, 0f)));
        // The camera target is a child 1.4 units up and is handed to ThirdPersonController as its
        // CinemachineCameraTarget.
        var cameraRoot = Obj("PlayerCameraRoot", player.transform, new Vector3(0f, 1.4f, 0f));
        Add<StarterAssets.ThirdPersonController>(player, ("CinemachineCameraTarget", cameraRoot));
        Add<UnityEngine.InputSystem.PlayerInput>(player);
        mainCamera = Obj("Main Camera", null, new Vector3(0f, 2f, -4f));
        mainCamera.tag = "MainCamera";
        Add<Camera>(mainCamera);

        // The Join parts run after player, mainCamera and ground are set, so they can read those
        // fields; this order is the order in which the areas are added to the scene.
        JoinAmbient();
        JoinEncounters();
        JoinTrauma();
        JoinCamera();
        JoinInteraction();
        JoinProgression();
        JoinInspection();
    }

    /// <summary>
    /// By C# rules, a partial void method with no implementing declaration is dropped along with
    /// every call to it, so an area without a part adds nothing.
    /// </summary>
    static partial void JoinAmbient();
    static partial void JoinEncounters();
    static partial void JoinTrauma();
    static partial void JoinCamera();
    static partial void JoinInteraction();
    static partial void JoinProgression();
    static partial void JoinInspection();
}
