/*
 * Holds an encoded image as raw bytes, decodes it into an Android bitmap the first time it is
 * drawn, and stretches it over the object's X,Y to X2,Y2 rectangle. SetFileBytes resets the decode
 * state. SetSession with sendMsg true makes the next draw that has a bitmap first fit the image to
 * the canvas, unless a size is already set, and then send it once over the session. JSON import
 * and export carry only the properties. ExportImage and ImportImage move the raw bytes through a
 * zip entry named from Source plus the detected extension.
 */
using System;
using Android.Content;
using Android.Graphics;
using Newtonsoft.Json.Linq;
using Norritec.Shared.Graphics.Tools;
using Norritec.Shared.Core;
using Norritec.WhiteboardApp.Project;
using Norritec.Shared.Network;
using Norritec.Shared.Utilities;
using Norritec.VgmMessage;
using System.IO.Compression;

namespace Norritec.Shared.Graphics
{
    public class BackgroundImage : BaseGraphics
    {
        /// <summary>
        /// Decoded image, replaced on each CreateNativeImage call and null until the first
        /// successful decode, so OriginalWidth and OriginalHeight must not be read before then.
        /// When the canvas size is known the decode may be subsampled, so these dimensions can be
        /// smaller than the file's own.
        /// </summary>
        private Bitmap bitmap;
        public override string ObjType { get { return "BackgroundImage"; } }
        public int OriginalWidth { get { return bitmap.Width; } }
        public int OriginalHeight { get { return bitmap.Height; } }
        /// <summary>
        /// Factor chosen by ChooseInitialUserScale; stays 1 until SetInitialImageSize runs.
        /// </summary>
        float userScale = 1.0f;
        public BackgroundImage()
        {
            Init();
        }

        private void Init()
        {
            // Gives every instance the largest uint value as its Key.
            Key = uint.MaxValue;
        }

        /// <summary>
        /// Only edit and corner handles; the edge handles in the base default are left out.
        /// </summary>
        public override Capability Capabilities { get { return Capability.EditHandlesActive | Capability.CornerHandlesActive; } }

        /// <summary>
        /// Encoded file as received; it is decoded on the next Draw, and sent and zipped unchanged.
        /// </summary>
        byte[] fileBytes;
        /// <summary>
        /// False whenever new bytes arrive, which tells Draw to decode again.
        /// </summary>
        bool BitmapImageCreated;
        /// <summary>
        /// Once true, Draw leaves X..Y2 alone. It is set by SetFileBytes when asked, by
        /// SetInitialImageSize and by JSON import, and this class never clears it.
        /// </summary>
        bool BitmapSizeSet;
        /// <summary>
        /// One-shot request to send this image over session after the next draw that has a bitmap.
        /// </summary>
        bool SendMsg;
        Session session;
        /// <summary>
        /// Sets the image data to use on the next call to Draw.  0x424D = Bitmap [BM]
        /// </summary>
        /// <param name="fileBytes"></param>
        public void SetFileBytes(byte[] fileBytes, bool setBitmapSizeSetFlag = false)
        {
            // fileBytes must be non-null, because its Length is read here first.
            TraceLog.WriteLineThr("> filebytes : " + fileBytes.Length.ToString());
            this.fileBytes = fileBytes;
            BitmapImageCreated = false;
            // Clearing SendMsg cancels any pending send, so a caller that wants a send must call
            // SetSession after this.
            SendMsg = false;
            if (setBitmapSizeSetFlag)
                BitmapSizeSet = true;
            // Stores the detected extension in the Value property, which FileType reads back and
            // the zip entry name uses; an unknown format stores an empty string.
            PropSet(PropS_Value, GetImageExtension(fileBytes));
        }

        public string Source { get { return PropGetAsString(PropS_Source); } set { PropSet(PropS_Source, value); } }

        public string FileType { get { return PropGetAsString(PropS_Value); } }

