// Stand-in for Android.Graphics (Mono.Android): Canvas, Paint, Path, Rect, Color, Bitmap, BitmapFactory and
// the path effects the whiteboard calls, handed on to SkiaSharp so drawing, text measuring, decoding and
// JPEG/PNG encoding are real.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) { this.argb = argb; }
        public Color(int r, int g, int b, int a) { argb = (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF); }

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;
        public int ToArgb() => argb;

        public static Color Argb(int a, int r, int g, int b) => new Color(r, g, b, a);
        public static Color Rgb(int r, int g, int b) => new Color(r, g, b, 255);

        public static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color DarkGray => new Color(unchecked((int)0xFFA9A9A9));
        public static Color Gray => new Color(unchecked((int)0xFF808080));
        public static Color LightBlue => new Color(unchecked((int)0xFFADD8E6));
        public static Color LightSkyBlue => new Color(unchecked((int)0xFF87CEFA));
        public static Color White => new Color(-1);
        public static Color Transparent => new Color(0);

        public override string ToString() => "#" + argb.ToString("X8");
        internal SKColor Sk => new SKColor((uint)argb);
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Multiply, Screen }

        internal static SKBlendMode Sk(Mode m) => (SKBlendMode)Enum.Parse(typeof(SKBlendMode), m.ToString());
    }

    public class PathEffect : Java.Lang.Object
    {
        internal SKPathEffect Sk;
    }

    public class DashPathEffect : PathEffect
    {
        public DashPathEffect(float[] intervals, float phase) { Sk = SKPathEffect.CreateDash(intervals, phase); }
    }

    public class Shader : Java.Lang.Object { }
    public class LinearGradient : Shader { }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;

        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Set(left, top, right, bottom); }

        public void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
        public override string ToString() => $"Rect({Left}, {Top} - {Right}, {Bottom})";
        internal SKRect Sk => new SKRect(Left, Top, Right, Bottom);
    }

    public class RectF : Java.Lang.Object
    {
        public float Left, Top, Right, Bottom;

        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        internal SKRect Sk => new SKRect(Left, Top, Right, Bottom);
    }

    public class Path : Java.Lang.Object
    {
        internal readonly SKPathBuilder Sk = new SKPathBuilder();

        public void MoveTo(float x, float y) { Sk.MoveTo(x, y); }
        public void LineTo(float x, float y) { Sk.LineTo(x, y); }
        public void Close() { Sk.Close(); }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public enum Cap { Butt, Round, Square }

        static SKTypeface typeface;
        internal static SKTypeface Typeface => typeface ??= SKFontManager.Default.MatchFamily("DejaVu Sans") ?? SKTypeface.Default;

        Style style = Style.Fill;
        PathEffect pathEffect;

        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public Cap StrokeCap { get; set; } = Cap.Butt;
        public bool AntiAlias { get; set; }
        public float TextSize { get; set; } = 12;

        public void SetStyle(Style s) { style = s; }
        public void SetARGB(int a, int r, int g, int b) { Color = new Color(r, g, b, a); }
        public PathEffect SetPathEffect(PathEffect effect) { pathEffect = effect; return effect; }

        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            using (var font = Font())
            {
                font.MeasureText(text.Substring(start, end - start), out SKRect r);
                bounds.Set((int)Math.Floor(r.Left), (int)Math.Floor(r.Top), (int)Math.Ceiling(r.Right), (int)Math.Ceiling(r.Bottom));
            }
        }

        public float MeasureText(string text)
        {
            using (var font = Font())
                return font.MeasureText(text);
        }

        internal SKFont Font() => new SKFont(Typeface, TextSize);

        internal SKPaint Sk()
        {
            return new SKPaint
            {
                Color = Color.Sk,
                StrokeWidth = StrokeWidth,
                StrokeCap = (SKStrokeCap)StrokeCap,
                IsAntialias = AntiAlias,
                Style = style == Style.Fill ? SKPaintStyle.Fill : style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill,
                PathEffect = pathEffect?.Sk,
            };
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum Config { Alpha8, Rgb565, Argb4444, Argb8888 }
        public enum CompressFormat { Jpeg, Png, Webp }

        internal readonly SKBitmap Sk;

        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return new Bitmap(bitmap);
        }

        public int Width => Sk.Width;
        public int Height => Sk.Height;
        public int GetPixel(int x, int y) => (int)(uint)Sk.GetPixel(x, y);

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var encoding = format == CompressFormat.Jpeg ? SKEncodedImageFormat.Jpeg : format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Webp;
            using (var image = SKImage.FromBitmap(Sk))
            using (var data = image.Encode(encoding, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        protected override void Dispose(bool disposing) { if (disposing) Sk.Dispose(); }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds;
            public int InSampleSize;
            public int OutWidth;
            public int OutHeight;
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            using (var sk = SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length)))
            using (var codec = SKCodec.Create(sk))
            {
                if (codec == null) return null;
                if (opts != null && opts.InJustDecodeBounds)
                {
                    opts.OutWidth = codec.Info.Width;
                    opts.OutHeight = codec.Info.Height;
                    return null;
                }
                var bmp = SKBitmap.Decode(codec, codec.Info.WithColorType(SKColorType.Bgra8888).WithAlphaType(SKAlphaType.Premul));
                if (bmp == null) return null;
                int sample = opts == null ? 1 : Math.Max(1, opts.InSampleSize);
                if (sample > 1)
                {
                    var small = bmp.Resize(new SKSizeI(Math.Max(1, bmp.Width / sample), Math.Max(1, bmp.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
                    bmp.Dispose();
                    bmp = small;
                }
                if (opts != null) { opts.OutWidth = bmp.Width; opts.OutHeight = bmp.Height; }
                return new Bitmap(bmp);
            }
        }
    }

    public class SurfaceTexture : Java.Lang.Object { }

    public class Canvas : Java.Lang.Object
    {
        internal readonly SKCanvas Sk;
        readonly Bitmap bitmap;

        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
            Sk = new SKCanvas(bitmap.Sk);
        }

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;

        public int Save() => Sk.Save();
        public void Restore() { Sk.Restore(); }
        public void Translate(float dx, float dy) { Sk.Translate(dx, dy); }
        public void Rotate(float degrees, float px, float py) { Sk.RotateDegrees(degrees, px, py); }

        public void DrawColor(Color color) { Sk.DrawColor(color.Sk, SKBlendMode.SrcOver); }
        public void DrawColor(Color color, PorterDuff.Mode mode) { Sk.DrawColor(color.Sk, PorterDuff.Sk(mode)); }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
            using (var p = paint.Sk()) Sk.DrawLine(startX, startY, stopX, stopY, p);
        }

        public void DrawLines(float[] pts, Paint paint) { DrawPoints(SKPointMode.Lines, pts, 0, pts.Length / 4 * 4, paint); }
        public void DrawPoints(float[] pts, int offset, int count, Paint paint) { DrawPoints(SKPointMode.Points, pts, offset, count, paint); }

        void DrawPoints(SKPointMode mode, float[] pts, int offset, int count, Paint paint)
        {
            var points = new SKPoint[count / 2];
            for (int i = 0; i < points.Length; i++) points[i] = new SKPoint(pts[offset + 2 * i], pts[offset + 2 * i + 1]);
            using (var p = paint.Sk()) Sk.DrawPoints(mode, points, p);
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            using (var p = paint.Sk()) Sk.DrawRect(SKRect.Create(left, top, right - left, bottom - top), p);
        }

        public void DrawOval(RectF oval, Paint paint)
        {
            using (var p = paint.Sk()) Sk.DrawOval(oval.Sk, p);
        }

        public void DrawPath(Path path, Paint paint)
        {
            using (var p = paint.Sk())
            using (var sk = path.Sk.Snapshot())
                Sk.DrawPath(sk, p);
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            using (var p = paint.Sk())
            using (var font = paint.Font())
                Sk.DrawText(text, x, y, SKTextAlign.Left, font, p);
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            using (var p = paint?.Sk() ?? new SKPaint())
            using (var image = SKImage.FromBitmap(bitmap.Sk))
            {
                var s = src?.Sk ?? new SKRect(0, 0, bitmap.Width, bitmap.Height);
                Sk.DrawImage(image, s, dst.Sk, new SKSamplingOptions(SKFilterMode.Linear), p);
            }
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            DrawBitmap(bitmap, null, new Rect((int)left, (int)top, (int)left + bitmap.Width, (int)top + bitmap.Height), paint);
        }

        protected override void Dispose(bool disposing) { if (disposing) Sk.Dispose(); }
    }
}
