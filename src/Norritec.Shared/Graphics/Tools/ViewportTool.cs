using Norritec.Shared.Network;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    /// <summary>
    /// Receives the presenter's viewport (left, top, right, bottom in page coordinates), makes this device
    /// follow it and shows its border.
    /// </summary>
    public class ViewportTool : BaseTool
    {
        public override string ObjType
        {
            get { return "ViewportTool"; }
        }

        public override bool PointerEvents(PointerEventsArg e)
        {
            return false;
        }

        protected override BaseGraphics CreateBaseGraphics(params object[] properties)
        {
            return new Viewport(properties);
        }

        public override bool ReceiveGraphicObject(DataBuffer message, GraphicType type)
        {
            message.DecodeUInt32(ByteOrder.LittleEndian);
            float left = message.DecodeFloat(ByteOrder.LittleEndian);
            float top = message.DecodeFloat(ByteOrder.LittleEndian);
            float right = message.DecodeFloat(ByteOrder.LittleEndian);
            float bottom = message.DecodeFloat(ByteOrder.LittleEndian);

            session.SetPresenterViewport(right - left, bottom - top, (left + right) / 2, (top + bottom) / 2);
            AddGraphicsToPage(NWProperties.X1, left, NWProperties.Y1, top, NWProperties.X2, right, NWProperties.Y2, bottom);
            session.GridRecalculate();
            session.RefreshGraphics(DrawInvalidateType.drawtype_interactive | DrawInvalidateType.drawtype_whiteboard | DrawInvalidateType.drawtype_background);
            return false;
        }
    }
}
