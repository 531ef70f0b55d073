/*
 * Keeps every upload task in one process-wide manager and mirrors the tasks into the settings'
 * UploadList. TaskList keys are the positions 0..Count-1, matching the UploadList indexes. AddTask
 * appends a placeholder and then saves into it; Remove drops both entries at the same index and
 * renumbers; ReloadTask rebuilds the tasks from the list. A 500 ms timer starts waiting tasks
 * while fewer than DownloadParallelTask are uploading. Every state change of a subscribed task is
 * written back through Save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore;
using AlsaLix.NetWork.UploadCore.OneDriveUploadCore;
using AlsaLix.Storage;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.UploadCore
{
    /// <summary>
    /// 上传任务的单例管理器. 任务号是 0..Count-1 的位置, 删除后重新编号; 设置的 UploadList 与任务号一一对应
    /// </summary>
    internal class UploadTaskManager
    {
        public static UploadTaskManager Manager { get; } = new UploadTaskManager();

        public Dictionary<int, IUpload> TaskList { get; } = new Dictionary<int, IUpload>();

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so scheduling runs off the
        /// UI thread.
        /// </summary>
        private readonly Timer _managerTimer = new Timer { Interval = 500 };

        private UploadTaskManager()
        {
            _managerTimer.Elapsed += _managerTimer_Elapsed;
            // Scheduling begins as soon as the singleton is first touched; AutoManager turns it
            // off and on through Enabled.
            _managerTimer.Start();
        }

        public bool AutoManager
        {
            get { return _managerTimer.Enabled; }
            set { _managerTimer.Enabled = value; }
        }

        /// <summary>
        /// 每 500 ms 在同时上传数未满 (与下载共用 DownloadParallelTask) 时开始一个等待中的任务
        /// </summary>
        private void _managerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (TaskList.Values.Count(v => v.State == UploadStateEnum.Uploading) < Config.DefaultConfig.DownloadParallelTask)
            {
                // At most one task starts per tick. With a limit of 2 and nothing uploading, two
                // waiting tasks take two ticks (about 1 s) to start.
                TaskList.Values.FirstOrDefault(v => v.State == UploadStateEnum.Waiting)?.Start();
            }
        }

        /// <summary>
        /// 状态一变就存入设置
        /// </summary>
        private void Task_UploadStateChangedEvent(IUpload sender, UploadStateEnum newState)
        {
            sender.Save();
        }

        internal void Save(IUpload task, object info)
        {
            lock (Config.DefaultConfig)
            {
                // The task is looked up by reference. A removed task matches nothing and yields a
                // default pair whose Value is null, so nothing is written.
                var p = TaskList.FirstOrDefault(v => v.Value == task);
                if (p.Value == null) return;
                // Info is stored as a JObject so ReloadTask can rebuild it as the type named by
                // Type.
                Config.DefaultConfig.UploadList[p.Key] = new UploadItem { Type = task.Type, State = task.State, Info = JObject.FromObject(info) };
                Config.DefaultConfig.SaveToDefault();
            }
        }

        /// <summary>
        /// 由设置重建任务; 上传中断的任务重新等待
        /// </summary>
        public void ReloadTask()
        {
            LogHelper.Info("Reloading upload tasks");
            TaskList.Clear();
            foreach (var item in Config.DefaultConfig.UploadList)
            {
                // A task that was uploading when it was saved comes back as Waiting, so the timer
                // restarts it.
                var state = item.State == UploadStateEnum.Uploading ? UploadStateEnum.Waiting : item.State;
                // Any Type other than "OneDrive" is read as a net disk upload.
                var task = item.Type == "OneDrive"
                    ? (IUpload) new OneDriveUpload(item.Info.ToObject<OneDriveUploadInfo>(), state)
                    : new BaiduNetDiskUpload(item.Info.ToObject<BaiduNetDiskUploadInfo>(), state);
                task.UploadStateChangedEvent += Task_UploadStateChangedEvent;
                // Keys follow UploadList order, which keeps the index match.
                TaskList.Add(TaskList.Count, task);
            }
        }

        /// <summary>
        /// 任务在 AutoManager 开着时自动开始
        /// </summary>
        public void AddTask(IUpload task)
        {
            task.UploadStateChangedEvent += Task_UploadStateChangedEvent;
            lock (Config.DefaultConfig)
            {
                // The placeholder must exist before task.Save runs, because Save assigns
                // UploadList[key] and would throw on a missing index.
                Config.DefaultConfig.UploadList.Add(null);
                TaskList.Add(TaskList.Count, task);
            }
            task.Save();
        }

        public void Stop()
        {
            // The snapshot fixes which tasks get stopped before any state change fires events.
            foreach (var task in TaskList.Values.Where(v => v.State == UploadStateEnum.Uploading).ToArray())
            {
                task.Stop();
            }
        }

        public void Pause(int id)
        {
            if (TaskList.ContainsKey(id)) TaskList[id].Stop();
        }

        public void Start(int id)
        {
            if (TaskList.ContainsKey(id)) TaskList[id].Start();
        }

        public void Remove(int id)
        {
            if (!TaskList.ContainsKey(id)) return;
            // Stop runs while the task is still listed, so any save it triggers still finds the
            // task's index.
            TaskList[id].Stop();
            lock (Config.DefaultConfig)
            {
                TaskList.Remove(id);
                // 其余任务按原顺序重新编号
                var after = TaskList.OrderBy(v => v.Key).Select(v => v.Value).ToArray();
                TaskList.Clear();
                foreach (var task in after)
                {
                    TaskList.Add(TaskList.Count, task);
                }
                // Example: with tasks 0, 1 and 2, removing 1 gives the former task 2 the key 1.
                // RemoveAt(1) shifts its UploadList item to index 1 as well.
                Config.DefaultConfig.UploadList.RemoveAt(id);
                Config.DefaultConfig.SaveToDefault();
            }
        }

        public int GetTaskIdByPath(string path)
        {
            // 找不到时为 -1, 不分大小写
            return TaskList.Any(v => v.Value.FilePath.EqualsIgnoreCase(path))
                ? TaskList.First(v => v.Value.FilePath.EqualsIgnoreCase(path)).Key
                : -1;
        }
    }
}
