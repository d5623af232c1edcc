/*
 * Tests the interaction prompt, the message overlay, the UI manager, interactables and dream food
 * through the World test host. Helpers build players, interactables, style profiles and fonts, and
 * each fact then advances time with Run or Host.Step. The facts check visible state: whether a
 * prompt label is active, the overlay label's text and its group's alpha, and counters fed by
 * UnityEvent listeners. Overlay reads search the scene each time, so they see whatever overlay the
 * last Show left behind. Some facts also change shared static state, such as Time.timeScale,
 * TMP_Settings.defaultFontAsset and a Resources entry.
 */
using Interaction;
using Progression;
using StarterAssets;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VallaRel.DreamFood;
using Xunit;

public class InteractionTests : World
{
    // A player without a body collider, so nothing but the scene blocks the line of sight.
    static new GameObject Player(Vector3 position)
    {
        // Hides World.Player with new. The container fact calls World.Player explicitly to get the
        // variant with a CharacterController.
        var go = Obj("Player", null, position);
        // The facts measure this object by its tag; the container fact's title describes the
        // tagged player as the one that gets measured.
        go.tag = "Player";
        return go;
    }

    /// <summary>
    /// Steps one frame after the press so that listeners have run before the caller reads its
    /// counters.
    /// </summary>
    static void PressE() { Host.Press(Key.E); Host.Step(Frame); }

    static GenericInteractable Interactable(Vector3 position, params (string, object)[] fields)
    {
        GenericInteractable gi = null;
        // The lambda assigns gi, so the component built inside Host.Build can be returned once
        // Build completes.
        Host.Build(() => gi = Add<GenericInteractable>(Obj("Interactable", null, position), fields));
        return gi;
    }

