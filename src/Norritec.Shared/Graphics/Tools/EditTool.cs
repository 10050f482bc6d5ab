using Norritec.Shared.Network;
using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    /// <summary>
    /// Selects a graphic by a tap and hands the pointer events to that graphic's own tool, which moves,
    /// resizes or deletes it. The device that selects tells the others (Select with the key, 0 to deselect);
    /// they follow its edits on the same graphic.
    /// </summary>
    public class EditTool : BaseTool
    {
        private const uint BackgroundImageKey = 0xFFFFFFFF;

        /// <summary>
        /// The tool of the graphic being edited.
        /// </summary>
        internal BaseTool tool;

        private TransmitGraphicDataEvent editToolHandler;

        public override string ObjType
        {
            get { return "EditTool"; }
        }

        public bool IsEditing
        {
            get { return graphic != null; }
        }

        /// <summary>
        /// The handler the edited graphic's tool sends its edits to.
        /// </summary>
        public void SetEventHandlers(TransmitGraphicDataEvent handler)
        {
            editToolHandler = handler;
        }

        public uint GetEditObjectKey()
        {
            return graphic != null ? graphic.Key : 0;
        }

        public void SelectObject(BaseGraphics selected)
        {
            Select(selected, false);
        }

        private void Select(BaseGraphics selected, bool remote)
        {
            Clear(!remote);
            selected.SelectObject();
            graphic = selected;
            remoteEditMode = remote;
            tool = selected.GetTool();
            tool.SetSession(session);
            tool.TransmitGraphicDataCB += editToolHandler;
            tool.BeginEdit(remote, selected);
            if (!remote)
                TransmitGraphicData(GraphicType.Select, NWProperties.Key, selected.Key);
        }

        /// <summary>
        /// Ends editing; with transmit, tells the others when this device was the one editing.
        /// </summary>
        public void Clear(bool transmit)
        {
            if (graphic != null)
            {
                graphic.DeselectObject();
                if (transmit && !remoteEditMode)
                    TransmitGraphicData(GraphicType.Select, NWProperties.Key, 0u);
                tool.TransmitGraphicDataCB -= editToolHandler;
            }
            graphic = null;
            tool = null;
            remoteEditMode = false;
            Clear();
        }

        public override void Draw(object canvas, MBGraphics mbGraphics)
        {
            if (tool != null)
                tool.Draw(canvas, mbGraphics);
        }

        /// <summary>
        /// A tap on the delete icon deletes; a tap selects the topmost graphic under it (a second tap on a text edits it) or deselects;
        /// while editing, down/move/up go to the graphic's tool.
        /// </summary>
        /// <returns>true when the event was used.</returns>
        public bool PointerEvents(BaseContainer container, BackgroundImage backgroundImage, PointerEventsArg e)
        {
            if (e.action == PointerActions.SingleTap)
            {
                if (IsEditing && !remoteEditMode && tool.TapDelete(e))
                    return true;
                BaseGraphics hit = container.GetContains(e.x, e.y);
                if (hit == null && backgroundImage != null && backgroundImage.Contains(e.x, e.y))
                    hit = backgroundImage;
                if (hit != null && hit == graphic && !remoteEditMode)
                {
                    if ((hit.Capabilities & BaseGraphics.Capability.CanEdit) != 0)
                        tool.EditAction();
                    return true;
                }
                if (hit != null)
                {
                    Select(hit, false);
                    return true;
                }
                if (IsEditing && !remoteEditMode)
                {
                    Clear(true);
                    return true;
                }
                return false;
            }

            if (!IsEditing || remoteEditMode)
                return false;
            BaseTool editingTool = tool;
            switch (e.action)
            {
                case PointerActions.Down:
                    return editingTool.OnEditPointerDown(e);
                case PointerActions.Move:
                    return editingTool.OnEditPointerMove(e);
                case PointerActions.Up:
                    return editingTool.OnEditPointerUp(e);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Follows another device's editing: Select starts or ends it, other messages move the selected graphic.
        /// </summary>
        public bool ReceiveGraphicObject(BaseContainer container, BackgroundImage backgroundImage, DataBuffer message, GraphicType type)
        {
            if (type == GraphicType.Select)
            {
                DecodeReceviedPropertiesMessage(message);
                BaseGraphics selected = ReceivedKey == BackgroundImageKey ? backgroundImage : container.GetGraphicByKey(ReceivedKey);
                if (selected == null)
                    Clear(false);
                else
                    Select(selected, true);
                return true;
            }
            if (tool != null && !tool.ReceiveEdit(message, type))
                Clear(false);
            return true;
        }
    }
}
