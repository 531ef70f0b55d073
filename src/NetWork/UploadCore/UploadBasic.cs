/*
 * Shared upload types: a state enum for a block or a whole upload, and the IUpload contract. An
 * upload is configured with cookies, domain, user agent and thread count, then driven by Start,
 * Save and Stop. Progress is read through UploadSpeed and UploadPercentage, and changes of State
 * are reported through UploadStateChangedEvent.
 */
using AlsaLix.Tools;
using Newtonsoft.Json;
using System;

namespace AlsaLix.NetWork.UploadCore
{
    #region 公用类

    /// <summary>
    /// 块上传状态
    /// </summary>
    internal enum UploadStateEnum
    {
        Waiting = 0,//等待中
        Uploading = 1,//上传中
        Paused = 2,//暂停
        Completed = 3,//完成
        Faulted = 4//错误
    }

    #endregion 公用类

    #region 文件上传接口类

    /// <summary>
    /// 上传接口类
    /// </summary>
    interface IUpload
    {
        string FilePath { get; }

        UploadStateEnum State { get; }

        string Type { get; }

        int ThreadNum { get; set; }

        long UploadSpeed { get; }

        float UploadPercentage { get; }

        Cookies UserCookies { get; set; }

        string Domain { get; set; }

        string UserAgent { get; set; }

        long FileSize { get; }

        event UploadEventDelegate.UploadStateChanged UploadStateChangedEvent;

        void Start();

        void Save();

        void Stop();
    }

    #endregion 文件上传接口类
}
