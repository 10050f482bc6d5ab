/*
 * Holds the drawing state that every graphic on a page shares: default stroke and fill colours,
 * stroke width, the display scale factor, an optional page-to-canvas transform and a set of
 * reusable Android paints. Init must run before any Draw, since it creates the PlatfromGraphics
 * paints and sets up the tool and handle paints. Graphics pass their own colours and draw mode
 * through SetPaintAttributes to configure the shared foreground paint. They convert coordinates
 * through the ToCanvas and ToPage methods, each of which returns its input unchanged when no
 * transform has been set.
 */
using System;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// MBGraphics is a container class that holds the current state of graphics
    /// on the current page.  These values must be persisted between page redraws.
    /// </summary>
    public class MBGraphics
    {
        /// <summary>
        /// Colours are packed as 0xAARRGGBB; the default stroke is opaque with all three colour
        /// channels at zero.
        /// </summary>
        private uint strokeColor = 0xFF000000;
        private uint fillColor = 0xFFA0A0A0;
        private PlatfromGraphics _platfromGraphics;
        /// <summary>
        /// The paints are created in InitPlatfrom and are null until Init is called.
        /// </summary>
        public PlatfromGraphics platfromGraphics
        {
            get
            {
                return _platfromGraphics;
            }
            internal set
            {
                _platfromGraphics = value;
            }
        }

        private void InitPlatfrom()
        {
            // The stroke width is set before the paints are created and is not copied into any of
            // them here.
            this.StrokeWidth = 2;
            platfromGraphics = new PlatfromGraphics();
            SetToolPaintAttributes();
            SetHandlePaintAttributes();
            // Antialiasing is set once, and later SetPaintAttributes calls leave it as it is, so
            // every graphic drawn with fgPaint stays smooth.
            this.platfromGraphics.fgPaint.AntiAlias = true;
        }

        public void SetHandlePaintAttributes()
        {
            this.platfromGraphics.handleFillPaint.SetARGB(255, 0xE6, 0, 0);
            this.platfromGraphics.handleFillPaint.SetStyle(Android.Graphics.Paint.Style.Fill);
            this.platfromGraphics.handleStrokePaint.SetARGB(255, 0x82, 0x82, 0x82);
            this.platfromGraphics.handleStrokePaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
            this.platfromGraphics.handleStrokePaint.StrokeWidth = 4;
            this.platfromGraphics.hilightPaint.SetARGB(127, 0xFF, 0xFF, 0);
            this.platfromGraphics.hilightPaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
            this.platfromGraphics.hilightPaint.StrokeWidth = 12;
            this.platfromGraphics.revealPaint.SetARGB(127, 0xE6, 0xC8, 0xC8);
            this.platfromGraphics.revealPaint.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);
            this.platfromGraphics.revealPaint.StrokeWidth = 4;
        }

        public void SetToolPaintAttributes()
        {
            this.platfromGraphics.toolPaint.SetARGB(255, 0xFF, 0xC8, 0xFF);
            this.platfromGraphics.toolPaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
            this.platfromGraphics.toolPaint.StrokeWidth = 4;
        }

        /// <summary>
        /// Uses this object's default colour and width rather than a graphic's own.
        /// </summary>
        public void SetPaintAttributes(Android.Graphics.Paint p)
        {
            p.SetStyle(Android.Graphics.Paint.Style.Stroke);
            // The uint is reinterpreted as a signed int with the same bits, the ARGB form the
            // Android Color constructor takes; an opaque colour such as 0xFF000000 becomes a
            // negative int.
            p.Color = new Android.Graphics.Color((int)StrokeColor);
            p.StrokeWidth = StrokeWidth;
        }
        public void SetPaintAttributes(Android.Graphics.Paint p, uint strokeColor, int strokeWidth)
        {
            p.SetStyle(Android.Graphics.Paint.Style.Stroke);
            p.Color = new Android.Graphics.Color((int)strokeColor);
            p.StrokeWidth = strokeWidth;
        }
        /// <summary>
        /// Picks the paint style from the graphic's draw mode, along with the matching colour: the
        /// fill colour for Fill and FillAndStroke, the stroke colour otherwise. A FillAndStroke
        /// graphic therefore has its interior and its outline both in the fill colour.
        /// </summary>
        public void SetPaintAttributes(Android.Graphics.Paint p, BaseGraphics g)
        {
            if (g.DrawMode == BaseGraphics.DrawModes.FillAndStroke)
            {
                p.SetStyle(Android.Graphics.Paint.Style.FillAndStroke);
                SetFillColor(p, g);
            }
            else if (g.DrawMode == BaseGraphics.DrawModes.Fill)
            {
                p.SetStyle(Android.Graphics.Paint.Style.Fill);
                SetFillColor(p, g);
            }
            else // Stroke, or any other draw mode
            {
                p.SetStyle(Android.Graphics.Paint.Style.Stroke);
                SetStrokeColor(p, g);
            }
            // The width is applied in every mode, so it also sets the outline thickness of a
            // FillAndStroke shape.
            p.StrokeWidth = g.StrokeWidth;
        }


        public void SetFillColor(Android.Graphics.Paint p, BaseGraphics g)
        {
            p.Color = new Android.Graphics.Color((int)g.FillColor);
        }
        public void SetStrokeColor(Android.Graphics.Paint p, BaseGraphics g)
        {
            p.Color = new Android.Graphics.Color((int)g.StrokeColor);
        }

        private Android.Graphics.LinearGradient CreateLinearGradient(float x, float y, float x1, float y1, int color1, int color2)
        {
            return null;
        }

        public void GetTextBounds(Object context, string text, int fontSize, out float width, out float height)
        {
            using (Android.Graphics.Rect r = new Android.Graphics.Rect())
            using (Android.Graphics.Paint p = new Android.Graphics.Paint())
            {
                // The font size is multiplied by the display scale so the measured bounds match
                // text drawn with the same scaling, as Text.Draw does.
                p.TextSize = fontSize * DisplayScaleFactor;
                p.GetTextBounds(text, 0, text.Length, r);
                // The results are the pixel size of the glyphs' tight bounds, not page units.
                width = r.Width();
                height = r.Height();
            }
        }

        public void SetupRotateAndTransform(Android.Graphics.Canvas canvas, BaseGraphics graphic)
        {
            // An unrotated graphic leaves the canvas matrix untouched.
            if (graphic.Rotation == 0)
                return;
            // The pivot is the centre of the graphic's box in canvas coordinates: for X=0 to
            // X2=100 with no transform, midX is 0 + 100/2 = 50.
            float midX = ToCanvasX(graphic.X) + ToCanvasWidth(graphic.X, graphic.X2) / 2.0f;
            float midY = ToCanvasY(graphic.Y) + ToCanvasHeight(graphic.Y, graphic.Y2) / 2.0f;
            // The translation is applied first, so the pivot given to Rotate is measured in the
            // translated space and the whole graphic is offset by RotateTranslation.
            canvas.Translate(ToCanvasPoint(graphic.RotateTranslation.X), ToCanvasPoint(graphic.RotateTranslation.Y));
            canvas.Rotate(graphic.Rotation, midX, midY);
        }

        /// <summary>
        /// Used when transferring between dip (device independent pixels) and true screen pixels.  Used for parameters that are sent to Android,
        /// as it has an absolute measurement system.
        /// 
        /// For more information see: https://developer.android.com/training/multiscreen/screendensities
        /// </summary>
        public float DisplayScaleFactor { get; set; }

        public MBGraphics()
        {
            DisplayScaleFactor = 1.0f;
        }

        /// <summary>
        /// Page-to-canvas mapping; when it is null, every conversion below returns its input
        /// unchanged.
        /// </summary>
        private ITransform Transform;

        public void SetTransform(ITransform transform)
        {
            Transform = transform;
        }

        public float ToCanvasPoint(float pagePoint)
        {
            if (Transform == null)
                return pagePoint;
            return Transform.ToCanvasPoint(pagePoint);
        }
        public float ToCanvasX(float X)
        {
            if (Transform == null)
                return X;
            return Transform.ToCanvasX(X);
        }
        public float ToCanvasY(float Y)
        {
            if (Transform == null)
                return Y;
            return Transform.ToCanvasY(Y);
        }
        /// <summary>
        /// The width is the difference of the two mapped ends, so any translation in the transform
        /// cancels and only the scaling remains.
        /// </summary>
        public float ToCanvasWidth(float x1, float x2)
        {
            if (Transform == null)
                return x2 - x1;
            return Transform.ToCanvasX(x2) - Transform.ToCanvasX(x1);
        }
        public float ToCanvasHeight(float y1, float y2)
        {
            if (Transform == null)
                return y2 - y1;
            return Transform.ToCanvasY(y2) - Transform.ToCanvasY(y1);
        }

        public float ToPageX(float X)
        {
            if (Transform == null)
                return X;
            return Transform.ToPageX(X);
        }
        public float ToPageY(float Y)
        {
            if (Transform == null)
                return Y;
            return Transform.ToPageY(Y);
        }
        public float ToPagePoint(float point)
        {
            if (Transform == null)
                return point;
            return Transform.ToPagePoint(point);
        }

        /// <summary>
        /// Returns 1.0 without a transform; Path uses this value, with the canvas position of the
        /// page origin, to detect a pan or zoom.
        /// </summary>
        public float CurrentScale()
        {
            if (Transform == null)
                return 1.0f;
            return Transform.CurrentScale();
        }

        /// <summary>
        /// Without a transform this returns 1.0 rather than a measured size.
        /// </summary>
        public float GetCanvasWidth()
        {
            if (Transform == null)
                return 1.0f;
            return Transform.GetCanvasWidth();
        }
        public float GetCanvasHeight()
        {
            if (Transform == null)
                return 1.0f;
            return Transform.GetCanvasHeight();
        }


        // Have to store stroke color in these colord local variables rather then getting it from the platfrom API.
        // because the platfrom API's expect ARGB in a little endian order, so result in odd color choices or transparency.

        public uint StrokeColor
        {
            get
            {
                return strokeColor;
            }
            set
            {
                strokeColor = value;
            }
        }
        /// <summary>
        /// Extracts one byte of the packed ARGB value: for 0xFF000000, alpha is 0xFF and red, green
        /// and blue are 0.
        /// </summary>
        public uint StrokeColorAlpha
        {
            get
            {
                return ((strokeColor & 0xFF000000) >> 24);
            }
        }
        public uint StrokeColorRed
        {
            get
            {
                return ((strokeColor & 0x00FF0000) >> 16);
            }
        }
        public uint StrokeColorGreen
        {
            get
            {
                return ((strokeColor & 0x0000FF00) >> 8);
            }
        }
        public uint StrokeColorBlue
        {
            get
            {
                return ((strokeColor & 0x000000FF));
            }
        }

        /// <summary>
        /// Default fill colour; its components are read with the same masks as the stroke colour.
        /// </summary>
        public uint FillColor
        {
            get
            {
                return fillColor;
            }
            set
            {
                fillColor = value;
            }
        }
        public uint FillColorAlpha
        {
            get
            {
                return ((fillColor & 0xFF000000) >> 24);
            }
        }
        public uint FillColorRed
        {
            get
            {
                return ((fillColor & 0x00FF0000) >> 16);
            }
        }
        public uint FillColorGreen
        {
            get
            {
                return ((fillColor & 0x0000FF00) >> 8);
            }
        }
        public uint FillColorBlue
        {
            get
            {
                return ((fillColor & 0x000000FF));
            }
        }
        public int StrokeWidth { get; set; }
        public int StrokeWidthIndex { get; set; }


        public void Init()
        {
            InitPlatfrom();
        }
        /// <summary>
        /// A zero scale is ignored and the previous factor kept, so text sizes and stroke widths
        /// multiplied by it never collapse to zero.
        /// </summary>
        public void SetDPIScaling(float deviceScale)
        {
            if (deviceScale == 0)
                return;
            DisplayScaleFactor = deviceScale;
        }



        /// <summary>
        /// Six paints reused across every draw; because one fgPaint serves all graphics, each Draw
        /// must set every attribute it relies on before painting.
        /// </summary>
        public class PlatfromGraphics
        {
            public Android.Graphics.Paint fgPaint = new Android.Graphics.Paint();
            public Android.Graphics.Paint toolPaint = new Android.Graphics.Paint();
            public Android.Graphics.Paint handleFillPaint = new Android.Graphics.Paint();
            public Android.Graphics.Paint handleStrokePaint = new Android.Graphics.Paint();
            public Android.Graphics.Paint hilightPaint = new Android.Graphics.Paint();
            public Android.Graphics.Paint revealPaint = new Android.Graphics.Paint();
        }
    }
}
