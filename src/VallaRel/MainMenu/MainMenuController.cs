using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace VallaRel.MainMenu
{
    /// <summary>
    /// Menu principal modulaire : logo + « press to start » + bouton paramètres.
    /// Réutilisable pour n'importe quel jeu Unity : il suffit d'assigner cet
    /// objet et le panneau paramètres dans l'Inspector, puis de s'abonner à
    /// l'événement <see cref="OnStartRequested"/> (ou à <see cref="StartRequested"/>)
    /// pour charger la scène du jeu.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        [Header("Panneaux")]
        [Tooltip("Panneau principal (titre + press to start + bouton paramètres).")]
        [SerializeField] private GameObject mainPanel;
        [Tooltip("Menu des paramètres (peut être nul si non utilisé).")]
        [SerializeField] private SettingsMenu settingsMenu;

        [Header("Press to Start")]
        [Tooltip("Si vrai, n'importe quelle touche / clic / bouton manette déclenche le lancement.")]
        [SerializeField] private bool listenForAnyKey = true;
        [Tooltip("Ignore le « press to start » tant que le panneau paramètres est ouvert.")]
        [SerializeField] private bool blockStartWhenSettingsOpen = true;

        [Header("Point d'entrée modulaire")]
        [Tooltip("Appelé quand le joueur lance le jeu. À brancher sur votre chargeur de scène.")]
        public UnityEvent OnStartRequested;

        /// <summary>Version C# de l'événement, triggeré en même temps que OnStartRequested.</summary>
        public event Action StartRequested;

        public bool HasStarted { get; private set; }

        private void Update()
        {
            // Once started, input is ignored until ResetStartState clears HasStarted.
            if (!listenForAnyKey || HasStarted) return;
            // With no settings menu assigned, the block is skipped and start input is always
            // accepted.
            if (blockStartWhenSettingsOpen && settingsMenu != null && settingsMenu.IsOpen) return;
            // Une transition de scène en cours refuserait le chargement : l'entrée attend sa fin.
            var transition = SceneTransition.SceneTransitionManager.Instance;
            if (transition != null && transition.IsTransitioning) return;

            if (AnyStartInput())
            {
                RequestStart();
            }
        }

        /// <summary>Permet d'activer/désactiver le press-to-start depuis un autre composant.</summary>
        public void SetListeningStartKey(bool value)
        {
            listenForAnyKey = value;
        }

        /// <summary>Déclenche manuellement le lancement du jeu (ex. bouton « Jouer »).</summary>
        public void RequestStart()
        {
            // Guards against double start: both events fire at most once per ResetStartState.
            if (HasStarted) return;
            HasStarted = true;
            Debug.Log("[MainMenuController] Lancement du jeu demandé.");
            // The UnityEvent is invoked before the C# event, so Inspector listeners run first.
            OnStartRequested?.Invoke();
            StartRequested?.Invoke();
        }

        /// <summary>Permet de revenir au menu principal après un lancement (ex. quitter une partie).</summary>
        public void ResetStartState()
        {
            // Does not touch panels or settings; callers restore the menu UI themselves.
            HasStarted = false;
        }

        public void OpenSettings()
        {
            if (settingsMenu != null) settingsMenu.Open();
        }

        public void CloseSettings()
        {
            if (settingsMenu != null) settingsMenu.Close();
        }

        /// <summary>
        /// Each device is checked only if connected, so a missing keyboard, gamepad, mouse or
        /// touchscreen just falls through.
        /// </summary>
        private static bool AnyStartInput()
        {
            // Nouveau Input System
            var kb = Keyboard.current;
            if (kb != null && kb.anyKey.wasPressedThisFrame) return true;

            var gp = Gamepad.current;
            if (gp != null && (gp.buttonSouth.wasPressedThisFrame || gp.startButton.wasPressedThisFrame))
                return true;

            var mouse = Mouse.current;
            // Clicks over UI are excluded so pressing the settings button does not also start the
            // game.
            if (mouse != null && !IsPointerOverUI() &&
                (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame))
                return true;

            var touch = Touchscreen.current;
            if (touch != null && touch.primaryTouch.press.wasPressedThisFrame && !IsPointerOverUI())
                return true;

            return false;
        }

        private static bool IsPointerOverUI()
        {
            // Without an EventSystem in the scene, no pointer counts as over UI.
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }
    }
}