        /// <summary>
        /// session must be non-null when sendMsg is true, since Draw calls SendGraphic on it.
        /// </summary>
        public void SetSession(Session session, bool sendMsg)
        {
            this.session = session;
            this.SendMsg = sendMsg;
        }

        public override void Draw(object context, MBGraphics mbGraphics)
        {
            Canvas canvas = (Canvas)context;
            // A failed decode returns without drawing and leaves the flag false, so every later
            // Draw tries again.
            if (!BitmapImageCreated)
            {
                // Arguments are passed height first, matching CreateNativeImage's parameter order.
                if (!CreateNativeImage(fileBytes, mbGraphics.GetCanvasHeight(), mbGraphics.GetCanvasWidth()))
                    return;
                BitmapImageCreated = true;
            }

            if (bitmap != null)
            {
                // Fitting runs before dest is computed, so the first draw already uses the new
                // rectangle.
                if (SendMsg && !BitmapSizeSet)
                    SetInitialImageSize(mbGraphics);

                Android.Graphics.Rect source = new Android.Graphics.Rect(0, 0, bitmap.Width, bitmap.Height);
                // Maps the page-space corners to canvas pixels. The whole bitmap is stretched into
                // this rectangle, so its shape follows the stored corners, not the image.
                Android.Graphics.Rect dest = new Android.Graphics.Rect((int)mbGraphics.ToCanvasX(X), (int)mbGraphics.ToCanvasY(Y), (int)(mbGraphics.ToCanvasX(X2)), (int)(mbGraphics.ToCanvasY(Y2)));
                canvas.DrawBitmap(bitmap, source, dest, null);
                if (SendMsg)
                {
                    // Cleared before sending so later draws do not send again.
                    SendMsg = false;
                    session.SendGraphic(CreateMessage());
                }
            }
        }
        /// <summary>
        /// If the image size is not set, the image will be resized to fit the session canvas
        /// </summary>
        /// <param name="mbGraphics"></param>
        private void SetInitialImageSize(MBGraphics mbGraphics)
        {
            // Bitmap size divided by the current view scale; with a scale of 2, a bitmap 400
            // pixels wide counts as 200.
            float bmPixelWidth = OriginalWidth / mbGraphics.CurrentScale();
            float bmPixelHeight = OriginalHeight / mbGraphics.CurrentScale();
            userScale = ChooseInitialUserScale(mbGraphics, bmPixelWidth, bmPixelHeight, 0.9f);
            // The image is centred on the canvas position of page point (0,0), and its corners are
            // then converted back to page coordinates. For example, an origin at canvas (500,400),
            // a 200x100 size and userScale 2 give canvas corners (300,300) and (700,500).
            float originCanvasX = mbGraphics.ToCanvasX(0);
            float originCanvasY = mbGraphics.ToCanvasY(0);
            float dx1 = originCanvasX - (bmPixelWidth * userScale) / 2;
            float dy1 = originCanvasY - (bmPixelHeight * userScale) / 2;
            X = mbGraphics.ToPageX(dx1);
            Y = mbGraphics.ToPageY(dy1);
            X2 = mbGraphics.ToPageX(dx1 + bmPixelWidth * userScale);
            Y2 = mbGraphics.ToPageY(dy1 + bmPixelHeight * userScale);
            BitmapSizeSet = true;
        }
        /// <summary>
        /// Chooses a scaling factor that will result in the image completely fitting within the session canvas at the initial drop location, 
        /// wilh default setting being 90% of the window height and width, whilst keeping the source proportions intact.
        /// </summary>
        /// <returns></returns>
        float ChooseInitialUserScale(MBGraphics mbGraphics, float bmPixelWidth, float bmPixelHeight, float proportion)
        {
            // With a 1000x800 canvas and proportion 0.9, a 2000x1000 image overflows both ways.
            // Its width ratio 0.5 is below its height ratio 0.8, so the result is 0.45. An image
            // that overflows on only one side is shrunk to that side. A side exactly equal to the
            // canvas drops to the last branch.
            if (mbGraphics.GetCanvasWidth() < bmPixelWidth && mbGraphics.GetCanvasHeight() < bmPixelHeight)
            {
                if (mbGraphics.GetCanvasWidth() / bmPixelWidth < mbGraphics.GetCanvasHeight() / bmPixelHeight)
                    return mbGraphics.GetCanvasWidth() * proportion / bmPixelWidth;
                else
                    return mbGraphics.GetCanvasHeight() * proportion / bmPixelHeight;
            }
            else if (mbGraphics.GetCanvasWidth() < bmPixelWidth && mbGraphics.GetCanvasHeight() > bmPixelHeight)
            {
                return mbGraphics.GetCanvasWidth() * proportion / bmPixelWidth;
            }
            else if (mbGraphics.GetCanvasWidth() > bmPixelWidth && mbGraphics.GetCanvasHeight() < bmPixelHeight)
            {
                return mbGraphics.GetCanvasHeight() * proportion / bmPixelHeight;
            }
            else
            {
                // The image fits, so the axis it fills most is chosen and grown in whole steps.
                // For 300x200, the width ratio 0.3 beats 0.25, and the loop stops at factor 3
                // because 900 is not below 900; it returns 2, giving 600 pixels. If factor 1
                // already reaches 90%, the fractional fit is returned instead, e.g. about 0.947
                // for an image 950 wide.
                int factor;
                if (bmPixelWidth / mbGraphics.GetCanvasWidth() > bmPixelHeight / mbGraphics.GetCanvasHeight())
                {
                    factor = 1;
                    while (bmPixelWidth * factor < mbGraphics.GetCanvasWidth() * proportion)
                        factor += 1;
                    return factor > 1 ? factor - 1 : mbGraphics.GetCanvasWidth() * proportion / bmPixelWidth;
                }
                else
                {
                    factor = 1;
                    while (bmPixelHeight * factor < mbGraphics.GetCanvasHeight() * proportion)
                        factor += 1;
                    return factor > 1 ? factor - 1 : mbGraphics.GetCanvasHeight() * proportion / bmPixelHeight;
                }
            }
        }

