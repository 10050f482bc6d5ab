// Stand-in for the Java.Lang and Java.IO types of Mono.Android that the whiteboard calls.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }
        public override string ToString() => AbsolutePath;
    }

    /// <summary>A Java byte sink; here it hands the bytes on to a .NET stream.</summary>
    public class OutputStream : Java.Lang.Object
    {
        protected Stream Target;

        public OutputStream(Stream target) { Target = target; }

        public virtual void Write(byte[] buffer, int offset, int count) { Target.Write(buffer, offset, count); }
        public virtual void Flush() { Target.Flush(); }
        public virtual void Close() { Flush(); Target.Dispose(); }

        protected override void Dispose(bool disposing) { if (disposing) Target?.Dispose(); }
    }

    public class BufferedOutputStream : OutputStream
    {
        public BufferedOutputStream(Stream target) : base(new BufferedStream(target, 8192)) { }
    }
}
