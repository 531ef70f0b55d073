/*
 * Shared download types: the per-download state, the per-file state, and the contract for a worker
 * that fetches one DownloadBlock of a DownloadUrl into Path. When its part is done, a worker
 * raises ThreadCompletedEvent with itself as the argument, so one handler can tell its workers
 * apart by ID.
 */
using System;

namespace AlsaLix.NetWork.DownloadCore
{
    #region 公用类

    internal enum DownloadStateEnum
    {
        Created = 0,
        Waiting = 1,
        Downloading = 2,
        /// <summary>
        /// Values from Waiting on are distinct powers of two, although the enum has no Flags
        /// attribute.
        /// </summary>
        Paused = 4,
        Completed = 8,
        Canceled = 16,
        Faulted = 32,
    }

    internal enum FileStateEnum
    {
        Normal = 0,
        Error = 1,
        Unknown = 2,
        Unpacking = 3,
        Checking = 999,
        Waiting = 998
    }

    #endregion 公用类

    #region 文件下载线程接口类

    /// <summary>
    /// 下载线程的接口
    /// </summary>
    internal interface IDownloadThread
    {
        int ID { set; get; }
        string DownloadUrl { set; get; }
        string Path { set; get; }
        DownloadBlock Block { set; get; }
        DownloadInfo Info { set; get; }

        event Action<IDownloadThread> ThreadCompletedEvent;

        void Stop();
        void Restart();
        void ForceStop();
    }

    #endregion 文件下载线程接口类
}
