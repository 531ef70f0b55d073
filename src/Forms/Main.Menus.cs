/*
 * Main form handlers for the context menus, buttons, drag-and-drop, tray icon and timer of the
 * Baidu, cloud, OneDrive, search, square and offline tabs. Most server-bound handlers cover
 * MainPanel with _cmd's opaque layer, await the API call, reload the affected list through
 * RefreshItemToGui and then hide the layer. A null _path or _cloudPath stands for the root folder,
 * so root-level calls go to MainUser or Program.User instead of a folder object. Paging keeps
 * _searchPage, _searchText and _squarePage, and WorkTimer_Tick watches the clipboard and runs the
 * queued Work delegate.
 */
#region

using AlsaLix.Forms.Cloud;
using AlsaLix.Forms.Tools;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.NetWork.Offline;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.NetWork.Square;
using AlsaLix.NetWork.UploadCore;
using AlsaLix.NetWork.UploadCore.OneDriveUploadCore;
using static AlsaLix.Storage.Config;
using AlsaLix.Tools;
using AlsaLix.Tools.Comparers;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

#endregion

namespace AlsaLix.Forms
{
    internal partial class Main : Form
    {
        /// <summary>
        /// Asks for a folder name, creates it under the current cloud folder or the cloud root,
        /// then reloads the cloud listing while the opaque layer (alpha 128) is shown.
        /// </summary>
        private async Task CloudCreateFolder()
        {
            var input = new InputForm("请输入文件夹名称", "提示", "新建文件夹");
            input.ShowDialog();
            var folderName = input.Input;
            // IsNullOrWhiteSpace also covers the empty case; the last test hands the name and the
            // characters Windows forbids in file names to StringTools.EqualsArray with false as
            // its flag, and any of the three tests rejecting the name ends the method before the
            // overlay is shown.
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrWhiteSpace(folderName) ||
                StringTools.EqualsArray(folderName, new[] {"\\", "/", ":", "*", "?", "\"", "<", ">", "|"}, false))
            {
                MessageBox.Show("非法名称");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            // A null _cloudPath means the explorer is at the cloud root, so both the create call
            // and the reload go through Program.User's root methods.
            if (_cloudPath == null)
            {
                await Program.User.CreateFolderToRoot(folderName);
                RefreshItemToGui(await Program.User.GetCloudRootFiles());
            }
            else
            {
                await _cloudPath.CreateFolder(folderName);
                RefreshItemToGui(await _cloudPath.GetChildrenAsync());
            }
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// GetCloudSelectedFiles returning null is taken as nothing selected, which picks the
        /// blank-area menu; otherwise the item menu opens. Both appear at the click point in
        /// CloudFileExplorer's own coordinates.
        /// </summary>
        private void CloudFileExplorer_MouseUp(object sender, MouseEventArgs e)
        {
            // Button is a flags value, so the bitwise test accepts any release that includes the
            // right button.
            if ((e.Button & MouseButtons.Right) != 0)
            {
                if (GetCloudSelectedFiles() == null)
                {
                    CloudExplorerBlankMenu.Show(CloudFileExplorer, new Point(e.X, e.Y));
                    return;
                }
                CloudExplorerMenu.Show(CloudFileExplorer, new Point(e.X, e.Y));
            }
        }

        /// <summary>
        /// Same menu choice as the cloud explorer, for the Baidu explorer with GetSelectedFiles.
        /// </summary>
        private void FileExplorer_MouseUp(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) != 0)
            {
                if (GetSelectedFiles() == null)
                {
                    ExplorerBlankMenu.Show(FileExplorer, new Point(e.X, e.Y));
                    return;
                }
                ExplorerMenu.Show(FileExplorer, new Point(e.X, e.Y));
            }
        }

