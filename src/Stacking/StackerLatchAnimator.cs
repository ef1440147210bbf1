/*
 * Swings a latch lever towards a locked or released angle and shows the engaged or stowed
 * connector parts to match. Bind must run first: it sets the starting angle without animating, and
 * until then Update does nothing. SetLocked switches the connector parts at once, while Update
 * eases the lever over the following frames.
 */
using UnityEngine;

namespace UniversalCartHitch.Stacking;

    // THE LATCH LEVER
    // ---------------
    // Swings the lever between its locked and released angles and shows the
    // engaged or stowed connector parts to match the latch state.
public sealed class StackerLatchAnimator : MonoBehaviour
{
    private const float LockedAngle = 0f;
    private const float ReleasedAngle = 62f;
    /// <summary>
    /// Degrees per second, so a full swing between 0 and 62 degrees takes about a quarter of a
    /// second.
    /// </summary>
    private const float LeverSpeed = 248f;

    private Transform? _lever;
    private GameObject? _engaged;
    private GameObject? _stowed;
    private float _angle;
    private bool _locked;
    private bool _initialised;

    internal void Bind(Transform lever, GameObject engaged, GameObject stowed, bool locked)
    {
        _lever = lever;
        _engaged = engaged;
        _stowed = stowed;

        // The lever starts on the side that matches the given state.
        _locked = locked;
        _angle = locked ? LockedAngle : ReleasedAngle;
        _initialised = true;
        Apply();
    }

    internal void SetLocked(bool locked)
    {
        // Asking for the current state again changes nothing.
        if (_locked == locked)
        {
            return;
        }

        _locked = locked;
        if (_engaged != null)
        {
            _engaged.SetActive(locked);
        }

        if (_stowed != null)
        {
            _stowed.SetActive(!locked);
        }
    }

    private void Update()
    {
        if (!_initialised || _lever == null)
        {
            return;
        }

        var target = _locked ? LockedAngle : ReleasedAngle;
        if (Mathf.Approximately(_angle, target))
        {
            return;
        }

        // MoveTowards never overshoots, so the angle lands exactly on the target and the check
        // above then stops further rotation writes.
        _angle = Mathf.MoveTowards(_angle, target, LeverSpeed * Time.deltaTime);
        _lever.localRotation = Quaternion.Euler(0f, 0f, _angle);
    }

    private void Apply()
    {
        if (_lever != null)
        {
            _lever.localRotation = Quaternion.Euler(0f, 0f, _angle);
        }

        if (_engaged != null)
        {
            _engaged.SetActive(_locked);
        }

        if (_stowed != null)
        {
            _stowed.SetActive(!_locked);
        }
    }
}
