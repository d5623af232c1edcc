// Plain stand-in for UnityEngine's Random (not the real Unity engine).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Rng = new System.Random();

        /// <summary>
        /// The seed drives System.Random, so the same seed gives a different sequence here than
        /// Unity's generator does.
        /// </summary>
        public static void InitState(int seed) { s_Rng = new System.Random(seed); }

        // In [0,1], both ends included.
        public static float value => (float)(s_Rng.Next(0, 16777217) / 16777216.0);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive) return s_Rng.Next(minInclusive, maxExclusive);
            if (maxExclusive < minInclusive) return s_Rng.Next(maxExclusive + 1, minInclusive + 1);
            return minInclusive;
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = (float)(s_Rng.NextDouble() * 2.0 - 1.0);
                float t = (float)(s_Rng.NextDouble() * 2.0 * Math.PI);
                float r = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * (float)Math.Cos(t), r * (float)Math.Sin(t), z);
            }
        }
    }
}
