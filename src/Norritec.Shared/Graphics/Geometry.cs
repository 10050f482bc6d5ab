using System;
using System.Numerics;

namespace Norritec.Shared.Graphics
{
    public static class Geometry
    {
        /// <summary>
        /// Position of the point (x, y) after a rotation by angle degrees about (cx, cy).
        /// </summary>
        public static Vector2 GetPointAfterRotation(float x, float y, float angle, float cx, float cy)
        {
            double radians = angle * Math.PI / 180.0;
            float dx = x - cx;
            float dy = y - cy;
            return new Vector2((float)(cx + dx * Math.Cos(radians) - dy * Math.Sin(radians)), (float)(cy + dx * Math.Sin(radians) + dy * Math.Cos(radians)));
        }

        /// <summary>
        /// Position of the point (x, y) after a rotation by angle degrees about the centre of the rectangle.
        /// </summary>
        public static Vector2 GetPointAfterRotation(float x, float y, float angle, float left, float top, float right, float bottom)
        {
            return GetPointAfterRotation(x, y, angle, (left + right) / 2, (top + bottom) / 2);
        }
    }
}
