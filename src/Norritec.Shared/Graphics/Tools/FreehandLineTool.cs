/*
 * Handles freehand drawing on the whiteboard, both for local pointer input and for strokes
 * received over the network. Pointer down starts a stroke and turns snapping off. Each pointer
 * move adds a segment to the in-progress preview list, appends it to a text path, and transmits it
 * as a MultiLine1 message. Pointer up commits the whole path as a page graphic when its bounding
 * box is large enough, sends a MultiLine0 message and restores the earlier snap setting. Incoming
 * messages follow the same model: MultiLine1 builds up segments, MultiLine0 commits them,
 * MultiLine commits a compressed full path in one message, and MultiLineClear discards partial
 * state. The segment list, bounding rectangle, path text and start/end coordinates are shared by
 * the local and received paths.
 */
using System;
using System.Collections.Generic;


using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Android.Graphics;  // Added for the Paint class.

using Norritec.WhiteboardApp.Project;
using Norritec.Shared.Utilities;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    //
    // FreehandLineTool draws a sequence of mouse-to-mouse lines.
    //
    public class FreehandLineTool : BaseTool
    {
        /// <summary>
        /// Type name reported for this tool.
        /// </summary>
        public override string ObjType
        {
            get { return "FreehandLineTool"; }
        }

        /// <summary>
        /// Segments of the stroke in progress, drawn by DrawTool as a live preview. The list is
        /// cleared when a stroke is committed or discarded.
        /// </summary>
        List<LineSegment> currentPoints = new List<LineSegment>();

        /// <summary>
        /// Bounding box of the stroke in progress, grown by Union with each new point. On commit it
        /// becomes the graphic's extent.
        /// </summary>
        Rect rect = new Rect();

        /// <summary>
        /// Set by the first received MultiLine1 segment and cleared when the path is committed or
        /// cleared, so a MultiLine0 without prior segments is ignored.
        /// </summary>
        private bool PathStarted;
        /// <summary>
        /// Key from the most recent received MultiLine1. It is used when a later message arrives
        /// with key 0.
        /// </summary>
        private uint pathKey;

        public FreehandLineTool()
            : base()
        {
        }

        //
        // Draws the segments of the line currently being drawn.
        //
        public override void DrawTool(object c, MBGraphics mbGraphics)
        {
            // Assumes the platform context is an Android Canvas.
            Canvas canvas = (Canvas)c;
            if (currentPoints.Count > 0)
            {
                float startX, startY, endX, endY;
                // Uses the shared foreground paint. The per-segment stroke width set inside the
                // loop overrides the width set here.
                Paint paint = mbGraphics.platfromGraphics.fgPaint;
                mbGraphics.SetPaintAttributes(paint, StrokeColor, StrokeWidth);
                // Round caps hide the gaps where consecutive straight segments meet.
                paint.StrokeCap = Paint.Cap.Round;
                for (int i = 0; i < currentPoints.Count; i++)
                {
                    // Segments are stored in page coordinates and converted to canvas pixels for
                    // each frame.
                    startX = mbGraphics.ToCanvasX(currentPoints[i].x1);
                    startY = mbGraphics.ToCanvasY(currentPoints[i].y1);
                    endX = mbGraphics.ToCanvasX(currentPoints[i].x2);
                    endY = mbGraphics.ToCanvasY(currentPoints[i].y2);
                    paint.StrokeWidth = (float)currentPoints[i].stroke;
                    canvas.DrawLine(startX, startY, endX, endY, paint);
                }
            }
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            // Properties are alternating name/value pairs, as built in OnPointerUp and
            // ReceiveGraphicObject.
            return new FreehandLine(mbGraphics, properties);
        }

        // The original x1 and y1 work for line and rectangle calculations.
        // For a line, it is from x1,y1 to x2,y2.
        // For a rectangle, it is also from x1,y1 to x2,y2.

        StringBuilder data;
        /// <summary>
        /// Snap factor in effect before the stroke began, saved by OnPointerDown and restored by
        /// OnPointerUp.
        /// </summary>
        private float SnapToFactor;
        public override bool OnPointerDown(PointerEventsArg e)
        {
            // Start a new path at the pointer position.
            currentPoints.Clear();

            // The pointer position becomes the start of the first segment.
            x1 = e.x;
            y1 = e.y;
            rect.Clear();
            rect.Set(e.x, e.y, e.x, e.y);

            data = new StringBuilder();
            // Snapping is turned off so freehand points stay where the pointer was; the returned
            // previous value is kept for restoring.
            SnapToFactor = session.SetSnapToSpacing(0);
            return true;
        }

        public override bool OnPointerMove(PointerEventsArg e)
        {
            if (data == null)
                data = new StringBuilder();

            // The path text is created here too, in case a move arrives without a preceding down.
            rect.Union(e.x, e.y); // Update bounding rectangle.

            LineSegment segment = new LineSegment();
            segment.x1 = x1;
            segment.y1 = y1;
            segment.x2 = e.x;
            segment.y2 = e.y;

            //
            // Add some line thickness based on touch pressure.
            //
            if (e.deviceType == PointerDeviceType.Pen)
            {
                // Pen pressure sets the width: pressure 0.4 gives (int)6.0 = 6, while pressure
                // 0.05 gives 0 and is raised to the minimum of 1.
                segment.stroke = Math.Max(1, (int)(e.pressure * 15));
            }
            else
            {
                segment.stroke = mbGraphics.StrokeWidth;
            }
            currentPoints.Add(segment);

            // Each segment adds "L x1 y1 x2 y2 stroke " to the path text that is stored as the
            // graphic's value on commit.
            data.Append("L " + segment.x1.ToString() + " " + segment.y1.ToString() + " " + segment.x2.ToString() + " " + segment.y2.ToString() + " " + segment.stroke.ToString() + " ");

            x2 = e.x;
            y2 = e.y;

            // Each segment is sent live with key 0, so receivers can preview the stroke before it
            // is committed.
            TransmitGraphicData(GraphicType.MultiLine1, new object[] { NWProperties.X1, segment.x1, NWProperties.Y1, segment.y1, NWProperties.X2, segment.x2, NWProperties.Y2, segment.y2, NWProperties.StrokeColor, mbGraphics.StrokeColor, NWProperties.StrokeWidth, segment.stroke, NWProperties.Key, 0u });

            // The end of this segment becomes the start of the next, keeping the stroke
            // continuous.
            x1 = x2;
            y1 = y2;
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);//invalidate canvas
            return true;
        }

        public override bool OnPointerUp(PointerEventsArg e)
        {
            // Returned to the caller; it stays false when the stroke is too small or no stroke was
            // started.
            Boolean success = false;// For some Embedded controls, Dot() analysis may prevent the control from appearing on the page.

            rect.Union(e.x, e.y);

            if (data != null)
            {
                // Don't allow a complete empty file.
                if (rect.Height > session.ToPagePoint(MinSize) || rect.Width > session.ToPagePoint(MinSize))
                {
                    // The bounding box becomes the graphic's extent, and the accumulated path text
                    // becomes its value.
                    AddGraphicsToPage(new object[] { NWProperties.X1, rect.X1, NWProperties.Y1, rect.Y1, NWProperties.X2, rect.X2, NWProperties.Y2, rect.Y2, NWProperties.Value, data.ToString(), NWProperties.StrokeColor, mbGraphics.StrokeColor, NWProperties.StrokeWidth, mbGraphics.StrokeWidth, });

                    x2 = e.x;
                    y2 = e.y;

                    //
                    // FreehandLineTool only needs to know about two coordinates to determine
                    // the start of a gesture/dot.
                    TransmitGraphicData(GraphicType.MultiLine0,
                        new object[] { NWProperties.X1, x1, NWProperties.Y1, y1, NWProperties.X2, x2, NWProperties.Y2, y2, NWProperties.StrokeColor, mbGraphics.StrokeColor, NWProperties.StrokeWidth, mbGraphics.StrokeWidth, NWProperties.Key, ReceivedKey });
                    // ReceivedKey is sent with the commit and then reset so it is not reused by a
                    // later stroke.
                    ReceivedKey = 0;
                    success = true;
                }
            }
            // Cleanup runs whether or not the stroke was committed.
            data = null;
            currentPoints.Clear();

            // Restores the snap factor saved in OnPointerDown and redraws both layers.
            session.SetSnapToSpacing(SnapToFactor);
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);//invalidate canvas
            session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);//invalidate heads up display(so it won't linger after drawing is complete)
            return success;
        }


        //
        // OnEditPointerMove, based on the event and current state, calculates what movement, if any,
        // should be applied to this graphic.
        //
        public override bool OnEditPointerMove(PointerEventsArg e)
        {
            // Resize handles are accepted but leave the graphic unchanged; only Move is passed to
            // the base class.
            switch (ActiveHandle)
            {
                case HandleType.UpAndLeft:
                case HandleType.UpAndMiddle:
                case HandleType.UpAndRight:
                case HandleType.LeftAndMiddle:
                case HandleType.RightAndMiddle:
                case HandleType.DownAndLeft:
                case HandleType.DownAndMiddle:
                case HandleType.DownAndRight:
                    {
                        // If FreehandLineTool were to support resizing, add here..
                        return true;
                    }
                case HandleType.Move:
                    {
                        // Take all the graphical commands in the container and 
                        // move all the points by MoveOffset.x and MoveOffset.y
                        return base.OnEditPointerMove(e);
                    }
                default:
                    break;
            }

            // Any other handle is not handled by this tool.
            return false;
        }

        public override bool ReceiveGraphicObject(DataBuffer graphicObjectData, GraphicType type)
        {
            TraceLog.WriteLineThr(">");
            Boolean success = false;
            switch (type)
            {
            //
            // Full Freehand Line Path
            //
                case GraphicType.MultiLine:
                    {
                        TraceLog.WriteLine(" == FreehandLineTool.ReceiveGraphicObject(): MultiLine. Buffer length received :" + graphicObjectData?.Length);

                        // The message starts with a little-endian Int32 length of the compressed
                        // path. A negative length, or one larger than the whole buffer, is
                        // ignored.
                        int pathLength = graphicObjectData.DecodeInt32(ByteOrder.LittleEndian);
                        if (pathLength < 0 || pathLength > graphicObjectData.Length)
                            return true;    // The path does not fit in the buffer, nothing to do.
                        // The path bytes are decompressed into the same "L ..." text format that
                        // local strokes build.
                        string path = CompressString.Unzip(graphicObjectData.GetBytes(pathLength));

                        // Fills receivedData from the rest of the buffer.
                        if (!DecodeReceviedPropertiesMessage(graphicObjectData))
                            return true;    // There was no info, nothing to do.
                        x1 = receivedData.x1;
                        y1 = receivedData.y1;
                        x2 = receivedData.x2;
                        y2 = receivedData.y2;
                        ReceivedKey = receivedData.Key;

                        // A zero key falls back to the key of the last received MultiLine1; if
                        // there was none, an ArgumentException is thrown.
                        if (receivedData.Key != 0)
                            rect.Union(receivedData.x2, receivedData.y2);
                        else
                        {
                            if (pathKey != 0)
                                ReceivedKey = pathKey;
                            else
                                throw new System.ArgumentException("ReceivedKey: The received key value is 0, which is not allowed.");
                        }

                        // The full-path message uses the received coordinates as its extent
                        // instead of the accumulated rectangle.
                        AddGraphicsToPage(new object[] { NWProperties.X1, receivedData.x1, NWProperties.Y1, receivedData.y1, NWProperties.X2, receivedData.x2, NWProperties.Y2, receivedData.y2, NWProperties.Value, path, NWProperties.StrokeColor, receivedData.StrokeColor, NWProperties.StrokeWidth, receivedData.StrokeWidth, });
                        break;
                    }
            //
            // Legacy (seperate messages per line, many more total messages)
            //
                case GraphicType.MultiLine0:
                    {
                        // Commits the segments gathered from earlier MultiLine1 messages.
                        if (!DecodeReceviedPropertiesMessage(graphicObjectData))
                            return true;    // There was no info, nothing to do.
                        // Without any received segments there is no path text to commit.
                        if (!PathStarted)
                            return true;    // No segment of this path was received, nothing to add.
                        x1 = receivedData.x1;
                        y1 = receivedData.y1;
                        x2 = receivedData.x2;
                        y2 = receivedData.y2;
                        ReceivedKey = receivedData.Key;

                        // Same zero-key fallback and exception as in the full-path case.
                        if (receivedData.Key != 0)
                            rect.Union(receivedData.x2, receivedData.y2);
                        else
                        {
                            if (pathKey != 0)
                                ReceivedKey = pathKey;
                            else
                                throw new System.ArgumentException("ReceivedKey: The received key value is 0, which is not allowed.");
                        }

                        // Uses the rectangle and path text accumulated from the MultiLine1
                        // messages.
                        AddGraphicsToPage(new object[] { NWProperties.X1, rect.X1, NWProperties.Y1, rect.Y1, NWProperties.X2, rect.X2, NWProperties.Y2, rect.Y2, NWProperties.Value, data.ToString(), NWProperties.StrokeColor, receivedData.StrokeColor, NWProperties.StrokeWidth, receivedData.StrokeWidth, });

                        // Resets state so the next MultiLine1 starts a new path.
                        currentPoints.Clear();
                        PathStarted = false;
                        session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);//invalidate canvas
                        session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);//invalidate canvas
                        // This case reports false even after committing the graphic.
                        success = false;
                        break;
                    }
            //
            // FreeHand Line: Path Start Here
            //
                case GraphicType.MultiLine1:
                    {
                        if (!DecodeReceviedPropertiesMessage(graphicObjectData))
                            return true;    // There was no info, nothing to do.
                        x1 = receivedData.x1;
                        y1 = receivedData.y1;
                        x2 = receivedData.x2;
                        y2 = receivedData.y2;

                        // The first segment of a path resets the preview list, bounding box and
                        // path text.
                        if (!PathStarted)
                        {
                            PathStarted = true;
                            currentPoints.Clear();
                            rect.Clear();
                            rect.Set(x1, y1, x1, y1);

                            data = new StringBuilder();
                        }

                        rect.Union(x2, y2);

                        LineSegment segment = new LineSegment();
                        segment.x1 = x1;
                        segment.y1 = y1;
                        segment.x2 = x2;
                        segment.y2 = y2;
                        // The stroke width from the message is used for each segment, matching the
                        // per-segment width of the sender.
                        segment.stroke = receivedData.StrokeWidth;

                        currentPoints.Add(segment);

                        // Appends the segment in the same text format used for local strokes.
                        data.Append("L " + x1.ToString() + " " + y1.ToString() + " " + x2.ToString() + " " + y2.ToString() + " " + receivedData.StrokeWidth.ToString() + " ");
                        session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);//invalidate canvas

                        // Kept so a later commit carrying key 0 can still be matched to this path.
                        pathKey = receivedData.Key;
                        success = true; // compatible with NetView version 1.1.3

                        break;
                    }
                // Discards a partly received path without committing it.
                case GraphicType.MultiLineClear:
                    {
                        currentPoints.Clear();
                        rect.Clear();
                        PathStarted = false;

                        if (data != null)
                            data.Clear();

                        break;
                    }
                default:
                    // Cause of failure maybe it doesn't support multiple paths or multiple gestures (uncommon..)
                    TraceLog.WriteLine(" ERROR: Unknown GraphicType passed in to!");
                    break;
            }
            // Clears only the local parameter reference.
            graphicObjectData = null;
            return success;
        }
    }
}
