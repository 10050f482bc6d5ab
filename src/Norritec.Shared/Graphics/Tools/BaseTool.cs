using System;
using Norritec.Shared.Core;
using Norritec.Shared.Network;
using Norritec.Shared.Pointer;
using Norritec.WhiteboardApp.Project;

namespace Norritec.Shared.Graphics.Tools
{
    public enum HandleType
    {
        None,
        Move,
        Delete,
        UpAndLeft,
        UpAndMiddle,
        UpAndRight,
        LeftAndMiddle,
        RightAndMiddle,
        DownAndLeft,
        DownAndMiddle,
        DownAndRight
    }

    /// <summary>
    /// A drawing tool: builds a graphic from pointer events, sends it to the other devices, rebuilds the ones
    /// they send, and edits (moves, resizes, deletes) an existing graphic with handles.
    /// Coordinates are page coordinates unless named canvas.
    /// </summary>
    public abstract class BaseTool
    {
        public delegate void BaseGraphicsToAddEvent(object sender, BaseGraphicsEmitEventArg e);
        public delegate void TransmitGraphicDataEvent(object sender, TransmitGraphicDataEventArg e);

        public event BaseGraphicsToAddEvent AddGraphicsToPageEvent;
        public event TransmitGraphicDataEvent TransmitGraphicDataCB;

        // Smallest shape kept, in canvas pixels.
        protected const float MinSize = 4;
        // Least time between two edit messages, in DateTime ticks.
        protected const long EditMessageDelayPeriod = 100 * TimeSpan.TicksPerMillisecond;
        private const float VisibleHandleRadius = 10;

        protected Session session;
        protected MBGraphics mbGraphics;
        protected float x1, y1, x2, y2;
        protected float ox, oy;
        protected uint ReceivedKey;
        protected ReceivedData receivedData;
        protected BaseGraphics graphic;
        protected bool remoteEditMode;
        protected HandleType ActiveHandle;
        protected long LastPointerMessageTime;
        protected bool areWeInMove;

        protected uint visibleIconFillColor = 0xFFFFFFFF;
        protected uint editHandleFillColor = 0xFFE60000;
        protected uint IconLineArtColor = 0xFFE60000;

        protected float visibleHandleRadiusScaled { get { return VisibleHandleRadius * mbGraphics.DisplayScaleFactor; } }

        public abstract string ObjType { get; }

        public uint StrokeColor { get { return mbGraphics.StrokeColor; } }
        public int StrokeWidth { get { return mbGraphics.StrokeWidth; } }

        public void SetSession(Session session)
        {
            this.session = session;
            this.mbGraphics = session.mbGraphics;
        }

        /// <summary>
        /// The page gives the key it stored the last added graphic under.
        /// </summary>
        public void SetKey(uint key)
        {
            ReceivedKey = key;
        }

        public void Clear()
        {
            x1 = y1 = x2 = y2 = 0;
            ActiveHandle = HandleType.None;
            areWeInMove = false;
        }

        #region Drawing

        /// <summary>
        /// Draws the edit handles of the graphic being edited, or the shape being built.
        /// </summary>
        public virtual void Draw(object canvas, MBGraphics mbGraphics)
        {
            if (graphic != null)
                DrawEditHandles(canvas, mbGraphics);
            else if (x1 != x2 || y1 != y2)
                DrawTool(canvas, mbGraphics);
        }

        public virtual void DrawTool(object canvas, MBGraphics mbGraphics)
        {
        }

        protected virtual BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return null;
        }

        #endregion Drawing

        #region Pointer events

        public virtual bool PointerEvents(PointerEventsArg e)
        {
            switch (e.action)
            {
                case PointerActions.Down:
                    return OnPointerDown(e);
                case PointerActions.Move:
                    return OnPointerMove(e);
                case PointerActions.Up:
                    return OnPointerUp(e);
                case PointerActions.SingleTap:
                    return OnPointerSingleTap(e);
                default:
                    return false;
            }
        }

