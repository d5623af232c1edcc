// Plain stand-in for Unity's Shader (not the real Unity engine): a named list of declared properties, the property-id table and the global values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<int, Vector4> s_globalVectors = new Dictionary<int, Vector4>();

        static Shader() { Host.Resetting += () => s_globalVectors.Clear(); }

        internal readonly HashSet<int> declared = new HashSet<int>();

        internal Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (var p in properties) declared.Add(PropertyToID(p));
        }

        // The host's (or a test's) declaration of what a shader holds, as the project's shader files would.
        internal static Shader Declare(string name, params string[] properties)
        {
            var s = Find(name);
            s.declared.Clear();
            foreach (var p in properties) s.declared.Add(PropertyToID(p));
            return s;
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null)
                s_shaders[name] = s = new Shader(name);
            return s;
        }

        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => s_globalVectors[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static Vector4 GetGlobalVector(int nameID) => s_globalVectors.TryGetValue(nameID, out var v) ? v : Vector4.zero;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    }
}
