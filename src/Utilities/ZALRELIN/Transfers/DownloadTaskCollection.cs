using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using ZALRELIN.Common;
using ZALRELIN.Tasks.Download;

namespace ZALRELIN.Transfers
{
    /// <summary>
    /// The downloads of DownloadServices: Add makes a task that downloads a URL into a folder; it stays here until it has run.
    /// </summary>
    public class DownloadTaskCollection
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly List<IDownloadFileTask> items = new List<IDownloadFileTask>();

        internal DownloadTaskCollection()
        {
        }

        public IDownloadFileTask Add(string directory, string fileName, string url, string referer, DownloadFileExistBehavior existBehavior, object userState)
        {
            DownloadFileTask task = new DownloadFileTask(this, directory, fileName, url, referer, existBehavior, userState);
            lock (this.items)
            {
                this.items.Add(task);
            }
            return task;
        }

        private void Remove(IDownloadFileTask task)
        {
            lock (this.items)
            {
                this.items.Remove(task);
            }
        }

        private sealed class DownloadFileTask : AsyncTask, IDownloadFileTask
        {
            private readonly DownloadTaskCollection owner;
            private readonly string directory;
            private readonly string fileName;
            private readonly string url;
            private readonly string referer;
            private readonly DownloadFileExistBehavior existBehavior;
            private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

            public DownloadFileTask(DownloadTaskCollection owner, string directory, string fileName, string url, string referer,
                DownloadFileExistBehavior existBehavior, object userState)
                : base("Download " + fileName, null, userState)
            {
                this.owner = owner;
                this.directory = directory;
                this.fileName = fileName;
                this.url = url;
                this.referer = referer;
                this.existBehavior = existBehavior;
            }

            public override void Cancel()
            {
                base.Cancel();
                this.cancellation.Cancel();
            }

            protected override bool OnWork(object workUserState)
            {
                string target = Path.Combine(this.directory, this.fileName);
                string temp = target + ".download";
                try
                {
                    Directory.CreateDirectory(this.directory);
                    Loger.WriteLine("Download " + this.url + " to " + target, LogLevel.Info);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, this.url))
                    {
                        if (!string.IsNullOrEmpty(this.referer))
                        {
                            request.Headers.Referrer = new Uri(this.referer);
                        }

                        using (HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseHeadersRead, this.cancellation.Token))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                this.ErrorCode = (int)response.StatusCode;
                                this.ErrorText = string.Format("Download {0} failed: {1} {2}", this.url, (int)response.StatusCode, response.ReasonPhrase);
                                Loger.WriteLine(this.ErrorText, LogLevel.Error);
                                return false;
                            }

                            long length = response.Content.Headers.ContentLength ?? -1;
                            using (Stream source = response.Content.ReadAsStream(this.cancellation.Token))
                            {
                                using (FileStream dest = new FileStream(temp, FileMode.Create, FileAccess.Write))
                                {
                                    byte[] buffer = new byte[81920];
                                    long total = 0;
                                    int read;
                                    while (this.CanContinue && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        dest.Write(buffer, 0, read);
                                        total += read;
                                        if (length > 0)
                                        {
                                            this.OnProgress(total * 100.0 / length);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (!this.CanContinue)
                    {
                        return false;
                    }
                    File.Move(temp, target, this.existBehavior == DownloadFileExistBehavior.Overwrite);
                    this.OnProgress(100);
                    return true;
                }
                catch (OperationCanceledException) when (this.IsCancelled)
                {
                    return false;
                }
                finally
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                    this.owner.Remove(this);
                }
            }
        }
    }
}