        public virtual bool OnPointerDown(PointerEventsArg e)
        {
            x1 = x2 = session.SnapTo(e.x);
            y1 = y2 = session.SnapTo(e.y);
            return true;
        }

        public virtual bool OnPointerMove(PointerEventsArg e)
        {
            x2 = session.SnapTo(e.x);
            y2 = session.SnapTo(e.y);
            TransmitCommmonGraphicData(0);
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return true;
        }

        /// <summary>
        /// Adds the shape spanned from the down to the up point, when it is big enough.
        /// </summary>
        public virtual bool OnPointerUp(PointerEventsArg e)
        {
            bool added = false;
            x2 = session.SnapTo(e.x);
            y2 = session.SnapTo(e.y);
            if (Math.Abs(x1 - x2) > session.ToPagePoint(MinSize) || Math.Abs(y1 - y2) > session.ToPagePoint(MinSize))
            {
                float left = Math.Min(x1, x2), top = Math.Min(y1, y2), right = Math.Max(x1, x2), bottom = Math.Max(y1, y2);
                x1 = left; y1 = top; x2 = right; y2 = bottom;
                AddGraphicsToPage(NWProperties.X1, x1, NWProperties.Y1, y1, NWProperties.X2, x2, NWProperties.Y2, y2, NWProperties.StrokeColor, mbGraphics.StrokeColor, NWProperties.StrokeWidth, mbGraphics.StrokeWidth);
                TransmitCommmonGraphicData(ReceivedKey);
                ReceivedKey = 0;
                added = true;
            }
            Clear();
            session.RefreshGraphics(DrawInvalidateType.drawtype_whiteboard);
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return added;
        }

        public virtual bool OnPointerSingleTap(PointerEventsArg e)
        {
            return false;
        }

        #endregion Pointer events

        #region Edit mode

        public virtual void BeginEdit(bool remoteEditMode, BaseGraphics graphic)
        {
            this.remoteEditMode = remoteEditMode;
            this.graphic = graphic;
            x1 = graphic.X;
            y1 = graphic.Y;
            x2 = graphic.X2;
            y2 = graphic.Y2;
            ActiveHandle = HandleType.None;
        }

        public virtual bool OnEditPointerDown(PointerEventsArg e)
        {
            LastPointerMessageTime = DateTime.Now.Ticks;
            ox = e.x;
            oy = e.y;
            SetHandleGrabbed(e.x, e.y);
            return ActiveHandle != HandleType.None;
        }

        /// <summary>
        /// Moves the graphic, or the grabbed side or corner of it, by the pointer's movement.
        /// </summary>
        public virtual bool OnEditPointerMove(PointerEventsArg e)
        {
            float dx = e.x - ox, dy = e.y - oy;
            switch (ActiveHandle)
            {
                case HandleType.Move: x1 += dx; y1 += dy; x2 += dx; y2 += dy; break;
                case HandleType.UpAndLeft: x1 += dx; y1 += dy; break;
                case HandleType.UpAndMiddle: y1 += dy; break;
                case HandleType.UpAndRight: x2 += dx; y1 += dy; break;
                case HandleType.LeftAndMiddle: x1 += dx; break;
                case HandleType.RightAndMiddle: x2 += dx; break;
                case HandleType.DownAndLeft: x1 += dx; y2 += dy; break;
                case HandleType.DownAndMiddle: y2 += dy; break;
                case HandleType.DownAndRight: x2 += dx; y2 += dy; break;
                default: return false;
            }
            ox = e.x;
            oy = e.y;
            graphic.EditMove(x1, y1, x2, y2, ActiveHandle == HandleType.Move, mbGraphics);
            areWeInMove = true;

            long now = DateTime.Now.Ticks;
            if (now - LastPointerMessageTime > EditMessageDelayPeriod)
            {
                LastPointerMessageTime = now;
                TransmitCommmonGraphicData(graphic.Key);
            }
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return true;
        }

