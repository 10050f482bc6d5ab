using Norritec.Shared.Pointer;

namespace Norritec.Shared.Graphics.Tools
{
    /// <summary>
    /// Pan tool: draws nothing, so the page hands every pointer event to PanAndZoom.
    /// </summary>
    public class PanZoomTool : BaseTool
    {
        public override string ObjType
        {
            get { return "PanZoomTool"; }
        }

        public override bool PointerEvents(PointerEventsArg e)
        {
            return false;
        }
    }
}
