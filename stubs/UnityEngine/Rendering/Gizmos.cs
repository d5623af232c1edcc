// Plain stand-in for Unity's Gizmos (not the real Unity engine): nothing is drawn; colour and matrix are stored.
namespace UnityEngine
{
    public static class Gizmos
    {
        static Gizmos() { Host.Resetting += () => { color = Color.white; matrix = Matrix4x4.identity; }; }

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
    }
}