        public virtual bool OnEditPointerUp(PointerEventsArg e)
        {
            areWeInMove = false;
            if (ActiveHandle == HandleType.Delete && HandleGrabbed(mbGraphics.ToCanvasX(e.x), mbGraphics.ToCanvasY(e.y), DeleteIconLeft, DeleteIconTop, DeleteIconLeft + 2 * visibleHandleRadiusScaled, DeleteIconTop + 2 * visibleHandleRadiusScaled))
            {
                ActiveHandle = HandleType.None;
                session.DeleteGraphicalObject(graphic);
                return true;
            }
            if (ActiveHandle != HandleType.None)
            {
                graphic.UpdateLastPositionRect();
                TransmitCommmonGraphicData(graphic.Key);
            }
            ActiveHandle = HandleType.None;
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return true;
        }

        /// <summary>
        /// A tap while editing: on the delete icon it deletes, as a press and release there do.
        /// </summary>
        internal bool TapDelete(PointerEventsArg e)
        {
            SetHandleGrabbed(e.x, e.y);
            if (ActiveHandle != HandleType.Delete)
            {
                ActiveHandle = HandleType.None;
                return false;
            }
            OnEditPointerUp(e);
            return true;
        }

        public virtual void EditAction()
        {
        }

        internal virtual void TextReadyForTextTool(string text, int fontSize)
        {
        }

        public virtual void EditGraphicsObjectAdditionalProcessing(GraphicType graphicType)
        {
        }

        /// <summary>
        /// Applies an edit that the device editing this graphic sent.
        /// </summary>
        internal bool ReceiveEdit(DataBuffer message, GraphicType type)
        {
            if (!DecodeReceviedPropertiesMessage(message) || ReceivedKey != graphic.Key)
                return false;
            graphic.EditMove(x1, y1, x2, y2, true, mbGraphics);
            graphic.UpdateLastPositionRect();
            EditGraphicsObjectAdditionalProcessing(type);
            return true;
        }

        private float CanvasLeft { get { return mbGraphics.ToCanvasX(Math.Min(graphic.X, graphic.X2)); } }
        private float CanvasTop { get { return mbGraphics.ToCanvasY(Math.Min(graphic.Y, graphic.Y2)); } }
        private float CanvasRight { get { return mbGraphics.ToCanvasX(Math.Max(graphic.X, graphic.X2)); } }
        private float CanvasBottom { get { return mbGraphics.ToCanvasY(Math.Max(graphic.Y, graphic.Y2)); } }
        private float DeleteIconLeft { get { return CanvasRight + visibleHandleRadiusScaled; } }
        private float DeleteIconTop { get { return CanvasTop - 3 * visibleHandleRadiusScaled; } }

        private HandleType[] Handles()
        {
            BaseGraphics.Capability c = graphic.Capabilities;
            bool corners = (c & BaseGraphics.Capability.CornerHandlesActive) != 0;
            bool edges = (c & BaseGraphics.Capability.EdgeHandlesActive) != 0;
            return new HandleType[]
            {
                corners ? HandleType.UpAndLeft : HandleType.None, edges ? HandleType.UpAndMiddle : HandleType.None, corners ? HandleType.UpAndRight : HandleType.None,
                edges ? HandleType.LeftAndMiddle : HandleType.None, edges ? HandleType.RightAndMiddle : HandleType.None,
                corners ? HandleType.DownAndLeft : HandleType.None, edges ? HandleType.DownAndMiddle : HandleType.None, corners ? HandleType.DownAndRight : HandleType.None
            };
        }

        private void HandleCentre(HandleType handle, out float x, out float y)
        {
            float l = mbGraphics.ToCanvasX(graphic.X), t = mbGraphics.ToCanvasY(graphic.Y), r = mbGraphics.ToCanvasX(graphic.X2), b = mbGraphics.ToCanvasY(graphic.Y2);
            x = handle == HandleType.UpAndLeft || handle == HandleType.LeftAndMiddle || handle == HandleType.DownAndLeft ? l
                : handle == HandleType.UpAndRight || handle == HandleType.RightAndMiddle || handle == HandleType.DownAndRight ? r : (l + r) / 2;
            y = handle == HandleType.UpAndLeft || handle == HandleType.UpAndMiddle || handle == HandleType.UpAndRight ? t
                : handle == HandleType.DownAndLeft || handle == HandleType.DownAndMiddle || handle == HandleType.DownAndRight ? b : (t + b) / 2;
        }

