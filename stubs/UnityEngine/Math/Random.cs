// Stand-in for the engine: Random, written from the game's calls. A seeded System.Random, so runs repeat.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        /// <summary>
        /// Seeded with 0 at load and by ResetState, so every run draws the same sequence, whereas
        /// Unity seeds differently each run. The numbers for a given seed also differ from Unity's,
        /// because this wraps System.Random.
        /// </summary>
        static System.Random generator = new System.Random(0);

        internal static void ResetState() => InitState(0);

        public static void InitState(int newSeed)
        {
            generator = new System.Random(newSeed);
        }

        // 0 to 1, both ends included.
        public static float value => (float)(generator.Next(0, 0x1000001) / (double)0x1000000);

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = generator.NextDouble() * 2.0 * Math.PI, radius = Math.Sqrt(generator.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
        static Vector3 onUnitSphere
        {
            get
            {
                double z = generator.NextDouble() * 2.0 - 1.0, angle = generator.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(1.0 - z * z);
                return new Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(generator.NextDouble(), 1.0 / 3.0);
    }
}
