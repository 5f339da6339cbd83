namespace DradeRa.Community
{
    public sealed partial class HavenOccasionsReview
    {
        /// <summary>
        /// Four values read together: a terrain's data, its position, its size and its hole grid.
        /// </summary>
        private sealed class TerrainHoleReading<TData, TPosition, TSize, THoles>
        {
            public TerrainHoleReading(TData data, TPosition position, TSize size, THoles holes)
            {
                Data = data;
                Position = position;
                Size = size;
                Holes = holes;
            }

            public TData Data { get; }
            public TPosition Position { get; }
            public TSize Size { get; }
            public THoles Holes { get; }
        }
    }
}
