/*
 * Each frame Update decides whether the player is in range, by squared distance from an origin in
 * distance mode or by a trigger-overlap counter in trigger mode, and SetInRange records each
 * change in a static list shared by all instances. Among listed instances that pass line of sight
 * and CanInteract, ResolveOwner picks the nearest, and only that one shows the prompt and reads
 * the interact key. Interact applies a cooldown, hides the prompt until the player leaves, fires
 * events, may start a camera look-at coroutine that can disable the player's controller, and shows
 * a message through a UI manager or an overlay fallback. Once-only and disable-after modes drop
 * the instance from the shared list so another can take over; ResetInteractionState puts it back.
 */
using System.Collections;
using System.Collections.Generic;
using Progression;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;

namespace Interaction
{
    /// <summary>
    /// Generic interaction object.
    ///
    /// HOW IT WORKS (distance mode - the default):
    ///   - Every frame it measures the distance from an origin transform to the
    ///     player. Within Interaction Distance it is "in range".
    ///   - While in range and the player has a clear line of sight (when required), a
    ///     screen-space prompt "Appuyer sur E" appears and pressing the interact key
    ///     triggers the configured events, an optional interaction message and an
    ///     optional focus.
    ///   - Outside the range the prompt disappears.
    ///
    /// Measuring the distance in Update does not depend on trigger colliders. The
    /// legacy trigger mode is still available (uncheck "Use Distance Interaction").
    ///
    /// Input is read through the new Input System only.
    /// </summary>
    [DisallowMultipleComponent]
    public class GenericInteractable : MonoBehaviour
    {
        /// <summary>
        /// Read through InteractionOrigin, so a null value falls back to this transform for the
        /// range and line-of-sight tests.
        /// </summary>
        [Header("Detection")]
        [Tooltip("Point the distance is measured from. Defaults to this object's transform when empty.")]
        public Transform interactionOrigin;

        /// <summary>
        /// Checked each frame in Update and in both trigger callbacks; while true the trigger
        /// callbacks return early, so the overlap count is not tracked.
        /// </summary>
        [Tooltip("Recommended. Detect the player by distance (no trigger collider needed). Turn off to use the legacy trigger-collider mode instead.")]
        public bool useDistanceInteraction = true;

        /// <summary>
        /// Compared squared: 2.5 gives a limit of 6.25, so a player offset by (1.5, 0, 2) has a
        /// squared distance of 2.25 + 4 = 6.25 and counts as in range, since the test is inclusive.
        /// </summary>
        [Tooltip("Interaction radius in metres (distance mode).")]
        [Min(0f)]
        public float interactionDistance = 2.5f;

        /// <summary>
        /// When set, ResolvePlayer returns it before the cached or tag-found player; trigger mode
        /// does not read it.
        /// </summary>
        [Tooltip("Optional explicit player transform. When empty, the player is found once by tag.")]
        public Transform playerOverride;

        /// <summary>
        /// An empty tag makes both the lookup and IsPlayer fail; an undefined tag throws
        /// UnityException, which is caught and treated as no match.
        /// </summary>
        [Tooltip("Tag used to find the player when no override is set.")]
        public string playerTag = "Player";

        /// <summary>
        /// Tested only after the range check, so the automatic interaction that SetInRange runs on
        /// entering range happens before this test.
        /// </summary>
        [Tooltip("Require an unobstructed line between the origin and the player before prompting/interacting.")]
        public bool requireLineOfSight;

        /// <summary>
        /// ~0 sets every bit, so every layer can block.
        /// </summary>
        [Tooltip("Layers that can block line of sight. Triggers are ignored.")]
        public LayerMask lineOfSightMask = ~0;

        [Header("Prompt")]
        [Tooltip("Show the screen-space 'press E' prompt while the player is in range.")]
        public bool showPrompt = true;

        /// <summary>
        /// Empty or whitespace text makes ShowPrompt do nothing, and onPromptShown never fires.
        /// </summary>
        public string promptText = "Appuyer sur E";

