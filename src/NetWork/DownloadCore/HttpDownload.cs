/*
 * Runs a multi-threaded ranged download whose progress lives in DownloadInfo. CreateTaskInfo sizes
 * the file with HEAD and splits it into blocks, and GetTaskByInfo wraps new or saved info. Start
 * preallocates the file and gives each DownloadThread a free block; each finished thread takes the
 * next free one, and the last to finish marks the task Completed and runs CheckDelegate. A thread
 * that ends with its block unfinished faults the whole task. Pausing or faulting stops all threads
 * and saves the info as .downloading. Block hand-out and state changes share the lock on _threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.DownloadCore
{
    /// <summary>
    /// 多线程分块下载任务, 线程轮流用 Url 里的链接
    /// </summary>
    internal class HttpDownload
    {
        private DownloadStateEnum _downloadState;
        private FileStateEnum _fileState = FileStateEnum.Waiting;
        private readonly List<IDownloadThread> _threads = new List<IDownloadThread>();
        private Timer _speedTimer;
        /// <summary>
        /// Holds the completed byte total at the previous timer tick. DownloadSpeed is the
        /// difference from it.
        /// </summary>
        private long _lastLength;

        public string DownloadPath { get; set; }

        public DownloadInfo Info { get; set; }

        public string[] Url { get; set; }

        public Dictionary<string, string> Data => Info.Data;

        /// <summary>
        /// 下载完成后调用, 返回值成为 FileState
        /// </summary>
        public Func<HttpDownload, FileStateEnum> CheckDelegate { get; set; }

        /// <summary> 字节/秒, 每秒更新 </summary>
        public long DownloadSpeed { get; private set; }

        /// <summary> 已下载的字节数 </summary>
        public float DownloadPercentage => Info.Blocks.Sum(v => v.CompletedLength);

        public event EventHandler<StateChangedArgs> DownloadStateChangedEvent;

        public event EventHandler<FileStateChangedArgs> FileStateChangedEvent;

        public DownloadStateEnum DownloadState
        {
            get { return _downloadState; }
            set
            {
                _downloadState = value;
                DownloadStateChangedEvent?.Invoke(this, new StateChangedArgs { NewState = value });
            }
        }

        public FileStateEnum FileState
        {
            get { return _fileState; }
            set
            {
                _fileState = value;
                FileStateChangedEvent?.Invoke(this, new FileStateChangedArgs { NewState = value });
            }
        }

        /// <summary>
        /// 向服务器要文件长度 (HEAD), 按 blockSize 分块; 旧方案为一个线程下一整块
        /// </summary>
        public static async Task<DownloadInfo> CreateTaskInfo(string[] links, string path, int threadNum,
            bool userOldProgramme, Dictionary<string, string> data, Cookies cookies, long blockSize)
        {
            // Only the first link is asked for the length; the other links are not contacted here.
            var request = WebRequest.CreateHttp(links[0]);
            request.Method = "HEAD";
            if (cookies != null) request.Headers[HttpRequestHeader.Cookie] = cookies.ToString();
            long length;
            using (var response = await request.GetResponseAsync())
            {
                length = response.ContentLength;
            }
            if (userOldProgramme)
            {
                threadNum = 1;
                blockSize = length;
            }
            var blocks = new List<DownloadBlock>();
            // Blocks use inclusive ends: length 10 with blockSize 4 gives 0-3, 4-7 and 8-9, and
            // length 0 gives no blocks. blockSize must be positive or this loop never ends.
            for (long from = 0; from < length; from += blockSize)
            {
                blocks.Add(new DownloadBlock { From = from, To = Math.Min(from + blockSize, length) - 1 });
            }
            return new DownloadInfo
            {
                DownloadUrl = links,
                DownloadPath = path,
                ContentLength = length,
                ThreadNum = threadNum,
                Cookies = cookies?.ToString(),
                Data = data,
                Blocks = blocks
            };
        }

        /// <summary>
        /// 新建或续传 (块保留进度) 的任务, 状态为 Waiting
        /// </summary>
        public static HttpDownload GetTaskByInfo(DownloadInfo info)
        {
            return new HttpDownload
            {
                Info = info,
                Url = info.DownloadUrl,
                DownloadPath = info.DownloadPath,
                DownloadState = DownloadStateEnum.Waiting
            };
        }

        public void Start()
        {
            lock (_threads)
            {
                DownloadState = DownloadStateEnum.Downloading;
                // Each thread opens the file with FileMode.Open and seeks into it, so the file
                // must be created and sized first. OpenOrCreate keeps existing data when resuming.
                using (var file = new FileStream(DownloadPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    file.SetLength(Info.ContentLength);
                }
                _threads.Clear();
                for (var i = 0; i < Info.ThreadNum; i++)
                {
                    // Links are handed to threads in turn: with two links, threads 0 and 2 use the
                    // first and thread 1 the second.
                    var thread = new DownloadThread { ID = i, DownloadUrl = Url[i % Url.Length], Path = DownloadPath, Info = Info };
                    thread.ThreadCompletedEvent += Thread_ThreadCompletedEvent;
                    if (!Next(thread)) break;
                    _threads.Add(thread);
                }
                // Starting from the saved progress keeps bytes from an earlier session out of the
                // first speed reading.
                _lastLength = Info.Blocks.Sum(v => v.CompletedLength);
                _speedTimer = new Timer(delegate
                {
                    var length = Info.Blocks.Sum(v => v.CompletedLength);
                    DownloadSpeed = length - _lastLength;
                    _lastLength = length;
                }, null, 1000, 1000);
            }
            // 没有要下的块 (空文件, 或续传时已全部下完)
            if (_threads.Count == 0) Complete();
        }

        public void StopAndSave()
        {
            Stop(DownloadStateEnum.Paused);
        }

        /// <summary>
        /// 在锁内换状态, 之后完成的线程不再领新块; 然后停下所有线程并保存进度
        /// </summary>
        private void Stop(DownloadStateEnum state)
        {
            IDownloadThread[] threads;
            lock (_threads)
            {
                // Only a running task is stopped, so a second pause, or a fault after a pause,
                // does nothing.
                if (DownloadState != DownloadStateEnum.Downloading) return;
                DownloadState = state;
                threads = _threads.ToArray();
            }
            _speedTimer.Dispose();
            // Threads are stopped outside the lock. This lets a thread already inside its
            // completion handler take the lock and finish, so the join does not block forever.
            foreach (var thread in threads)
            {
                thread.ForceStop();
            }
            DownloadSpeed = 0;
            Info.Save(DownloadPath + ".downloading");
        }

        /// <summary>
        /// 给线程下一个没人下的块并启动它
        /// </summary>
        private bool Next(IDownloadThread thread)
        {
            // A block is free when it is neither finished nor held by a thread. Restart sets
            // Downloading while the lock is still held, so two threads never get the same block.
            var block = Info.Blocks.FirstOrDefault(v => !v.Completed && !v.Downloading);
            if (block == null) return false;
            thread.Block = block;
            thread.Restart();
            return true;
        }

        private void Thread_ThreadCompletedEvent(IDownloadThread thread)
        {
            // 块没下完就是出错了: 整个任务失败, 可刷新链接后重试
            if (!thread.Block.Completed)
            {
                Stop(DownloadStateEnum.Faulted);
                return;
            }
            lock (_threads)
            {
                // If the task is no longer running, the thread just stays idle. If no free block
                // is left, Complete is tried after the lock is released.
                if (DownloadState != DownloadStateEnum.Downloading || Next(thread)) return;
            }
            Complete();
        }

        private void Complete()
        {
            lock (_threads)
            {
                // Other threads may still be on their blocks, so only the last to finish passes
                // this check. The state test keeps the task from completing twice.
                if (DownloadState != DownloadStateEnum.Downloading || Info.Blocks.Any(v => !v.Completed)) return;
                DownloadState = DownloadStateEnum.Completed;
            }
            _speedTimer.Dispose();
            DownloadSpeed = 0;
            // Without a CheckDelegate, the file state becomes Unknown.
            FileState = CheckDelegate?.Invoke(this) ?? FileStateEnum.Unknown;
        }
    }
}
