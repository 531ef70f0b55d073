/*
 * Keeps the process-wide list of download tasks and drives them: a 500 ms timer starts waiting
 * tasks within the configured limits and restarts ones that stay slow, while StartTask and
 * StartAll only mark tasks Waiting and leave the actual start to the timer. Tasks live in TaskList
 * under keys 0 to Count-1, and Config.DefaultConfig.DownloadList holds one saved entry per path.
 * Every add, removal or rewrite of either list happens under a lock on that config object. A
 * task's progress is kept in a sidecar file at its path plus ".downloading". ReloadTask rebuilds
 * tasks from that file, and the state handler writes or deletes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.Storage;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace AlsaLix.NetWork
{
    internal class DownloadTaskManager
    {
        /// <summary>
        /// Single shared instance; its private constructor starts the timer when the type is first
        /// used, so ticks run from then on.
        /// </summary>
        public static DownloadTaskManager Manager { get; } = new DownloadTaskManager();

        /// <summary>
        /// Keys are assigned as TaskList.Count at insertion and renumbered by RemoveTask, so they
        /// stay 0 to Count-1; callers use them as task ids.
        /// </summary>
        public Dictionary<int, HttpDownload> TaskList { get; } = new Dictionary<int, HttpDownload>();

        private readonly Timer _managerTimer;

        /// <summary>
        /// Counts the consecutive timer ticks each downloading task has spent below the AutoRestart
        /// speed; an entry starts at 0 and the task is restarted once it reaches 20.
        /// </summary>
        private readonly Dictionary<HttpDownload, int> _autoRestart = new Dictionary<HttpDownload, int>();

        /// <summary>
        /// Mirrors whether the timer runs; the setter compares against it so the timer is started
        /// or stopped only on a real change.
        /// </summary>
        private bool _autoManager = true;

        private DownloadTaskManager()
        {
            _managerTimer = new Timer
            {
                Enabled = true,
                Interval = 500
            };
            _managerTimer.Elapsed += _managerTimer_Elapsed;
            _managerTimer.Start();
        }

        public bool AutoManager
        {
            get { return _autoManager; }
            set
            {
                if (value)
                {
                    if (!_autoManager)
                    {
                        _managerTimer.Start();
                    }
                }
                else
                {
                    if (_autoManager)
                    {
                        _managerTimer.Stop();
                    }
                }
                _autoManager = value;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 500 ms while AutoManager is on. Each tick may start
        /// at most one small waiting task and one more waiting task, then updates the slow-speed
        /// counters.
        /// </summary>
        private void _managerTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The window's thread adds and removes tasks while this tick reads them, so both
            // hold the settings lock, as the saved list does.
            lock (Config.DefaultConfig)
            {
                // A FirstDownload above zero lets one waiting task smaller than that many MB, as
                // given by GetSizeMb, start even when the parallel limit is already reached.
                if (Config.DefaultConfig.FirstDownload > 0)
                {
                    TaskList.Values.FirstOrDefault(v => v.DownloadState == DownloadStateEnum.Waiting &&
                                                        v.Info.ContentLength.GetSizeMb() < Config.DefaultConfig.FirstDownload)?.Start();
                }

                // At most one waiting task, the first in TaskList order, starts per tick while
                // fewer than DownloadParallelTask are downloading.
                if (TaskList.Values.Count(v => v.DownloadState == DownloadStateEnum.Downloading) < Config.DefaultConfig.DownloadParallelTask)
                {
                    TaskList.Values.FirstOrDefault(v => v.DownloadState == DownloadStateEnum.Waiting)?.Start();
                }

                if (Config.DefaultConfig.AutoRestart > 0)
                {
                    foreach (var httpDownload in
                        TaskList.Values.Where(
                            v =>
                                v.DownloadState == DownloadStateEnum.Downloading &&
                                v.DownloadSpeed < Config.DefaultConfig.AutoRestart).ToArray())
                    {
                        // A task first seen slow gets 0, so it takes 20 more slow ticks, 21 in
                        // all, before the restart below.
                        if (!_autoRestart.ContainsKey(httpDownload))
                        {
                            _autoRestart.Add(httpDownload, 0);
                        }
                        else
                        {
                            _autoRestart[httpDownload]++;
                        }
                    }
                    // Only a speed above the threshold clears a counter; a speed exactly equal to
                    // it leaves the counter as it is, and a task that leaves the Downloading state
                    // also keeps its entry.
                    TaskList.Values.Where(
                            v =>
                                v.DownloadState == DownloadStateEnum.Downloading &&
                                v.DownloadSpeed > Config.DefaultConfig.AutoRestart).ToList()
                                    .ForEach(delegate(HttpDownload task)
                                    {
                                        if (_autoRestart.ContainsKey(task))
                                        {
                                            _autoRestart.Remove(task);
                                        }
                                    });
                    // ToArray snapshots the matches because entries are removed inside the loop. A
                    // restart stops the task and saves its progress, then sets Waiting so a later
                    // tick starts it again under the usual limits.
                    foreach (var k in _autoRestart.Where(v => v.Value >= 20).ToArray())
                    {
                        _autoRestart.Remove(k.Key);
                        LogHelper.Info($"Autorestart task: {k.Key.DownloadPath}");
                        k.Key.StopAndSave();
                        k.Key.DownloadState = DownloadStateEnum.Waiting;
                    }
                }
            }
            // The pause after a restart check waits outside the lock, so the window's thread
            // isn't held up by it.
            if (Config.DefaultConfig.AutoRestart > 0)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Handles state changes of every task created or reloaded here. Completion deletes the
        /// sidecar file, since a reload treats a path without one as finished; pausing writes the
        /// task's Info to the sidecar so a reload can resume from it.
        /// </summary>
        private void Task_DownloadStateChangedEvent(object sender, StateChangedArgs args)
        {
            if (args.NewState == DownloadStateEnum.Completed)
            {
                if (File.Exists((sender as HttpDownload)?.DownloadPath + ".downloading"))
                {
                    File.Delete((sender as HttpDownload)?.DownloadPath + ".downloading");
                }
            }
            if (args.NewState == DownloadStateEnum.Paused)
            {
                var task = (HttpDownload) sender;
                task.Info.Save(task.DownloadPath + ".downloading");
            }
        }

        /// <summary>
        /// Rebuilds TaskList from the saved DownloadList, dropping entries whose final file and
        /// sidecar are both gone. Handlers and CheckDelegate are attached after the lock is
        /// released, so reloaded tasks behave like those from CreateTask.
        /// </summary>
        public void ReloadTask()
        {
            LogHelper.Info("Reloading Tasks");
            lock (Config.DefaultConfig)
            {
                TaskList.Clear();
                foreach (var down in Config.DefaultConfig.DownloadList)
                {
                    if (!File.Exists(down.FilePath) && !File.Exists($@"{down.FilePath}.downloading"))
                    {
                        continue;
                    }
                    // Only the final file exists, so the entry becomes a Completed placeholder
                    // holding just the path and the saved FileState.
                    if (!File.Exists($@"{down.FilePath}.downloading"))
                    {
                        TaskList.Add(TaskList.Count, new HttpDownload
                        {
                            DownloadPath = down.FilePath,
                            DownloadState = DownloadStateEnum.Completed,
                            FileState =  down.FileState
                        });
                    }
                    else
                    {
                        // The sidecar holds DownloadInfo as JSON; GetTaskByInfo turns it back into
                        // a task that can be resumed.
                        TaskList.Add(TaskList.Count, HttpDownload.GetTaskByInfo(JsonConvert.DeserializeObject<DownloadInfo>(File.ReadAllText($@"{down.FilePath}.downloading"))));
                    }
                }
            }
            foreach (var task in TaskList.Values)
            {
                task.DownloadStateChangedEvent += Task_DownloadStateChangedEvent;
                task.FileStateChangedEvent += Task_FileStateChangedEvent;
                task.CheckDelegate = BaiduNetDiskCheck;
            }
        }

        /// <summary>
        /// Writes a task's new file state into its saved entry, matched by exact path, and saves
        /// the config; a task with no entry is ignored.
        /// </summary>
        private void Task_FileStateChangedEvent(object sender, FileStateChangedArgs args)
        {
            var task = (HttpDownload)sender;
            lock (Config.DefaultConfig)
            {
                var d = Config.DefaultConfig.DownloadList.FirstOrDefault(v => v.FilePath == task.DownloadPath);
                if (d == null)
                {
                    return;
                }
                d.FileState = args.NewState;
                Config.DefaultConfig.SaveToDefault();
            }
        }

        /// <summary>
        /// Turning AutoManager off first stops the timer, so no waiting task is started while
        /// running ones are being stopped. The stops then run on the thread pool over a snapshot
        /// taken before any state changes.
        /// </summary>
        public async Task StopAndSave()
        {
            AutoManager = false;
            await Task.Run(delegate
            {
                foreach (
                    var task in
                        TaskList.Values.Where(v => v.DownloadState == DownloadStateEnum.Downloading).ToArray())
                {
                    task.StopAndSave();
                }
            });
        }

        /// <summary>
        /// An unknown id, or a task that isn't downloading, is left alone.
        /// </summary>
        public void StopAndSave(int id)
        {
            if (!TaskList.ContainsKey(id))
            {
                return;
            }
            if (TaskList[id].DownloadState == DownloadStateEnum.Downloading)
            {
                TaskList[id].StopAndSave();
            }
        }

        /// <summary>
        /// This only marks the task Waiting; the timer starts it on a later tick within the
        /// parallel limit, and only while AutoManager is on. Unknown ids, running tasks and
        /// completed tasks are untouched.
        /// </summary>
        public void StartTask(int id)
        {
            if (!TaskList.ContainsKey(id))
            {
                return;
            }
            if ((TaskList[id].DownloadState != DownloadStateEnum.Downloading) &&
                (TaskList[id].DownloadState != DownloadStateEnum.Completed))
            {
                TaskList[id].DownloadState = DownloadStateEnum.Waiting;
            }
        }

        /// <summary>
        /// Only Paused tasks are queued; tasks in any other state keep it.
        /// </summary>
        public void StartAll()
        {
            foreach (var task in TaskList.Values.Where(v => v.DownloadState == DownloadStateEnum.Paused))
            {
                task.DownloadState = DownloadStateEnum.Waiting;
            }
        }

        /// <summary>
        /// The sidecar is written before the task is built, so once the config is saved, ReloadTask
        /// can resume this download. The new task gets id TaskList.Count, the next free key.
        /// </summary>
        public void CreateTask(DownloadInfo info)
        {
            var downloadItem = new DownloadItem
            {
                FilePath = info.DownloadPath
            };
            info.Save(info.DownloadPath + ".downloading");
            var task = HttpDownload.GetTaskByInfo(info);
            task.DownloadStateChangedEvent += Task_DownloadStateChangedEvent;
            task.FileStateChangedEvent += Task_FileStateChangedEvent;
            task.CheckDelegate = BaiduNetDiskCheck;
            lock (Config.DefaultConfig)
            {
                TaskList.Add(TaskList.Count, task);
                Config.DefaultConfig.DownloadList.Add(downloadItem);
                Config.DefaultConfig.SaveToDefault();
            }
        }
    
        /// <summary>
        /// Runs as the task's CheckDelegate and returns the file state it finds. Only tasks whose
        /// Data has "From" equal to the tested name, ignoring case, are handled; others get Unknown
        /// and are left untouched. A handled archive is unzipped with ".tmp.zip" cut from its path,
        /// so "x.tmp.zip" becomes "x". The archive is then deleted, and its saved entry is swapped
        /// for one on the output path.
        /// </summary>
        private FileStateEnum BaiduNetDiskCheck(HttpDownload sender)
        {
            if (!sender.Data.ContainsKey("From") || !sender.Data["From"].EqualsIgnoreCase("BaiduNetDisk")) return FileStateEnum.Unknown;
            sender.FileState = FileStateEnum.Unpacking;
            var outPath = sender.DownloadPath.Replace(".tmp.zip", string.Empty);
            // If unzipping fails, the archive stays and nothing in the config changes.
            if (!FileTools.UnZip(sender.DownloadPath, outPath))
            {
                return FileStateEnum.Error;
            }
            sender.FileState = FileStateEnum.Checking;
            File.Delete(sender.DownloadPath);
            lock (Config.DefaultConfig)
            {
                // A task removed while it was unpacked keeps no entry in the saved list.
                if (GetTaskIdByPath(sender.DownloadPath) < 0) return FileStateEnum.Unknown;
                Config.DefaultConfig.DownloadList.RemoveAll(v => v.FilePath == sender.DownloadPath);
                // The task now points at the unpacked output, whatever the check finds, so that
                // later lookups, removals, reloads and the saved file state use the new path.
                sender.DownloadPath = outPath;
                Config.DefaultConfig.DownloadList.Add(new DownloadItem
                {
                    FilePath = outPath,
                    FileState = sender.FileState
                });
                Config.DefaultConfig.SaveToDefault();
            }
            // The remote hash check runs only when Program.Md5Flag is set and ContentLength is
            // larger than 271360; otherwise the result is Unknown.
            if (!Program.Md5Flag)
            {
                return FileStateEnum.Unknown;
            }
            if (sender.Info.ContentLength <= 271360)
            {
                return FileStateEnum.Unknown;
            }
            LogHelper.Info($"Checking task: {outPath}");
            // Posts a whole-file MD5, an MD5 computed with 262144 passed as the second argument,
            // and the URL-encoded NetDiskFile value; .Result blocks this thread until each hash is
            // done.
            var response = JObject.Parse(new HttpClient().Post($"http://api.filecheck.example/checkFile?ver=2&token={Program.User.Token}",
                new Dictionary<string, string>
                {
                    ["tMd5"] = FileTools.GetMd5HashFromFile(outPath).Result,
                    ["sMd5"] = FileTools.GetMd5HashFromFile(outPath, 262144).Result,
                    ["NetDiskFile"] = sender.Data["NetDiskFile"].UrlEncode()
                }));
            // A negative errno maps to Unknown; any other errno is cast straight to FileStateEnum.
            if (response.Value<int>("errno") < 0) return FileStateEnum.Unknown;
            return (FileStateEnum) response.Value<int>("errno");
        }

        /// <summary>
        /// Case-insensitive path lookup that makes two passes over TaskList and returns the first
        /// matching key, or -1 when no path matches.
        /// </summary>
        public int GetTaskIdByPath(string path)
        {
            return !TaskList.Any(v => v.Value.DownloadPath.EqualsIgnoreCase(path))
                    ? -1
                    : TaskList.FirstOrDefault(v => v.Value.DownloadPath.EqualsIgnoreCase(path)).Key;
        }

        /// <summary>
        /// Stops a running task first, optionally deletes its files, then drops the task and
        /// renumbers the remaining ids. An unknown id is only logged.
        /// </summary>
        public async Task RemoveTask(int id, bool removeFile)
        {
            if (!TaskList.ContainsKey(id))
            {
                LogHelper.Info($@"id {id} not contains");
                return;
            }
            var task = TaskList[id];
            if (task.DownloadState == DownloadStateEnum.Downloading)
            {
                task.StopAndSave();
            }
            if (removeFile)
            {
                await Task.Run(delegate
                {
                    // Any exception from the existence checks or deletes restarts the attempt;
                    // only a pass that throws nothing ends the loop.
                    while (true)
                    {
                        try
                        {
                            if (File.Exists($@"{task.DownloadPath}.downloading"))
                            {
                                File.Delete($@"{task.DownloadPath}.downloading");
                            }
                            if (File.Exists(task.DownloadPath))
                            {
                                File.Delete(task.DownloadPath);
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        break;
                    }
                });
            }
            lock (Config.DefaultConfig)
            {
                TaskList.Remove(id);
                // Keys are rebuilt as 0 to Count-1 in enumeration order: with ids 0, 1, 2, 3 and 1
                // removed, the tasks at 2 and 3 become 1 and 2, so any ids held by callers shift.
                var afterList = TaskList.ToArray();
                TaskList.Clear();
                foreach (var p in afterList)
                {
                    TaskList.Add(TaskList.Count, p.Value);
                }
                // The saved entry is matched by exact path, unlike the case-insensitive
                // GetTaskIdByPath.
                Config.DefaultConfig.DownloadList.RemoveAll(v => v.FilePath == task.DownloadPath);
                Config.DefaultConfig.SaveToDefault();
            }
        }
    }
}