        /// <summary>
        /// Draws the selection frame, the resize handles the graphic allows and the delete icon.
        /// </summary>
        protected virtual void DrawEditHandles(object canvas, MBGraphics mbGraphics)
        {
            if ((graphic.Capabilities & BaseGraphics.Capability.EditHandlesActive) == 0)
                return;
            float r = visibleHandleRadiusScaled;
            CanvasDraw.DrawRect(canvas, mbGraphics, CanvasLeft, CanvasTop, CanvasRight, CanvasBottom, 1, 0xFF828282, 0, CanvasDraw.DashStyle.Dash);
            foreach (HandleType handle in Handles())
            {
                if (handle == HandleType.None)
                    continue;
                float x, y;
                HandleCentre(handle, out x, out y);
                CanvasDraw.DrawRect(canvas, mbGraphics, x - r / 2, y - r / 2, x + r / 2, y + r / 2, 1, 0xFF828282, editHandleFillColor, CanvasDraw.DashStyle.None);
            }
            if (remoteEditMode)
                return;
            float dl = DeleteIconLeft, dt = DeleteIconTop, offset = r / 2;
            CanvasDraw.DrawRect(canvas, mbGraphics, dl, dt, dl + 2 * r, dt + 2 * r, 2, 0xFF828282, visibleIconFillColor, CanvasDraw.DashStyle.None);
            CanvasDraw.DrawLine(canvas, mbGraphics, dl + offset, dt + offset, dl + 2 * r - offset, dt + 2 * r - offset, (uint)(2 * mbGraphics.DisplayScaleFactor), IconLineArtColor);
            CanvasDraw.DrawLine(canvas, mbGraphics, dl + 2 * r - offset, dt + offset, dl + offset, dt + 2 * r - offset, (uint)(2 * mbGraphics.DisplayScaleFactor), IconLineArtColor);
        }

        /// <summary>
        /// Sets ActiveHandle to what is under the point: the delete icon, a resize handle, the graphic (move) or nothing.
        /// </summary>
        protected virtual void SetHandleGrabbed(float x, float y)
        {
            float cx = mbGraphics.ToCanvasX(x), cy = mbGraphics.ToCanvasY(y), r = visibleHandleRadiusScaled * 1.5f;
            ActiveHandle = HandleType.None;
            if (HandleGrabbed(cx, cy, DeleteIconLeft, DeleteIconTop, DeleteIconLeft + 2 * visibleHandleRadiusScaled, DeleteIconTop + 2 * visibleHandleRadiusScaled))
            {
                ActiveHandle = HandleType.Delete;
                return;
            }
            foreach (HandleType handle in Handles())
            {
                float hx, hy;
                HandleCentre(handle, out hx, out hy);
                if (handle != HandleType.None && HandleGrabbed(cx, cy, hx - r, hy - r, hx + r, hy + r))
                {
                    ActiveHandle = handle;
                    return;
                }
            }
            if (graphic.Contains(x, y))
                ActiveHandle = HandleType.Move;
        }

        protected bool HandleGrabbed(float x, float y, float l, float t, float r, float b)
        {
            return x >= l && x <= r && y >= t && y <= b;
        }

        #endregion Edit mode

        #region Network

        protected void TransmitGraphicData(GraphicType type, params object[] properties)
        {
            TransmitGraphicDataCB?.Invoke(this, new TransmitGraphicDataEventArg(type, properties));
        }

