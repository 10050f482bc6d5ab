namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Layers to redraw, as bits of the mask given to Session.RefreshGraphics.
    /// </summary>
    public static class DrawInvalidateType
    {
        public const int drawtype_interactive = 1;
        public const int drawtype_whiteboard = 2;
        public const int drawtype_background = 4;
    }
}
