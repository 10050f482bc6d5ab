using Norritec.Shared.Network;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    /// <summary>
    /// Edits the background image and receives the one another device sets:
    /// [float width][float height][Int32 length][file bytes], placed centred on the page origin.
    /// </summary>
    public class BackgroundImageTool : BaseTool
    {
        public override string ObjType
        {
            get { return "BackgroundImageTool"; }
        }

        public override bool PointerEvents(PointerEventsArg e)
        {
            return false;
        }

        public override bool ReceiveGraphicObject(DataBuffer message, GraphicType type)
        {
            float width = message.DecodeFloat(ByteOrder.LittleEndian);
            float height = message.DecodeFloat(ByteOrder.LittleEndian);
            int length = message.DecodeInt32(ByteOrder.LittleEndian);
            if (length <= 0 || length > message.Length)
                return false;

            BackgroundImage image = new BackgroundImage();
            image.SetFileBytes(message.GetBytes(length), true);
            image.EditMove(-width / 2, -height / 2, width / 2, height / 2);
            image.UpdateLastPositionRect();
            image.SetSession(session, false);
            AddGraphicsToPage(image);
            return false;
        }
    }
}
