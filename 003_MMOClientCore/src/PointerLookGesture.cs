/*
 * Turns per-frame left and right button states and the pointer position into several outputs: look
 * start and end edges, a steady look flag, the point the look started from, and plain left clicks.
 * Update must be called once per frame, because edges are found by comparing against the previous
 * call's left state and the stored look flag. A left press becomes a drag once the pointer moves
 * the threshold distance from the press point; until then, its release counts as a click.
 */
using System;

namespace MMO.ClientCore;

/// <summary>
/// One consistent camera-gesture observation. Edge flags are present only on
/// the update in which the corresponding transition occurred.
/// </summary>
public readonly struct PointerLookGestureFrame
{
    public PointerLookGestureFrame(
        bool began,
        bool ended,
        bool isLooking,
        bool leftClickReleased,
        float lookOriginX,
        float lookOriginY)
    {
        Began = began;
        Ended = ended;
        IsLooking = isLooking;
        LeftClickReleased = leftClickReleased;
        LookOriginX = lookOriginX;
        LookOriginY = lookOriginY;
    }

    public bool Began { get; }
    public bool Ended { get; }
    public bool IsLooking { get; }
    public bool LeftClickReleased { get; }
    public float LookOriginX { get; }
    public float LookOriginY { get; }
}

/// <summary>
/// Converts two independent mouse-button states into one pointer-look gesture.
/// Right mouse looks immediately. Left mouse looks only after the pointer has
/// moved beyond the configured threshold; unmoved releases remain clicks.
/// </summary>
public sealed class PointerLookGesture
{
    private readonly float _leftDragThresholdSquared;
    private bool _previousLeftHeld;
    private bool _leftClickCandidate;
    private bool _leftDragActive;
    private bool _leftParticipatedInLook;
    private bool _isLooking;
    private float _leftPressX;
    private float _leftPressY;
    private float _lookOriginX;
    private float _lookOriginY;

    public PointerLookGesture(float leftDragThresholdPixels)
    {
        if (leftDragThresholdPixels < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(leftDragThresholdPixels));
        }
        // Stored squared so Update can compare squared distances. A threshold of 0 turns every
        // left press into a drag on its first frame; 4 pixels gives 16, so a move of (3, 3), which
        // squares to 18, qualifies.
        _leftDragThresholdSquared = leftDragThresholdPixels * leftDragThresholdPixels;
    }

    public PointerLookGestureFrame Update(
        bool leftHeld,
        bool rightHeld,
        bool interactionBlocked,
        float pointerX,
        float pointerY)
    {
        if (interactionBlocked)
        {
            // Blocking is treated as releasing both buttons, so an active look ends and a left
            // release during a block never counts as a click.
            leftHeld = false;
            rightHeld = false;
        }

        var leftBegan = leftHeld && !_previousLeftHeld;
        var leftEnded = !leftHeld && _previousLeftHeld;
        if (leftBegan)
        {
            _leftClickCandidate = true;
            _leftDragActive = false;
            _leftParticipatedInLook = false;
            _leftPressX = pointerX;
            _leftPressY = pointerY;
        }

        if (_leftClickCandidate && leftHeld)
        {
            var deltaX = pointerX - _leftPressX;
            var deltaY = pointerY - _leftPressY;
            if (deltaX * deltaX + deltaY * deltaY >= _leftDragThresholdSquared)
            {
                _leftClickCandidate = false;
                _leftDragActive = true;
            }
        }

        var shouldLook = rightHeld || (leftHeld && _leftDragActive);
        var began = shouldLook && !_isLooking;
        var ended = !shouldLook && _isLooking;
        if (began)
        {
            _isLooking = true;
            if (rightHeld)
            {
                _lookOriginX = pointerX;
                _lookOriginY = pointerY;
            }
            else
            {
                _lookOriginX = _leftPressX;
                _lookOriginY = _leftPressY;
            }
        }

        // Holding left at any time during a look, including a right-button look, stops its later
        // release from counting as a click.
        if (_isLooking && leftHeld)
        {
            _leftParticipatedInLook = true;
        }

        if (ended)
        {
            _isLooking = false;
        }

        var leftClickReleased = leftEnded && !_leftDragActive && !_leftParticipatedInLook && !interactionBlocked;
        if (leftEnded)
        {
            _leftClickCandidate = false;
            _leftDragActive = false;
            _leftParticipatedInLook = false;
        }

        _previousLeftHeld = leftHeld;
        return new PointerLookGestureFrame(
            began,
            ended,
            _isLooking,
            leftClickReleased,
            _lookOriginX,
            _lookOriginY);
    }

    /// <summary>
    /// Clears state without producing an Ended edge, so a caller in the middle of a look sees no
    /// end event for it.
    /// </summary>
    public void Reset()
    {
        _previousLeftHeld = false;
        _leftClickCandidate = false;
        _leftDragActive = false;
        _leftParticipatedInLook = false;
        _isLooking = false;
        _leftPressX = 0;
        _leftPressY = 0;
        _lookOriginX = 0;
        _lookOriginY = 0;
    }
}
