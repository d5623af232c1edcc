/*
 * Each fact here builds its objects through a helper, and the fields keep references for the
 * asserts: BuildBoot, BuildTransition, BuildFader, or MenuObjects through BuildMenu. The counters
 * started, finished and startRequests grow through listeners added at build time. Scene facts
 * register builders with Host.RegisterScene and then load by name or index through SceneManager,
 * so active-scene checks cover real loads and unloads. Timings are traced with Run, and many
 * asserts fall in windows that follow from the configured durations.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VallaRel.Audio;
using VallaRel.Boot;
using VallaRel.MainMenu;
using VallaRel.SceneTransition;
using VallaRel.UI;
using Xunit;

// The boot sequence, the scene transition, the audio fader and the main menu.
public class MenuTests : World
{
    /// <summary>
    /// Set by BuildBoot. The counters grow through its listeners and are zeroed by hand before a
    /// second sequence is built in the same fact.
    /// </summary>
    BootSequenceManager boot;
    CanvasGroup content;
    TMP_Text main, upper;
    int started, finished;

    void BuildBoot(bool skipEndsWholeSequence = false, bool playOnStart = true)
    {
        Host.Build(() =>
        {
            var canvas = Obj("Boot");
            var c = Obj("Content", canvas.transform);
            content = Add<CanvasGroup>(c);
            main = Add<TextMeshProUGUI>(Obj("Main", c.transform));
            upper = Add<TextMeshProUGUI>(Obj("Upper", c.transform));
            // Each splash lasts 0.5 s fading in, 1 s on screen and 0.5 s fading out. The two
            // splashes therefore take 4 s, followed by a 0.5 s blank screen.
            boot = Add<BootSequenceManager>(canvas, ("contentGroup", content), ("mainText", main), ("upperSubText", upper),
                ("playOnStart", playOnStart), ("skipEndsWholeSequence", skipEndsWholeSequence), ("finalBlankScreenDuration", 0.5f),
                ("splashScreens", new List<SplashScreenData>
                {
                    new SplashScreenData { mainText = "Un", displayDuration = 1f, fadeInDuration = 0.5f, fadeOutDuration = 0.5f },
                    new SplashScreenData { mainText = "Deux", upperSubText = "haut", displayDuration = 1f, fadeInDuration = 0.5f, fadeOutDuration = 0.5f },
                }));
            boot.OnBootStart.AddListener(() => started++);
            boot.OnBootSequenceFinished.AddListener(() => finished++);
        });
    }

    [Fact]
    public void Boot_shows_each_splash_then_a_blank_screen_then_finishes()
    {
        BuildBoot();
        // A single frame starts the sequence and fires OnBootStart once.
        Host.Step(Frame);
        Assert.Equal(1, started);
        Run(0.3f);
        Assert.InRange(content.alpha, 0.3f, 0.9f); // fading in
        Run(0.5f);
        Assert.Equal(1f, content.alpha);
        Assert.Equal("Un", main.text);
        Assert.False(upper.gameObject.activeSelf); // an empty label is hidden
        // At 2.1 s the first splash's 2 s are over and the second, with its upper line, is up.
        Run(1.3f);
        Assert.Equal("Deux", main.text);
        Assert.True(upper.gameObject.activeSelf);
        // At 4.2 s both splashes are done and the blank screen is running. It ends by 4.7 s, when
        // the finished event fires.
        Run(2.1f);
        Assert.Equal(0f, content.alpha);
        Assert.False(main.gameObject.activeSelf); // blank screen
        Assert.Equal(0, finished);
        Run(0.5f);
        Assert.Equal(1, finished);
        Assert.True(boot.HasFinished);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Boot_skip_cuts_the_shown_splash_or_the_whole_sequence()
    {
        BuildBoot();
        Run(0.2f);
        Host.Press(Key.Space); // during the first fade-in: that fade is not cut
        Run(0.2f);
        // At 0.4 s of a 0.5 s fade-in the alpha has kept rising despite the skip.
        Assert.InRange(content.alpha, 0.6f, 0.95f);
        Assert.Equal("Un", main.text);
        Run(0.2f); // the display and fade-out are then cut: the second splash shows
        Assert.Equal("Deux", main.text);

        // Reset clears the host before a second boot object is built with skipEndsWholeSequence.
        Host.Reset();
        started = finished = 0;
        BuildBoot(skipEndsWholeSequence: true);
        Run(1f);
        // Skipping 1 s in, during the first splash's display, jumps to the blank screen; its 0.5 s
        // then finishes the sequence.
        boot.Skip();
        Run(0.2f);
        Assert.False(main.gameObject.activeSelf); // straight to the blank screen
        Run(0.5f);
        Assert.Equal(1, finished);
    }

    [Fact]
    public void Boot_SkipToEnd_before_the_start_finishes_once_without_OnBootStart()
    {
        BuildBoot(playOnStart: false);
        // Two skips before any start still finish exactly once, and OnBootStart never fires.
        boot.SkipToEnd();
        boot.SkipToEnd();
        boot.StartSequence(); // one-shot: never replays
        Run(0.5f);
        Assert.Equal(0, started);
        Assert.Equal(1, finished);
    }

    SceneTransitionManager BuildTransition()
    {
        SceneTransitionManager stm = null;
        // Scene A holds the transition manager and scene B a single object; A is loaded and
        // stepped once before the manager is used.
        Host.RegisterScene("A", () => stm = Add<SceneTransitionManager>(Obj("STM")));
        Host.RegisterScene("B", () => Obj("InB"));
        SceneManager.LoadScene("A");
        Host.Step(Frame);
        return stm;
    }

    [Fact]
    public void Transition_fades_to_black_loads_the_scene_unloads_the_previous_and_fades_back()
    {
        var stm = BuildTransition();
        var overlay = stm.GetComponentInChildren<Image>(true);
        stm.LoadSceneWithTransition("B");
        Assert.True(stm.IsTransitioning);
        // By 0.3 s the overlay is partly opaque while A is still active. By 0.7 s B is active and
        // A is unloaded. By 1.4 s the overlay is clear and inactive.
        Run(0.3f);
        Assert.InRange(overlay.color.a, 0.2f, 0.9f);
        Assert.Equal("A", SceneManager.GetActiveScene().name);
        Run(0.4f);
        Assert.Equal("B", SceneManager.GetActiveScene().name);
        Assert.False(SceneManager.GetSceneByName("A").IsValid());
        Assert.True(stm); // persistent
        Run(0.7f);
        Assert.False(stm.IsTransitioning);
        Assert.Equal(0f, overlay.color.a);
        Assert.False(overlay.gameObject.activeInHierarchy);
    }

    [Fact]
    public void Transition_refuses_a_second_call_a_bad_scene_and_a_second_instance()
    {
        var stm = BuildTransition();
        // An unknown scene name is rejected without starting a transition.
        stm.LoadSceneWithTransition("Nowhere");
        Assert.False(stm.IsTransitioning);
        // Build index 1 is B, the second registered scene. The later call for index 0 is refused
        // while this one runs.
        stm.LoadSceneWithTransition(1);
        stm.LoadSceneWithTransition(0); // refused while the first runs
        Run(2f);
        Assert.Equal("B", SceneManager.GetActiveScene().name);
        var second = Add<SceneTransitionManager>(Obj("Other"));
        Host.Step(Frame);
        // After a frame the duplicate manager evaluates as destroyed, and Instance still points at
        // the first.
        Assert.False(second);
        Assert.Same(stm, SceneTransitionManager.Instance);
    }

    AudioSource source;
    AudioSourceFader BuildFader(AudioMixer mixer = null, params (string, object)[] fields)
    {
        AudioSourceFader fader = null;
        Host.Build(() =>
        {
            var go = Obj("Music");
            // Every fader track is a 20 s clip. fadeDuration is 0.5 s, and any extra fields are
            // applied after the component is added.
            source = Add<AudioSource>(go, ("clip", AudioClip.OfSeconds("m", 20f)));
            fader = Add<AudioSourceFader>(go, ("mixer", mixer), ("fadeDuration", 0.5f));
            foreach (var (f, v) in fields) Host.Set(fader, f, v);
        });
        return fader;
    }

    [Fact]
    public void Fader_fades_in_to_the_mixer_volume_on_a_dB_curve_and_out_to_a_stop()
    {
        var mixer = new AudioMixer();
        // -6 dB is about 0.501 in linear volume, the level the fade-in ends at.
        mixer.Expose("MusiquesVolume", -6f);
        var fader = BuildFader(mixer, ("startTime", 3f));
        fader.FadeIn();
        Run(0.25f);
        Assert.True(source.isPlaying);
        // A linear fade would be near 0.25 half way; the dB curve keeps the level far lower.
        Assert.InRange(source.volume, 0.005f, 0.1f); // half way in dB, far below half the volume
        Run(0.3f);
        Assert.Equal(0.501f, source.volume, 2);
        // 0.55 s after starting at the 3 s start time, the playhead sits between 3.5 and 3.7 s.
        Assert.InRange(source.time, 3.5f, 3.7f); // started at Start Time
        fader.FadeOut();
        Run(0.6f);
        Assert.False(source.isPlaying);
        Assert.Equal(0f, source.volume);
    }

    [Fact]
    public void Fader_resumes_a_paused_track_and_restarts_a_stopped_one()
    {
        // With pauseInsteadOfStop, a fade-out pauses, and the next fade-in resumes from the paused
        // time rather than from startTime.
        var fader = BuildFader(null, ("pauseInsteadOfStop", true), ("startTime", 1f));
        fader.FadeIn();
        Run(2f);
        fader.FadeOut();
        Run(0.6f);
        float pausedAt = source.time;
        fader.FadeIn();
        Run(0.1f);
        Assert.InRange(source.time, pausedAt, pausedAt + 0.2f); // resumed where it paused
        fader.SetPlayingImmediate(false);
        pausedAt = source.time;
        fader.SetPlayingImmediate(true);
        Assert.Equal(pausedAt, source.time); // resumed, not sent back to Start Time
        fader.SetPlayingImmediate(false);
        Host.Set(fader, "pauseInsteadOfStop", false);
        fader.FadeOut();
        // Playing immediately right after a fade-out call jumps straight to full volume 1 (no
        // mixer is set), and Toggle then stops playback.
        fader.SetPlayingImmediate(true);
        Assert.Equal(1f, source.volume);
        fader.Toggle();
        Assert.False(fader.IsPlaying);
    }

    [Fact]
    public void Fader_fades_out_at_the_end_of_the_track_and_loops_from_the_start_time()
    {
        var fader = BuildFader(null, ("startTime", 2f), ("endFadeOutDuration", 2f));
        fader.FadeIn();
        // After another 2 s the clip has ended and playback restarted from the 2 s start time with
        // a fade-in.
        Run(16.5f); // 18.5 s into a 20 s clip: inside the end window
        Assert.InRange(source.volume, 0.001f, 0.9f);
        Run(2f);
        Assert.True(source.isPlaying); // restarted with a fade-in
        Assert.InRange(source.time, 2f, 3f);
    }

    [Fact]
    public void Fader_FadeOutPersistent_keeps_fading_across_a_scene_unload()
    {
        AudioSourceFader fader = null;
        Host.RegisterScene("Menu", () =>
        {
            var parent = Obj("Root");
            var go = Obj("Music", parent.transform);
            source = Add<AudioSource>(go, ("clip", AudioClip.OfSeconds("m", 20f)));
            fader = Add<AudioSourceFader>(go, ("fadeDuration", 1f));
        });
        Host.RegisterScene("Game", () => Obj("InGame"));
        SceneManager.LoadScene(0);
        Host.Step(Frame);
        fader.SetPlayingImmediate(true);
        // Menu is unloaded while the 1 s fade is running. At 0.3 s the fader still exists and
        // plays at a partial volume, and it has stopped once the fade has run its course.
        fader.FadeOutPersistent();
        SceneManager.LoadSceneAsync("Game", LoadSceneMode.Additive);
        Run(0.1f);
        SceneManager.UnloadSceneAsync(SceneManager.GetSceneByName("Menu"));
        Run(0.2f);
        Assert.True(fader);
        Assert.True(source.isPlaying);
        Assert.InRange(source.volume, 0.01f, 0.9f);
        Run(1f);
        Assert.False(source.isPlaying);
    }

    /// <summary>
    /// Filled by MenuObjects. startRequests counts OnStartRequested.
    /// </summary>
    MainMenuController menu;
    SettingsMenu settings;
    GameObject[] tabContents;
    Button[] tabButtons;
    int startRequests;

    void BuildMenu()
    {
        Host.Build(MenuObjects);
        Host.Step(Frame);
    }

    void MenuObjects()
    {
        // Builds a canvas holding a settings panel with two tabs, each with a content object and a
        // button. The settings menu gets a CanvasGroupFader and the tabs, and the main menu
        // controller references the settings. The same builder serves as the Menu scene in the
        // transition fact.
        var canvas = Obj("Menu");
        var panel = Obj("Settings", canvas.transform);
        var tabs = new SettingsTab[2];
        tabContents = new GameObject[2];
        tabButtons = new Button[2];
        for (int i = 0; i < 2; i++)
        {
            var t = Obj("Tab" + i, panel.transform);
            tabContents[i] = Obj("Content" + i, t.transform);
            tabButtons[i] = Add<Button>(Obj("Button" + i, t.transform));
            tabs[i] = Add<SettingsTab>(t, ("content", tabContents[i]), ("tabButton", tabButtons[i]));
        }
        settings = Add<SettingsMenu>(panel, ("canvasFade", Add<CanvasGroupFader>(panel)), ("tabs", tabs));
        menu = Add<MainMenuController>(canvas, ("settingsMenu", settings));
        menu.OnStartRequested.AddListener(() => startRequests++);
    }

    [Fact]
    public void Menu_any_input_requests_the_start_once()
    {
        BuildMenu();
        // The first key press requests the start; a later click and gamepad press add nothing.
        Host.Press(Key.Q);
        Host.Step(Frame);
        Assert.Equal(1, startRequests);
        Host.Click();
        Host.PressPad();
        Run(0.1f);
        Assert.Equal(1, startRequests);
        Assert.True(menu.HasStarted);
    }

    [Fact]
    public void Menu_waits_for_the_scene_transition_that_brings_it_in()
    {
        SceneTransitionManager stm = null;
        Host.RegisterScene("Boot", () => stm = Add<SceneTransitionManager>(Obj("STM")));
        Host.RegisterScene("Menu", MenuObjects);
        SceneManager.LoadScene("Boot");
        Host.Step(Frame);
        stm.LoadSceneWithTransition("Menu");
        // Space is ignored while the overlay is still fading back. After the transition ends, the
        // same key requests the start.
        Run(0.8f); // the menu is in, the overlay still fades back
        Assert.True(stm.IsTransitioning);
        Host.Press(Key.Space);
        Host.Step(Frame);
        Assert.Equal(0, startRequests);
        Run(0.5f);
        Host.Press(Key.Space);
        Host.Step(Frame);
        Assert.Equal(1, startRequests);
    }

    [Fact]
    public void Menu_ignores_start_input_while_the_settings_are_open_and_clicks_over_UI()
    {
        BuildMenu();
        // Start input is ignored while settings are open. Once they are closed, a click while the
        // pointer is over UI is still ignored, and the gamepad press then starts.
        menu.OpenSettings();
        Host.Press(Key.Space);
        Host.Step(Frame);
        menu.CloseSettings();
        Add<EventSystem>(Obj("EventSystem"));
        EventSystem.pointerOverGameObject = true;
        Host.Click();
        Host.Step(Frame);
        Assert.Equal(0, startRequests);
        Host.PressPad();
        Host.Step(Frame);
        Assert.Equal(1, startRequests);
    }

    [Fact]
    public void Settings_open_and_close_with_a_fade_and_each_opening_selects_the_first_tab()
    {
        BuildMenu();
        var panel = settings.gameObject;
        var group = panel.GetComponent<CanvasGroup>();
        Assert.False(settings.IsOpen);
        Run(0.3f);
        // The panel is deactivated on start.
        Assert.False(panel.activeSelf); // closed on start
        // Selecting tab 1 while closed makes no difference: opening selects tab 0, shows its
        // content and disables its button.
        settings.SelectTab(1);
        settings.Toggle();
        Assert.True(settings.IsOpen);
        Assert.True(tabContents[0].activeSelf);
        Assert.False(tabContents[1].activeSelf);
        Assert.False(tabButtons[0].interactable); // the selected tab's button is greyed
        Run(0.1f);
        // During the fade-in the group is neither fully visible nor interactable. After 0.4 s it
        // is opaque and blocks raycasts.
        Assert.InRange(group.alpha, 0.1f, 0.9f);
        Assert.False(group.interactable);
        Run(0.3f);
        Assert.Equal(1f, group.alpha);
        Assert.True(group.blocksRaycasts);
        settings.Toggle();
        Assert.False(settings.IsOpen);
        // Closing makes the group non-interactable at once and deactivates the panel once the
        // fade-out is over.
        Assert.False(group.interactable);
        Run(0.4f);
        Assert.False(panel.activeSelf);
        // An index of -1 hides every tab's content.
        settings.SelectTab(-1);
        Assert.False(tabContents[0].activeSelf);
        Assert.False(tabContents[1].activeSelf);
    }

    [Fact]
    public void Fader_Hide_on_an_inactive_panel_applies_the_end_state_at_once()
    {
        var panel = Obj("Panel");
        panel.SetActive(false);
        var fader = Add<CanvasGroupFader>(panel);
        // On an inactive panel Hide applies alpha 0 and no raycast blocking at once. Show then
        // activates the panel and fades it fully in within 0.3 s.
        fader.Hide();
        var group = panel.GetComponent<CanvasGroup>();
        Assert.Equal(0f, group.alpha);
        Assert.False(group.blocksRaycasts);
        Assert.False(panel.activeSelf);
        fader.Show();
        Assert.True(panel.activeSelf);
        Run(0.3f);
        Assert.Equal(1f, group.alpha);
        Assert.True(group.interactable);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Mixer_slider_shows_and_sets_the_exposed_parameter_in_dB()
    {
        var mixer = new AudioMixer();
        // -6.0206 dB is 20·log10(0.5), which the slider shows as 0.5. A value of 0.1 gives -20 dB
        // and 0 gives -80 dB.
        mixer.Expose("MasterVolume", -6.0206f);
        Slider slider = null;
        Host.Build(() => { slider = Add<Slider>(Obj("Slider")); Add<MixerBusSlider>(Obj("Bus"), ("mixer", mixer), ("slider", slider)); });
        Host.Step(Frame);
        Assert.Equal(0.5f, slider.value, 3);
        slider.value = 0.1f;
        mixer.GetFloat("MasterVolume", out float db);
        Assert.Equal(-20f, db, 2);
        slider.value = 0f;
        mixer.GetFloat("MasterVolume", out db);
        Assert.Equal(-80f, db);
    }

    [Fact]
    public void Resolution_tab_lists_each_size_once_and_applies_the_chosen_one()
    {
        // The duplicate 1280 x 720 entry appears once in the list. The current 1920 x 1080 is
        // preselected at index 1, and choosing index 0 applies 1280 while keeping windowed mode.
        Screen.available = new[] { new Resolution { width = 1280, height = 720 }, new Resolution { width = 1280, height = 720 }, new Resolution { width = 1920, height = 1080 } };
        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
        TMP_Dropdown dropdown = null;
        Host.Build(() => { dropdown = Add<TMP_Dropdown>(Obj("Dropdown")); Add<ResolutionSettingsTab>(Obj("Tab"), ("dropdown", dropdown)); });
        Host.Step(Frame);
        Assert.Equal(new[] { "1280 x 720", "1920 x 1080" }, dropdown.options.ConvertAll(o => o.text));
        Assert.Equal(1, dropdown.value);
        dropdown.value = 0;
        Assert.Equal(1280, Screen.width);
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
    }

    [Fact]
    public void Fullscreen_tab_shows_and_sets_the_screen_mode()
    {
        // The toggle starts from the current windowed state and switches fullscreen on and off.
        Screen.fullScreen = false;
        Toggle toggle = null;
        Host.Build(() => { toggle = Add<Toggle>(Obj("Toggle")); Add<FullscreenSettingsTab>(Obj("Tab"), ("toggle", toggle)); });
        Host.Step(Frame);
        Assert.False(toggle.isOn);
        toggle.isOn = true;
        Assert.True(Screen.fullScreen);
        toggle.isOn = false;
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode); // a resolution change keeps the window
    }

    [Fact]
    public void ArchetSway_swings_along_local_x()
    {
        var go = Obj("Archet", null, new Vector3(1f, 2f, 3f));
        Host.Build(() => Add<ArchetSway>(go, ("amplitude", 0.5f), ("frequency", 1f)));
        Run(0.25f); // a quarter cycle: the full amplitude to one side
        Assert.Equal(1.5f, go.transform.localPosition.x, 2);
        Assert.Equal(2f, go.transform.localPosition.y, 3);
        // After 0.75 s, three quarters of a cycle, x is at the full amplitude on the other side: 1
        // - 0.5 = 0.5.
        Run(0.5f);
        Assert.Equal(0.5f, go.transform.localPosition.x, 2);
    }
}
