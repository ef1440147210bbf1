// Stand-in for UnityEngine.Random (a seeded System.Random, so runs are repeatable).
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random _rng = new System.Random(12345);

        public static void InitState(int seed) => _rng = new System.Random(seed);

        // 0..1 inclusive.
        public static float value => (float)(_rng.Next() / (double)(int.MaxValue - 1));

        // min..max inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // min..max-1; min when the range is empty.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? _rng.Next(minInclusive, maxExclusive) : minInclusive;
    }
}
