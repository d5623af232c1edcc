// Plain stand-in for Unity's Animator (not the real Unity engine): the parameters sent to it are stored; no animation is played,
// but each frame before LateUpdate the rig's bones are put back to the local pose it found, as an animated pose would be.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Animator : Behaviour
    {
        // Runtime parameter values, as in Unity not carried over by Instantiate. A trigger is a bool that stays set until consumed.
        [NonSerialized] Dictionary<string, bool> _bools;

        public void SetBool(string name, bool value) => (_bools ??= new Dictionary<string, bool>())[name] = value;
        public bool GetBool(string name) => _bools != null && _bools.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name) => SetBool(name, true);

        // The rig is the bones of the skinned bodies under the Animator, read on its first pose.
        [NonSerialized] List<(Transform bone, Vector3 position, Quaternion rotation, Vector3 scale)> _pose;
        internal void ApplyPose()
        {
            if (_pose == null)
            {
                _pose = new List<(Transform, Vector3, Quaternion, Vector3)>();
                foreach (var body in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    foreach (var b in body.bones) if (b != null) _pose.Add((b, b.localPosition, b.localRotation, b.localScale));
            }
            foreach (var (bone, position, rotation, scale) in _pose)
                if (bone != null) { bone.localPosition = position; bone.localRotation = rotation; bone.localScale = scale; }
        }
    }
}