        /// <summary>
        /// Copied onto the prompt UI every time the prompt is shown; FormerlySerializedAs keeps
        /// values saved under the older field name.
        /// </summary>
        [Tooltip("Optional style used by the interaction prompt created by this interactable.")]
        [FormerlySerializedAs("promptProfile")]
        public InteractionUIStyleProfile promptStyle;

        [Header("Interaction")]
        [Tooltip("Require the interact key press. If off, the object interacts on its own when entered.")]
        public bool requireInput = true;

        /// <summary>
        /// Key.None never registers as a press, which leaves only the entry or external Interact
        /// calls.
        /// </summary>
        [Tooltip("Interact key (new Input System).")]
        public Key interactKey = Key.E;

        /// <summary>
        /// Runs Interact on each transition into range, still subject to CanInteract and the
        /// cooldown.
        /// </summary>
        [Tooltip("Interact automatically the moment the player enters range (no key needed).")]
        [FormerlySerializedAs("interactOnTriggerEnter")]
        public bool interactOnEnterRange;

        /// <summary>
        /// Measured with unscaled time, so timeScale has no effect: after an interaction at 10.0 s,
        /// a call at 10.15 s is dropped because 0.15 &lt; 0.2. Zero turns the check off.
        /// </summary>
        [Tooltip("Minimum seconds between two interactions (anti double-trigger).")]
        [Min(0f)]
        public float interactionCooldown = 0.2f;

        /// <summary>
        /// After the first interaction CanInteract returns false until ResetInteractionState clears
        /// the flag.
        /// </summary>
        [Tooltip("Only ever show the prompt / interact once.")]
        public bool showOnlyOnce;

        /// <summary>
        /// Setting enabled to false runs OnDisable, which fires onExitRange if in range and stops
        /// any focus just started.
        /// </summary>
        [Tooltip("Disable this component after the first interaction.")]
        public bool disableAfterInteraction;

        [Header("Message")]
        [TextArea(2, 4)]
        public string interactionMessage;

        /// <summary>
        /// When null and no InteractionUIManager exists, the message falls back to the overlay with
        /// a resolved font, 3.5 s and offset 200.
        /// </summary>
        public InteractionUIStyleProfile messageProfile;

        /// <summary>
        /// Zero counts as an override because the test is &gt;= 0, so 0 is passed through rather
        /// than the profile value.
        /// </summary>
        [Tooltip("Override the message on-screen duration. Negative = use the profile value.")]
        public float messageDurationOverride = -1f;

        [Tooltip("Override the message vertical screen offset. Negative = use the profile value.")]
        public float messageYOffsetOverride = -1f;

        [Header("Events")]
        public UnityEvent onEnterRange;

        /// <summary>
        /// Fired by SetInRange on leaving range, and by LeaveRange when the player is lost or the
        /// component is disabled while in range.
        /// </summary>
        public UnityEvent onExitRange;

        public UnityEvent onInteract;

        /// <summary>
        /// Fires before onInteract on the first accepted interaction, and again after
        /// ResetInteractionState.
        /// </summary>
        public UnityEvent onFirstInteract;

        /// <summary>
        /// Fires only when the prompt changes from hidden to shown, not on every frame the prompt
        /// is refreshed.
        /// </summary>
        public UnityEvent onPromptShown;

        public UnityEvent onPromptHidden;

        [Header("Focus (optional, default None)")]
        [Tooltip("None = camera untouched (recommended). LookAtOnly = brief camera aim, no move, no freeze. SoftCameraFocus is disabled for stability and only logs a warning.")]
        public GenericInteractionFocusMode focusMode = GenericInteractionFocusMode.None;

        /// <summary>
        /// Null aims at this transform; focusHeightOffset is added in either case.
        /// </summary>
        public Transform focusTarget;

        /// <summary>
        /// Unscaled seconds for the rotation; zero or less skips the loop and snaps to the target
        /// rotation.
        /// </summary>
        public float focusDuration = 0.35f;

        public float focusDistance = 2f;

        public float focusHeightOffset = 0.5f;

