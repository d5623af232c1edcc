// Plain stand-in for Unity UI's EventSystem (not the real Unity UI package): the current one, and pointer-over-UI as the host sets it.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();
        internal static bool pointerOverGameObject;

        static EventSystem() { Host.Resetting += () => { s_EventSystems.Clear(); pointerOverGameObject = false; }; }

        public static EventSystem current => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;

        public bool IsPointerOverGameObject() => pointerOverGameObject;

        void OnEnable() => s_EventSystems.Add(this);
        void OnDisable() => s_EventSystems.Remove(this);
    }
}
