using System;
using System.Linq;

using Android.Graphics;
using Norritec.Shared.Utilities;

namespace Norritec.Shared.Graphics
{
    //
    // Viewport2D implements the "virtual viewport" concept.
    //
    // The presenter has, or will have, a viewport with a scale factor
    // and scroll position.
    //
    // If this Viewport2D is not the presenter's viewport, then
    // the user of this class can enable it to emulate the
    // presenter's viewport.
    //
    // This object's viewport can also be controlled independently of
    // the presenter's viewport.
    //

    public struct Point
    {
        public float X
        {
            get;
            set;
        }

        public float Y
        {
            get;
            set;
        }

        public Point(float x, float y)
        {
            X = x;
            Y = y;

        }

        public bool IsEmpty
        {
            get
            {
                return X == 0 && Y == 0;
            }
        }
    }

    public class Viewport2D:ITransform
    {
        public bool ShowPresenterViewport
        {
            get { return showPresenterViewport; }
            set
            {
                showPresenterViewport = value;

                if (!showPresenterViewport)
                    RecalculateLocalViewport();
            }
        }
        private bool showPresenterViewport = true;  // By default, follow the presenter.


        public bool PresenterViewportExists = false;    // Set to true when the presenter's viewport information is set.

        public float PresenterViewportWidth;
        public float PresenterViewportHeight;
        private float presenterViewportCenterX;
        private float presenterViewportCenterY;

        private float canvasWidth = 1000;   // Actual width of the platform's window.
        private float canvasHeight = 600;   // Actual height of the platform's window.
        private int rulerThickness = 43;

        private float localViewportWidth;   // Actual viewport width.
        private float localViewportHeight;
        private float localViewportCenterX;
        private float localViewportCenterY;
        private float CanvasCenterX = 500;
        private float CanvasCenterY = 300;
        private float scale = 1;
        private float minimumScale = 1;
        private float maximumScale = 1;
        private double SnapToFactor = 1;
        private bool LocalViewportInitialized = false;

        private Grid grid;

        //
        // Since this coordinates are absolute, no math has been applied to them..
        // This property may not be useful.
        //
        public float PresenterViewportCenterX
        {
            get
            {
                return presenterViewportCenterX;
            }
        }

        public float PresenterViewportCenterY
        {
            get
            {
                return presenterViewportCenterY;
            }
        }
        //

        //
        // The coordinates are stored in 'logical' coordinates relative to first viewport created.
        // A viewport is only created one way: The presenter's viewport is regarded as the center
        // of the universe.. coordinate 0,0.  Any viewport created after, is created as the previous
        // viewport, then adjusted to the presenter's viewport.  These properties, then, are
        // this viewport's original values.
        public float LocalViewportCenterX
        {
            get
            {
                return localViewportCenterX;
            }
        }

        public float LocalViewportCenterY
        {
            get
            {
                return localViewportCenterY;
            }
        }

        private int RulerThickness
        {
            get
            {
                if (grid == null)
                    return rulerThickness;
                else
                    return grid.ScaledRulerThickness;
            }
        }

        //
        // Scale not only scales the width and height, it also modifies the bounding rectangle of the
        // virtual drawing area by the scale factor.
        //
        public float Scale
        {
            get
            {
                return scale;
            }
        }

        public float CanvasWidth
        {
            get
            {
                return canvasWidth;
            }
        }
        public float CanvasHeight
        {
            get
            {
                return canvasHeight;
            }
        }
        //
        // These following viewport coordinates affected by the view orientation and
        // the scrolling position.  They refer to the viewports modified rectangle, but they
        // are not modified coordinates themselves.
        //
        public float LocalViewportLeft
        {
            get { return localViewportCenterX - localViewportWidth / 2; }
        }
        public float LocalViewportTop
        {
            get { return localViewportCenterY - localViewportHeight / 2; }
        }
        public float LocalViewportRight
        {
            get { return localViewportCenterX + localViewportWidth / 2; }
        }
        public float LocalViewportBottom
        {
            get { return localViewportCenterY + localViewportHeight / 2; }
        }
        public float LocalViewportHeight
        {
            get
            {
                return localViewportHeight;
            }
        }
        public float LocalViewportWidth
        {
            get
            {
                return localViewportWidth;
            }
        }