        // Creates a Bitmap object from an array of bytes.
        private bool CreateNativeImage(byte[] fileBytes, float canvasHeight,float canvasWidth)
        {

            // The previous bitmap is disposed before decoding, so it is released even if the new
            // decode fails.
            if (bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }

            try
            {
                // With no known canvas size, the image is decoded at full resolution.
                if (canvasHeight == 0 || canvasWidth == 0)
                {
                    bitmap = BitmapFactory.DecodeByteArray(fileBytes, 0, fileBytes.Length);
                }
                else
                {
                    // The first pass, with InJustDecodeBounds set, fills only OutWidth and
                    // OutHeight. The second pass decodes with the chosen InSampleSize.
                    BitmapFactory.Options options = new BitmapFactory.Options
                    {
                        InJustDecodeBounds = true
                    };
                    BitmapFactory.DecodeByteArray(fileBytes, 0, fileBytes.Length, options);
                    options.InSampleSize = CalculateInSampleSize(options, (int)canvasWidth, (int)canvasHeight);
                    options.InJustDecodeBounds = false;
                    bitmap = BitmapFactory.DecodeByteArray(fileBytes, 0, fileBytes.Length, options);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. A thrown exception and a null result from BitmapFactory
                // both end as a false return.
                TraceLog.WriteLineThr("Exception decoding bitmap: " + e.Message);
            }
            return bitmap != null;

        }
        /// <summary>
        /// Returns a power of two. For a 4000x3000 image and a 1000x800 canvas, the halves are 2000
        /// and 1500; the loop doubles to 2 and stops, because 2000/2 is not above 1000, so the
        /// image decodes at 2000x1500. Images within the canvas keep 1.
        /// </summary>
        int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;

            if (height > reqHeight || width > reqWidth)
            {

                int halfHeight = height / 2;
                int halfWidth = width / 2;

                // Calculate the largest inSampleSize value that is a power of 2 and keeps both
                // height and width larger than the requested height and width.
                while ((halfHeight / inSampleSize) > reqHeight && (halfWidth / inSampleSize) > reqWidth)
                {
                    inSampleSize *= 2;
                }
            }

            return inSampleSize;
        }

