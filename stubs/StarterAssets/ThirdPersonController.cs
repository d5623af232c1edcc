// Plain stand-in for the StarterAssets ThirdPersonController (outside code this game modified, not the real one), written from this game's callers.
// It builds into the scripts' assembly, as in Unity, so that it reads TraumaManager's speed multiplier.
using UnityEngine;
using UnityEngine.InputSystem;

namespace StarterAssets
{
    public class ThirdPersonController : MonoBehaviour
    {
        public float MoveSpeed = 2.0f;
        public float SprintSpeed = 5.335f;
        public GameObject CinemachineCameraTarget;

        private float _yaw, _pitch;
        private Vector2 _offset;
        private bool _anglesSet, _movementLocked, _lookLocked, _sprintLocked;

        public Transform CameraTargetTransform => CinemachineCameraTarget != null ? CinemachineCameraTarget.transform : null;

        public Vector2 GetCameraYawPitch(bool includeOffset)
        {
            Vector2 angles = new Vector2(_yaw, _pitch);
            return includeOffset ? angles + _offset : angles;
        }

        public void SetCameraYawPitch(float yaw, float pitch)
        {
            _yaw = yaw;
            _pitch = pitch;
            _anglesSet = true;
        }

        public void SetCameraRotationOffset(Vector2 offset) => _offset = offset;
        public void ClearCameraRotationOffset() => _offset = Vector2.zero;
        public void SetMovementInputLocked(bool locked) => _movementLocked = locked;
        public void SetCameraLookLocked(bool locked) => _lookLocked = locked;
        public void SetSprintLocked(bool locked) => _sprintLocked = locked;

        private void Start()
        {
            // As the stock asset does, the starting yaw is the camera target's.
            if (!_anglesSet && CameraTargetTransform != null) _yaw = CameraTargetTransform.eulerAngles.y;
        }

        private void Update()
        {
            if (_movementLocked) return;
            // As in the stock asset, input reaches the controller through PlayerInput: none while it is disabled.
            PlayerInput playerInput = GetComponent<PlayerInput>();
            if (playerInput != null && !playerInput.enabled) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;

            Vector2 input = Vector2.zero;
            if (keyboard.wKey.isPressed) input.y += 1f;
            if (keyboard.sKey.isPressed) input.y -= 1f;
            if (keyboard.dKey.isPressed) input.x += 1f;
            if (keyboard.aKey.isPressed) input.x -= 1f;
            if (input == Vector2.zero) return;
            input = input.normalized;

            float speed = keyboard.leftShiftKey.isPressed && !_sprintLocked ? SprintSpeed : MoveSpeed;
            if (TraumaManager.Instance != null) speed *= TraumaManager.Instance.GetCurrentPlayerSpeedMultiplier();
            Vector3 direction = Quaternion.Euler(0f, _yaw + _offset.x, 0f) * new Vector3(input.x, 0f, input.y);
            Vector3 motion = direction * (speed * Time.deltaTime);

            CharacterController controller = GetComponent<CharacterController>();
            if (controller == null) transform.position += motion;
            else if (controller.enabled) controller.Move(motion);
        }

        private void LateUpdate()
        {
            Transform target = CameraTargetTransform;
            if (target != null) target.rotation = Quaternion.Euler(_pitch + _offset.y, _yaw + _offset.x, 0f);
        }
    }
}
