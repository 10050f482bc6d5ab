using Norritec.Shared.Graphics;

namespace Norritec.WhiteboardApp
{
    /// <summary>
    /// The display and touch side of the app (the activity), as WhiteboardApp and the VectorGraphicManager call it.
    /// Most calls come from worker threads.
    /// </summary>
    public interface IUserIO
    {
        void RedrawLayer(int layer);
        void ExecuteRedraw();
        void EnableTools();
        void DisableTools();
        void DisplayMessageDialog(string msg);
        void ShowConnectionState();
        void closeConnectionPopup_Click();
        void SetBackgroundImageIconState();
        void ShowAds();
        void DisableAds();
        void ShowPenRequest(int state);     // 0 = holding the pen, 1 = no pen, 2 = requested
        void ChooseTool(GraphicType newTool, GraphicType oldTool);
        void SetWidthToolRect(int thicknessIndex);
        void SetColorToolRect(uint color);
        void UpdateUserList(int count, string jsonData);
        void UpdateCountdownTimer(int secondsToGo);
    }

    /// <summary>
    /// Redraw layers, as bits: the activity tests 1, 2 and 4.
    /// </summary>
    public static class DisplayLayer
    {
        public const int InteractiveGraphics = 1;
        public const int Whiteboard = 2;
        public const int Background = 4;
    }

    public enum CustomerConnectionState
    {
        NotConnected = 0,
        Connecting,
        Connected,
        Disconnecting
    }

    public struct Settings
    {
        public bool showGridLines;
        public bool snapToGrid;
        public bool lockPen;
        public bool debugUseReleaseServer;
        public string loginID;
        public string userName;
        public string deviceID;
    }

    public delegate void GetTextforTextToolEvent(object sender, TextEventArgs e);
}

namespace Norritec.WhiteboardApp.Project
{
    public delegate void GraphicsRefreshEvent(object sender, GraphicsRefreshEventArg e);
}