        //
        // Here we specify the minimum and maximum coordinates for both
        // x and y.  The viewport will not scale beyond these extents.
        //
        // Both the presenter and the receiving components have to use the same values.
        public const float MinimumMeasurement = (-10000);
        public const float MaximumMeasurement = (10000);

        //
        // Anticipate LogicalWidth of 20,000 based on values above.
        public const float LogicalWidth = (2 * MaximumMeasurement);


        //
        // Here we specify the minimum and maximum values for scaling
        // of the viewport.
        //
        // This values MinimumScale, etc. should have some logical ties to the viewport dimensions.
        // Perhaps the constants should be constants and the others calculated...
        public const float InitialScaleDivisor = (LogicalWidth / 2) + 100;
        public const float MinimumScaleDivisor = 100;

        public Viewport2D()
        {

        }

        public void SetGrid(Grid grid)
        {
            this.grid = grid;
        }

        public void InitializeLocalViewport(float canvasWidth, float canvasHeight)
        {

            if (!LocalViewportInitialized)
            {
                this.canvasWidth = canvasWidth - RulerThickness;
                this.canvasHeight = canvasHeight - RulerThickness;

                CanvasCenterX = (this.canvasWidth + RulerThickness) / 2;
                CanvasCenterY = (this.canvasHeight + RulerThickness) / 2;

                scale = InitialScaleDivisor / Math.Max(this.canvasWidth, this.canvasHeight);
                minimumScale = MinimumScaleDivisor / Math.Max(this.canvasWidth, this.canvasHeight);
                maximumScale = LogicalWidth / Math.Min(this.canvasWidth, this.canvasHeight);
                localViewportWidth = this.canvasWidth * Scale;
                localViewportHeight = this.canvasHeight * Scale;

                localViewportCenterX = 0;
                localViewportCenterY = 0;

                LocalViewportInitialized = true;
            }
        }

        public void SetPresenterViewport(float viewportWidth, float viewportHeight, float viewportCenterX, float viewportCenterY)
        {
            PresenterViewportWidth = viewportWidth;
            PresenterViewportHeight = viewportHeight;
            presenterViewportCenterX = viewportCenterX;
            presenterViewportCenterY = viewportCenterY;
            PresenterViewportExists = true;

            if (ShowPresenterViewport)
                RecalculateLocalViewport();
        }

        public void SetCanvasSize(float canvasWidth, float canvasHeight)
        {
            this.canvasWidth = canvasWidth - RulerThickness;
            this.canvasHeight = canvasHeight - RulerThickness;

            CanvasCenterX = this.canvasWidth / 2;
            CanvasCenterY = this.canvasHeight / 2;

            RecalculateLocalViewport();
        }

        //
        // This viewport's viewport can to be recalculated so that it matches
        // the presenter's viewport.
        //
        private void RecalculateLocalViewport()
        {
            if (ShowPresenterViewport && PresenterViewportExists)
            {
                // We are replicating the presenter's viewport so that
                // no extraneous info is drawn on this device.

                float magnification1;
                float magnification2;

                magnification1 = PresenterViewportWidth / canvasWidth;
                magnification2 = PresenterViewportHeight / canvasHeight;

                // return the larger of the two (to make sure that we completely fit the viewport).
                SetScaleValue(Math.Max(magnification1, magnification2));

                // Don't adjust center.
                localViewportCenterX = PresenterViewportCenterX;
                localViewportCenterY = PresenterViewportCenterY;
            }
            else
            {
                // Some fields that affect all dimensions..
                localViewportWidth = canvasWidth * scale;
                localViewportHeight = canvasHeight * scale;
            }
        }

        //
        // Sets the viewport center offset coordinates.
        //
        public void SetPageCenter(float newCenterX, float newCenterY)
        {
            if (!ShowPresenterViewport || !PresenterViewportExists)
            {
                if ((newCenterX - localViewportWidth / 2) < MinimumMeasurement)
                    localViewportCenterX = MinimumMeasurement + localViewportWidth / 2;
                else if ((newCenterX + localViewportWidth / 2) > MaximumMeasurement)
                    localViewportCenterX = MaximumMeasurement - localViewportWidth / 2;
                else
                    localViewportCenterX = newCenterX;

                if ((newCenterY - localViewportHeight / 2) < MinimumMeasurement)
                    localViewportCenterY = MinimumMeasurement + localViewportHeight / 2;
                else if ((newCenterY + localViewportHeight / 2) > MaximumMeasurement)
                    localViewportCenterY = MaximumMeasurement - localViewportHeight / 2;
                else
                    localViewportCenterY = newCenterY;
            }
        }