    /// <summary>
    /// Passes when actual lies within tolerance of expected on either side. With the default 0.005,
    /// Near(0.3f, 0.304f) passes and Near(0.3f, 0.306f) fails.
    /// </summary>
    static void Near(float expected, float actual, float tolerance = 0.005f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>
    /// Uses activeSelf, so a prompt counts as shown from its label's own active flag, whatever its
    /// parents' state.
    /// </summary>
    static bool PromptShown(GenericInteractable gi) => gi.promptUI.label.gameObject.activeSelf;

    // The overlay's label and group, as a player sees the message.
    static TMP_Text MessageLabel => Object.FindAnyObjectByType<FragmentMessageOverlay>().GetComponentInChildren<TMP_Text>();
    /// <summary>
    /// Both accessors search the scene again on each call. They follow an overlay that has been
    /// recreated and throw a NullReferenceException when none exists.
    /// </summary>
    static CanvasGroup MessageGroup => Object.FindAnyObjectByType<FragmentMessageOverlay>().GetComponentInChildren<CanvasGroup>();

    static InteractionUIStyleProfile Profile(params (string, object)[] fields)
    {
        var p = ScriptableObject.CreateInstance<InteractionUIStyleProfile>();
        // Fields are set by name, for example ("fontSize", 30f), so a misspelt name only shows up
        // when the call runs.
        foreach (var (f, v) in fields) Host.Set(p, f, v);
        return p;
    }

    /// <summary>
    /// Each fake font gets its own material on TextMeshPro's distance-field shader, so outline
    /// changes on one label's material stay separate from other fonts.
    /// </summary>
    static TMP_FontAsset Font(string name) => new TMP_FontAsset { name = name, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };

    // ---- InteractionPromptUI ----

    [Fact]
    public void Prompt_builds_a_bottom_centre_pill_hidden_until_shown()
    {
        InteractionPromptUI prompt = null;
        Host.Build(() => prompt = Add<InteractionPromptUI>(Obj("Prompt")));
        var pill = (RectTransform)prompt.background.transform;
        // Sorting order 500 and the 110-unit lift above the bottom anchor are the defaults with no
        // style profile assigned.
        Assert.Equal(500, prompt.GetComponent<Canvas>().sortingOrder);
        Assert.Equal(new Vector2(0f, 110f), pill.anchoredPosition);
        Assert.False(prompt.label.gameObject.activeSelf);
        Assert.False(pill.gameObject.activeSelf);

        // A single Show activates both the label and the pill; Hide turns both off again.
        prompt.Show("Appuyer sur E");
        Assert.True(prompt.label.gameObject.activeSelf);
        Assert.True(pill.gameObject.activeSelf);
        Assert.Equal("Appuyer sur E", prompt.label.text);

        prompt.Hide();
        Assert.False(prompt.label.gameObject.activeSelf);
        Assert.False(pill.gameObject.activeSelf);
    }

    [Fact]
    public void Prompt_profile_styles_label_pill_outline_and_font_on_each_show()
    {
        var profileFont = Font("ProfileFont");
        var profile = Profile(("fontSize", 30f), ("textColor", new Color(1f, 0f, 0f, 1f)), ("screenYOffset", 250f), ("useBackground", false), ("outlineWidth", 0.3f));
        InteractionPromptUI prompt = null;
        Host.Build(() => prompt = Add<InteractionPromptUI>(Obj("Prompt"), ("defaultFont", Font("Default"))));
        Assert.Equal("Default", prompt.label.font.name); // no profile: only the font changes
        // 26 is the label size when no profile is assigned.
        Assert.Equal(26f, prompt.label.fontSize);

        prompt.styleProfile = profile;
        prompt.Show("Lire");
        Assert.Equal(30f, prompt.label.fontSize);
        Assert.Equal(new Color(1f, 0f, 0f, 1f), prompt.label.color);
        Assert.Equal(250f, ((RectTransform)prompt.background.transform).anchoredPosition.y);
        // With useBackground false only the pill's Image is disabled; its transform still carries
        // the profile's 250-unit offset.
        Assert.False(prompt.background.enabled);
        var mat = prompt.label.fontMaterial;
        Assert.True(mat.IsKeywordEnabled(ShaderUtilities.Keyword_Outline));
        Assert.Equal(0.3f, mat.GetFloat(ShaderUtilities.ID_OutlineWidth));

        // Profile edits show on the next Show; the profile font wins over defaultFont.
        profile.useOutline = false;
        prompt.Show("Lire");
        // Turning the outline off sets the width to 0 but leaves the keyword enabled, so only the
        // width carries the change.
        Assert.Equal(0f, mat.GetFloat(ShaderUtilities.ID_OutlineWidth));
        Assert.True(mat.IsKeywordEnabled(ShaderUtilities.Keyword_Outline));
        profile.font = profileFont;
        prompt.Show("Lire");
        Assert.Same(profileFont, prompt.label.font);
    }

    // ---- FragmentMessageOverlay ----

    [Fact]
    public void Overlay_message_fades_in_holds_and_fades_out()
    {
        // Show is static and needs no overlay in the scene beforehand. The overlay found
        // afterwards carries the text, the 150-unit offset and the default 40-point size.
        FragmentMessageOverlay.Show("FRAGMENT SIGNAL RESTORED", duration: 1f, screenYOffset: 150f);
        Assert.Equal("FRAGMENT SIGNAL RESTORED", MessageLabel.text);
        Assert.Equal(150f, ((RectTransform)MessageGroup.transform).anchoredPosition.y);
        Assert.Equal(40f, MessageLabel.fontSize);
        // Timeline: at 0.25 s alpha is about half, so the fade-in lasts about 0.5 s. At 0.75 s it
        // is full. At 1.75 s, half way through the fade-out that begins after the 1 s hold, it is
        // about half again. By 2.1 s it is zero.
        Run(0.25f);
        Assert.InRange(MessageGroup.alpha, 0.4f, 0.6f);
        Run(0.5f);
        Assert.Equal(1f, MessageGroup.alpha);
        Run(1f);
        Assert.InRange(MessageGroup.alpha, 0.4f, 0.6f);
        Run(0.35f);
        Assert.Equal(0f, MessageGroup.alpha);
    }

    [Fact]
    public void Overlay_rules_profile_timing_clock_restyle_restart_and_empty()
    {
        // Empty text leaves no overlay in the scene at all.
        FragmentMessageOverlay.Show("", duration: 1f);
        Assert.Null(Object.FindAnyObjectByType<FragmentMessageOverlay>());

        // A profile in scaled time stands still while the game is paused; its style and padding apply.
        var profile = Profile(("duration", 0.2f), ("fadeInDuration", 0.2f), ("fadeOutDuration", 0.2f), ("useUnscaledTime", false),
            ("fontSize", 60f), ("backgroundPadding", new Vector2(10f, 5f)), ("screenYOffset", 300f));
        FragmentMessageOverlay.Show("Pause", profile);
        var backdrop = (RectTransform)Object.FindAnyObjectByType<FragmentMessageOverlay>().GetComponentInChildren<Image>().transform;
        Assert.Equal(60f, MessageLabel.fontSize);
        // The backdrop's negative offsetMin equals the profile's backgroundPadding of (10, 5), so
        // the backdrop extends that far beyond the text.
        Near(-10f, backdrop.offsetMin.x);
        Near(-5f, backdrop.offsetMin.y);
        Assert.Equal(300f, ((RectTransform)MessageGroup.transform).anchoredPosition.y);
        Time.timeScale = 0f;
        // With useUnscaledTime false and a time scale of 0, a full second passes without the
        // fade-in moving.
        Run(1f);
        Assert.Equal(0f, MessageGroup.alpha);
        Time.timeScale = 1f;
        // Once time runs again, 0.3 s covers the 0.2 s fade-in. A 0.2 s hold followed by a 0.2 s
        // fade-out would reach zero by 0.6 s, which the next check rules out.
        Run(0.3f);
        Assert.Equal(1f, MessageGroup.alpha);
        Run(0.3f);
        Assert.Equal(1f, MessageGroup.alpha); // the hold is at least 0.5 s, not the profile's 0.2 s

        // A plain message restores the default look, restarts the fade and runs on unscaled time.
        FragmentMessageOverlay.Show("Encore", duration: 1f);
        Assert.Equal(40f, MessageLabel.fontSize);
        // The plain message brings back the default padding of (40, 18), the 200-unit offset and
        // the 40-point size on the same backdrop.
        Near(-40f, backdrop.offsetMin.x);
        Near(-18f, backdrop.offsetMin.y);
        Assert.Equal(200f, ((RectTransform)MessageGroup.transform).anchoredPosition.y);
        // Time is frozen again, yet alpha reaches 1 within 0.6 s, because a plain message runs on
        // unscaled time.
        Time.timeScale = 0f;
        Run(0.6f);
        Assert.Equal(1f, MessageGroup.alpha);
    }

    // ---- InteractionUIManager ----

    [Fact]
    public void Manager_shows_a_timed_message_with_profile_and_overrides()
    {
        InteractionUIManager manager = null;
        Host.Build(() => manager = Add<InteractionUIManager>(Obj("InteractionUIManager")));
        // Building the manager registers it as the static Instance.
        Assert.Same(manager, InteractionUIManager.Instance);

        manager.ShowMessage("Un souvenir", null, null, null); // defaults: 3.5 s at 200
        Assert.Equal("Un souvenir", MessageLabel.text);
        Assert.Equal(200f, ((RectTransform)MessageGroup.transform).anchoredPosition.y);
        // With the default timing the message is still full at 3.9 s and gone by 4.6 s.
        Run(3.9f);
        Assert.Equal(1f, MessageGroup.alpha);
        Run(0.7f);
        Assert.Equal(0f, MessageGroup.alpha);

        var profile = Profile(("duration", 1f), ("screenYOffset", 120f), ("fadeInDuration", 0f), ("fadeOutDuration", 0f));
        // The explicit 2 s duration overrides the profile's 1 s while the profile's 120-unit
        // offset still applies. With zero-length fades the message is full at 1.9 s and gone at
        // 2.1 s.
        manager.ShowMessage("Profil", profile, 2f, null);
        Assert.Equal(120f, ((RectTransform)MessageGroup.transform).anchoredPosition.y);
        Run(1.9f);
        Assert.Equal(1f, MessageGroup.alpha);
        Run(0.2f);
        Assert.Equal(0f, MessageGroup.alpha);

        Object.Destroy(manager.gameObject);
        // Object.Destroy takes effect at the end of the frame, so a step is needed before Instance
        // is cleared.
        Host.Step(Frame);
        Assert.Null(InteractionUIManager.Instance);
    }

    [Fact]
    public void Font_is_the_project_font_else_TMP_default_else_null()
    {
        // Resolution order: with nothing set up it returns null. A TMP default font is used next,
        // and the font at the Resources path wins over both. The overlay then renders with
        // whichever font is resolved.
        Assert.Null(InteractionUIManager.ResolveDehutiAltBookFont());
        var tmpDefault = Font("LiberationSans SDF");
        TMP_Settings.defaultFontAsset = tmpDefault;
        Assert.Same(tmpDefault, InteractionUIManager.ResolveDehutiAltBookFont());
        var dehuti = Font("Dehuti Alt Book SDF");
        Resources.Provide("Fonts & Materials/Dehuti Alt Book SDF", dehuti);
        Assert.Same(dehuti, InteractionUIManager.ResolveDehutiAltBookFont());
        FragmentMessageOverlay.Show("Texte");
        Assert.Same(dehuti, MessageLabel.font);
    }

    // ---- GenericInteractable ----

    [Fact]
    public void Interactable_prompts_in_range_and_E_interacts_with_cooldown_and_message()
    {
        // Starting 5 m away is out of range; the later move to 2 m is inside it.
        var player = Player(new Vector3(0f, 0f, 5f));
        var gi = Interactable(Vector3.zero, ("interactionCooldown", 0.5f), ("interactionMessage", "Une lettre oubliée."));
        int interacts = 0, shown = 0, hidden = 0;
        gi.onInteract.AddListener(() => interacts++);
        gi.onPromptShown.AddListener(() => shown++);
        gi.onPromptHidden.AddListener(() => hidden++);
        Run(0.1f);
        Assert.False(PromptShown(gi));
        PressE();
        Assert.Equal(0, interacts);

        player.transform.position = new Vector3(0f, 0f, 2f);
        Run(0.1f);
        Assert.True(PromptShown(gi));
        Assert.Equal("Appuyer sur E", gi.promptUI.label.text);
        PressE();
        Assert.Equal(1, interacts);
        Assert.False(PromptShown(gi)); // hidden until the player leaves
        Assert.Equal("Une lettre oubliée.", MessageLabel.text);
        Run(0.1f);
        PressE();
        Assert.Equal(1, interacts); // cooldown
        // 0.1 s plus 0.5 s after the first interaction passes the 0.5 s cooldown, so the third
        // press counts.
        Run(0.5f);
        PressE();
        Assert.Equal(2, interacts);

        // Stepping back to 3 m leaves the range and coming in to 1 m re-shows the prompt. Across
        // the whole fact that adds up to two shows and a single hide.
        player.transform.position = new Vector3(0f, 0f, 3f);
        Run(0.1f);
        player.transform.position = new Vector3(0f, 0f, 1f);
        Run(0.1f);
        Assert.True(PromptShown(gi));
        Assert.Equal((2, 1), (shown, hidden));
        // The run must log no exceptions.
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Only_the_nearest_eligible_interactable_prompts_and_takes_E()
    {
        var player = Player(Vector3.zero);
        // Both objects are within range of the player at the origin; only the nearer one, 1 m
        // away, shows a prompt.
        var near = Interactable(new Vector3(0f, 0f, 1f));
        var far = Interactable(new Vector3(0f, 0f, 2f), ("showOnlyOnce", true));
        int nearCount = 0, farCount = 0;
        near.onInteract.AddListener(() => nearCount++);
        far.onInteract.AddListener(() => farCount++);
        Run(0.1f);
        Assert.True(PromptShown(near));
        Assert.False(PromptShown(far));
        PressE();
        Assert.Equal((1, 0), (nearCount, farCount));

        player.transform.position = new Vector3(0f, 0f, -3f); // out of both ranges
        Run(0.1f);
        // At 2.2 m the far object is 0.2 m away and the near one 1.2 m, so the far one becomes the
        // nearest.
        player.transform.position = new Vector3(0f, 0f, 2.2f);
        Run(0.3f);
        Assert.True(PromptShown(far));
        Assert.False(PromptShown(near));
        PressE();
        Assert.Equal((1, 1), (nearCount, farCount));

        // The used once-only object is no longer eligible: the farther one takes the prompt back.
        player.transform.position = new Vector3(0f, 0f, 2.8f);
        // At 2.8 m the used far object is only 0.8 m away, but the near one, 1.8 m away, takes the
        // prompt.
        Run(0.3f);
        Assert.False(PromptShown(far));
        Assert.True(PromptShown(near));
    }

    [Fact]
    public void Line_of_sight_blocked_by_solid_colliders_not_triggers()
    {
        Player(Vector3.zero);
        var wall = Obj("Wall", null, new Vector3(0f, 0.5f, 1f));
        // The 3 by 3 by 0.2 slab at z = 1 stands between the player at the origin and the
        // interactable at (0, 1, 2).
        var box = Add<BoxCollider>(wall, ("size", new Vector3(3f, 3f, 0.2f)));
        var gi = Interactable(new Vector3(0f, 1f, 2f), ("requireLineOfSight", true));
        int interacts = 0;
        gi.onInteract.AddListener(() => interacts++);
        Run(0.1f);
        Assert.False(PromptShown(gi));
        PressE();
        Assert.Equal(0, interacts);

        // As a trigger the same wall no longer blocks the sight check.
        box.isTrigger = true;
        Run(0.1f);
        Assert.True(PromptShown(gi));
        PressE();
        Assert.Equal(1, interacts);
    }

    [Fact]
    public void The_tagged_player_under_a_container_is_measured_and_its_own_collider_never_blocks_the_sight()
    {
        var level = Obj("Level", null, new Vector3(20f, 0f, 20f));
        var player = World.Player(Vector3.zero); // with its CharacterController
        // worldPositionStays is true, so the player stays at the world origin under a container
        // placed at (20, 0, 20).
        player.transform.SetParent(level.transform, true);
        var gi = Interactable(new Vector3(0f, 1f, 2f), ("requireLineOfSight", true));
        int interacts = 0;
        gi.onInteract.AddListener(() => interacts++);
        Run(0.1f);
        Assert.True(PromptShown(gi));
        PressE();
        Assert.Equal(1, interacts);
    }

    [Fact]
    public void Legacy_trigger_mode_and_interact_on_enter()
    {
        var player = Player(new Vector3(0f, 0f, 8f));
        Add<CharacterController>(player, ("center", new Vector3(0f, 1f, 0f)));
        var gi = Interactable(Vector3.zero, ("useDistanceInteraction", false), ("interactOnEnterRange", true));
        // A size of 8 puts the trigger's faces 4 m from its centre along x and z. The player at
        // 3.5 m is therefore inside the trigger while outside the 2.5 m radius.
        Add<BoxCollider>(gi.gameObject, ("isTrigger", true), ("size", new Vector3(8f, 2f, 8f)));
        int interacts = 0, exits = 0;
        gi.onInteract.AddListener(() => interacts++);
        gi.onExitRange.AddListener(() => exits++);
        Run(0.1f);
        Assert.Equal(0, interacts);

        player.transform.position = new Vector3(0f, 0f, 3.5f); // inside the trigger, beyond the 2.5 m radius
        Run(0.3f);
        Assert.Equal(1, interacts); // once on entering, no key
        Assert.False(PromptShown(gi)); // suppressed after the interaction
        player.transform.position = new Vector3(0f, 0f, 6f);
        Run(0.1f);
        // At 6 m the player has left the trigger, firing onExitRange once; coming back to 3 m
        // interacts again without a key.
        Assert.Equal(1, exits);
        player.transform.position = new Vector3(0f, 0f, 3f);
        Run(0.3f);
        Assert.Equal(2, interacts);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Once_only_disable_after_and_reset_rearm()
    {
        var player = Player(Vector3.zero);
        var once = Interactable(new Vector3(0f, 0f, 1f), ("showOnlyOnce", true), ("interactionCooldown", 0f));
        int interacts = 0, first = 0;
        once.onInteract.AddListener(() => interacts++);
        once.onFirstInteract.AddListener(() => first++);
        Run(0.1f);
        // Cooldown is 0, so the second press is refused only by the once-only rule, and
        // onFirstInteract fires once.
        PressE();
        Run(0.1f);
        PressE();
        Assert.Equal((1, 1), (interacts, first));
        Assert.False(PromptShown(once));

        // The reset alone does not bring the prompt back: the player leaves to 5 m and returns
        // before it shows.
        once.ResetInteractionState();
        player.transform.position = new Vector3(0f, 0f, 5f);
        Run(0.1f);
        player.transform.position = Vector3.zero;
        Run(0.1f);
        Assert.True(PromptShown(once));
        PressE();
        Assert.Equal((2, 2), (interacts, first)); // re-armed: a first interaction again

        // At 0.5 m behind the player this object is nearer than the used one 1 m ahead, so it
        // takes the next E.
        var gone = Interactable(new Vector3(0f, 0f, -0.5f), ("disableAfterInteraction", true));
        int exits = 0;
        gone.onExitRange.AddListener(() => exits++);
        Run(0.1f);
        PressE();
        // disableAfterInteraction turns the component off and fires onExitRange once on the way
        // out.
        Assert.False(gone.enabled);
        Assert.Equal(1, exits);
        Assert.False(PromptShown(gone));
    }

    [Fact]
    public void Look_at_focus_turns_the_camera_and_locks_the_player_until_the_hold_ends()
    {
        var player = Player(Vector3.zero);
        var controller = Add<ThirdPersonController>(player);
        var cam = Obj("Main Camera");
        cam.tag = "MainCamera";
        Add<Camera>(cam);
        var target = Obj("Target", null, new Vector3(5f, 1.5f, 0f));
        Interactable(new Vector3(0f, 0f, 1f), ("focusMode", GenericInteractionFocusMode.LookAtOnly), ("focusTarget", target.transform),
            ("focusDuration", 0.2f), ("focusHoldDuration", 0.3f), ("lockPlayerDuringFocus", true));
        Run(0.1f);
        PressE();
        // The controller is disabled as soon as the interaction starts.
        Assert.False(controller.enabled);
        // After 0.3 s the 0.2 s turn is done but the 0.3 s hold is still running, so the
        // controller stays locked. By 0.6 s the hold has ended and the controller is enabled
        // again.
        Run(0.3f);
        Vector3 forward = cam.transform.rotation * Vector3.forward;
        Assert.True(Vector3.Angle(forward, new Vector3(5f, 2f, 0f)) < 0.5f);
        Assert.False(controller.enabled);
        Run(0.3f);
        Assert.True(controller.enabled);
    }

    // ---- Dream food ----

    static TraumaManager Trauma(float current, bool withGauge = true)
    {
        TraumaManager tm = null;
        Host.Build(() =>
        {
            var go = Obj("TraumaManager");
            // The passive rate of 0.1 per second is what the gauge facts measure rises against.
            // The TraumaGaugeController is added only when withGauge is true.
            tm = Add<TraumaManager>(go, ("currentTrauma", current), ("passiveTraumaRate", 0.1f),
                ("traumaSlider", Add<Slider>(Obj("TraumaSlider"))));
            if (withGauge) Add<TraumaGaugeController>(go);
        });
        return tm;
    }

    static DreamFood Food(DreamFoodType type, params (string, object)[] definitionFields)
    {
        var def = ScriptableObject.CreateInstance<DreamFoodDefinition>();
        Host.Set(def, "dreamType", type);
        foreach (var (f, v) in definitionFields) Host.Set(def, f, v);
        DreamFood food = null;
        Host.Build(() =>
        {
            // Placed 1 m ahead of a player at the origin, inside interaction range.
            var go = Obj("DreamFood", null, new Vector3(0f, 0.5f, 1f));
            Add<MeshRenderer>(go);
            var gi = Add<GenericInteractable>(go);
            // A 2 s respawn delay and a 0.4 s pop-in set the timings the eating fact waits on. The
            // listener wired below makes an E press on the interactable eat the food.
            food = Add<DreamFood>(go, ("definition", def), ("respawnDelay", 2f), ("respawnPopInDuration", 0.4f));
            gi.onInteract.AddListener(food.EatVoid);
        });
        return food;
    }

    [Fact]
    public void Eating_a_dream_food_with_E_lowers_the_fear_hides_the_food_and_respawns_it()
    {
        Player(Vector3.zero);
        var tm = Trauma(0.5f);
        var food = Food(DreamFoodType.ReduceFear);
        var gi = food.GetComponent<GenericInteractable>();
        var renderer = food.GetComponent<MeshRenderer>();
        int respawned = 0;
        ((UnityEngine.Events.UnityEvent)Host.Get(food, "onRespawned")).AddListener(() => respawned++);
        Run(0.1f);
        Assert.True(PromptShown(gi));
        float before = tm.currentTrauma;
        PressE();
        // A ReduceFear food with its default definition lowers the value by 0.2.
        Near(before - 0.2f, tm.currentTrauma);
        Assert.False(renderer.enabled);
        Assert.False(gi.enabled);
        Assert.False(PromptShown(gi));

        // 2.1 s passes the 2 s delay, so the food is back but still scaling up. 0.4 s more
        // completes the pop-in to full size and fires onRespawned.
        Run(2.1f);
        Assert.True(renderer.enabled);
        Assert.True(gi.enabled);
        Assert.True(food.transform.localScale.x < 1f); // popping in
        Run(0.4f);
        Assert.Equal(Vector3.one, food.transform.localScale);
        Assert.Equal(1, respawned);
        Assert.True(PromptShown(gi)); // re-armed
        PressE();
        Assert.False(renderer.enabled);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Each_dream_type_acts_on_the_gauge()
    {
        var tm = Trauma(0.8f);
        var slider = tm.traumaSlider;

        // With its default definition the percentage type takes 0.8 down to 0.4.
        Assert.True(Food(DreamFoodType.ReduceFearPercentage).Eat());
        Assert.Equal(0.4f, tm.currentTrauma, 3);

        // The slider's maxValue follows the raised maximum of 1.25.
        Assert.True(Food(DreamFoodType.IncreaseMaxGauge).Eat());
        Assert.Equal(1.25f, tm.maxTrauma, 3);
        Assert.Equal(1.25f, slider.maxValue, 3);

        Assert.True(Food(DreamFoodType.FreezeGauge, ("freezeDuration", 1f)).Eat());
        float frozen = tm.currentTrauma;
        // After 0.9 s of a 1 s freeze the value has not moved beyond 0.003. At 1.5 s, with at
        // least 0.5 s of rising at 0.1 per second, it is more than 0.04 higher.
        Run(0.9f);
        Near(frozen, tm.currentTrauma, 0.003f);
        Run(0.6f);
        Assert.True(tm.currentTrauma > frozen + 0.04f); // rising at 0.1/s again

        Assert.True(Food(DreamFoodType.SlowGaugeIncrease, ("increaseSpeedMultiplier", 0.5f), ("speedModifierDuration", 1f)).Eat());
        float slowStart = tm.currentTrauma;
        // With a 0.5 multiplier, 0.8 s rises by 0.04 (0.05 per second). After 1.2 s in total the 1
        // s modifier has ended, so 0.5 s at the normal rate adds 0.05.
        Run(0.8f);
        Near(slowStart + 0.04f, tm.currentTrauma);
        Run(0.4f);
        float normalStart = tm.currentTrauma;
        Run(0.5f);
        Near(normalStart + 0.05f, tm.currentTrauma);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Dream_food_is_kept_without_a_gauge_or_with_a_bad_definition_and_the_gauge_is_added_on_demand()
    {
        var lonely = Food(DreamFoodType.ReduceFear);
        Assert.False(lonely.Eat()); // no TraumaManager: nothing happens
        Assert.True(lonely.GetComponent<MeshRenderer>().enabled);

        var tm = Trauma(0.5f, withGauge: false);
        // A reduction amount of 0 makes Eat return false and leaves 0.5 untouched.
        Assert.False(Food(DreamFoodType.ReduceFear, ("fearReductionAmount", 0f)).Eat());
        Assert.Equal(0.5f, tm.currentTrauma, 3);

        // The first food now finds the TraumaManager, adds the missing gauge controller and lowers
        // 0.5 to 0.3.
        Assert.True(lonely.Eat());
        Assert.NotNull(tm.GetComponent<TraumaGaugeController>());
        Assert.Equal(0.3f, tm.currentTrauma, 3);
        Assert.False(lonely.GetComponent<MeshRenderer>().enabled);

        // Without respawn, a consume-on-use food is destroyed.
        var eaten = Food(DreamFoodType.ReduceFear);
        Host.Set(eaten, "enableRespawn", false);
        Assert.True(eaten.Eat());
        Host.Step(Frame);
        // Unity's overloaded == reports the destroyed component as null after the frame. The value
        // drops from 0.3 to 0.1.
        Assert.True(eaten == null);
        Near(0.1f, tm.currentTrauma);
    }
}