        /// <summary>
        /// Extra unscaled seconds the aim is held before the player lock is released.
        /// </summary>
        public float focusHoldDuration;

        /// <summary>
        /// Used only by the LookAtOnly routine; other focus modes never lock.
        /// </summary>
        public bool lockPlayerDuringFocus;

        [Header("References")]
        public InteractionPromptUI promptUI;

        // Shared registry + resolved-owner logic: the prompt and the interact key are shared,
        // and in distance mode two objects' ranges can overlap. The closest in-range
        // interactable that is eligible to interact owns the prompt and the interact key;
        // everything else stays hidden and inert.
        private static readonly List<GenericInteractable> InRange = new List<GenericInteractable>();

        /// <summary>
        /// A failed lookup at 4.0 s blocks the next attempt until 5.5 s.
        /// </summary>
        private const float PlayerSearchInterval = 1.5f;

        /// <summary>
        /// Cached on the first message so the manager search runs once per instance while found.
        /// </summary>
        private InteractionUIManager _uiManager;
        private Transform _player;
        /// <summary>
        /// Holds only behaviours this instance disabled, so release re-enables exactly those and
        /// nothing that was already off.
        /// </summary>
        private readonly List<Behaviour> _lockedBehaviours = new List<Behaviour>();
        /// <summary>
        /// Non-null while a LookAtOnly routine runs; cleared when the routine ends or is stopped.
        /// </summary>
        private Coroutine _focusRoutine;
        private float _nextPlayerSearchTime;
        private bool _warnedNoPlayer;
        private bool _warnedSoftCameraFocus;
        /// <summary>
        /// Enters minus exits of player-tagged colliders, floored at zero, so a player with several
        /// colliders stays in range until the last one leaves.
        /// </summary>
        private int _triggerOverlapCount;
        /// <summary>
        /// Can stay true while this instance is absent from the shared list, after a once-only or
        /// disable-after interaction removed it.
        /// </summary>
        private bool _inRange;
        /// <summary>
        /// Read by ResolveOwner for every listed instance, so instances not yet updated this frame
        /// are compared using their previous frame's values.
        /// </summary>
        private bool _inputEligible;
        private bool _promptShowing;
        /// <summary>
        /// Keeps the prompt hidden after an interaction; cleared on leaving range or by
        /// ResetInteractionState.
        /// </summary>
        private bool _promptSuppressedUntilExit;
        private bool _hasInteracted;
        /// <summary>
        /// float.MaxValue when no player is known, so such an instance never wins ownership by
        /// distance.
        /// </summary>
        private float _sqrDistToPlayer = float.MaxValue;
        /// <summary>
        /// Negative infinity makes the first cooldown check see an infinite gap and pass.
        /// </summary>
        private float _lastInteractTime = float.NegativeInfinity;

        private void Awake()
        {
            // The prompt UI must exist first so the hide reaches an auto-created prompt; no hidden
            // event is fired during setup.
            EnsurePromptUI();
            HidePromptImmediate();
        }

        private void OnDisable()
        {
            // Fires onExitRange only if the player was in range; either way the shared list loses
            // this instance.
            LeaveRange();
            // Stopping the coroutine skips its own lock release, so the lock is released right
            // after.
            StopFocus();
            ReleasePlayerLock();
            // Re-enabling starts out of range until a new trigger enter arrives.
            _triggerOverlapCount = 0;
        }

        private void OnDestroy()
        {
            // The static list outlives instances, so the destroyed instance is removed here;
            // ResolveOwner also prunes entries that compare equal to null.
            InRange.Remove(this);
            ReleasePlayerLock();
        }

