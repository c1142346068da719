// Stand-in for the Unity engine: only the colour and game clock that the mod uses.
using System.Diagnostics;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // Seconds since the game started.
        public static float time => (float)clock.Elapsed.TotalSeconds;
    }
}
