using System;

namespace Norritec.Shared.Graphics
{
    public delegate void LayerOnDrawEvent(object sender, LayerOnDrawEventArg e);

    public class LayerOnDrawEventArg : EventArgs
    {
        // Add a Constructor to the Event Argument.
        public LayerOnDrawEventArg(object canvas, int width, int height)
        {
            LayerCanvas = canvas;
            Width = width;
            Height = height;
        }

        // Our basic argument: Bitmap depends on platform (IOS, Android, Windows).
        public object LayerCanvas
        {
            get; set;
        }

        // In some Ondraw() calls, bitmap may be null, so we add bitmapWidth and bitmapHeight.
        public int Width
        {
            get; set;
        }
        public int Height
        {
            get; set;
        }
    }
}
