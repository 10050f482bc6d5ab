using System;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Rectangle in page coordinates, grown point by point.
    /// </summary>
    public class Rect
    {
        public float X1 { get; private set; }
        public float Y1 { get; private set; }
        public float X2 { get; private set; }
        public float Y2 { get; private set; }

        public float Width { get { return X2 - X1; } }
        public float Height { get { return Y2 - Y1; } }

        public Rect()
        {
        }

        public Rect(float x1, float y1, float x2, float y2)
        {
            Set(x1, y1, x2, y2);
        }

        public void Clear()
        {
            Set(0, 0, 0, 0);
        }

        public void Set(float x1, float y1, float x2, float y2)
        {
            X1 = Math.Min(x1, x2);
            Y1 = Math.Min(y1, y2);
            X2 = Math.Max(x1, x2);
            Y2 = Math.Max(y1, y2);
        }

        /// <summary>
        /// Grows the rectangle so that it includes the point.
        /// </summary>
        public void Union(float x, float y)
        {
            Set(Math.Min(X1, x), Math.Min(Y1, y), Math.Max(X2, x), Math.Max(Y2, y));
        }
    }

    public class LineSegment
    {
        public float x1;
        public float y1;
        public float x2;
        public float y2;
        public int stroke;
    }
}