        private void Update()
        {
            // Order: find the player, decide range, update list and events, then check line of
            // sight and eligibility, then ownership, then the prompt and key.
            Transform origin = InteractionOrigin;
            Transform player = ResolvePlayer();
            bool playerInRange;

            if (useDistanceInteraction)
            {
                if (player == null)
                {
                    // With no player, LeaveRange runs each frame; when already out of range it
                    // only hides and removes again.
                    LeaveRange();
                    return;
                }

                // A negative distance is clamped, so only a player exactly at the origin counts.
                float radius = Mathf.Max(0f, interactionDistance);
                _sqrDistToPlayer = (player.position - origin.position).sqrMagnitude;
                playerInRange = _sqrDistToPlayer <= radius * radius;
            }
            else
            {
                // Legacy trigger mode: range is maintained by OnTriggerEnter/Exit.
                player = _player;
                // In range needs both an open overlap and a player remembered by OnTriggerEnter.
                playerInRange = _triggerOverlapCount > 0 && player != null;
                _sqrDistToPlayer = player != null ? (player.position - origin.position).sqrMagnitude : float.MaxValue;
            }

            // Runs before eligibility, so enter events and automatic interaction happen even when
            // sight is blocked or another instance owns the prompt.
            SetInRange(playerInRange, player);

            if (!playerInRange)
            {
                return;
            }

            // The test runs between the origin and player transform positions, not any collider
            // surface.
            bool losClear = !requireLineOfSight || HasLineOfSight(origin.position, player.position);
            // Stored so other instances' ResolveOwner calls can see whether this one may take the
            // prompt.
            _inputEligible = losClear && CanInteract();
            if (!_inputEligible)
            {
                HidePrompt();
                return;
            }

            // Yield the shared prompt + interact key to whichever interactable is closest.
            if (ResolveOwner() != this)
            {
                // Instances that lose ownership hide their prompt, so at most the owner's prompt
                // shows.
                HidePrompt();
                return;
            }

            // Prompt needs showPrompt, key mode and no post-interaction suppression; otherwise it
            // is hidden.
            if (showPrompt && requireInput && !_promptSuppressedUntilExit)
            {
                ShowPrompt();
            }
            else
            {
                HidePrompt();
            }

            // Only the owner reaches here, so one key press interacts with one object.
            if (requireInput && WasPressed(interactKey))
            {
                Interact();
            }
        }

        /// <summary>Registers / unregisters this object from the shared in-range list and
        /// fires the enter/exit events once per transition.</summary>
        private void SetInRange(bool value, Transform player)
        {
            // Transitions only; repeated calls with the same value do nothing.
            if (value == _inRange)
            {
                return;
            }

            _inRange = value;
            if (value)
            {
                if (player != null)
                {
                    _player = player;
                }

                // ResetInteractionState can also add this instance, so the check prevents
                // duplicate entries.
                if (!InRange.Contains(this))
                {
                    InRange.Add(this);
                }

                onEnterRange?.Invoke();
                // Entering with either auto-interact option runs Interact at once, ignoring line
                // of sight and ownership.
                if (interactOnEnterRange || !requireInput)
                {
                    Interact();
                }
            }
            else
            {
                // Leaving clears eligibility and suppression so the next entry starts fresh.
                InRange.Remove(this);
                _inputEligible = false;
                _promptSuppressedUntilExit = false;
                HidePrompt();
                onExitRange?.Invoke();
            }
        }

        /// <summary>Eligible (closest first) interactable that owns the shared prompt and
        /// interact key this frame. Self-heals destroyed/stale entries. O(n) over the few
        /// in-radius objects - no allocation.</summary>
        private static GenericInteractable ResolveOwner()
        {
            GenericInteractable owner = null;
            float bestDist = float.MaxValue;
            // Iterating backwards lets RemoveAt drop stale entries without skipping the next one.
            for (int i = InRange.Count - 1; i >= 0; i--)
            {
                GenericInteractable candidate = InRange[i];
                // Unity's overloaded equality treats destroyed components as null.
                if (candidate == null)
                {
                    InRange.RemoveAt(i);
                    continue;
                }

                // Instances whose player left or that failed sight or CanInteract in their last
                // update cannot own.
                if (!candidate._inRange || !candidate._inputEligible)
                {
                    continue;
                }

                // Strict comparison: with squared distances 4.0 and 1.0 the second wins; on a tie
                // the entry met first, the one nearer the end of the list, keeps ownership.
                if (candidate._sqrDistToPlayer < bestDist)
                {
                    bestDist = candidate._sqrDistToPlayer;
                    owner = candidate;
                }
            }

            return owner;
        }

