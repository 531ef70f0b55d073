/*
 * Uploads one local file to Baidu in resumable blocks. All progress sits in
 * BaiduNetDiskUploadInfo, which Save hands to UploadTaskManager and the second constructor
 * restores. Start runs Run on a new thread: it gets an upload id once, then calls NextBlock
 * ThreadNum times. Each finished thread calls NextBlock again, and when no block is left the last
 * thread to finish calls Create. A thread that ends with its block unfinished halts the task as
 * Faulted. Thread hand-out and state changes share the lock on _threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore.UploadThread;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore
{
    /// <summary>
    /// 百度网盘分块上传: precreate 取得 uploadid, 各块经 superfile2 上传 (ThreadNum 块同时), 最后 create 按序合成文件
    /// </summary>
    internal class BaiduNetDiskUpload : UploadTask, IUpload
    {
        public BaiduNetDiskUploadInfo Info { get; }

        private readonly List<IBaiduNetDiskUploadThread> _threads = new List<IBaiduNetDiskUploadThread>();

        /// <param name="netDiskPath">目标文件夹, 文件名不变</param>
        public BaiduNetDiskUpload(BaiduNetDiskUser user, string filePath, string netDiskPath, bool encrypt, long blockSize = 4 * 1024 * 1024)
        {
            Info = new BaiduNetDiskUploadInfo
            {
                FilePath = filePath,
                NetDiskPath = netDiskPath.TrimEnd('/') + "/" + Path.GetFileName(filePath),
                FileSize = new FileInfo(filePath).Length,
                Encrypt = encrypt,
                Cookies = Task.Run(() => user.GetCookies()).Result.ToString()
            };
            // Blocks have exclusive ends. A 10 MB file with 4 MB blocks gives 0-4, 4-8 and 8-10 MB
            // with Ids 0, 1 and 2; an empty file gives none.
            for (long from = 0; from < Info.FileSize; from += blockSize)
            {
                Info.Blocks.Add(new UploadBlock { Id = Info.Blocks.Count, From = from, To = Math.Min(from + blockSize, Info.FileSize) });
            }
        }

        /// <summary>
        /// 由设置中保存的信息恢复
        /// </summary>
        internal BaiduNetDiskUpload(BaiduNetDiskUploadInfo info, UploadStateEnum state)
        {
            Info = info;
            StateValue = state;
        }

        public string FilePath => Info.FilePath;

        public string Type => "BaiduNetDisk";

        public int ThreadNum { get; set; } = 4;

        /// <summary> 已完成块的字节数 </summary>
        public override float UploadPercentage => Info.Blocks.Where(v => v.Completed).Sum(v => v.To - v.From);

        public Cookies UserCookies
        {
            get { return new Cookies(Info.Cookies); }
            set { Info.Cookies = value.ToString(); }
        }

        public long FileSize => Info.FileSize;

        public void Start()
        {
            // A start while running or after completion is ignored. A paused or faulted task
            // resumes from its saved blocks.
            if (State == UploadStateEnum.Uploading || State == UploadStateEnum.Completed) return;
            State = UploadStateEnum.Uploading;
            new Thread(Run).Start();
        }

        private void Run()
        {
            // A resumed task keeps its upload id, so precreate runs only once per upload.
            if (Info.UploadId == null)
            {
                var j = Post("precreate", new Dictionary<string, string>
                {
                    ["path"] = Info.NetDiskPath,
                    ["size"] = Info.FileSize.ToString()
                });
                if (j == null)
                {
                    Halt(UploadStateEnum.Faulted);
                    return;
                }
                Info.UploadId = j.Value<string>("uploadid");
            }
            // Each call starts at most one thread. For an empty file the first call goes straight
            // to Create, and later calls return because the state has left Uploading.
            for (var i = 0; i < ThreadNum; i++)
            {
                NextBlock();
            }
        }

        /// <summary>
        /// 开始下一个未完成且无人上传的块; 没有时, 最后一个线程结束后 create
        /// </summary>
        private void NextBlock()
        {
            lock (_threads)
            {
                if (State != UploadStateEnum.Uploading) return;
                // A block is free when it is unfinished and no running thread holds it; threads
                // leave the list when they end.
                var block = Info.Blocks.FirstOrDefault(v => !v.Completed && _threads.All(t => t.Block != v));
                if (block == null)
                {
                    // Only the last thread to end finds the list empty, so create runs once, after
                    // every block has finished.
                    if (_threads.Count == 0) Create();
                    return;
                }
                var thread = Info.Encrypt ? new EncryptionUploadThread(Info, block) : new CommonUploadThread(Info, block);
                thread.ThreadCompletedEvent += Thread_ThreadCompletedEvent;
                _threads.Add(thread);
                thread.Start();
            }
        }

        private void Thread_ThreadCompletedEvent(IBaiduNetDiskUploadThread thread)
        {
            lock (_threads)
            {
                // 已停止的线程不在表里
                if (!_threads.Remove(thread)) return;
                if (!thread.Block.Completed)
                {
                    Halt(UploadStateEnum.Faulted);
                    return;
                }
            }
            NextBlock();
        }

        private void Create()
        {
            var j = Post("create", new Dictionary<string, string>
            {
                ["path"] = Info.NetDiskPath,
                ["size"] = Info.FileSize.ToString(),
                ["uploadid"] = Info.UploadId,
                ["block_list"] = JsonConvert.SerializeObject(Info.Blocks.Select(v => v.Md5))
            });
            // State becomes Completed only when create returns errno 0.
            State = j == null ? UploadStateEnum.Faulted : UploadStateEnum.Completed;
        }

        /// <summary>
        /// pan.baidu.com/api 的请求, 出错 (errno 非 0) 时为 null
        /// </summary>
        private JObject Post(string api, Dictionary<string, string> data)
        {
            try
            {
                // Any exception, including a response that is not JSON, is logged and turned into
                // null, the same as a non-zero errno.
                var j = JObject.Parse(new HttpClient { Cookies = UserCookies }.Post(BaiduNetDiskUser.Pan + "/api/" + api, data));
                if (j.Value<int>("errno") == 0) return j;
                LogHelper.Error($"{api} error: {j.ToString(Formatting.None)}");
            }
            catch (Exception e)
            {
                LogHelper.Error(api + " error", e);
            }
            return null;
        }

        public void Save()
        {
            UploadTaskManager.Manager.Save(this, Info);
        }

        private void Halt(UploadStateEnum state)
        {
            lock (_threads)
            {
                // Clearing the list means later completion events from these threads find nothing
                // to remove, so they return.
                _threads.ForEach(v => v.Stop());
                _threads.Clear();
                State = state;
            }
        }

        public void Stop()
        {
            lock (_threads)
            {
                // Only a running or waiting task is paused. Halt takes the same lock again, which
                // Monitor allows on the same thread.
                if (State == UploadStateEnum.Uploading || State == UploadStateEnum.Waiting) Halt(UploadStateEnum.Paused);
            }
        }
    }
}
