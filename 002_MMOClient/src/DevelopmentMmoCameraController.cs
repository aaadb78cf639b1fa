/*
 * Runs a third-person orbit camera around a target transform using the Unity Input System. Update
 * runs early, at execution order -200, so the held-button and click-release flags it sets are
 * ready for later scripts. It passes mouse input through a look gesture that locks and hides the
 * cursor while dragging, turns yaw and pitch, and zooms with the scroll wheel. LateUpdate smooths
 * a pivot above the target and places the camera at a distance shortened by sphere casts.
 * Restoring the cursor is split over frames: it is queued when a look ends and carried out in a
 * later Update, once the cursor is unlocked and both buttons are up.
 */
using MMO.ClientCore;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MMO.Client
{
    /// <summary>
    /// Unity Input System rendering host over the shared camera contract.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    [DisallowMultipleComponent]
    public sealed class DevelopmentMmoCameraController : MonoBehaviour
    {
        /// <summary>
        /// Size of the sphere-cast hit buffer. Hits beyond 16 are not reported.
        /// </summary>
        private const int MaximumCameraHits = 16;
        private const float LeftDragThresholdPixels = 5f;

        [SerializeField] private float _mouseSensitivity = 0.12f;
        [SerializeField] private float _minimumPitch = -20f;
        [SerializeField] private float _maximumPitch = 70f;
        [SerializeField] private float _minimumDistance = 2f;
        [SerializeField] private float _maximumDistance = 24f;
        [SerializeField] private float _targetHeight = 1.35f;
        /// <summary>
        /// The minimum keeps SmoothDamp's smooth time above zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _verticalSpringSeconds = 0.14f;
        [SerializeField] private float _collisionRadius = 0.28f;
        /// <summary>
        /// ~0 selects every layer.
        /// </summary>
        [SerializeField] private LayerMask _collisionMask = ~0;

        private readonly RaycastHit[] _cameraHits = new RaycastHit[MaximumCameraHits];
        private readonly PointerLookGesture _pointerLookGesture = new PointerLookGesture(LeftDragThresholdPixels);

        private Transform _target;
        private Vector2 _cursorPositionBeforeLook;
        private Vector2 _pendingCursorRestorePosition;
        private Vector3 _smoothedPivot;
        private float _yaw;
        /// <summary>
        /// Pitch starts at 22 degrees and both distances at 7 m, so the first frame does not pull
        /// the camera in from zero.
        /// </summary>
        private float _pitch = 22f;
        private float _desiredDistance = 7f;
        private float _collisionDistance = 7f;
        private float _verticalPivotVelocity;
        private bool _hasPivot;
        private bool _pointerInteractionBlocked;
        private bool _hasPendingCursorRestore;

        public float YawDegrees => _yaw;
        public float PitchDegrees => _pitch;
        public float DesiredDistance => _desiredDistance;
        public bool IsLeftMouseHeld { get; private set; }
        public bool IsRightMouseHeld { get; private set; }
        public bool IsMouseChordHeld => IsLeftMouseHeld && IsRightMouseHeld;
        public bool LeftClickReleasedThisFrame { get; private set; }

        public void SetTarget(Transform target)
        {
            _target = target;
            // Clearing _hasPivot makes the next LateUpdate snap to the new target instead of
            // gliding there.
            _hasPivot = false;
        }

        public void SetYaw(float yawDegrees) => _yaw = NormalizeDegrees(yawDegrees);

        /// <summary>
        /// Suppresses pointer look while HUD/settings own the cursor. Held-state transitions
        /// are rebuilt by Update, eliminating stale look/chord state after reconnect and reset.
        /// </summary>
        public void SetPointerInteractionBlocked(bool blocked)
        {
            _pointerInteractionBlocked = blocked;
        }

        public void ApplyWorldTransition(Vector3 worldDelta, float yawDeltaDegrees, bool hardTeleport)
        {
            // Shifts the smoothed pivot by the same world delta so the camera keeps its framing.
            // Zeroing the vertical velocity stops the spring carrying motion from before the move.
            _yaw = NormalizeDegrees(_yaw + yawDeltaDegrees);
            if (_hasPivot) _smoothedPivot += worldDelta;
            _verticalPivotVelocity = 0f;

            // Hard teleport must not sweep through the destination collision field.
            if (hardTeleport) _collisionDistance = _desiredDistance;
        }

        private void Update()
        {
            // Without a mouse, every flag is cleared and no gesture update or zoom happens this
            // frame.
            var mouse = Mouse.current;
            if (mouse == null)
            {
                IsLeftMouseHeld = false;
                IsRightMouseHeld = false;
                LeftClickReleasedThisFrame = false;
                return;
            }

            // Runs before the buttons are read, so a warp queued on an earlier frame takes effect
            // as soon as its conditions hold.
            RestoreCursorIfPending(mouse);
            IsLeftMouseHeld = !_pointerInteractionBlocked && mouse.leftButton.isPressed;
            IsRightMouseHeld = !_pointerInteractionBlocked && mouse.rightButton.isPressed;
            Vector2 cursorPosition = mouse.position.ReadValue();
            // A cursor outside the screen clears the flags, resets the gesture and skips zoom. The
            // lock state is left as it is.
            if (!PointerViewportBounds.ContainsFinite(
                cursorPosition.x, cursorPosition.y, Screen.width, Screen.height))
            {
                IsLeftMouseHeld = false;
                IsRightMouseHeld = false;
                LeftClickReleasedThisFrame = false;
                _pointerLookGesture.Reset();
                return;
            }
            // The blocked flag is passed as well as the held flags, which are already forced false
            // while blocked.
            PointerLookGestureFrame gesture = _pointerLookGesture.Update(
                IsLeftMouseHeld,
                IsRightMouseHeld,
                _pointerInteractionBlocked,
                cursorPosition.x,
                cursorPosition.y);
            LeftClickReleasedThisFrame = gesture.LeftClickReleased;

            if (gesture.Began)
            {
                // Records where the drag started so the cursor can be put back there when the look
                // ends.
                _cursorPositionBeforeLook = new Vector2(gesture.LookOriginX, gesture.LookOriginY);
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            if (gesture.IsLooking)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // Yaw wraps through NormalizeDegrees, so 350 + 20 becomes 10. Pitch subtracts the
                // delta: a delta Y of 100 at 0.12 sensitivity takes 22 to 10, so moving the mouse
                // up lowers the pitch, always within the configured range.
                _yaw = NormalizeDegrees(_yaw + delta.x * _mouseSensitivity);
                _pitch = Mathf.Clamp(_pitch - delta.y * _mouseSensitivity, _minimumPitch, _maximumPitch);
            }
            else if (gesture.Ended)
            {
                /*
                 * Release the cursor lock first; the warp back to the look origin is
                 * deferred until the cursor is unlocked.
                 */
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Queued rather than warped now, because the cursor has only just been unlocked.
                QueueSafeCursorRestore(_cursorPositionBeforeLook);
            }

            float scroll = mouse.scroll.ReadValue().y;
            // Scroll below 0.01 in size is ignored. Zoom works whether or not a look is in
            // progress.
            if (Mathf.Abs(scroll) > 0.01f)
            {
                _desiredDistance = CameraZoomDistance.ApplyScroll(
                    _desiredDistance,
                    scroll,
                    _minimumDistance,
                    _maximumDistance);
            }
        }

        private void LateUpdate()
        {
            // With no target the camera keeps its last transform.
            if (_target == null) return;

            Vector3 desiredPivot = _target.position + Vector3.up * _targetHeight;
            // Snaps when there is no pivot yet or the target is more than 12 m away, for example
            // after a teleport. Squared distances avoid a square root.
            if (!_hasPivot || (desiredPivot - _smoothedPivot).sqrMagnitude > 12f * 12f)
            {
                _smoothedPivot = desiredPivot;
                _verticalPivotVelocity = 0f;
                _hasPivot = true;
            }
            else
            {
                // Frame-rate independent smoothing: at 60 fps, 1 - exp(-24/60) is about 0.33, so
                // each frame closes a third of the horizontal gap. Unscaled time keeps the camera
                // moving while the time scale is zero.
                float horizontalLerp = 1f - Mathf.Exp(-24f * Time.unscaledDeltaTime);
                _smoothedPivot.x = Mathf.Lerp(_smoothedPivot.x, desiredPivot.x, horizontalLerp);
                _smoothedPivot.z = Mathf.Lerp(_smoothedPivot.z, desiredPivot.z, horizontalLerp);
                // Height follows a damped spring capped at 30 m/s, so steps and jumps are softened
                // more than horizontal movement.
                _smoothedPivot.y = Mathf.SmoothDamp(
                    _smoothedPivot.y,
                    desiredPivot.y,
                    ref _verticalPivotVelocity,
                    _verticalSpringSeconds,
                    30f,
                    Time.unscaledDeltaTime);
            }

            Quaternion orbit = Quaternion.Euler(_pitch, _yaw, 0f);
            // Points from the pivot back toward the camera. A positive pitch tilts forward
            // downward, so the camera sits above the pivot.
            Vector3 cameraDirection = -(orbit * Vector3.forward);
            float unobstructedDistance = FindUnobstructedDistance(_smoothedPivot, cameraDirection, _desiredDistance);

            // Recover instantly from collisions, but retract gradually as terrain clears.
            if (unobstructedDistance < _collisionDistance)
                _collisionDistance = unobstructedDistance;
            else
                _collisionDistance = Mathf.MoveTowards(_collisionDistance, unobstructedDistance, 8f * Time.unscaledDeltaTime);

            transform.position = _smoothedPivot + cameraDirection * _collisionDistance;
            // Always aimed at the pivot with world up, so the camera has no roll.
            transform.rotation = Quaternion.LookRotation(_smoothedPivot - transform.position, Vector3.up);
        }

        private void OnDisable()
        {
            // Unlocks the cursor and drops any queued warp so a disabled camera leaves no locked
            // or jumping cursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _pointerLookGesture.Reset();
            _hasPendingCursorRestore = false;
            LeftClickReleasedThisFrame = false;
        }

        /// <summary>
        /// Stores a cursor position only after proving it belongs to the current client
        /// rectangle; restoration after lock waits until both buttons are physically up.
        /// </summary>
        private void QueueSafeCursorRestore(Vector2 position)
        {
            // A position the screen check rejects cancels any queued warp instead of storing it.
            if (!PointerViewportBounds.ContainsFinite(
                position.x, position.y, Screen.width, Screen.height))
            {
                _hasPendingCursorRestore = false;
                return;
            }

            _pendingCursorRestorePosition = position;
            _hasPendingCursorRestore = true;
        }

        /// <summary>Warps the cursor back once it is unlocked and both buttons are up.</summary>
        private void RestoreCursorIfPending(Mouse mouse)
        {
            // Waits while the cursor is still locked or either button is pressed, so a warp never
            // happens in the middle of a drag.
            if (!_hasPendingCursorRestore
                || Cursor.lockState != CursorLockMode.None
                || mouse.leftButton.isPressed
                || mouse.rightButton.isPressed)
            {
                return;
            }

            mouse.WarpCursorPosition(_pendingCursorRestorePosition);
            _hasPendingCursorRestore = false;
        }

        /// <summary>
        /// Hits at distance 0, such as a cast that starts inside a collider, are skipped. The
        /// result is the nearest hit less 0.08 m, clamped between 0.35 m and the desired distance.
        /// With nothing hit at 7 m this gives 6.92; a hit at 3 m gives 2.92, and one at 0.2 m gives
        /// 0.35.
        /// </summary>
        private float FindUnobstructedDistance(Vector3 pivot, Vector3 direction, float desiredDistance)
        {
            int count = Physics.SphereCastNonAlloc(
                pivot,
                _collisionRadius,
                direction,
                _cameraHits,
                desiredDistance,
                _collisionMask,
                QueryTriggerInteraction.Ignore);

            float closest = desiredDistance;
            for (int i = 0; i < count; i++)
            {
                float distance = _cameraHits[i].distance;
                if (distance > 0f && distance < closest) closest = distance;
            }

            const float clearance = 0.08f;
            const float minimumPivotLogicalBackoffMetres = 0.35f;
            return Mathf.Clamp(closest - clearance, minimumPivotLogicalBackoffMetres, desiredDistance);
        }

        /// <summary>
        /// Repeat maps any angle into 0 to 360, so -10 becomes 350.
        /// </summary>
        private static float NormalizeDegrees(float degrees) => Mathf.Repeat(degrees, 360f);
    }
}
