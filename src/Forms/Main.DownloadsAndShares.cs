/*
 * Keeps the main window's transfer lists in step with the download and upload task managers, and
 * handles the menu and button actions for tasks, cloud files, shares and OneDrive files. On each
 * timer tick, every task is copied into a list view row whose index is the task's key. The tick
 * also writes a tray tooltip summarising active transfers and can start a system shutdown once
 * nothing is moving. Handlers that remove tasks turn off AutoManager and stop the timer, clear the
 * rows, then switch both back on so the tick rebuilds the rows. Cloud and OneDrive handlers act on
 * the selected items, refetch the current folder or share list and redraw it with
 * RefreshItemToGui, with an opaque layer over MainPanel while they wait.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.Tools;
using System.Diagnostics;
using Newtonsoft.Json;
using AlsaLix.NetWork.Square;
using AlsaLix.Controls;
using AlsaLix.NetWork.Cloud;
using System.IO;
using AlsaLix.Forms.Tools;
using AlsaLix.Storage;
using System.Threading.Tasks;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.UploadCore;
using AlsaLix.Forms.Cloud;

namespace AlsaLix.Forms
{
    /// <summary>
    /// AlsaLix Main Form
    /// </summary>
    internal partial class Main : Form
    {
        /// <summary>
        /// Main Timer
        /// </summary>
        private void TaskTimer_Tick(object sender, EventArgs e)
        {
            //downloadTask
            DownloadListView.BeginUpdate();
            // The loop works on a snapshot of the task list, so tasks added or removed while it
            // runs don't affect the enumeration.
            foreach (var i in DownloadTaskManager.Manager.TaskList.ToArray())
            {
                // A task whose key equals the current row count is new and gets a row appended;
                // a lower key updates its row, and a higher one waits until the rows before it exist.
                if (DownloadListView.Items.Count == i.Key)
                {
                    // A new task with no DownloadPath gets no row yet, so the row count doesn't
                    // grow, and it and every higher key wait for a later tick.
                    if (i.Value.DownloadPath != null)
                    {
                        var listViewItem = new ListViewItem { Text = i.Key.ToString() };
                        // The name column is the text after the last backslash, so "C:\dl\a.zip"
                        // shows "a.zip".
                        listViewItem.SubItems.Add(i.Value.DownloadPath.Split('\\').Last());
                        listViewItem.SubItems.Add(i.Value.DownloadPath);
                        // When GetSizeMb reports under 1, the speed is shown as the raw value
                        // divided by 1024 with "K/s"; otherwise the GetSizeMb value is shown with
                        // "M/s".
                        listViewItem.SubItems.Add(i.Value.DownloadSpeed.GetSizeMb() < 1
                            ? i.Value.DownloadSpeed / 1024 + "K/s"
                            : i.Value.DownloadSpeed.GetSizeMb() + "M/s");
                        // Percentage is the bytes done (a float, so nothing truncates) divided by
                        // ContentLength times 100. Completed tasks show 100%.
                        listViewItem.SubItems.Add(i.Value.DownloadState == DownloadStateEnum.Completed
                            ? "100%"
                            : i.Value.DownloadPercentage / i.Value.Info.ContentLength * 100 + "%");
                        // The columns are key, name, path, speed, percentage, download state and
                        // file state. The update branch below writes SubItems 1 to 6 by position,
                        // so the order here must match it.
                        listViewItem.SubItems.Add(i.Value.DownloadState.ToString());
                        listViewItem.SubItems.Add(i.Value.FileState.ToString());
                        DownloadListView.Items.Add(listViewItem);
                    }
                }
                else if (i.Key < DownloadListView.Items.Count)
                {
                    DownloadListView.Items[i.Key].SubItems[1].Text = i.Value.DownloadPath.Split('\\').Last();
                    DownloadListView.Items[i.Key].SubItems[2].Text = i.Value.DownloadPath;
                    // A completed task shows "0K/s" here instead of its last measured speed.
                    DownloadListView.Items[i.Key].SubItems[3].Text = i.Value.DownloadState == DownloadStateEnum.Completed
                        ? "0K/s"
                        : (i.Value.DownloadSpeed.GetSizeMb() < 1
                            ? i.Value.DownloadSpeed / 1024 + "K/s"
                            : i.Value.DownloadSpeed.GetSizeMb() + "M/s");
                    DownloadListView.Items[i.Key].SubItems[4].Text = i.Value.DownloadState == DownloadStateEnum.Completed
                        ? "100%"
                        : i.Value.DownloadPercentage / i.Value.Info.ContentLength * 100 + "%";
                    DownloadListView.Items[i.Key].SubItems[5].Text = i.Value.DownloadState.ToString();
                    DownloadListView.Items[i.Key].SubItems[6].Text = i.Value.FileState.ToString();
                }
            }

            //uploadTask
            var taskTotal =
                UploadTaskManager.Manager.TaskList.Count(v => v.Value.State == UploadStateEnum.Uploading) +
                DownloadTaskManager.Manager.TaskList.Count(v => v.Value.DownloadState == DownloadStateEnum.Downloading);
            // The tooltip counts and sums only tasks that are actively downloading or uploading;
            // waiting, faulted and completed tasks add nothing.
            var sumSpeed =
                DownloadTaskManager.Manager.TaskList.Where(v => v.Value.DownloadState == DownloadStateEnum.Downloading)
                    .Sum(v => v.Value.DownloadSpeed) +
                UploadTaskManager.Manager.TaskList.Where(v => v.Value.State == UploadStateEnum.Uploading)
                    .Sum(v => v.Value.UploadSpeed);
            // The tooltip reads roughly "transferring N tasks, total speed X/s".
            NotifyIcon.Text = $@"AlsaLix{Environment.NewLine}正在传输 {taskTotal} 个任务, 总速度为 {sumSpeed.GetFileSizeString()}/s";

            // BeginUpdate/EndUpdate pairs suspend redrawing, so all the cell writes for one list
            // repaint once.
            DownloadListView.EndUpdate();
            UploadListView.BeginUpdate();

            // Unlike the download loop, any key other than the current row count is treated as an
            // existing row and indexed directly. Upload keys therefore have to arrive in order
            // with no gaps, and rows are created even without a path check.
            foreach (var i in UploadTaskManager.Manager.TaskList.ToArray())
            {
                if (UploadListView.Items.Count == i.Key)
                {
                    var listViewItem = new ListViewItem { Text = i.Key.ToString() };
                    // Name and path are set only when the row is created; later ticks rewrite only
                    // speed, percentage and state.
                    listViewItem.SubItems.Add(i.Value.FilePath.Split('\\').Last());
                    listViewItem.SubItems.Add(i.Value.FilePath);
                    listViewItem.SubItems.Add(i.Value.UploadSpeed.GetSizeMb() < 1
                        ? i.Value.UploadSpeed / 1024 + "K/s"
                        : i.Value.UploadSpeed.GetSizeMb() + "M/s");
                    listViewItem.SubItems.Add(i.Value.State == UploadStateEnum.Completed
                        ? "100%"
                        : i.Value.UploadPercentage / i.Value.FileSize * 100 + "%");
                    listViewItem.SubItems.Add(i.Value.State.ToString());
                    UploadListView.Items.Add(listViewItem);
                }
                else
                {
                    UploadListView.Items[i.Key].SubItems[3].Text = (i.Value.State == UploadStateEnum.Completed
                        ? "0K/s"
                        : i.Value.UploadSpeed.GetSizeMb() < 1
                            ? i.Value.UploadSpeed/1024 + "K/s"
                            : i.Value.UploadSpeed.GetSizeMb() + "M/s");
                    UploadListView.Items[i.Key].SubItems[4].Text = i.Value.State == UploadStateEnum.Completed
                        ? "100%"
                        : i.Value.UploadPercentage/i.Value.FileSize*100 + "%";
                    // A negative progress or size value is logged together with the percentage it
                    // produces, so odd displayed values can be traced.
                    if (i.Value.UploadPercentage < 0 || i.Value.FileSize < 0)
                    {
                        LogHelper.Info(
                            $"Debug: Percentage: {i.Value.UploadPercentage}, FileSize: {i.Value.FileSize}, View: {i.Value.UploadPercentage/i.Value.FileSize*100}%");
                    }
                    UploadListView.Items[i.Key].SubItems[5].Text = i.Value.State.ToString();
                }
            }

            UploadListView.EndUpdate();

            // All() is true on an empty list, so with this menu item checked and no tasks at all,
            // the next tick already triggers the shutdown. Tasks still in the Checking file state
            // also hold it back.
            if (本次传输完成后自动关机ToolStripMenuItem.Checked &&
                DownloadTaskManager.Manager.TaskList.Values.All(v => v.DownloadState != DownloadStateEnum.Downloading) &&
                DownloadTaskManager.Manager.TaskList.Values.All(v => v.FileState != FileStateEnum.Checking) &&
                UploadTaskManager.Manager.TaskList.Values.All(v => v.State != UploadStateEnum.Uploading)) 
            {
                LogHelper.Info("All tasks completed, auto shutdown.....");
                // shutdown -s -f -t 60 schedules a forced power-off in 60 seconds, which leaves
                // time for this window to close and save.
                Process.Start("shutdown.exe", "-s -f -t 60");
                // Close runs Main_FormClosing, which stops and saves the tasks before the program
                // exits.
                Close();
            }
        }

        /// <summary>
        /// App Close
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so no tick touches the lists or tasks during teardown.
            // Each manager has AutoManager switched off before it is stopped.
            TaskTimer.Stop();
            DownloadTaskManager.Manager.AutoManager = false;
            // The window waits for the tasks to be stopped and saved before it closes; the stop
            // runs off this thread, since its continuation can't come back to a waiting thread.
            Task.Run(() => DownloadTaskManager.Manager.StopAndSave()).Wait();
            UploadTaskManager.Manager.AutoManager = false;
            UploadTaskManager.Manager.Stop();
            if (Config.DefaultConfig.AutoClearCache)
            {
                // The extension is taken as the text after the last dot, so "x.part.che" matches,
                // and a file named just "che" with no dot matches too.
                var path = Directory.GetFiles(Config.DefaultConfig.VedioCachePath);
                foreach (var i in path)
                {
                    if (i.Split('.').Last() == "che")
                    {
                        try
                        {
                            // Each delete has its own try, so one locked file is logged and the
                            // rest are still removed.
                            File.Delete(i);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"Delete file {i} fail!", ex);
                        }
                    }
                }
            }

            // The close event is raised last, after tasks are saved and the cache is cleared, and
            // is skipped when nothing is subscribed.
            ProgramCloseEvent?.Invoke();
        }

        /// <summary>
        /// Stop All Task Button
        /// </summary>
        private async void AutoManagerButton_Click(object sender, EventArgs e)
        {
            // The button's own text stores the mode. If it reads pause_all, downloads are stopped
            // and saved; otherwise they are started. The text is flipped only after the action.
            if (AutoManagerButton.Text == Properties.Resources.pause_all)
            {
                DownloadTaskManager.Manager.AutoManager = false;
                await DownloadTaskManager.Manager.StopAndSave();
                AutoManagerButton.Text = Properties.Resources.start_all;
            }
            else
            {
                DownloadTaskManager.Manager.StartAll();
                DownloadTaskManager.Manager.AutoManager = true;
                AutoManagerButton.Text = Properties.Resources.pause_all;
            }
        }

        private void SettingButton_Click(object sender, EventArgs e)
        {
            // Settings open modally, so this handler returns only when that window is closed.
            new Setting().ShowDialog();
        }

        private void PathComboBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Marking every key as handled stops typing into the combo box, leaving selection as
            // the only way to change it.
            e.Handled = true;
        }

        #region DownloadMode

        /// <summary>
        /// Each selected task id is stopped and saved on its own.
        /// </summary>
        private void 暂停ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (var i in GetSelectedTasks())
            {
                DownloadTaskManager.Manager.StopAndSave(i);
            }
        }

        private void 继续ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (var i in GetSelectedTasks())
            {
                DownloadTaskManager.Manager.StartTask(i);
            }
        }

        /// <summary>
        /// The Yes/No answer decides whether RemoveTask also deletes the files on disk. Paths are
        /// collected first, and each is turned into a task id just before that task is removed.
        /// </summary>
        private async void 删除ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var delete = MessageBox.Show(@"是否删除文件?", @"提示", MessageBoxButtons.YesNo) == DialogResult.Yes;
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            DownloadTaskManager.Manager.AutoManager = false;
            TaskTimer.Stop();
            foreach (var i in GetSelectedTaskPaths())
            {
                await DownloadTaskManager.Manager.RemoveTask(DownloadTaskManager.Manager.GetTaskIdByPath(i), delete);
            }
            // After the removals, the rows are cleared so the restarted timer re-adds the
            // remaining tasks under its key-equals-row-count rule.
            DownloadListView.Items.Clear();
            DownloadTaskManager.Manager.AutoManager = true;
            TaskTimer.Start();
            _cmd.HideOpaqueLayer();
        }

        private async void 刷新链接ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This query is lazy: it is rerun every time tasks, and the queries built on it, are
            // enumerated.
            var tasks = GetSelectedTasks().Select(v => DownloadTaskManager.Manager.TaskList[v]);
            // Only selections in which every task is Faulted are refreshed; a single task in
            // another state shows a message instead.
            if (tasks.All(v => v.DownloadState == DownloadStateEnum.Faulted))
            {
                // Tasks are split by their "From" data into Baidu tasks and Square tasks, and
                // Square tasks also need an Md5. Tasks from any other source are left untouched.
                var baiduTasks =
                    tasks.Where(v => v.Data.ContainsKey("From") && v.Data["From"].EqualsIgnoreCase("BaiduNetDisk"));
                var squareTasks =
                    tasks.Where(
                        v =>
                            v.Data.ContainsKey("From") && v.Data["From"].EqualsIgnoreCase("Square") &&
                            v.Data.ContainsKey("Md5"));
                // Each Baidu task stores its net-disk file as JSON under "NetDiskFile", and here
                // it is turned back into a BaiduNetDiskFile.
                var files =
                    baiduTasks.Select(v => JsonConvert.DeserializeObject<BaiduNetDiskFile>(v.Data["NetDiskFile"]));

                // The returned links are matched back to tasks by file name, so two selected files
                // with the same name could not be told apart, and the refresh is refused.
                if (files.ToList().EqualsFile())
                {
                    MessageBox.Show(@"包含名称完全一样的任务,无法刷新");
                    return;
                }

                _cmd.ShowOpaqueLayer(MainPanel, 128, true);
                // A null result means fetching the links failed; otherwise each entry pairs a file
                // name with its new link.
                var result = await MainUser.FileLinks(files.ToList());
                if (result == null)
                {
                    MessageBox.Show(@"下载链接获取失败! 详情请查看日志" + Environment.NewLine + @"注：这很可能是非法文件造成的");
                    _cmd.HideOpaqueLayer();
                    return;
                }
                foreach (var link in result)
                {
                    // Each link is matched to a task in two steps. The file whose FileName equals
                    // the link's key is found first, then the task whose stored NetDiskFile text
                    // equals that file's ToString(), ignoring case.
                    var taskNeedChange =
                        baiduTasks.FirstOrDefault(
                            task =>
                                task.Data["NetDiskFile"].EqualsIgnoreCase(
                                    files.FirstOrDefault(v => v.FileName == link.Key).ToString()));
                    // The new link goes into both Info and Url. Info is saved beside the file as
                    // ".downloading", and the task is moved from Faulted back to Waiting.
                    taskNeedChange.Info.DownloadUrl = link.Value;
                    taskNeedChange.Url = link.Value;
                    taskNeedChange.Info.Save(taskNeedChange.DownloadPath + ".downloading");
                    taskNeedChange.DownloadState = DownloadStateEnum.Waiting;
                }

                // Each Square task fetches its link by Md5, one at a time. A null link stops the
                // loop, and tasks updated before it, including all Baidu ones, keep their new
                // links.
                foreach (var squareTask in squareTasks)
                {
                    var square = new SquareFile {Md5 = squareTask.Data["Md5"]};
                    var link = await square.GetLinks();
                    if (link == null)
                    {
                        MessageBox.Show(@"下载链接获取失败! 详情请查看日志" + Environment.NewLine + @"注：这很可能是非法文件造成的");
                        _cmd.HideOpaqueLayer();
                        return;
                    }
                    squareTask.Info.DownloadUrl = link;
                    squareTask.Url = link;
                    squareTask.Info.Save(squareTask.DownloadPath + ".downloading");
                    squareTask.DownloadState = DownloadStateEnum.Waiting;
                }
                _cmd.HideOpaqueLayer();
            }
            else
            {
                MessageBox.Show(@"包含未失败任务，刷新只能针对失败的任务");
            }
        }

        private void 打开下载目录ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var tasks = GetSelectedTasks().Select(v => DownloadTaskManager.Manager.TaskList[v]);
            // Any selected task that isn't Completed cancels the whole action; otherwise one
            // Explorer window opens per task.
            if (tasks.Any(v=>v.DownloadState != DownloadStateEnum.Completed))
            {
                MessageBox.Show(@"包含未完成任务");
                return;
            }
            foreach (var i in tasks)
            {
                OpenFolderAndSelectFile(i.DownloadPath);
            }
        }

        private async void 上传到四酱云ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var tasks = GetSelectedTasks().Select(v => DownloadTaskManager.Manager.TaskList[v]);
            if (tasks.Any(v=>v.DownloadState != DownloadStateEnum.Completed))
            {
                MessageBox.Show(@"包含未完成任务");
                return;
            }
            foreach (var i in tasks)
            {
                // Uploads run one after another, each awaited before the next starts.
                await CloudUpload(i.DownloadPath);
            }
        }

        private void OpenFolderAndSelectFile(string fileFullName)
        {
            // /select opens Explorer with the file highlighted. The path is quoted so that commas
            // and spaces in it don't split it.
            Process.Start(new ProcessStartInfo("Explorer.exe")
            {
                Arguments = "/e,/select,\"" + fileFullName + "\""
            });
        }

        private void DownloadMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // An empty selection cancels the context menu, so its handlers always have at least
            // one selected row.
            if (DownloadListView.SelectedIndices.Count == 0) e.Cancel = true;
        }

        private async void RemoveTaskButton_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            DownloadTaskManager.Manager.AutoManager = false;
            TaskTimer.Stop();
            // Paths are copied before the rows are cleared. Passing false to RemoveTask keeps the
            // downloaded files on disk.
            var paths = DownloadTaskManager.Manager.TaskList.Select(v => v.Value.DownloadPath).ToArray();
            DownloadListView.Items.Clear();
            foreach (var i in paths)
            {
                await DownloadTaskManager.Manager.RemoveTask(DownloadTaskManager.Manager.GetTaskIdByPath(i), false);
            }
            await Task.Delay(1000);
            DownloadTaskManager.Manager.AutoManager = true;
            TaskTimer.Start();
            _cmd.HideOpaqueLayer();
        }

        #endregion DownloadMode

        #region CloudMode

        private async void CloudCreateFolderButton_Click(object sender, EventArgs e)
        {
            await CloudCreateFolder();
        }

        /// <summary>
        /// Files are deleted one by one, then the current folder is reloaded, with the root used
        /// when _cloudPath is null.
        /// </summary>
        private async void 删除ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            foreach (var i in GetCloudSelectedFiles())
            {
                await i.Delete();
            }
            List<CloudFile> fileList;
            if (_cloudPath == null) fileList = await Program.User.GetCloudRootFiles();
            else fileList = await _cloudPath.GetChildrenAsync();
            RefreshItemToGui(fileList);
            _cmd.HideOpaqueLayer();
        }

        private async void 公开分享ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A null password gives a public share, and ShareFiles reports success as a bool.
            var res = await Program.User.ShareFiles(GetCloudSelectedFiles(), null) ? "成功,请到分享列表刷新查看" : "失败";
            MessageBox.Show(@"分享" + res);
        }

        private async void 加密分享ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var files = GetCloudSelectedFiles();
            var inputForm = new InputForm("请输入密码", "提示", "pass");
            inputForm.ShowDialog();
            var pass = inputForm.Input;
            inputForm.Dispose();
            // Passwords of 2 to 8 characters are accepted, so "a" and a nine-character entry are
            // both rejected.
            if (pass.Length > 8 || pass.Length <= 1)
            {
                MessageBox.Show(@"密码非法");
                return;
            }
            var res = await Program.User.ShareFiles(files, pass) ? "成功,请到分享列表刷新查看" : "失败";
            MessageBox.Show(@"分享" + res);
        }

        private async void UpdateShareButton_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            var shareList = await Program.User.GetShareList();
            RefreshItemToGui(shareList);
            _cmd.HideOpaqueLayer();
        }

        private async void 取消分享ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            // Each selected share is removed in turn, then the whole share list is fetched again
            // and redrawn.
            foreach (var i in GetSelectedCloudShares())
            {
                await i.Remove();
            }
            var shareList = await Program.User.GetShareList();
            RefreshItemToGui(shareList);
            _cmd.HideOpaqueLayer();
        }

        private void CloudShareListMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The menu is cancelled only when GetSelectedCloudShares returns null.
            if (GetSelectedCloudShares() == null)
                e.Cancel = true;
        }

        #endregion

        #region Search

        private void SearchMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The menu is cancelled only when GetSelectedSearchItems returns null.
            if (GetSelectedSearchItems() == null)
                e.Cancel = true;
        }

        #endregion

        private void 复制链接ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only the first selected share's link is copied.
            Clipboard.SetText(GetSelectedCloudShares().First().Link);
        }

        private void 复制链接与密码ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var s = GetSelectedCloudShares().First();
            // Without a password, only the link is put on the clipboard. With one, a ready-to-send
            // sentence containing both the link and the password is copied instead.
            if (string.IsNullOrEmpty(s.Pass))
            {
                Clipboard.SetDataObject(s.Link);
            }
            else
            {
                Clipboard.SetText($"我正在用「坐骑云」分享文件, 链接:{s.Link} 密码:{s.Pass}");
            }
        }

        private void 下载ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // The selected cloud files are handed to a modal download dialog.
            var cloudDownload = new CloudDownload(GetCloudSelectedFiles());
            cloudDownload.ShowDialog();
        }

        private void 下载ToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            new OneDriveDownload(GetOneDriveSelectedFiles()).ShowDialog();
        }

        private async void 删除ToolStripMenuItem4_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            foreach (var i in GetOneDriveSelectedFiles())
            {
                await i.Delete();
            }
            // After the deletes, the current OneDrive folder is reloaded, with the root used when
            // _oneDrivePath is null.
            RefreshItemToGui(_oneDrivePath == null ? await MainOneDriveUser.GetRootFiles() : await _oneDrivePath.GetChildrenAsync());
            _cmd.HideOpaqueLayer();
        }
    }
}
