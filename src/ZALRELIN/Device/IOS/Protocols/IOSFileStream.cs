namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.IO;
    using ZALRELIN.Common;

    /// <summary>
    ///     A stream over an AFC file handle; with start and length it covers only that part of the file.
    /// </summary>
    public class IOSFileStream : Stream
    {
        private AFCClient client;
        private ulong handle;
        private AFCFileMode mode;
        private string path;
        private long start;
        private long length;
        private long position;
        private bool closed;

        public IOSFileStream(AFCFileService service, string path, AFCFileMode mode) : this(service, path, mode, 0, -1)
        {
        }

        public IOSFileStream(AFCFileService service, string path, AFCFileMode mode, long start, long length)
        {
            this.client = service.Client;
            this.path = path;
            this.mode = mode;
            this.start = start;
            this.length = length;
            if (this.client == null)
            {
                throw new IOException(string.Format("Open {0} failed: AFC service not started", path));
            }

            AFCErrorCode ret = this.client.FileOpen(path, mode, out this.handle);
            if (ret == AFCErrorCode.NotFound)
            {
                throw new FileNotFoundException(string.Format("Open {0} failed: not found", path), path);
            }
            if (ret != AFCErrorCode.Success)
            {
                throw new IOException(string.Format("Open {0} failed, error code={1}", path, (int)ret));
            }

            if (start > 0)
            {
                try
                {
                    this.Check(this.client.FileSeek(this.handle, start, SeekOrigin.Begin), "Seek");
                }
                catch
                {
                    this.Dispose();
                    throw;
                }
            }
        }

        public override bool CanRead
        {
            get { return !this.closed && (this.mode == AFCFileMode.ReadOnly || this.mode == AFCFileMode.ReadWrite); }
        }

        public override bool CanSeek
        {
            get { return !this.closed; }
        }

        public override bool CanWrite
        {
            get { return !this.closed && (this.mode == AFCFileMode.ReadWrite || this.mode == AFCFileMode.WriteNew); }
        }

        public override long Length
        {
            get
            {
                this.CheckOpen();
                if (this.length >= 0)
                {
                    return this.length;
                }

                long end;
                this.Check(this.client.FileSeek(this.handle, 0, SeekOrigin.End), "Seek");
                this.Check(this.client.FileTell(this.handle, out end), "Tell");
                this.Check(this.client.FileSeek(this.handle, this.start + this.position, SeekOrigin.Begin), "Seek");
                return end - this.start;
            }
        }

        public override long Position
        {
            get { return this.position; }
            set { this.Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
            // AFC writes reach the device file with each write request
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            this.CheckOpen();
            if (!this.CanRead)
            {
                throw new NotSupportedException("Stream is not readable");
            }

            if (this.length >= 0)
            {
                count = (int)Math.Min(count, Math.Max(0, this.length - this.position));
            }
            if (count <= 0)
            {
                return 0;
            }

            int read;
            this.Check(this.client.FileRead(this.handle, buffer, offset, count, out read), "Read");
            this.position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.CheckOpen();
            if (!this.CanWrite)
            {
                throw new NotSupportedException("Stream is not writable");
            }

            if (count > 0)
            {
                this.Check(this.client.FileWrite(this.handle, buffer, offset, count), "Write");
                this.position += count;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            this.CheckOpen();
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin:
                    target = offset;
                    break;
                case SeekOrigin.Current:
                    target = this.position + offset;
                    break;
                default:
                    target = this.Length + offset;
                    break;
            }
            if (target < 0)
            {
                throw new IOException("Seek before the beginning of the stream");
            }

            this.Check(this.client.FileSeek(this.handle, this.start + target, SeekOrigin.Begin), "Seek");
            this.position = target;
            return this.position;
        }

        public override void SetLength(long value)
        {
            this.CheckOpen();
            if (!this.CanWrite)
            {
                throw new NotSupportedException("Stream is not writable");
            }

            this.Check(this.client.FileSetSize(this.handle, this.start + value), "SetSize");
            if (this.length >= 0)
            {
                this.length = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.closed)
            {
                this.closed = true;
                AFCErrorCode ret = this.client.FileClose(this.handle);
                if (ret != AFCErrorCode.Success)
                {
                    Loger.WriteLine(string.Format("AFC close {0} failed, error code={1}", this.path, (int)ret), LogLevel.Error);
                }
            }
            base.Dispose(disposing);
        }

        private void CheckOpen()
        {
            if (this.closed)
            {
                throw new ObjectDisposedException(this.path);
            }
        }

        private void Check(AFCErrorCode ret, string operation)
        {
            if (ret != AFCErrorCode.Success)
            {
                throw new IOException(string.Format("AFC {0} {1} failed, error code={2}", operation, this.path, (int)ret));
            }
        }
    }
}