        /// <summary>Forces the player out of range so the prompt hides (used when this object
        /// is disabled or no player is found).</summary>
        private void LeaveRange()
        {
            _inputEligible = false;
            _promptSuppressedUntilExit = false;
            // Even when already out of range the prompt is hidden and the entry removed, with no
            // exit event.
            if (!_inRange)
            {
                HidePrompt();
                InRange.Remove(this);
                return;
            }

            _inRange = false;
            InRange.Remove(this);
            HidePrompt();
            onExitRange?.Invoke();
        }

        /// <summary>
        /// Public, so UnityEvents or other scripts can trigger it directly; the same gates apply as
        /// for the key.
        /// </summary>
        public void Interact()
        {
            if (!CanInteract())
            {
                return;
            }

            if (interactionCooldown > 0f && Time.unscaledTime - _lastInteractTime < interactionCooldown)
            {
                return;
            }

            _lastInteractTime = Time.unscaledTime;

            // The prompt stays hidden until the player leaves range, even though Update keeps
            // running.
            _promptSuppressedUntilExit = true;
            HidePrompt();

            bool first = !_hasInteracted;
            _hasInteracted = true;

            if (first)
            {
                onFirstInteract?.Invoke();
            }

            onInteract?.Invoke();
            // Focus starts after the events, so listeners run before any camera aim begins.
            StartFocus();

            if (!string.IsNullOrWhiteSpace(interactionMessage))
            {
                ShowInteractionMessage();
            }

            // _inRange stays true, so no exit event fires here and ResetInteractionState can
            // re-add the instance.
            if (showOnlyOnce || disableAfterInteraction)
            {
                // No longer available: free the shared prompt/input for other objects.
                InRange.Remove(this);
                _inputEligible = false;
                if (disableAfterInteraction)
                {
                    enabled = false;
                }
            }
        }

        private bool CanInteract()
        {
            // Returns false on a disabled component or inactive object, so external Interact calls
            // do nothing then.
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy)
            {
                return false;
            }

            if (showOnlyOnce && _hasInteracted)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Public; re-enables once-only interaction but does not turn the component back on.
        /// </summary>
        public void ResetInteractionState()
        {
            // Clearing this makes the next accepted interaction fire onFirstInteract again.
            _hasInteracted = false;
            _promptSuppressedUntilExit = false;
            // A once-only interaction left the shared list while the player stayed in range.
            if (_inRange && !InRange.Contains(this))
            {
                InRange.Add(this);
            }
        }

        private Transform InteractionOrigin => interactionOrigin != null ? interactionOrigin : transform;

        /// <summary>
        /// Order: override, cached player, then a throttled tag search; a destroyed cached player
        /// compares as null and triggers a new search.
        /// </summary>
        private Transform ResolvePlayer()
        {
            if (playerOverride != null)
            {
                return playerOverride;
            }

            if (_player != null)
            {
                return _player;
            }

            // Search throttled: only retry every PlayerSearchInterval seconds so an
            // object with no player in the scene does not call FindGameObjectWithTag
            // every frame.
            if (Time.unscaledTime < _nextPlayerSearchTime)
            {
                return null;
            }

            _nextPlayerSearchTime = Time.unscaledTime + PlayerSearchInterval;

            GameObject playerObject = FindPlayerByTag();
            if (playerObject != null)
            {
                // The tagged object itself is stored, not its root, which may be a scene container
                // holding the player: the distance, line of sight and player lock are all measured
                // against the player.
                _player = playerObject.transform;
                return _player;
            }

            // The warning is shown once per instance, not once per scene.
            if (!_warnedNoPlayer)
            {
                _warnedNoPlayer = true;
                Debug.LogWarning($"[GenericInteractable] No object tagged '{playerTag}' found. Assign Player Override or tag the player. This warning is shown once.", this);
            }

            return null;
        }

