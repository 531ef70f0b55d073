namespace AlsaLix.NetWork.Offline
{
    /// <summary>
    /// 云盘任务状态枚举
    /// </summary>
    enum OfflineTaskState
    {
        /// <summary>
        /// 任务完成
        /// </summary>
        Completed,
        /// <summary>
        /// 校验
        /// </summary>
        Checking,
        /// <summary>
        /// 下载中，可暂停
        /// </summary>
        Downloading
    }
}
