/*
 * Immutable rectangle value defined by origin and size, with derived edges, area, an emptiness
 * test and helpers that swap width and height.
 */
namespace PrivaTia.Core.Geometry
{
    public readonly record struct Rect(double X, double Y, double W, double H)
    {
        public static Rect Empty => new(0, 0, 0, 0);

        public double Right => X + W;
        public double Bottom => Y + H;
        public double Area => W * H;

        public bool IsEmpty => W <= 0 || H <= 0;

        public Rect Rotate90() => new(X, Y, H, W);

        /// <summary>
        /// A 2x5 rectangle becomes 5x2 with the same origin, while squares are returned unchanged.
        /// </summary>
        public Rect Normalized()
            => W >= H ? this : new(X, Y, H, W); // 항상 가로가 긴 형태로
    }
}