        private GameObject FindPlayerByTag()
        {
            if (string.IsNullOrEmpty(playerTag))
            {
                return null;
            }

            try
            {
                // An undefined tag makes this throw UnityException, which is caught and treated as
                // no player.
                return GameObject.FindGameObjectWithTag(playerTag);
            }
            catch (UnityException)
            {
                return null;
            }
        }

        /// <summary>True when nothing on the physics layers blocks the segment between
        /// the two points. Triggers are ignored.</summary>
        private bool HasLineOfSight(Vector3 originPos, Vector3 playerPos)
        {
            // Dividing by the measured distance gives the unit direction without a second
            // magnitude call; at distance 3 the ray is cast 2.9 long.
            Vector3 direction = playerPos - originPos;
            float distance = direction.magnitude;
            if (distance < 0.05f)
            {
                return true;
            }

            // The ray stops 0.1 short of the player's position, and a first hit on the player's own
            // collider means the ray reached the player, so that collider never counts as a
            // blocker. Below 0.05 apart the two points are treated as touching and the check
            // passes without a ray.
            return !Physics.Raycast(originPos, direction / distance, out RaycastHit hit, distance - 0.1f, lineOfSightMask, QueryTriggerInteraction.Ignore)
                || (_player != null && hit.transform.IsChildOf(_player));
        }

        private void ShowInteractionMessage()
        {
            // Null passes through to the manager or overlay, letting the profile value decide.
            float? duration = messageDurationOverride >= 0f ? messageDurationOverride : null;
            float? offset = messageYOffsetOverride >= 0f ? messageYOffsetOverride : null;

            if (_uiManager == null)
            {
                // Resolved once and cached; the singleton is tried before a scene search.
                _uiManager = InteractionUIManager.Instance ?? Object.FindAnyObjectByType<InteractionUIManager>();
            }

            // The manager path returns early, so the overlay paths run only without a manager.
            if (_uiManager != null)
            {
                _uiManager.ShowMessage(interactionMessage, messageProfile, duration, offset);
                return;
            }

            if (messageProfile != null)
            {
                FragmentMessageOverlay.Show(interactionMessage, messageProfile, null, duration, offset);
            }
            else
            {
                // Fallback when nothing is configured.
                FragmentMessageOverlay.Show(interactionMessage, InteractionUIManager.ResolveDehutiAltBookFont(), duration ?? 3.5f, offset ?? 200f);
            }
        }

        private void EnsurePromptUI()
        {
            if (promptUI != null)
            {
                return;
            }

            // Hidden from the hierarchy so the auto-created object does not clutter the scene
            // view.
            GameObject promptObject = new GameObject("GenericInteractionPromptUI (auto)")
            {
                hideFlags = HideFlags.HideInHierarchy
            };
            // Parented without keeping world position, so it follows this object and is destroyed
            // with it.
            promptObject.transform.SetParent(transform, false);
            promptUI = promptObject.AddComponent<InteractionPromptUI>();
        }

        private void ConfigurePromptUI()
        {
            if (promptUI == null)
            {
                return;
            }

            // Reapplied on each show, so style changes made at runtime take effect on the next
            // frame.
            promptUI.styleProfile = promptStyle;
            // The resolved font is only assigned when none is set, leaving an inspector choice
            // intact.
            if (promptUI.defaultFont == null)
            {
                promptUI.defaultFont = InteractionUIManager.ResolveDehutiAltBookFont();
            }

            promptUI.ApplyStyle();
        }

        private void ShowPrompt()
        {
            if (promptUI == null || string.IsNullOrWhiteSpace(promptText))
            {
                return;
            }

            ConfigurePromptUI();
            // Called every frame while this instance owns the prompt; only the first call after
            // hiding fires onPromptShown.
            promptUI.Show(promptText);
            if (!_promptShowing)
            {
                _promptShowing = true;
                onPromptShown?.Invoke();
            }
        }

