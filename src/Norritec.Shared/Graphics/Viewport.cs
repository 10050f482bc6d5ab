/*
 * Draws a dashed light-blue outline that marks a viewport region, using its own colour and style
 * instead of the graphic's properties.
 */
using Android.Graphics;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Simple representation of a rectangle for viewport overlap.
    /// </summary>
    public class Viewport : BaseGraphics
    {
        public const string objType = "Viewport";
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Android.Graphics.Canvas canvas = (Android.Graphics.Canvas)context;
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            p.Color = Android.Graphics.Color.LightBlue;
            p.SetStyle(Android.Graphics.Paint.Style.Stroke);
            p.SetPathEffect(new DashPathEffect(new float[] { 5, 5 }, 0));
            p.StrokeWidth = 3 * mbGraphics.DisplayScaleFactor;
            // XWidth and YHeight are passed as the right and bottom edges and are mapped the same
            // way as X and Y.
            canvas.DrawRect(mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y), mbGraphics.ToCanvasX(XWidth), mbGraphics.ToCanvasY(YHeight), p);
            // The dash effect is removed because fgPaint is shared and would otherwise dash the
            // graphics drawn after this one.
            p.SetPathEffect(null);
        }

        public Viewport()
        {
        }
        public Viewport(params object[] properties) : base(properties)
        {
        }

        public override string ObjType
        {
            get { return objType; }
        }
    }
}
