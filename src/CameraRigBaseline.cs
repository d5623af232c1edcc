/*
 * Snapshots the scene's Cinemachine follow offset, lens field of view and dutch, aim pivot local
 * position and third-person controller, then hands those base values to framing effects through
 * the TryGet methods and writes them all back in Restore. Until EnsureCaptured finds a
 * CinemachineFollow, every getter returns false and Restore does nothing. Per-property owner sets
 * let an effect record which properties it drives, so it can ask whether another live owner still
 * needs a property before resetting it.
 */
using Unity.Cinemachine;
using UnityEngine;
using StarterAssets;
using System.Collections.Generic;

// Snapshots the camera rig (base FollowOffset, lens, aim-pivot localPosition,
// controller rotation) so framing effects can work from a fixed base and restore it.
public static class CameraRigBaseline
{
    static bool _captured;
    static CinemachineFollow _follow; static Vector3 _followOffset;
    static CinemachineCamera _cineCam; static bool _hasLens; static float _fov, _dutch;
    static Transform _aim; static Vector3 _aimLocalPos;
    static ThirdPersonController _controller;
    /// <summary>
    /// There is one owner set per framing property, and an owner may sit in several sets at once.
    /// </summary>
    static readonly HashSet<object> FollowOffsetOwners = new HashSet<object>();
    static readonly HashSet<object> FovOwners = new HashSet<object>();
    static readonly HashSet<object> DutchOwners = new HashSet<object>();
    static readonly HashSet<object> AimLocalPositionOwners = new HashSet<object>();

    public static bool HasBaseline => _captured;

    public static void EnsureCaptured()
    {
        // A destroyed follow compares equal to null under Unity's equality, so the snapshot is
        // taken again instead of being reused.
        if (_captured && _follow != null) return;
        _follow = Object.FindAnyObjectByType<CinemachineFollow>();
        if (_follow == null) { _captured = false; return; }
        _followOffset = _follow.FollowOffset;
        _cineCam = _follow.GetComponent<CinemachineCamera>();
        if (_cineCam == null) _cineCam = Object.FindAnyObjectByType<CinemachineCamera>();
        if (_cineCam != null) { _fov = _cineCam.Lens.FieldOfView; _dutch = _cineCam.Lens.Dutch; _hasLens = true; }
        // The aim pivot is looked up by GameObject name first, then falls back to the lens
        // camera's own transform, and stays null if neither exists.
        var aimGo = GameObject.Find("PlayerFollowCamera");
        _aim = aimGo != null ? aimGo.transform : (_cineCam != null ? _cineCam.transform : null);
        if (_aim != null) _aimLocalPos = _aim.localPosition;
        _controller = Object.FindAnyObjectByType<ThirdPersonController>();
        _captured = true;
    }

    public static bool TryGetFollowOffset(out Vector3 followOffset)
    {
        // The out value is written before the check, so on a false return it holds whatever was
        // last captured, or the default zero vector.
        followOffset = _followOffset;
        return _captured && _follow != null;
    }

    public static bool TryGetFov(out float fov)
    {
        fov = _fov;
        return _captured && _hasLens && _cineCam != null;
    }

    public static bool TryGetDutch(out float dutch)
    {
        dutch = _dutch;
        return _captured && _hasLens && _cineCam != null;
    }

    public static bool TryGetAimLocalPosition(out Vector3 aimLocalPosition)
    {
        aimLocalPosition = _aimLocalPos;
        return _captured && _aim != null;
    }

    /// <summary>
    /// A false flag removes the owner from that property, so a later call with different flags
    /// replaces the earlier claim.
    /// </summary>
    public static void MarkFramingActive(object owner, bool followOffset, bool fov, bool dutch, bool aimLocalPosition)
    {
        if (owner == null) return;
        MarkOwner(FollowOffsetOwners, owner, followOffset);
        MarkOwner(FovOwners, owner, fov);
        MarkOwner(DutchOwners, owner, dutch);
        MarkOwner(AimLocalPositionOwners, owner, aimLocalPosition);
    }

    public static void MarkFramingInactive(object owner)
    {
        if (owner == null) return;
        FollowOffsetOwners.Remove(owner);
        FovOwners.Remove(owner);
        DutchOwners.Remove(owner);
        AimLocalPositionOwners.Remove(owner);
    }

    public static bool HasOtherFollowOffsetOwner(object owner)
    {
        return HasOtherOwner(FollowOffsetOwners, owner);
    }

    public static bool HasOtherFovOwner(object owner)
    {
        return HasOtherOwner(FovOwners, owner);
    }

    public static bool HasOtherDutchOwner(object owner)
    {
        return HasOtherOwner(DutchOwners, owner);
    }

    public static bool HasOtherAimLocalPositionOwner(object owner)
    {
        return HasOtherOwner(AimLocalPositionOwners, owner);
    }

    public static void Restore()
    {
        if (!_captured) return;
        if (_follow != null) _follow.FollowOffset = _followOffset;
        // Lens is a struct, so it is copied, edited and assigned back; editing the copy alone
        // would leave the camera unchanged.
        if (_cineCam != null && _hasLens) { var l = _cineCam.Lens; l.FieldOfView = _fov; l.Dutch = _dutch; _cineCam.Lens = l; }
        if (_aim != null) _aim.localPosition = _aimLocalPos;
        // Restore resets every captured property without consulting the registered owners.
        if (_controller != null) _controller.ClearCameraRotationOffset();
    }

    static void MarkOwner(HashSet<object> owners, object owner, bool active)
    {
        CleanupDeadOwners(owners);

        if (active)
        {
            owners.Add(owner);
            return;
        }

        owners.Remove(owner);
    }

    static bool HasOtherOwner(HashSet<object> owners, object owner)
    {
        CleanupDeadOwners(owners);

        foreach (var registeredOwner in owners)
        {
            // Both operands are typed object, so this compares references. For owners {A, B},
            // asking with A returns true; for {A} alone or an empty set it returns false.
            if (registeredOwner != owner)
                return true;
        }

        return false;
    }

    static void CleanupDeadOwners(HashSet<object> owners)
    {
        owners.RemoveWhere(IsDeadOwner);
    }

    static bool IsDeadOwner(object owner)
    {
        // Unity's overloaded equality reports destroyed objects as null, so destroyed components
        // are dropped, while plain C# owners are never removed here.
        return owner is Object unityObject && unityObject == null;
    }
}
