using Android.Graphics;

namespace Norritec.Shared.Graphics.Tools
{
    /// <summary>
    /// Draws handles and icons at canvas pixel positions (no page transform).
    /// </summary>
    public static class CanvasDraw
    {
        public enum DashStyle { None, Dash }

        public static void DrawRect(object c, MBGraphics mbGraphics, float l, float t, float r, float b, int strokeWidth, uint strokeColor, uint fillColor, DashStyle dash)
        {
            Canvas canvas = (Canvas)c;
            Paint p = new Paint();
            p.AntiAlias = true;
            if (fillColor != 0)
            {
                p.SetStyle(Paint.Style.Fill);
                p.Color = new Color((int)fillColor);
                canvas.DrawRect(l, t, r, b, p);
            }
            p.SetStyle(Paint.Style.Stroke);
            p.Color = new Color((int)strokeColor);
            p.StrokeWidth = strokeWidth * mbGraphics.DisplayScaleFactor;
            if (dash == DashStyle.Dash)
            {
                p.SetPathEffect(new DashPathEffect(new float[] { 6 * mbGraphics.DisplayScaleFactor, 4 * mbGraphics.DisplayScaleFactor }, 0));
            }
            canvas.DrawRect(l, t, r, b, p);
        }

        public static void DrawLine(object c, MBGraphics mbGraphics, float x1, float y1, float x2, float y2, uint width, uint color)
        {
            Canvas canvas = (Canvas)c;
            Paint p = new Paint();
            p.AntiAlias = true;
            p.SetStyle(Paint.Style.Stroke);
            p.Color = new Color((int)color);
            p.StrokeWidth = width;
            canvas.DrawLine(x1, y1, x2, y2, p);
        }
    }
}
