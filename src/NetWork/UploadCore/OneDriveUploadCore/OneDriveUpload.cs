/*
 * Uploads one file to OneDrive through an upload session, one block at a time. The public
 * constructor opens the session synchronously and marks the task Faulted when no URL comes back;
 * the other constructor restores a saved Info and state. Start calls NextBlock, which builds a 5
 * MB block beginning at Info.UploadedLength and runs it on a new thread. Each completion handler,
 * under a lock on Info, either fails the task, chains the next block or marks the task Completed.
 * Stop takes the same lock, so a completion that arrives after a pause sees Paused and starts
 * nothing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.UploadCore.OneDriveUploadCore
{
    /// <summary>
    /// OneDrive 上传: 按序逐块 (5 MB) PUT 到服务开出的上传会话
    /// </summary>
    internal class OneDriveUpload : UploadTask, IUpload
    {
        internal const long BlockSize = 5 * 1024 * 1024;

        public OneDriveUploadInfo Info { get; }

        private OneDriveUploadThread _thread;

        /// <param name="oneDrivePath">目标文件夹, 文件名不变</param>
        public OneDriveUpload(OneDriveUser user, string filePath, string oneDrivePath)
        {
            Info = new OneDriveUploadInfo
            {
                FilePath = filePath,
                FileSize = new FileInfo(filePath).Length,
                UploadUrl = Task.Run(() => user.CreateUploadSession(oneDrivePath.TrimEnd('/') + "/" + Path.GetFileName(filePath))).Result
            };
            // Writes StateValue, so no state-changed event is raised while the task is being
            // constructed.
            if (Info.UploadUrl == null) StateValue = UploadStateEnum.Faulted;
        }

        /// <summary>
        /// 由设置中保存的信息恢复
        /// </summary>
        internal OneDriveUpload(OneDriveUploadInfo info, UploadStateEnum state)
        {
            Info = info;
            StateValue = state;
        }

        public string FilePath => Info.FilePath;

        public string Type => "OneDrive";

        public int ThreadNum { get; set; } = 1;

        /// <summary>
        /// Reports Info.UploadedLength, a byte count; UploadTask.UploadSpeed divides changes in
        /// this value by the elapsed seconds.
        /// </summary>
        public override float UploadPercentage => Info.UploadedLength;

        public Cookies UserCookies { get; set; }

        public long FileSize => Info.FileSize;

        public void Start()
        {
            // Without an upload session there is nothing to send to, so Start does nothing.
            if (State == UploadStateEnum.Uploading || State == UploadStateEnum.Completed || Info.UploadUrl == null) return;
            State = UploadStateEnum.Uploading;
            NextBlock();
        }

        private void NextBlock()
        {
            // Example: FileSize 12582912 (12 MB) gives blocks [0, 5242880), [5242880, 10485760)
            // and [10485760, 12582912); Math.Min clips the last block to the end of the file.
            _thread = new OneDriveUploadThread(Info, new OneDriveUploadBlock
            {
                From = Info.UploadedLength,
                To = Math.Min(Info.UploadedLength + BlockSize, Info.FileSize)
            });
            _thread.ThreadCompletedEvent += Thread_ThreadCompletedEvent;
            new Thread(_thread.Start).Start();
        }

        private void Thread_ThreadCompletedEvent(OneDriveUploadThread thread)
        {
            lock (Info)
            {
                // A completion that arrives after Stop, or after the task has already failed, is
                // ignored.
                if (State != UploadStateEnum.Uploading) return;
                // 块没传完就是出错了 (源文件读不了): 任务失败, 可重新开始
                if (!thread.Block.Completed) State = UploadStateEnum.Faulted;
                else if (Info.UploadedLength < Info.FileSize) NextBlock();
                else State = UploadStateEnum.Completed;
            }
        }

        public void Save()
        {
            UploadTaskManager.Manager.Save(this, Info);
        }

        public void Stop()
        {
            lock (Info)
            {
                if (State != UploadStateEnum.Uploading && State != UploadStateEnum.Waiting) return;
                _thread?.Stop();
                State = UploadStateEnum.Paused;
            }
        }
    }
}