        private void HidePrompt()
        {
            if (promptUI != null)
            {
                // Hide runs on every call, but the hidden event fires only if the prompt was
                // marked showing.
                promptUI.Hide();
            }

            if (_promptShowing)
            {
                _promptShowing = false;
                onPromptHidden?.Invoke();
            }
        }

        /// <summary>Hides the prompt without firing the hidden event (used for setup).</summary>
        private void HidePromptImmediate()
        {
            if (promptUI != null)
            {
                promptUI.Hide();
            }

            _promptShowing = false;
        }

        private void StartFocus()
        {
            // Only one focus routine runs at a time; a stopped routine's lock is released by the
            // next LockPlayerForFocus, OnDisable or OnDestroy.
            StopFocus();

            switch (focusMode)
            {
                case GenericInteractionFocusMode.None:
                default:
                    break;
                case GenericInteractionFocusMode.LookAtOnly:
                    // Without a tagged main camera no routine starts and no lock is taken.
                    Camera mainCamera = Camera.main;
                    if (mainCamera != null)
                    {
                        _focusRoutine = StartCoroutine(LookAtOnlyRoutine(mainCamera));
                    }
                    break;
                case GenericInteractionFocusMode.SoftCameraFocus:
                    // Intentionally inactive: only a one-time warning is logged.
                    if (!_warnedSoftCameraFocus)
                    {
                        _warnedSoftCameraFocus = true;
                        Debug.LogWarning("[GenericInteractable] SoftCameraFocus is intentionally left inactive so the shared player camera flow stays stable. Use None or LookAtOnly.", this);
                    }
                    break;
            }
        }

        private void StopFocus()
        {
            if (_focusRoutine != null)
            {
                StopCoroutine(_focusRoutine);
                _focusRoutine = null;
            }
        }

        /// <summary>Brief camera aim. No position movement, no time scale change. The
        /// player lock (if any) is released when the hold ends.</summary>
        private IEnumerator LookAtOnlyRoutine(Camera targetCamera)
        {
            if (targetCamera == null)
            {
                yield break;
            }

            if (lockPlayerDuringFocus)
            {
                LockPlayerForFocus();
            }

            // The start rotation is captured once; the camera is not rotated back when the routine
            // ends.
            Quaternion startRotation = targetCamera.transform.rotation;
            Quaternion targetRotation = startRotation;

            Vector3 toTarget = GetFocusPoint() - targetCamera.transform.position;
            // Skips LookRotation for a near-zero vector, leaving the rotation unchanged when the
            // camera sits at the focus point.
            if (toTarget.sqrMagnitude > 0.0001f)
            {
                targetRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            }

            // A zero duration skips the loop and goes straight to the final snap.
            float duration = Mathf.Max(0f, focusDuration);
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                // With duration 0.35 and 0.175 s elapsed, the ratio 0.5 gives a SmoothStep of 0.5,
                // halfway between start and target.
                float t = duration <= 0.0001f ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
                targetCamera.transform.rotation = Quaternion.Slerp(startRotation, targetRotation, t);
                yield return null;
            }

            // Sets the exact target, since the last loop step may stop short of t = 1.
            targetCamera.transform.rotation = targetRotation;

            float hold = Mathf.Max(0f, focusHoldDuration);
            while (hold > 0f)
            {
                hold -= Time.unscaledDeltaTime;
                yield return null;
            }

            // The lock is released only after the hold, so the player stays frozen for duration
            // plus hold.
            ReleasePlayerLock();
            _focusRoutine = null;
        }

        private Vector3 GetFocusPoint()
        {
            Vector3 basePoint = focusTarget != null ? focusTarget.position : transform.position;
            // A target at height 1 with the default offset 0.5 is aimed at height 1.5.
            return basePoint + Vector3.up * focusHeightOffset;
        }

