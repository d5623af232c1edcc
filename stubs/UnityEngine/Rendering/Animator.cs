// Plain stand-in for Unity's Animator (not the real Unity engine): the parameters sent to it are stored; no animation is played.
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
    }
}
