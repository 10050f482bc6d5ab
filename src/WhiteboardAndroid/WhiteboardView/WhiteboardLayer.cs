/*
 * A transparent TextureView that draws by locking its canvas, clearing it and handing it to
 * OnDrawEvent subscribers along with its size, then posting the result. It registers itself as its
 * own surface texture listener, so it redraws whenever the surface becomes available or changes
 * size.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.App;

using Norritec.Shared.Graphics;


namespace WhiteboardAndroid.WhiteboardView
{
    public class WhiteboardLayer : TextureView, TextureView.ISurfaceTextureListener
    {
        Android.Content.Context localContext;

        public event LayerOnDrawEvent OnDrawEvent;

        public Android.Graphics.Color BackColor { get; set; }

        /// <summary>
        /// Non-opaque so that views underneath show through wherever subscribers draw nothing.
        /// </summary>
        public WhiteboardLayer(Android.Content.Context context) : base(context)
        {
            BackColor = Android.Graphics.Color.White;

            SurfaceTextureListener = this;
            SetOpaque(false);
            localContext = context;
        }

        /// <summary>
        /// LockCanvas returns null until the surface texture exists, in which case nothing happens.
        /// With no subscribers the canvas is posted without being cleared.
        /// </summary>
        public void OnDraw()
        {
            Canvas canvas = LockCanvas();
            if (canvas != null)
            {
                if (OnDrawEvent != null)
                {
                    // The Clear mode sets every pixel to transparent, so BackColor's colour has no
                    // visible effect here.
                    canvas.DrawColor(BackColor, Android.Graphics.PorterDuff.Mode.Clear);

                    Norritec.Shared.Graphics.LayerOnDrawEventArg arg =
                        new Norritec.Shared.Graphics.LayerOnDrawEventArg(canvas, canvas.Width, canvas.Height);

                    OnDrawEvent(this, arg);
                }

                UnlockCanvasAndPost(canvas);
            }
        }

        public void OnSurfaceTextureAvailable(SurfaceTexture surface, int width, int height)
        {
            Invalidate();
            OnDraw();
        }

        public void OnSurfaceTextureSizeChanged(SurfaceTexture surface, int width, int height)
        {
            Invalidate();
            OnDraw();
        }

        public void OnSurfaceTextureUpdated(SurfaceTexture surface) { }

        /// <summary>
        /// Returning true tells Android the view releases the surface texture itself after this
        /// callback, so no further drawing should reach it.
        /// </summary>
        public bool OnSurfaceTextureDestroyed(SurfaceTexture surface)
        {
            return true;
        }
    }
}