        private void LockPlayerForFocus()
        {
            // Releasing first prevents an earlier lock from being lost when the list is refilled.
            ReleasePlayerLock();

            // Prefers the cached player, then the override, then an unthrottled tag search.
            Transform playerTransform = _player != null ? _player : playerOverride;
            if (playerTransform == null)
            {
                GameObject playerObject = FindPlayerByTag();
                if (playerObject != null)
                {
                    playerTransform = playerObject.transform;
                }
            }

            if (playerTransform == null)
            {
                return;
            }

            // Includes inactive children so controllers on inactive objects are found too.
            MonoBehaviour[] behaviours = playerTransform.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                // Already-disabled behaviours are skipped so the release does not turn them on.
                if (behaviour == null || !behaviour.enabled)
                {
                    continue;
                }

                // Only the controller movement is locked.
                if (behaviour.GetType().Name != "ThirdPersonController")
                {
                    continue;
                }

                // Recorded after disabling so ReleasePlayerLock re-enables it.
                behaviour.enabled = false;
                _lockedBehaviours.Add(behaviour);
            }
        }

        private void ReleasePlayerLock()
        {
            for (int i = 0; i < _lockedBehaviours.Count; i++)
            {
                Behaviour behaviour = _lockedBehaviours[i];
                // Entries can be destroyed while locked, so they are skipped rather than touched.
                if (behaviour != null)
                {
                    behaviour.enabled = true;
                }
            }

            _lockedBehaviours.Clear();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (useDistanceInteraction || !IsPlayer(other))
            {
                return;
            }

            // Each player collider entering adds one; the collider's own transform becomes the
            // player used for distance and sight.
            _triggerOverlapCount++;
            _player = other.transform;
        }

        private void OnTriggerExit(Collider other)
        {
            if (useDistanceInteraction || !IsPlayer(other))
            {
                return;
            }

            // Floored at zero so an exit without a matching enter cannot push the count negative.
            _triggerOverlapCount = Mathf.Max(0, _triggerOverlapCount - 1);
            if (_triggerOverlapCount == 0)
            {
                // Clearing the player makes trigger-mode Update report out of range next frame.
                _player = null;
            }
        }

        private bool IsPlayer(Collider other)
        {
            if (other == null || string.IsNullOrEmpty(playerTag))
            {
                return false;
            }

            try
            {
                // CompareTag throws for an undefined tag, which is caught and treated as not the
                // player.
                return other.CompareTag(playerTag);
            }
            catch (UnityException)
            {
                return false;
            }
        }

        /// <summary>
        /// New Input System only: registers a press only when a Keyboard device is present
        /// and the key was pressed this frame. There is no Input.GetKeyDown fallback.
        /// </summary>
        private static bool WasPressed(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            // Without a keyboard device, or with Key.None, no press is registered.
            return keyboard != null && key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        private void OnDrawGizmosSelected()
        {
            // Draws the radius in the editor whenever the object is selected, even outside play
            // mode.
            Transform origin = interactionOrigin != null ? interactionOrigin : transform;
            if (origin == null)
            {
                return;
            }

            Vector3 originPos = origin.position;
            float radius = Mathf.Max(0f, interactionDistance);
            Gizmos.color = new Color(0.2f, 1f, 0.85f, 0.9f);
            Gizmos.DrawWireSphere(originPos, radius);

            Transform player = _player != null ? _player : playerOverride;
            // The player line needs play mode and a known player, since the player is found at
            // runtime.
            if (!Application.isPlaying || player == null)
            {
                return;
            }

            Vector3 playerPos = player.position;
            bool inRange = (playerPos - originPos).sqrMagnitude <= radius * radius;
            Gizmos.color = inRange ? new Color(0.3f, 1f, 0.3f, 0.9f) : new Color(1f, 0.55f, 0.2f, 0.85f);
            Gizmos.DrawLine(originPos, playerPos);

            if (requireLineOfSight)
            {
                bool losClear = HasLineOfSight(originPos, playerPos);
                Gizmos.color = losClear ? new Color(0.3f, 1f, 0.3f, 0.5f) : new Color(1f, 0.2f, 0.2f, 0.7f);
                // Raised slightly so the sight line stays visible over the range line drawn
                // between the same points.
                Gizmos.DrawLine(originPos + Vector3.up * 0.02f, playerPos + Vector3.up * 0.02f);
            }
        }
    }
}
