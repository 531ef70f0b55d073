/*
 * Downloads one DownloadBlock on its own background thread. Restart marks the block busy and runs
 * Download, which requests the remaining byte range and writes it at the matching offset of an
 * existing file, advancing CompletedLength as it goes. Afterwards the block is released, and
 * unless a stop was asked for, ThreadCompletedEvent lets the owner decide what comes next.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.DownloadCore
{
    /// <summary>
    /// 用一个 Range 请求下载 Block 余下的部分, 写到文件的对应位置
    /// </summary>
    internal class DownloadThread : IDownloadThread
    {
        public int ID { get; set; }
        public string DownloadUrl { get; set; }
        public string Path { get; set; }
        public DownloadBlock Block { get; set; }
        public DownloadInfo Info { get; set; }

        /// <summary>
        /// 块下完或出错时触发 (被停止时不触发); 看 Block.Completed 分辨
        /// </summary>
        public event Action<IDownloadThread> ThreadCompletedEvent;

        private volatile bool _stop;
        private Thread _thread;
        private HttpWebRequest _request;

        private void Download()
        {
            try
            {
                _request = WebRequest.CreateHttp(DownloadUrl);
                _request.Timeout = 30000;
                _request.ReadWriteTimeout = 30000;
                if (Info.Cookies != null) _request.Headers[HttpRequestHeader.Cookie] = Info.Cookies;
                // Resumes where the block left off. With From 0, To 99 and 40 bytes done, this
                // asks for bytes 40-99.
                _request.AddRange(Block.From + Block.CompletedLength, Block.To);
                using (var response = _request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var file = new FileStream(Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    file.Seek(Block.From + Block.CompletedLength, SeekOrigin.Begin);
                    var buffer = new byte[65536];
                    int read;
                    while (!_stop && !Block.Completed &&
                           (read = stream.Read(buffer, 0, (int) Math.Min(buffer.Length, Block.To + 1 - Block.From - Block.CompletedLength))) > 0)
                    {
                        file.Write(buffer, 0, read);
                        Block.CompletedLength += read;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors after a stop come from the aborted request and are not logged.
                if (!_stop) LogHelper.Error($"Download block error: {DownloadUrl}", e);
            }
            Block.Downloading = false;
            if (!_stop) ThreadCompletedEvent?.Invoke(this);
        }

        /// <summary>
        /// 读完当前缓冲后停下, 等线程结束
        /// </summary>
        public void Stop()
        {
            _stop = true;
            // The join is skipped on the download thread itself. Without this, a stop issued from
            // inside the completion handler would wait on its own thread.
            if (_thread != Thread.CurrentThread) _thread?.Join();
        }

        /// <summary>
        /// 开一个新线程下载 (当前的) Block
        /// </summary>
        public void Restart()
        {
            _stop = false;
            Block.Downloading = true;
            _thread = new Thread(Download) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// 中断正在进行的请求再停下, 不等服务器的数据
        /// </summary>
        public void ForceStop()
        {
            _stop = true;
            _request?.Abort();
            Stop();
        }
    }
}
