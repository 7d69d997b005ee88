namespace PrivaTia.Core.Geometry
{
    public static class RectMath
    {
        /// <summary>
        /// True when the overlap has positive area; rectangles that only touch along an edge do
        /// not intersect.
        /// </summary>
        public static bool Intersects(Rect a, Rect b)
            => a.X < b.Right - 1e-6 && b.X < a.Right - 1e-6
            && a.Y < b.Bottom - 1e-6 && b.Y < a.Bottom - 1e-6;
    }
}
