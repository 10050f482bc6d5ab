/*
 * Provides a transparent TextureView layer that repaints whenever its surface becomes available or
 * changes size. OnDraw locks the surface canvas, clears it, hands the canvas and its size to
 * OnDrawEvent subscribers, then posts the frame. Callers can also call OnDraw directly to refresh
 * the layer.
 */
using Norritec.Shared.Graphics;
using Android.Graphics;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Paint = Android.Graphics.Paint;
using Point = System.Drawing.Point;

namespace WhiteboardAndroid.WhiteboardView
{
    public class BackgroundLayer : TextureView, TextureView.ISurfaceTextureListener
    {
        private Context localContext;
        public Color BackColor { get; set; }

        public event LayerOnDrawEvent OnDrawEvent;

        public BackgroundLayer(Context context)
            : base(context)
        {
            BackColor = Color.White;
            this.SurfaceTextureListener = this;
            // A non-opaque texture lets whatever lies beneath show through the cleared pixels.
            SetOpaque(false);

            localContext = context;
        }

        public void OnDraw()
        {
            // LockCanvas gives null while no surface exists, for example before
            // OnSurfaceTextureAvailable, and then nothing is drawn.
            var canvas = LockCanvas();
            if (canvas != null)
            {
                // Without subscribers the locked canvas is posted back untouched.
                if (OnDrawEvent != null)
                {
                    // In PorterDuff Clear mode the colour passed in does not affect the pixels,
                    // which are cleared to transparent.
                    canvas.DrawColor(BackColor, PorterDuff.Mode.Clear);
                    var e = new Norritec.Shared.Graphics.LayerOnDrawEventArg(canvas, canvas.Width, canvas.Height);
                    OnDrawEvent(this, e);
                }

                // Each locked canvas must be unlocked, or later locks on the surface cannot
                // succeed.
                UnlockCanvasAndPost(canvas);
            }
        }

        public void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height)
        {
            this.Invalidate();
            OnDraw();
        }

        public void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height)
        {
            this.Invalidate();
            OnDraw();
        }

        public void OnSurfaceTextureUpdated(SurfaceTexture surface)
        {
        }

        public bool OnSurfaceTextureDestroyed(SurfaceTexture surface)
        {
            // Returning true lets the framework release the SurfaceTexture itself.
            return true;
        }
    }
}
