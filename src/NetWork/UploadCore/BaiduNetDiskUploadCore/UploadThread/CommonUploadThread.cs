/*
 * Uploads one block of a local file, on its own thread, as a numbered part of a net disk multipart
 * upload. Upload reads bytes From..To of Info.FilePath and passes them through the overridable
 * BytesHandle hook. It POSTs them with the upload id and with the block's Id as the part sequence;
 * on errno 0 it records the returned MD5 and marks the block completed. Stop sets _stop and aborts
 * the request in flight, after which failures are not logged and ThreadCompletedEvent is not
 * raised. Otherwise the event fires on success and on failure alike, and the caller checks
 * Block.Completed.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore.UploadThread
{
    /// <summary>
    /// 上传一块 (superfile2); 成功时块标为完成并记下 MD5, 失败时块保持未完成. 停止后不再报告
    /// </summary>
    internal class CommonUploadThread : IBaiduNetDiskUploadThread
    {
        public BaiduNetDiskUploadInfo Info { get; set; }

        public UploadBlock Block { get; set; }

        public long CompletedLength { get; private set; }

        public event Action<IBaiduNetDiskUploadThread> ThreadCompletedEvent;

        /// <summary>
        /// Kept so Stop can abort the request from another thread. That makes a blocked
        /// GetRequestStream or GetResponse throw into the catch below.
        /// </summary>
        private HttpWebRequest _request;

        private bool _stop;

        public CommonUploadThread(BaiduNetDiskUploadInfo info, UploadBlock block)
        {
            Info = info;
            Block = block;
        }

        /// <summary>
        /// 每块数据上传前经过这里
        /// </summary>
        public virtual byte[] BytesHandle(byte[] bytes)
        {
            return bytes;
        }

        public void Start()
        {
            new Thread(Upload).Start();
        }

        private void Upload()
        {
            try
            {
                // The block is the half-open range [From, To), so the buffer length is To - From;
                // e.g. From 4194304 and To 8388608 give a 4194304-byte buffer.
                var bytes = new byte[Block.To - Block.From];
                using (var fs = new FileStream(Info.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Seek(Block.From, SeekOrigin.Begin);
                    // Read may return fewer bytes than asked for, so the loop runs until the
                    // buffer is full.
                    for (var read = 0; read < bytes.Length;)
                    {
                        read += fs.Read(bytes, read, bytes.Length - read);
                    }
                }
                // The handled bytes are what gets sent and counted, so a subclass that changes the
                // length also changes CompletedLength.
                bytes = BytesHandle(bytes);
                _request = WebRequest.CreateHttp(
                    $"http://pcs.baidu.com/rest/2.0/pcs/superfile2?method=upload&path={Info.NetDiskPath.UrlEncode()}&uploadid={Info.UploadId}&partseq={Block.Id}");
                _request.Method = "POST";
                _request.Headers[HttpRequestHeader.Cookie] = Info.Cookies;
                using (var stream = _request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                using (var response = _request.GetResponse())
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    var j = JObject.Parse(sr.ReadToEnd());
                    // A nonzero errno becomes an exception, so it takes the same path as a network
                    // error and the block stays not completed.
                    if (j.Value<int>("errno") != 0) throw new IOException(j.ToString());
                    Block.Md5 = j.Value<string>("md5");
                }
                CompletedLength = bytes.Length;
                Block.Completed = true;
            }
            catch (Exception e)
            {
                if (_stop) return;
                LogHelper.Error($"upload block {Block.Id} error", e);
            }
            // Raised on this upload thread, not on the thread that called Start.
            if (!_stop) ThreadCompletedEvent?.Invoke(this);
        }

        public void Stop()
        {
            _stop = true;
            _request?.Abort();
        }
    }
}
