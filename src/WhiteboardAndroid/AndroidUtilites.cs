using System;
using System.IO;
using Android.Content;
using Android.Net;

namespace Norritec.Shared.AndroidUtilites
{
    public static class AndroidUtilites
    {
        /// <summary>
        /// The name of the document a picker gave, e.g. "whiteboard.mbw" from
        /// file:///.../whiteboard.mbw or content://.../document/primary:Download/whiteboard.mbw.
        /// </summary>
        public static string GetFileName(Context context, Android.Net.Uri uri)
        {
            string name = uri.LastPathSegment ?? string.Empty;
            return name.Substring(name.LastIndexOfAny(new[] { '/', ':' }) + 1);
        }

        /// <summary>
        /// True when the device has a connected network (wifi or data).
        /// </summary>
        public static bool IsNetworkAvailable(Context context)
        {
            ConnectivityManager manager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            return manager != null && manager.ActiveNetworkInfo != null && manager.ActiveNetworkInfo.IsConnected;
        }
    }

    /// <summary>
    /// A write-only .NET stream over a Java output stream, so that .NET writers (ZipArchive)
    /// can write into a document that a ContentResolver opened.
    /// </summary>
    public class AndroidOutputStream : Stream
    {
        readonly Java.IO.OutputStream output;
        bool closed;

        public AndroidOutputStream(Java.IO.OutputStream output)
        {
            this.output = output;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            output.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !closed)
            {
                closed = true;
                output.Close();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
