// Stand-in for UnityEngine (Unity engine core): Random, seedable and repeatable, over .NET's own generator.
namespace UnityEngine
{
    public static class Random
    {
        // The generator in use: InitState starts a new one, so a state taken before goes on where it stopped once set back.
        public struct State
        {
            internal System.Random generator;
        }

        private static System.Random s_Generator = new System.Random();

        public static State state
        {
            get { return new State { generator = s_Generator }; }
            set { s_Generator = value.generator; }
        }

        public static void InitState(int seed)
        {
            s_Generator = new System.Random(seed);
        }

        public static float value
        {
            get { return (float)s_Generator.NextDouble(); }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive >= maxExclusive)
            {
                return minInclusive;
            }
            return s_Generator.Next(minInclusive, maxExclusive);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
    }
}