        public override BaseTool GetTool()
        {
            // Returns a fresh tool object on every call.
            return new BackgroundImageTool();
        }




        /// <summary>
        /// Writes the properties under a single key equal to ObjType, so node gains a
        /// "BackgroundImage" entry.
        /// </summary>
        public bool ExportJson(JObject node)
        {
            JObject child = new JObject();
            ExportPropertiesJson(child);
            node.Add(ObjType, child);
            return true;
        }

        /// <summary>
        /// Returns null when node is null, has no "BackgroundImage" object, or its properties fail
        /// to import. The image bytes are not read here and must come from ImportImage or
        /// SetFileBytes.
        /// </summary>
        public static BackgroundImage ImportJson(JObject node, Session session, bool sendMsg)
        {
            if (node == null)
                return null;
            BackgroundImage image = new BackgroundImage();
            if (!image.ImportPropertiesJson(node))
                return null;
            image.SetSession(session, sendMsg);
            return image;
        }
        private bool ImportPropertiesJson(JObject node)
        {
            JObject child = (JObject)node[ObjType];
            if (child == null)
                return false;
            if (!ImportPropertiesJson(child,propertyList))
                return false;
            // Imported corners are kept as loaded instead of being refitted on the first draw.
            BitmapSizeSet = true;
            return true;
        }

        public bool ExportImage(ZipArchive archive)
        {
            // The entry name is Source followed by FileType, e.g. Source "img1" with ".png" gives
            // "img1.png". ImportImage looks up the same name.
            return ZipArchiveUtils.SaveBinary(archive, Source + FileType, fileBytes);
        }

        public  bool ImportImage(ZipArchive archive)
        {
            // Writes straight into fileBytes without touching the Value property or the decode
            // flags.
            return ZipArchiveUtils.LoadBinary(archive, Source + FileType, out fileBytes);
        }

        #region ImageType
        public static string GetImageExtension(byte[] fileBytes)
        {
            // Compares the leading bytes against fixed signatures and returns the matching
            // extension; null or unmatched input gives an empty string.
            if (fileBytes != null)
            {
                if (ByteArrayCompare(new byte[] { 0x42, 0x4D }, fileBytes))
                    return ".bmp";
                if (ByteArrayCompare(new byte[] { 0x47, 0x49, 0x46 }, fileBytes))
                    return ".gif";
                if (ByteArrayCompare(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, fileBytes))
                    return ".png";
                if (ByteArrayCompare(new byte[] { 0x49, 0x49, 0x2A }, fileBytes))
                    return ".tiff";
                if (ByteArrayCompare(new byte[] { 0x4D, 0x4D, 0x2A }, fileBytes))
                    return ".tiff";
                if (ByteArrayCompare(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, fileBytes) ||
                        ByteArrayCompare(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1 }, fileBytes))
                    return ".jpeg";
            }
            return string.Empty;
        }

        /// <summary>
        /// True when array2 starts with array1; a shorter array2 gives false instead of an index
        /// error.
        /// </summary>
        private static bool ByteArrayCompare(byte[] array1, byte[] array2)
        {
            if (array1.Length > array2.Length)
                return false;
            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }

        public DataBuffer CreateMessage()
        {
            // The payload is the raw file bytes plus the object's page Width and Height; the
            // buffer size is the byte count plus 50.
            return DataBuffer.CreateBuffer(50 + fileBytes.Length, (short)VgmMessageType.VgmGraphicObject, (short)GraphicType.BackgroundImage, Width, Height, fileBytes);
        }

        #endregion ImageType
    }
}
