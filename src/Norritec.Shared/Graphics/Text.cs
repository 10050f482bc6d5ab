/*
 * Draws a single line of text at (X,Y) and keeps its right and bottom bounds in step with the
 * measured text. A resize through EditMove turns the new box into a requested font size. The next
 * Draw applies that size once and labels the text with it.
 */
using System;
using Android.Graphics;
using Norritec.Shared.Graphics.Tools;

namespace Norritec.Shared.Graphics
{
    class Text : BaseGraphics
    {
        private const int MinFontSize = 10;
        /// <summary>
        /// Font size chosen by the last resize; zero means no change is pending.
        /// </summary>
        int requestedFontSize;
        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)context;
            Android.Graphics.Rect r = new Android.Graphics.Rect();
            Paint p = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(p, this);
            if (requestedFontSize > 0)
                FontSize = requestedFontSize;
            p.TextSize = FontSize * mbGraphics.DisplayScaleFactor;
            String s = PropGetAsString(PropS_Value);
            p.GetTextBounds(s, 0, s.Length, r);
            // The baseline is placed one text height below Y, so the top of the text sits near Y.
            canvas.DrawText(s, mbGraphics.ToCanvasX(X), mbGraphics.ToCanvasY(Y) + r.Height(), p);
            // The bounds are measured in canvas pixels and converted back to page units, so X2 and
            // Y2 track the text after each draw.
            X2 = mbGraphics.ToPageX(mbGraphics.ToCanvasX(X) + r.Width());
            Y2 = mbGraphics.ToPageY(mbGraphics.ToCanvasY(Y) + r.Height());
            if (requestedFontSize > 0)
            {
                p.Color = Color.Black;
                p.TextSize = 14 * mbGraphics.DisplayScaleFactor;
                // Shows the new size just left of the text, and only on the draw that applies it.
                canvas.DrawText(FontSize.ToString(), mbGraphics.ToCanvasX(X) - 30, mbGraphics.ToCanvasY(Y), p);
                requestedFontSize = 0;
            }
        }

        public override string ObjType
        {
            get { return "Text"; }
        }

        public override Capability Capabilities
        {
            get { return (Capability.CanEdit | Capability.EditHandlesActive | Capability.CornerHandlesActive); }
        }

        public Text()
        {
            DrawMode = DrawModes.FillAndStroke;
        }
        public Text(String text, float x, float y)
        {
            DrawMode = DrawModes.FillAndStroke;
            FontSize = 28;
            PropAdd(Prop_X1, x, Prop_Y1, y); //Bounds are input as X,Y
            PropAdd(PropS_Value, text);
        }
        public Text(params object[] properties) : base(properties)
        {
            DrawMode = DrawModes.FillAndStroke;
            // FillAndStroke paints text with the fill colour, so the fill takes the stroke colour
            // the graphic was given.
            FillColor = StrokeColor;
        }
        public Text(String text, float x, float y, int fontSize) : this(text, x, y)
        {
            FontSize = fontSize;
            requestedFontSize = 0;
        }
        public Text(String text, float x, float y, int fontSize, UInt32 strokeColor) : this(text, x, y, fontSize)
        {
            FillColor = strokeColor;
            StrokeColor = strokeColor;
        }

        public override void EditMove(float x1, float y1, float x2, float y2, bool inMove = false, MBGraphics mbGraphics = null)
        {
            float height = 0, width = 0;
            if (mbGraphics != null)
            {
                // The size is read from the coordinates passed in, before the base call replaces
                // the bounds.
                height = mbGraphics.ToCanvasHeight(y1,y2);
                width = mbGraphics.ToCanvasWidth(x1, x2);
            }
            base.EditMove(x1, y1, x2, y2);
            if (!inMove && mbGraphics != null)
            {
                // Converts canvas pixels to points at 72/96: a box 120 by 64 gives 64 * 72 / 96 =
                // 48.
                int candidateFontSize = (int) (Math.Min(height, width)*72f/96f);
                if (candidateFontSize > MinFontSize)
                    this.requestedFontSize = candidateFontSize;
            }
        }

        public override BaseTool GetTool()
        {
            return new TextTool();
        }
    }
}