        /// <summary>
        /// Same menu choice again, for the OneDrive explorer with GetOneDriveSelectedFiles.
        /// </summary>
        private void OneDriveFileExplorer_MouseUp(object sender, MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) != 0)
            {
                if (GetOneDriveSelectedFiles() == null)
                {
                    OneDriveExplorerBlankMenu.Show(OneDriveFileExplorer, new Point(e.X, e.Y));
                    return;
                }
                OneDriveExplorerMenu.Show(OneDriveFileExplorer, new Point(e.X, e.Y));
            }
        }

        /// <summary>
        /// Event handlers must return void, so this handler awaits CloudCreateFolder on the
        /// handler's own behalf.
        /// </summary>
        private async void 新建文件夹ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await CloudCreateFolder();
        }

        /// <summary>
        /// Sends every picked file, together with the cloud path text, to one modal
        /// CloudUploadForm; cancelling the picker uploads nothing.
        /// </summary>
        private void 上传文件ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "请选择文件",
                Multiselect = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            new CloudUploadForm(MainUser, dialog.FileNames, CloudPathComboBox.Text).ShowDialog();
        }

        /// <summary>
        /// The OneDrive tab has no upload form: each picked file becomes its own OneDriveUpload
        /// task queued in UploadTaskManager, aimed at the folder text in OneDrivePathComboBox.
        /// </summary>
        private void 上传文件ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "请选择文件",
                Multiselect = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            foreach (var file in dialog.FileNames)
            {
                UploadTaskManager.Manager.AddTask(new OneDriveUpload(MainOneDriveUser, file, OneDrivePathComboBox.Text));
            }
        }

        /// <summary>
        /// Baidu counterpart of the cloud upload menu: picked files and PathComboBox's text go to a
        /// modal Upload form.
        /// </summary>
        private void 上传ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "请选择文件",
                Multiselect = true
            };
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            new Upload(MainUser, dialog.FileNames, PathComboBox.Text).ShowDialog();
        }

        /// <summary>
        /// Sends only file metadata to Program.User.UploadFile: the file length, an MD5 of the
        /// first 262144 bytes and an MD5 of the whole file. An empty error string is reported as
        /// success, and the cloud listing is reloaded either way.
        /// </summary>
        private async Task CloudUpload(string fileName)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            // FileShare.ReadWrite lets the file be opened while other processes still have it open
            // for reading or writing.
            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Files of 262144 bytes or fewer are refused; the test is inclusive, so a file of
                // exactly 262144 bytes is refused while one of 262145 bytes passes. The early
                // returns hide the overlay themselves because they skip the hide at the end.
                if (fileStream.Length <= 262144L)
                {
                    MessageBox.Show("这个文件太小了,无法上传");
                    _cmd.HideOpaqueLayer();
                    return;
                }
                if (!fileStream.CanRead)
                {
                    MessageBox.Show("没有权限读取这个文件");
                    _cmd.HideOpaqueLayer();
                    return;
                }
                // The slice buffer is exactly the size limit above and is filled from the start of
                // the stream before its hash is taken.
                var slice = new byte[262144];
                fileStream.Read(slice, 0, 262144);
                var sliceMd5 = await FileTools.GetMd5Hash(slice);
                // The whole-file hash is computed from the path, separately from the stream that
                // is already open.
                var contentMd5 = await FileTools.GetMd5HashFromFile(fileName, false);
                // The remote path joins the combo box text and the file name with a slash, e.g.
                // "/docs" and "C:\\a\\b.iso" give "/docs/b.iso".
                var error = await Program.User.UploadFile(
                    CloudPathComboBox.Text + "/" + Path.GetFileName(fileName), fileStream.Length, contentMd5,
                    sliceMd5, false, false);
                MessageBox.Show("上传" + (string.IsNullOrEmpty(error) ? "成功!" : "失败:" + error));
                List<CloudFile> files;
                if (_cloudPath == null)
                {
                    files = await Program.User.GetCloudRootFiles();
                }
                else
                {
                    files = await _cloudPath.GetChildrenAsync();
                }
                RefreshItemToGui(files);
            }
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Deletes the selected Baidu files one at a time, each delete awaited before the next,
        /// then reloads the current folder or, when _path is null, the root.
        /// </summary>
        private async void 删除ToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            foreach (var file in GetSelectedFiles())
            {
                await file.Delete();
            }
            List<BaiduNetDiskFile> files;
            if (_path == null)
            {
                files = await MainUser.GetRootFiles();
            }
            else
            {
                files = await _path.GetChildrenAsync();
            }
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Splits the list width evenly across the columns with integer division: a width of 500
        /// and 3 columns gives each column 166, leaving 2 pixels unused.
        /// </summary>
        private void DownloadListView_SizeChanged(object sender, EventArgs e)
        {
            var count = DownloadListView.Columns.Count;
            var width = DownloadListView.Width;
            foreach (ColumnHeader column in DownloadListView.Columns)
            {
                column.Width = width / count;
            }
        }

        /// <summary>
        /// GetSelectedTasks yields keys into DownloadTaskManager's TaskList. Completed tasks whose
        /// file is still on disk are opened with the shell's default program.
        /// </summary>
        private void DownloadListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            GetSelectedTasks()
                .Select(task => DownloadTaskManager.Manager.TaskList[task])
                .Where(task => task.DownloadState == DownloadStateEnum.Completed && File.Exists(task.DownloadPath))
                .ToList()
                .ForEach(task => Process.Start(task.DownloadPath));
            // Only when Program.Windows is set does each unfinished selected task get its own
            // DownloadTaskInfo window; completed tasks are left out of this pass.
            if (Program.Windows)
            {
                GetSelectedTasks()
                    .Select(task => DownloadTaskManager.Manager.TaskList[task])
                    .Where(task => task.DownloadState != DownloadStateEnum.Completed)
                    .Select(task => new DownloadTaskInfo(task))
                    .ToList()
                    .ForEach(form => form.Show());
            }
        }

        /// <summary>
        /// Same even split of the width as the download list, e.g. 600 pixels over 4 columns gives
        /// 150 each.
        /// </summary>
        private void SearchListView_SizeChanged(object sender, EventArgs e)
        {
            var count = SearchListView.Columns.Count;
            var width = SearchListView.Width;
            foreach (ColumnHeader column in SearchListView.Columns)
            {
                column.Width = width / count;
            }
        }

        /// <summary>
        /// Tries to copy Baidu files into the cloud by hash alone: each file's Md5 is passed as
        /// both the content hash and the slice hash, and the target is the cloud root "/" plus the
        /// file name.
        /// </summary>
        private async void 尝试转移到四酱云ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var selected = GetSelectedFiles();
            // Any folder in the selection stops the whole action before the overlay is shown.
            if (selected.Any(v => v.Dir))
            {
                MessageBox.Show("暂时不支持文件夹转移");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            var succeeded = 0;
            foreach (var file in selected)
            {
                // An empty error string counts as a success; anything else counts toward the
                // failures in the summary.
                if (string.IsNullOrEmpty(await Program.User.UploadFile("/" + file.FileName, file.FileSize, file.Md5,
                    file.Md5, false, false)))
                {
                    succeeded++;
                }
            }
            // Failures are derived from the selection size, e.g. 5 selected with 3 successes shows
            // 3 succeeded and 2 failed.
            MessageBox.Show(string.Format("尝试转移结束 成功 [{0}] 个, 失败 [{1}] 个", succeeded, selected.Count - succeeded));
            _cmd.HideOpaqueLayer();
        }

        private void 复制ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            CloudCopy();
        }

        /// <summary>
        /// Pastes the copied cloud items into the folder named by CloudPathComboBox, then reloads
        /// the current cloud folder or the root.
        /// </summary>
        private async void 粘贴ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            await CloudPaste(CloudPathComboBox.Text);
            List<CloudFile> files;
            if (_cloudPath == null)
            {
                files = await Program.User.GetCloudRootFiles();
            }
            else
            {
                files = await _cloudPath.GetChildrenAsync();
            }
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        private async void CloudFileExplorer_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C and Ctrl+V inside the cloud explorer.
            if (e.Control && e.KeyCode == Keys.C)
            {
                CloudCopy();
            }
            if (e.Control && e.KeyCode == Keys.V)
            {
                // The two key checks are separate ifs. Ctrl+V with nothing copied returns before
                // the overlay, so neither the paste nor the reload runs.
                if (_cloudCopyFiles == null)
                {
                    return;
                }
                _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                await CloudPaste(CloudPathComboBox.Text);
                List<CloudFile> files;
                if (_cloudPath == null)
                {
                    files = await Program.User.GetCloudRootFiles();
                }
                else
                {
                    files = await _cloudPath.GetChildrenAsync();
                }
                RefreshItemToGui(files);
                _cmd.HideOpaqueLayer();
            }
        }

        /// <summary>
        /// Starts a new search at page 0. _searchPage and _searchText are replaced only when the
        /// search succeeds, so a failed search keeps the earlier query for the paging buttons.
        /// </summary>
        private async Task PancSearch()
        {
            if (string.IsNullOrEmpty(SearchTextbox.Text))
            {
                MessageBox.Show("请输入搜索内容");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            // A null result is the only failure signal read here; any non-null list, even an empty
            // one, counts as a success.
            var items = await PancApi.Search(SearchTextbox.Text, 0);
            if (items == null)
            {
                MessageBox.Show("搜索时出现错误!");
                _cmd.HideOpaqueLayer();
                return;
            }
            _searchPage = 0;
            // The paging buttons reuse this stored text, not the textbox, so editing the box after
            // searching does not change what the next or previous page queries.
            _searchText = SearchTextbox.Text;
            RefreshItemToGui(items);
            _cmd.HideOpaqueLayer();
        }

        private async void SearchButton_Click(object sender, EventArgs e)
        {
            await PancSearch();
        }

        private async void SearchNextPageButton_Click(object sender, EventArgs e)
        {
            // _searchText is set only by a successful PancSearch, so paging is refused until one
            // search has succeeded.
            if (string.IsNullOrEmpty(_searchText))
            {
                MessageBox.Show("并没有搜索任何内容");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            // The page number moves only once the request succeeds, so a failed request leaves
            // the counter on the page shown.
            var items = await PancApi.Search(_searchText, _searchPage + 1);
            if (items == null)
            {
                MessageBox.Show("搜索时出现错误!");
                _cmd.HideOpaqueLayer();
                return;
            }
            _searchPage++;
            RefreshItemToGui(items);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Moves back one page, e.g. from page 2 it requests page 1 and sets _searchPage to 1 only
        /// after the request succeeds.
        /// </summary>
        private async void SearchPreviousPageButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_searchText))
            {
                MessageBox.Show("并没有搜索任何内容");
                return;
            }
            // Page 0 is the first page, so going back from it is refused before any request.
            if (_searchPage == 0)
            {
                MessageBox.Show("已经是最前一页了");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            var items = await PancApi.Search(_searchText, _searchPage - 1);
            if (items == null)
            {
                MessageBox.Show("搜索时出现错误!");
                _cmd.HideOpaqueLayer();
                return;
            }
            _searchPage--;
            RefreshItemToGui(items);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Only the first selected result is opened, as a share built from its ShareId and Uk,
        /// which long.Parse expects to be whole numbers.
        /// </summary>
        private void SearchListView_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            var items = GetSelectedSearchItems();
            if (items == null)
            {
                return;
            }
            new ShareDownload(new BaiduNetDiskShare(long.Parse(items.First().ShareId), long.Parse(items.First().Uk),
                false)).ShowDialog();
        }

        private async void SearchTextbox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Pressing Enter in the textbox arrives as the carriage-return character and runs the
            // same search as the button.
            if (e.KeyChar == '\r')
            {
                await PancSearch();
            }
        }

        /// <summary>
        /// Opens each selected search result's Link with the shell. Exceptions from Process.Start
        /// are caught and dropped, so the loop moves on to the next link.
        /// </summary>
        private void 在浏览器打开ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GetSelectedSearchItems().ForEach(v =>
            {
                try
                {
                    Process.Start(v.Link);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Pauses each selected upload task by its id.
        /// </summary>
        private void 暂停ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            foreach (var id in GetSelectedUploadTasks())
            {
                UploadTaskManager.Manager.Pause(id);
            }
        }

        /// <summary>
        /// Resumes the selected upload tasks by calling Start for each id.
        /// </summary>
        private void 继续ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            foreach (var id in GetSelectedUploadTasks())
            {
                UploadTaskManager.Manager.Start(id);
            }
        }

        /// <summary>
        /// TaskTimer is disabled for the removal and re-enabled after UploadListView is cleared of
        /// all its rows, not only the removed ones.
        /// </summary>
        private void 删除ToolStripMenuItem3_Click(object sender, EventArgs e)
        {
            TaskTimer.Enabled = false;
            foreach (var id in GetSelectedUploadTasks())
            {
                UploadTaskManager.Manager.Remove(id);
            }
            UploadListView.Items.Clear();
            TaskTimer.Enabled = true;
        }

        /// <summary>
        /// Removes every upload task. AutoManager and TaskTimer are switched off for the loop and
        /// switched back on at the end, in reverse order.
        /// </summary>
        private void RemoveUploadButton_Click(object sender, EventArgs e)
        {
            UploadTaskManager.Manager.AutoManager = false;
            TaskTimer.Enabled = false;
            // ToArray copies the entries first, so Remove does not alter the collection being
            // walked. Each task's id is looked up again from its FilePath through GetTaskIdByPath.
            foreach (var task in UploadTaskManager.Manager.TaskList.ToArray())
            {
                UploadTaskManager.Manager.Remove(UploadTaskManager.Manager.GetTaskIdByPath(task.Value.FilePath));
            }
            UploadListView.Items.Clear();
            TaskTimer.Enabled = true;
            UploadTaskManager.Manager.AutoManager = true;
        }

        /// <summary>
        /// Pauses every task whose state is Uploading, by key.
        /// </summary>
        private void PauseUploadButton_Click(object sender, EventArgs e)
        {
            foreach (var task in UploadTaskManager.Manager.TaskList.Where(v => v.Value.State == UploadStateEnum.Uploading))
            {
                UploadTaskManager.Manager.Pause(task.Key);
            }
        }

        /// <summary>
        /// Baidu new-folder action; unlike the cloud and OneDrive versions it rejects only an empty
        /// name, and it uses overlay alpha 125.
        /// </summary>
        private async void 创建文件夹ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入文件夹名称", "提示", "新建文件夹");
            input.ShowDialog();
            var name = input.Input;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            if (_path == null)
            {
                await MainUser.CreateFolderToRoot(name);
            }
            else
            {
                await _path.CreateFolder(name);
            }
            // The reload waits 200 ms after the create call has returned.
            await Task.Delay(200);
            List<BaiduNetDiskFile> files;
            if (_path == null)
            {
                files = await MainUser.GetRootFiles();
            }
            else
            {
                files = await _path.GetChildrenAsync();
            }
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// OneDrive new-folder action with the same name checks as the cloud one. Where the folder
        /// is created depends on the path text being "/", while the reload depends on _oneDrivePath
        /// being null.
        /// </summary>
        private async void 新建文件夹ToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入文件夹名称", "提示", "新建文件夹");
            input.ShowDialog();
            var folderName = input.Input;
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrWhiteSpace(folderName) ||
                StringTools.EqualsArray(folderName, new[] {"\\", "/", ":", "*", "?", "\"", "<", ">", "|"}, false))
            {
                MessageBox.Show("非法名称");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            if (OneDrivePathComboBox.Text == "/")
            {
                await MainOneDriveUser.CreateFolderToRoot(folderName);
            }
            else
            {
                await _oneDrivePath.CreateFolder(folderName);
            }
            List<OneDriveFile> files;
            if (_oneDrivePath == null)
            {
                files = await MainOneDriveUser.GetRootFiles();
            }
            else
            {
                files = await _oneDrivePath.GetChildrenAsync();
            }
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Only drags that carry files are accepted, and only as a copy; anything else shows the
        /// no-drop cursor.
        /// </summary>
        private void FileExplorer_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// The dropped file paths go straight to the Baidu Upload form, aimed at the folder in
        /// PathComboBox.
        /// </summary>
        private void FileExplorer_DragDrop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop, false) as string[];
            new Upload(MainUser, files, PathComboBox.Text).ShowDialog();
        }

        /// <summary>
        /// The dropped file paths go to CloudUploadForm, aimed at the folder in CloudPathComboBox.
        /// </summary>
        private void CloudFileExplorer_DragDrop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop, false) as string[];
            new CloudUploadForm(MainUser, files, CloudPathComboBox.Text).ShowDialog();
        }

        /// <summary>
        /// Same file-drop filter as the Baidu explorer.
        /// </summary>
        private void CloudFileExplorer_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// Large-icon view uses 80×80 images; IconList's size is set before LoadIcons runs.
        /// </summary>
        private void 图标ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FileExplorer.View = View.LargeIcon;
            IconList.ImageSize = new Size(80, 80);
            LoadIcons();
        }

        /// <summary>
        /// Details view uses 20×20 images, again set before LoadIcons runs.
        /// </summary>
        private void 列表ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FileExplorer.View = View.Details;
            IconList.ImageSize = new Size(20, 20);
            LoadIcons();
        }

        private void 退出程序ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Only acts when the form is hidden, as it is after Main_Resize sends it to the tray;
        /// SwitchToThisWindow then brings it to the front.
        /// </summary>
        private void 打开主界面ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!Visible)
            {
                Visible = true;
                SwitchToThisWindow(Handle, true);
            }
        }

        /// <summary>
        /// On Windows, minimizing hides the form so only the tray icon remains; the tray menu or a
        /// double-click shows it again.
        /// </summary>
        private void Main_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized && Program.Windows)
            {
                Hide();
            }
        }

        private void NotifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            打开主界面ToolStripMenuItem_Click(sender, e);
        }

        /// <summary>
        /// _shareUrl is the last share link found by WorkTimer_Tick; any failure to open it is
        /// caught and ignored.
        /// </summary>
        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            try
            {
                Process.Start(_shareUrl);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clicking the sorted column flips the order; clicking another column sorts it ascending,
        /// e.g. column 2 clicked twice is ascending and then descending. The ListView's sorter has
        /// to be a ListViewItemComparer for the cast to work.
        /// </summary>
        private void FileExplorer_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            var listView = (ListView) sender;
            var sorter = (ListViewItemComparer) listView.ListViewItemSorter;
            if (e.Column == sorter.SortColumn)
            {
                sorter.Order = sorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                sorter.SortColumn = e.Column;
                sorter.Order = SortOrder.Ascending;
            }
            listView.Sort();
        }

        /// <summary>
        /// Shares the selected cloud files to the square with one message of 1 to 1024 characters;
        /// the result of each ShareFile call is not counted.
        /// </summary>
        private async void 文件广场ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入分享留言", "提示", "无");
            input.ShowDialog();
            var message = input.Input;
            if (string.IsNullOrEmpty(message) || message.Length > 1024)
            {
                MessageBox.Show("留言非法");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            foreach (var file in GetCloudSelectedFiles())
            {
                await SquareApi.ShareFile(file.Md5, file.Size, file.FileName, message);
            }
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Reloads the first square page with 100 entries per page.
        /// </summary>
        private async void SquareUpdateButton_Click(object sender, EventArgs e)
        {
            _squarePage = 0;
            RefreshItemToGui(await SquareApi.ListFile(100, _squarePage));
        }

        private async void SquareNextPageButton_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            // As with the search, the page moves only when the next one is read.
            var files = await SquareApi.ListFile(100, _squarePage + 1);
            if (files != null) _squarePage++;
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Page 0 is the first page, so it is refused before any request; _squarePage goes down
        /// only when the list comes back non-null.
        /// </summary>
        private async void SquareBackPageButton_Click(object sender, EventArgs e)
        {
            if (_squarePage == 0)
            {
                MessageBox.Show("已经是最前一页了");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            var files = await SquareApi.ListFile(100, _squarePage - 1);
            if (files != null) _squarePage--;
            RefreshItemToGui(files);
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Square search asks for up to 100 results and leaves _squarePage unchanged.
        /// </summary>
        private async void SquareSearchButton_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            RefreshItemToGui(await SquareApi.SearchFile(SquareSearchTextbox.Text, 100));
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Shares the selected Baidu files to the square; each false result from ShareFile counts
        /// as a failure, e.g. 4 files with 1 failure shows 3 succeeded and 1 failed.
        /// </summary>
        private async void 分享到文件广场ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入分享留言", "提示", "无");
            input.ShowDialog();
            var message = input.Input;
            if (string.IsNullOrEmpty(message) || message.Length > 1024)
            {
                MessageBox.Show("留言非法");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            var files = GetSelectedFiles();
            var err = 0;
            foreach (var file in files)
            {
                if (!await SquareApi.ShareFile(file.Md5, file.FileSize, file.FileName, message))
                {
                    err++;
                }
            }
            _cmd.HideOpaqueLayer();
            MessageBox.Show(string.Format("分享完成\r\n成功 [{0}] 个, 失败 [{1}] 个", files.Count - err, err));
        }

        /// <summary>
        /// Queues downloads of the selected square files into the configured download folder, which
        /// has to exist first.
        /// </summary>
        private async void 下载ToolStripMenuItem2_Click(object sender, EventArgs e)
        {
            if (!Directory.Exists(DefaultConfig.DownloadPath))
            {
                MessageBox.Show(
                    "下载路径不存在 \r\n解释: \r\n下载路径: 你在设置里面设置的数值，表示程序默认要将文件下载到哪个文件夹\r\n不存在: 没有，找不到\r\n请根据以上解释进行理解， 看不懂就别用软件了，不适合你。");
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            // AutoManager stays off while the tasks are being created and is switched back on
            // after the loop.
            DownloadTaskManager.Manager.AutoManager = false;
            foreach (var squareFile in GetSelectedSquareFiles())
            {
                // Path.GetFileName keeps only the last path segment, so a name such as "a/b.txt"
                // saves as "b.txt"; empty, "." and ".." results are skipped.
                var fileName = Path.GetFileName(squareFile.FileName);
                if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                {
                    continue;
                }
                var links = await squareFile.GetLinks();
                // Files whose link lookup returns null are skipped without a message.
                if (links != null)
                {
                    var manager = DownloadTaskManager.Manager;
                    // Each task records that it came from the square, together with the file's
                    // Md5, and uses the thread count and UserOldProgramme setting from
                    // DefaultConfig.
                    var info = await HttpDownload.CreateTaskInfo(links,
                        Path.Combine(DefaultConfig.DownloadPath, fileName),
                        DefaultConfig.DownloadThreadNum, DefaultConfig.UserOldProgramme,
                        new Dictionary<string, string>
                        {
                            ["From"] = "Square",
                            ["Md5"] = squareFile.Md5
                        }, null, 10485760);
                    manager.CreateTask(info);
                }
            }
            DownloadTaskManager.Manager.AutoManager = true;
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Posts a comment of 1 to 1024 characters on the first selected square file, then reloads
        /// the current square page.
        /// </summary>
        private async void 评论ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入评论", "提示", string.Empty);
            input.ShowDialog();
            if (string.IsNullOrEmpty(input.Input) || input.Input.Length > 1024)
            {
                MessageBox.Show("评论非法");
                return;
            }
            var err = await GetSelectedSquareFiles().First().Comment(input.Input);
            MessageBox.Show("评论" + (string.IsNullOrEmpty(err) ? "成功" : "失败: " + err));
            RefreshItemToGui(await SquareApi.ListFile(100, _squarePage));
        }

        private async void OfflineUpdateButton_Click(object sender, EventArgs e)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 128, true);
            RefreshItemToGui(await OfflineApi.GetOfflineTaskInfo());
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Creates an offline task from the entered link; an empty error string means success, and
        /// the task list is reloaded either way.
        /// </summary>
        private async void CreateOfflineTaskButton_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入下载链接", "新建离线任务", string.Empty);
            input.ShowDialog();
            if (string.IsNullOrEmpty(input.Input))
            {
                return;
            }
            var err = await OfflineApi.CreateTask(input.Input);
            MessageBox.Show("创建" + (string.IsNullOrEmpty(err) ? "成功" : "失败: " + err));
            RefreshItemToGui(await OfflineApi.GetOfflineTaskInfo());
        }

        /// <summary>
        /// Applies an entered key through OfflineApi.UseKey and then reloads the offline task list.
        /// </summary>
        private async void OfflineUserKeyButton_Click(object sender, EventArgs e)
        {
            var input = new InputForm("请输入密钥", "使用密钥", string.Empty);
            input.ShowDialog();
            if (string.IsNullOrEmpty(input.Input))
            {
                return;
            }
            var err = await OfflineApi.UseKey(input.Input);
            MessageBox.Show("使用" + (string.IsNullOrEmpty(err) ? "成功" : "失败: " + err));
            RefreshItemToGui(await OfflineApi.GetOfflineTaskInfo());
        }

        /// <summary>
        /// Stops the square menu from opening when no square file is selected.
        /// </summary>
        private void SquareMenu_Opening(object sender, CancelEventArgs e)
        {
            e.Cancel = GetSelectedSquareFiles().Count == 0;
        }

        /// <summary>
        /// When ListenClipboard is on, each new clipboard text is checked once, since _oldClipboard
        /// holds the last text seen. A URL containing "pan.baidu.com/s" shows a 5-second balloon
        /// and is kept in _shareUrl for NotifyIcon_BalloonTipClicked.
        /// </summary>
        private void WorkTimer_Tick(object sender, EventArgs e)
        {
            if (DefaultConfig.ListenClipboard && Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                if (text != _oldClipboard)
                {
                    _oldClipboard = text;
                    var url = StringTools.GetUrl(text);
                    if (!string.IsNullOrEmpty(url) && url.Contains("pan.baidu.com/s"))
                    {
                        NotifyIcon.ShowBalloonTip(5000, "检测到分享链接,点击打开", url, ToolTipIcon.Info);
                        _shareUrl = url;
                    }
                }
            }
            // The timer is stopped while Work runs and restarted after it. Work is cleared once it
            // returns, so each delegate assigned to it runs a single time.
            if (Work != null)
            {
                WorkTimer.Stop();
                Work.Invoke();
                Work = null;
                WorkTimer.Start();
            }
        }
    }
}