        /// <summary>
        /// Sends this tool's shape: corners, colour, width and key (0 while it is being drawn).
        /// </summary>
        protected void TransmitCommmonGraphicData(uint key)
        {
            uint color = graphic != null ? graphic.StrokeColor : mbGraphics.StrokeColor;
            int width = graphic != null ? graphic.StrokeWidth : mbGraphics.StrokeWidth;
            TransmitGraphicData(NWProperties.MapGraphicsType(this), NWProperties.X1, x1, NWProperties.Y1, y1, NWProperties.X2, x2, NWProperties.Y2, y2, NWProperties.StrokeColor, color, NWProperties.StrokeWidth, width, NWProperties.Key, key);
        }

        protected void AddGraphicsToPage(params object[] properties)
        {
            AddGraphicsToPage(CreateBaseGraphics(properties));
        }

        protected void AddGraphicsToPage(BaseGraphics graphic)
        {
            if (graphic != null)
                AddGraphicsToPageEvent?.Invoke(this, new BaseGraphicsEmitEventArg(ReceivedKey, graphic));
        }

        /// <summary>
        /// Reads the (property id, value) pairs of a received message into receivedData, x1..y2 and ReceivedKey.
        /// Coordinates the message lacks keep their values.
        /// </summary>
        protected bool DecodeReceviedPropertiesMessage(DataBuffer message)
        {
            receivedData.Clear();
            receivedData.x1 = x1; receivedData.y1 = y1; receivedData.x2 = x2; receivedData.y2 = y2;
            receivedData.Value = null; receivedData.FontSize = 0; receivedData.Key = 0;
            bool any = false;
            while (message != null && message.Length > 0)
            {
                byte id = message.DecodeUInt8(ByteOrder.LittleEndian);
                Properties.PropertyType type;
                if (!NWProperties.propertyList.TryGetValue(id, out type))
                    break;
                object value;
                switch (type)
                {
                    case Properties.PropertyType.Float: value = message.DecodeFloat(ByteOrder.LittleEndian); break;
                    case Properties.PropertyType.Int32: value = message.DecodeInt32(ByteOrder.LittleEndian); break;
                    case Properties.PropertyType.UInt32: value = message.DecodeUInt32(ByteOrder.LittleEndian); break;
                    case Properties.PropertyType.String: value = message.DecodeString(DataBuffer.StringEncoding.UNICODE, ByteOrder.LittleEndian); break;
                    default: value = null; break;
                }
                if (value == null)
                    break;
                any = true;
                switch (id)
                {
                    case NWProperties.X1: receivedData.x1 = (float)value; break;
                    case NWProperties.Y1: receivedData.y1 = (float)value; break;
                    case NWProperties.X2: receivedData.x2 = (float)value; break;
                    case NWProperties.Y2: receivedData.y2 = (float)value; break;
                    case NWProperties.Key: receivedData.Key = (uint)value; break;
                    case NWProperties.StrokeWidth: receivedData.StrokeWidth = (int)value; break;
                    case NWProperties.StrokeColor: receivedData.StrokeColor = (uint)value; break;
                    case NWProperties.FontSize: receivedData.FontSize = (int)value; break;
                    case NWProperties.Value: receivedData.Value = (string)value; break;
                    case NWProperties.Rotation: receivedData.Rotation = (float)value; break;
                }
            }
            x1 = receivedData.x1; y1 = receivedData.y1; x2 = receivedData.x2; y2 = receivedData.y2;
            ReceivedKey = receivedData.Key;
            return any;
        }

        /// <summary>
        /// Shows the shape another device is drawing (key 0) and adds it once it is finished.
        /// </summary>
        /// <returns>true while the shape is still being drawn.</returns>
        public virtual bool ReceiveGraphicObject(DataBuffer message, GraphicType type)
        {
            if (!DecodeReceviedPropertiesMessage(message))
                return true;
            if (ReceivedKey == 0)
            {
                session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
                return true;
            }
            AddGraphicsToPage(NWProperties.X1, x1, NWProperties.Y1, y1, NWProperties.X2, x2, NWProperties.Y2, y2, NWProperties.StrokeColor, receivedData.StrokeColor, NWProperties.StrokeWidth, receivedData.StrokeWidth);
            Clear();
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive);
            return false;
        }

        #endregion Network
    }
}
