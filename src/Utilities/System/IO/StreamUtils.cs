using ZALRELIN;

namespace System.IO
{
    public static class StreamUtils
    {
        private const int DefaultBufferSize = 81920;

        /// <summary>
        /// A task that copies source to destination from their current positions; run it with ExecuteTask, WaitDone or Start.
        /// </summary>
        public static AsyncTask CopyToAsync(this Stream source, Stream destination)
        {
            return CopyToAsync(source, destination, DefaultBufferSize);
        }

        /// <summary>
        /// A task that copies source to destination from their current positions; run it with ExecuteTask, WaitDone or Start.
        /// It reports progress when the source length is known and stops (failing) when cancelled.
        /// </summary>
        public static AsyncTask CopyToAsync(this Stream source, Stream destination, int bufferSize)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException("bufferSize");
            }
            return new CopyTask(source, destination, bufferSize);
        }

        private sealed class CopyTask : AsyncTask
        {
            private readonly Stream source;
            private readonly Stream destination;
            private readonly int bufferSize;

            public CopyTask(Stream source, Stream destination, int bufferSize)
                : base("CopyStream", null, null)
            {
                this.source = source;
                this.destination = destination;
                this.bufferSize = bufferSize;
            }

            protected override bool OnWork(object workUserState)
            {
                long length = this.source.CanSeek ? this.source.Length - this.source.Position : -1;
                byte[] buffer = new byte[this.bufferSize];
                long copied = 0;
                int read;
                while (this.CanContinue && (read = this.source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    this.destination.Write(buffer, 0, read);
                    copied += read;
                    if (length > 0)
                    {
                        this.OnProgress(copied * 100.0 / length);
                    }
                }

                if (!this.CanContinue)
                {
                    return false;
                }
                this.destination.Flush();
                return true;
            }
        }
    }
}
