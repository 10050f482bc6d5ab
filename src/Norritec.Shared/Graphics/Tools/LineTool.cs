using System;
using System.Linq;

using Android.Graphics;

using Color = Android.Graphics.Color;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    public class LineTool : BaseTool
    {
        private float VisibleX1Centre, VisibleY1Centre, VisibleX2Centre, VisibleY2Centre; //Centers of Visible  selected circles
        private float ActiveX1Centre, ActiveY1Centre, ActiveX2Centre, ActiveY2Centre; //Centers of Active selected circles
        private float DeleteX1Centre, DeleteY1Centre; //Centers of delete icon
        private float delXCanvas, delYCanvas;

        
        public LineTool() : base()
        {
        }


        public override string ObjType
        {
            get { return "LineTool"; }
        }

        // Tool specific methods
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)c;
            Android.Graphics.Path path = new Android.Graphics.Path();

            path.MoveTo(mbGraphics.ToCanvasX(this.x1), mbGraphics.ToCanvasY(this.y1));
            path.LineTo(mbGraphics.ToCanvasX(this.x2), mbGraphics.ToCanvasY(this.y2));
            Paint paint = mbGraphics.platfromGraphics.fgPaint;
            mbGraphics.SetPaintAttributes(paint, this.StrokeColor, this.StrokeWidth); 
            canvas.DrawPath(path, paint);
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Shared.Graphics.Line(properties);
        }


        #region "Event Handling"

        // Handle Mouse/Touch Input
        public override bool OnPointerDown(PointerEventsArg e)
        {
            this.x1 = this.session.SnapTo(e.x);
            this.y1 = this.session.SnapTo(e.y);

            return true;
        }

        public override bool OnPointerMove(PointerEventsArg e)
        {
            this.x2 = this.session.SnapTo(e.x);
            this.y2 = this.session.SnapTo(e.y);

            this.TransmitCommmonGraphicData(0);

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return true; // Need to refresh
        }

        public override bool OnPointerUp(PointerEventsArg e)
        {
            bool needsRefresh = false;

            this.x2 = this.session.SnapTo(e.x);
            this.y2 = this.session.SnapTo(e.y);

            if (Math.Abs(this.x1 - this.x2) > session.ToPagePoint(MinSize) || Math.Abs(this.y1 - this.y2) > session.ToPagePoint(MinSize))
            {
                // Note: by creating a Graphics object this also adds it to the ServerList of Graphics and assigns a local key
                AddGraphicsToPage(NWProperties.X1, this.x1, NWProperties.Y1, this.y1, NWProperties.X2, this.x2, NWProperties.Y2, this.y2, NWProperties.StrokeColor, this.mbGraphics.StrokeColor, NWProperties.StrokeWidth, this.mbGraphics.StrokeWidth);
                this.TransmitCommmonGraphicData( this.ReceivedKey);

                this.ReceivedKey = 0;

                needsRefresh = true;
            }

            this.Clear();

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
            // Clear the gesture overlay
            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return needsRefresh;
        }

        #endregion "Event Handling"
            /// <summary>
            /// Begin edit includes additional processing for line edit mode
            /// </summary>
            /// <param name="remoteEditMode"></param>
            /// <param name="graphic"></param>
        public override void BeginEdit(bool remoteEditMode, BaseGraphics graphic)
        {
            base.BeginEdit(remoteEditMode, graphic);

            //When entering edit mode calculate the drag points
            this.CalculateHandleInfo();
        }

        #region "Edit Mode Support"

        public override bool OnEditPointerDown(PointerEventsArg e)
        {
            this.LastPointerMessageTime = DateTime.Now.Ticks;

            this.ox = e.x;
            this.oy = e.y;

            // Handle down at the start of active handle so that pointer move will differentiate between grab modes
            this.SetHandleGrabbed(e.x, e.y);

            return true;
        }

        public override bool OnEditPointerMove(PointerEventsArg e)
        {
            var now = DateTime.Now.Ticks;

            switch (this.ActiveHandle)
            {
                case HandleType.UpAndLeft:
                    this.x1 = this.session.SnapTo(this.x1 + (e.x - this.ox));
                    this.y1 = this.session.SnapTo(this.y1 + (e.y - this.oy));
                    break;

                case HandleType.DownAndRight:
                    this.x2 = this.session.SnapTo(this.x2 + (e.x - this.ox));
                    this.y2 = this.session.SnapTo(this.y2 + (e.y - this.oy));
                    break;

                case HandleType.Move:
                    this.x1 = this.session.SnapTo(this.x1 + (e.x - this.ox));
                    this.x2 = this.session.SnapTo(this.x2 + (e.x - this.ox));
                    this.y1 = this.session.SnapTo(this.y1 + (e.y - this.oy));
                    this.y2 = this.session.SnapTo(this.y2 + (e.y - this.oy));
                    break;
            }

            this.ox = this.session.SnapTo(e.x);
            this.oy = this.session.SnapTo(e.y);

            // Move the actual line
            base.graphic.EditMove(this.x1, this.y1, this.x2, this.y2, false, null);

            // Changing the line coordinates require us to recalculate where in canvas space the drag symbols are axis-aligned with the line
            this.CalculateHandleInfo();

            if (now - this.LastPointerMessageTime > EditMessageDelayPeriod)
            {
                this.LastPointerMessageTime = now;

                this.TransmitCommmonGraphicData(this.ReceivedKey);
            }

            this.areWeInMove = true;

            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);

            return true;
        }

        public override bool OnEditPointerUp(PointerEventsArg e)
        {
            bool needsRefresh = false;
            this.areWeInMove = false;

            // This call is not strictly neccessary as the pointer was already moved through continual pointer move calls
            // but it results in only onei object.EditMove being called (this should have no effect)
            SetHandleGrabbed(e.x, e.y);

            // Clearly a delete
            if (this.ActiveHandle == HandleType.Delete)
            {
                this.session.DeleteGraphicalObject(this.graphic);
                needsRefresh = true;
            }
            else
            {
                this.TransmitCommmonGraphicData(base.graphic.Key);  
            }

            // It's not really in edit mode unless it's got handles
            this.ActiveHandle = HandleType.None;

            this.session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);   
            
            return needsRefresh;
        }

        #endregion "Edit Mode Support"

        #region "Remote Action Support"

        override protected void DrawEditHandles(object canvas, MBGraphics mbGraphics)
        {
            // Delete icon
            CanvasDraw.DrawRect(canvas, mbGraphics, DeleteX1Centre - visibleHandleRadiusScaled, DeleteY1Centre - visibleHandleRadiusScaled,
                DeleteX1Centre + visibleHandleRadiusScaled, DeleteY1Centre + visibleHandleRadiusScaled,
                2, 0xFF828282, visibleIconFillColor, CanvasDraw.DashStyle.None);
            // Delete 'X'
            int offsetScaled = (int)(6 * mbGraphics.DisplayScaleFactor);
            CanvasDraw.DrawLine(canvas, mbGraphics,
                        DeleteX1Centre - visibleHandleRadiusScaled + offsetScaled, DeleteY1Centre - visibleHandleRadiusScaled + offsetScaled,
                        DeleteX1Centre + visibleHandleRadiusScaled - offsetScaled, DeleteY1Centre + visibleHandleRadiusScaled - offsetScaled,
                        (uint)(2 * mbGraphics.DisplayScaleFactor), IconLineArtColor);
            CanvasDraw.DrawLine(canvas, mbGraphics,
                        DeleteX1Centre + visibleHandleRadiusScaled - offsetScaled, DeleteY1Centre - visibleHandleRadiusScaled + offsetScaled,
                        DeleteX1Centre - visibleHandleRadiusScaled + offsetScaled, DeleteY1Centre + visibleHandleRadiusScaled - offsetScaled,
                        (uint)(2 * mbGraphics.DisplayScaleFactor), IconLineArtColor);

            // Point icons
            CanvasDraw.DrawRect(canvas, mbGraphics, ActiveX1Centre - visibleHandleRadiusScaled, ActiveY1Centre - visibleHandleRadiusScaled,
                ActiveX1Centre + visibleHandleRadiusScaled, ActiveY1Centre + visibleHandleRadiusScaled,
                2, 0xFF828282, editHandleFillColor, CanvasDraw.DashStyle.None);
            CanvasDraw.DrawRect(canvas, mbGraphics, ActiveX2Centre - visibleHandleRadiusScaled, ActiveY2Centre - visibleHandleRadiusScaled,
                ActiveX2Centre + visibleHandleRadiusScaled, ActiveY2Centre + visibleHandleRadiusScaled,
                2, 0xFF828282, editHandleFillColor, CanvasDraw.DashStyle.None);
        }

        protected void CalculateHandleInfo()
        {
            // Scale the Coordinate Space: the point cordinates must be converted to absolutes and the pixel width of the icons must be factored in
            float x1Scaled = mbGraphics.ToCanvasX(x1);
            float x2Scaled = mbGraphics.ToCanvasX(x2);
            float y1Scaled = mbGraphics.ToCanvasY(y1);
            float y2Scaled = mbGraphics.ToCanvasY(y2);
            float handleMarginPixels = 20 * mbGraphics.DisplayScaleFactor;

            //Get the distance between the points
            var lineDistance = (float)Math.Sqrt(Math.Pow(x2Scaled - x1Scaled, 2) + Math.Pow(y2Scaled - y1Scaled, 2));

            // The ratio of X and Y pixels required to get the point a set distance from target
            delXCanvas = lineDistance == 0 ? handleMarginPixels : Math.Abs(x2Scaled - x1Scaled) * handleMarginPixels / lineDistance;
            delYCanvas = lineDistance == 0 ? 0 : Math.Abs(y2Scaled - y1Scaled) * handleMarginPixels / lineDistance;

            float deleteIconScale = 3.3f;

            // Find which point is first and adjust the drag circle closer to the point if on an edge, otherwise move outward based upon scalar 25/20 (20 is diameter of the drag hit targets)
            if (x1Scaled < x2Scaled)
            {
                VisibleX1Centre = x1Scaled - (delXCanvas);
                VisibleX2Centre = x2Scaled + (delXCanvas);
                ActiveX1Centre = x1Scaled - (((25 * delXCanvas) / 20));
                ActiveX2Centre = x2Scaled + (((25 * delXCanvas) / 20));
                DeleteX1Centre = x1Scaled - (deleteIconScale * delXCanvas);
            }
            else
            {
                VisibleX1Centre = x1Scaled + (delXCanvas);
                VisibleX2Centre = x2Scaled - (delXCanvas);
                ActiveX1Centre = x1Scaled + (((25 * delXCanvas) / 20));
                ActiveX2Centre = x2Scaled - (((25 * delXCanvas) / 20));
                DeleteX1Centre = x1Scaled + (deleteIconScale * delXCanvas);
            }
            if (y1Scaled < y2Scaled)
            {
                VisibleY1Centre = y1Scaled - (delYCanvas);
                VisibleY2Centre = y2Scaled + (delYCanvas);
                ActiveY1Centre = y1Scaled - ((25 * delYCanvas) / 20);
                ActiveY2Centre = y2Scaled + ((25 * delYCanvas) / 20);
                DeleteY1Centre = y1Scaled - (deleteIconScale * delYCanvas);
            }
            else
            {
                VisibleY1Centre = y1Scaled + (delYCanvas);
                VisibleY2Centre = y2Scaled - (delYCanvas);
                ActiveY1Centre = y1Scaled + ((25 * delYCanvas) / 20);
                ActiveY2Centre = y2Scaled - ((25 * delYCanvas) / 20);
                DeleteY1Centre = y1Scaled + (deleteIconScale * delYCanvas);
            }
        }

        /// <summary>
        /// Determine if the pointer x,y provided is overlapped by a handle or the body of 
        /// an edit mode object.  
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        override protected void SetHandleGrabbed(float x, float y)
        {
            if (HandleGrabbed(this.mbGraphics.ToCanvasX(x), this.mbGraphics.ToCanvasY(y),
                DeleteX1Centre - visibleHandleRadiusScaled, DeleteY1Centre - visibleHandleRadiusScaled,
                DeleteX1Centre + visibleHandleRadiusScaled, DeleteY1Centre + visibleHandleRadiusScaled))
            {
                this.ActiveHandle = HandleType.Delete;
            }
            else if (HandleGrabbed(this.mbGraphics.ToCanvasX(x), this.mbGraphics.ToCanvasY(y), ActiveX1Centre - 15, ActiveY1Centre - 15, ActiveX1Centre + 15, ActiveY1Centre + 15))//Top left
            {
                this.ActiveHandle = HandleType.UpAndLeft;
            }
            else if (HandleGrabbed(this.mbGraphics.ToCanvasX(x), this.mbGraphics.ToCanvasY(y), ActiveX2Centre - 15, ActiveY2Centre - 15, ActiveX2Centre + 15, ActiveY2Centre + 15)) //Bottom Right
            {
                this.ActiveHandle = HandleType.DownAndRight;
            }
            else if (this.graphic.Contains(x, y))
            {
                this.ActiveHandle = HandleType.Move;
            }
            else
            {
                this.ActiveHandle = HandleType.None;
            }
        }

        #endregion "Remote Action Support"

        #region "Network In"

        public override void EditGraphicsObjectAdditionalProcessing(GraphicType graphicType)
        {
            if (graphicType == GraphicType.Line)
            {
                this.CalculateHandleInfo(); // Felt this is better than checking for a changed state before calling it.
            }
        }

        #endregion "Network In"
    }
}