        //
        // ChangeScale modifies viewport's scale by the scale factor.
        //
        public void ChangeScale(float ScaleFactor)
        {
            if (!ShowPresenterViewport || !PresenterViewportExists)
            {
                SetScaleValue(scale / ScaleFactor);
            }
        }

        private void SetScaleValue(float newScale)
        {
            scale = newScale;
            // this lower boundary is linked to the screen size.
            if (scale < minimumScale)
            {
                TraceLog.WriteLineThr(string.Format("MINIMUM SCALE STOP. Scale = {0}", minimumScale));
                scale = minimumScale;
            }
            else if (scale > maximumScale)
            {
                TraceLog.WriteLineThr(string.Format("MAXIMUM SCALE STOP. Scale = {0}", maximumScale));
                scale = maximumScale;
            }
            // some fields that affect all dimensions.
            localViewportWidth = canvasWidth * scale;
            if (localViewportWidth > LogicalWidth)
                localViewportCenterX = 0; // Going to Zoom Page To Fit, Center the graphics.

            localViewportHeight = canvasHeight * scale;
            if (localViewportHeight > LogicalWidth)
                localViewportCenterY = 0; // Going to Zoom Page To Fit, Center the graphics.
        }

        //
        // SetScale sets the viewport's scale value.
        //
        public void SetScale(float newScale)
        {
            if (!ShowPresenterViewport || !PresenterViewportExists)
            {
                SetScaleValue(newScale);
            }
        }

        #region Local-Page and Page-Local Coordinate Transformations
        //
        // ToCanvasCoord() determines the canvas coordinates according to the emulated viewport.
        //
        public float ToCanvasPoint(float pagePoint)
        {
            if (!LocalViewportInitialized)
                return 0;

            return (pagePoint / scale);
        }

        public float ToCanvasX(float pageX)
        {
            if (!LocalViewportInitialized)
                return 0;

            return ((pageX - localViewportCenterX) / scale + CanvasCenterX + RulerThickness);
        }

        public float ToCanvasY(float pageY)
        {
            if (!LocalViewportInitialized)
                return 0;

            return ((pageY - localViewportCenterY) / scale + CanvasCenterY + RulerThickness);
        }

        //
        // ToPageCoord() determines the page/drawing coordinates according to the emulated viewport.
        //
        public float ToPagePoint(float canvasPoint)
        {
            if (!LocalViewportInitialized)
                return 0;

            return (canvasPoint * scale);
        }

        public float ToPageX(float canvasX)
        {
            if (!LocalViewportInitialized)
                return 0;

            return (canvasX - CanvasCenterX - RulerThickness) * scale + localViewportCenterX;
        }

        public float ToPageY(float canvasY)
        {
            if (!LocalViewportInitialized)
                return 0;

            return (canvasY - CanvasCenterY - RulerThickness) * scale + localViewportCenterY;
        }

        public float CurrentScale()
        {
            return scale;
        }

        public float GetCanvasWidth()
        {
            return canvasWidth;
        }

        public float GetCanvasHeight()
        {
            return canvasHeight;
        }
        #endregion
        ///////////////////////////////////////////////////////////////////////////////
        //
        // SetSnapToSpacing() applies snap-to-grid coordinates to the drawings.
        //
        // A spacing of 0 turns snapping off by setting the SnapToFactor to 1.
        // It is manually turned on and off when a drawing is created on the page.
        //
        public float SetSnapToSpacing(float SnapToSpacing)
        {
            float previousSnapToFactor = (float)SnapToFactor;
            if (SnapToSpacing == 0)
            {
                // This turns if off.
                SnapToFactor = 1;
                return previousSnapToFactor;
            }
            SnapToFactor = SnapToSpacing;
            return previousSnapToFactor;
        }

        //
        // SnapTo() is called with one of the graphic elements two coordinates.
        //
        public float SnapTo(float value)
        {
            return (float)(Math.Round(value / SnapToFactor, MidpointRounding.AwayFromZero) * SnapToFactor);
        }
    }
}
