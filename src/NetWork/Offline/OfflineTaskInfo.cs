/*
 * Shapes of the offline-download info response: the task list with remaining quota and VIP time,
 * and for each task its name, link, state, progress counts and speed.
 */
using System.Collections.Generic;

namespace AlsaLix.NetWork.Offline
{
    internal class OfflineTaskInfo
    {
        public List<OfflineTask> List { get; set; }

        /// <summary>
        /// 剩余配额
        /// </summary>
        public int QuotaCount { get; set; }

        public string VipTime { get; set; }
    }

    internal class OfflineTask
    {
        public string Name { get; set; }

        public string Link { get; set; }

        public OfflineTaskState State { get; set; }

        public long DownloadedCount { get; set; }

        public long TotalCount { get; set; }

        /// <summary>
        /// 字节每秒
        /// </summary>
        public long Speed { get; set; }
    }
}
