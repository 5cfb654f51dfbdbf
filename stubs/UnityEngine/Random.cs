// Stand-in for the Unity engine: Random.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        private static float Next()
        {
            lock (rng) return (float)rng.NextDouble();
        }

        /// <summary>
        /// NextDouble stays below 1, so value and float Range never return their top, unlike
        /// Unity's inclusive ranges.
        /// </summary>
        public static float value => Next();

        // The float form includes max; the int form excludes it.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next();

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (rng) return rng.Next(minInclusive, maxExclusive);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Next() * Mathf.PI * 2f;
                float radius = Mathf.Sqrt(Next());
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
