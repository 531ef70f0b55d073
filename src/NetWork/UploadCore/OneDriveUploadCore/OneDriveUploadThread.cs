/*
 * Uploads one block of a local file to an upload URL with an HTTP PUT and reports back through
 * ThreadCompletedEvent. The block's byte range comes from Block.From and Block.To. On success the
 * thread adds the block's length to Info.UploadedLength and marks it Completed before raising the
 * event. A web error either counts the block as done, when the reply says the server already has
 * it, or retries Start on a new thread. Stop sets a flag that ends further retries and aborts the
 * current request.
 */
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AlsaLix.NetWork.UploadCore.OneDriveUploadCore
{
    class OneDriveUploadThread
    {
        public OneDriveUploadInfo Info { get; set; }
        public OneDriveUploadBlock Block { get; set; }
        public event Action<OneDriveUploadThread> ThreadCompletedEvent;
        internal OneDriveUploadThread(OneDriveUploadInfo info, OneDriveUploadBlock block)
        {
            Info = info;
            Block = block;

            // Marked as taken as soon as the thread object is created, before Start runs; Stop
            // clears it.
            Block.Uploading = true;
        }

        private bool _stop;
        private HttpWebRequest _request;
        private HttpWebResponse _response;
        public void Start()
        {
            // A block finished earlier still raises the event, so the caller moves on as if it had
            // just completed.
            if (Block.Completed)
            {
                ThreadCompletedEvent?.Invoke(this);
                return;
            }
            // Checked before each attempt, including retries, so Stop ends the retry chain.
            if (_stop) return;
            try
            {
                _request = (HttpWebRequest)WebRequest.Create(new Uri(Info.UploadUrl).AbsoluteUri);
                _request.Timeout = 60000;
                _request.ReadWriteTimeout = 60000;
                using (FileStream fs = new FileStream(Info.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Reads at most BlockSize bytes starting at Block.From; a short read near the
                    // end of the file is trimmed to the bytes actually read.
                    fs.Seek(Block.From, SeekOrigin.Begin);
                    byte[] buffer = new byte[OneDriveUpload.BlockSize];
                    var read = fs.Read(buffer, 0, buffer.Length);

                    if (read < buffer.Length)
                    {
                        byte[] part = new byte[read];
                        Array.Copy(buffer, part, read);
                        buffer = part;
                    }

                    _request.ContentLength = buffer.Length;
                    // The range end is inclusive, hence To - 1. Example: From 0 and To 327680 on a
                    // 1000000-byte file send "bytes 0-327679/1000000".
                    _request.Headers.Add("Content-Range", $"bytes {Block.From}-{Block.To - 1}/{Info.FileSize}");
                    _request.Method = "PUT";

                    using (var stream = _request.GetRequestStream())
                    {
                        stream.Write(buffer, 0, buffer.Length);
                    }

                    using (var response = _request.GetResponse() as HttpWebResponse)
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // An error member in a successful reply is only logged; the block still
                        // counts as uploaded below.
                        var j = JObject.Parse(sr.ReadToEnd());
                        if (j["error"] != null)
                            LogHelper.Error($"OneDriveUploadError: {j.ToString(Formatting.None)}");
                    }
                }

                Info.UploadedLength += Block.To - Block.From;
                Block.Completed = true;
                ThreadCompletedEvent?.Invoke(this);
            }
            catch (WebException e)
            {
                // A message containing this text ends the attempt silently, with no retry and no
                // event.
                if (e.Message.Contains("取消")) return;
                
                LogHelper.Error("upload data error", e);
                var stream = e.Response?.GetResponseStream();
                if (stream != null)
                {
                    using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                    {
                        var s = sr.ReadToEnd();
                        // These reply texts mean the server does not need this block again, so it
                        // is counted as uploaded instead of retried.
                        if (s.Contains("already been received") || s.Contains("itemNotFound"))
                        {
                            Info.UploadedLength += Block.To - Block.From;
                            Block.Completed = true;
                            ThreadCompletedEvent?.Invoke(this);
                            return;
                        }
                        LogHelper.Error("message: " + s);
                    }
                }
                // Any other web error retries the whole block at once on a new thread. Retries go
                // on until an attempt succeeds, the block is accepted, or Stop is called.
                new Thread(Start).Start();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The file can't be read: the block ends unfinished, and the caller fails the task.
                LogHelper.Error("upload data error", e);
                ThreadCompletedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Stops this block: later attempts return at once, and aborting the request makes an
        /// upload in flight end in the WebException handler.
        /// </summary>
        public void Stop()
        {
            _stop = true;
            Block.Uploading = false;
            _request?.Abort();
            _response?.Close();
        }
    }
}
