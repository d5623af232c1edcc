// Plain stand-in for Unity's Resources (not the real Unity engine): the Resources folders hold only what the host provides.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();
        static Resources() { Host.Resetting += () => s_assets.Clear(); }

        // The host's part: an asset placed at this path under a Resources folder.
        internal static void Provide(string path, Object asset) => s_assets[path] = asset;

        public static T Load<T>(string path) where T : Object => s_assets.TryGetValue(path, out var asset) ? asset as T : null;
    }
}
