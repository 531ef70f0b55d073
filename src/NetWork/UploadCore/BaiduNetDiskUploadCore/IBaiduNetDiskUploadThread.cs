/*
 * Upload worker for one UploadBlock that reports CompletedLength and raises ThreadCompletedEvent
 * with itself.
 */
using System;

namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore
{
    interface IBaiduNetDiskUploadThread
    {
        BaiduNetDiskUploadInfo Info { set; get; }
        UploadBlock Block { set; get; }

        long CompletedLength { get; }

        event Action<IBaiduNetDiskUploadThread> ThreadCompletedEvent;

        void Start();

        void Stop();
    }
}
