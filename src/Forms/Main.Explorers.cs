/*
 * Partial code of the main form that drives its file-explorer panes: it fills list views from
 * model lists, handles double-clicks and back buttons, and maps list-view selections back to model
 * objects. Each pane keeps a current folder and a parent folder in a field pair (_path/_superPath,
 * _cloudPath/_cloudSuperPath, _oneDrivePath/_oneDriveSuperPath); opening a folder moves both down
 * one level and Back moves both up. Selections are resolved by matching a row's first-column text
 * against a stored backing list, so that list must match what the view shows. Long network calls
 * are wrapped between _cmd.ShowOpaqueLayer and _cmd.HideOpaqueLayer, and a copy buffer
 * (_cloudCopyFiles) links CloudCopy to CloudPaste.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.Controls;
using AlsaLix.Forms.Cloud;
using AlsaLix.Forms.Tools;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.Offline;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.NetWork.Square;
using AlsaLix.Storage;
using AlsaLix.Tools;

namespace AlsaLix.Forms
{
    internal partial class Main : Form
    {
        /// <summary>
        /// Rebuilds the offline-task list view from taskInfo, then shows its quota count and expiry
        /// time in the label. A null taskInfo or a null List leaves both the view and the label
        /// unchanged.
        /// </summary>
        public void RefreshItemToGui(OfflineTaskInfo taskInfo)
        {
            if (taskInfo?.List == null)
            {
                return;
            }
            LogHelper.Info("Refresh item to OfflineTask gui");
            // BeginUpdate/EndUpdate stop the view from repainting on every Add, so the
            // clear-and-refill redraws once.
            CloudOfflineDownloadTaskListView.BeginUpdate();
            CloudOfflineDownloadTaskListView.Items.Clear();
            taskInfo.List.ForEach(v =>
            {
                var listViewItem = new ListViewItem(v.Name);
                listViewItem.SubItems.Add(v.Link);
                listViewItem.SubItems.Add(v.State.ToString());
                // The progress column reads downloaded/total, for example 3 of 10 gives "3/10".
                listViewItem.SubItems.Add($"{v.DownloadedCount}/{v.TotalCount}");
                listViewItem.SubItems.Add(StringTools.GetFileSizeString(v.Speed) + "/s");
                CloudOfflineDownloadTaskListView.Items.Add(listViewItem);
            });
            CloudOfflineDownloadTaskListView.EndUpdate();
            OfflineQuotaLabel.Text = $@"剩余配额: {taskInfo.QuotaCount} , 过期时间: {taskInfo.VipTime}";
        }

        /// <summary>
        /// Shows search results and stores the same list in _searchItems, which
        /// GetSelectedSearchItems later searches by title. A null list keeps both the view and the
        /// stored list as they were.
        /// </summary>
        public void RefreshItemToGui(List<PancItem> shares)
        {
            if (shares == null)
            {
                return;
            }
            LogHelper.Info("Refresh item to Search gui");
            SearchListView.BeginUpdate();
            SearchListView.Items.Clear();
            // The backing list is replaced before the rows are added, so selection lookups always
            // use the list that was last shown.
            _searchItems = shares;
            shares.ForEach(v =>
            {
                var listViewItem = new ListViewItem(v.Title);
                listViewItem.SubItems.Add(v.Link);
                listViewItem.SubItems.Add(v.Size);
                listViewItem.SubItems.Add(v.Date);
                SearchListView.Items.Add(listViewItem);
            });
            SearchListView.EndUpdate();
        }

        /// <summary>
        /// Shows square files and stores them in _squareFiles for GetSelectedSquareFiles. The last
        /// column is the number of comments on each file.
        /// </summary>
        public void RefreshItemToGui(List<SquareFile> files)
        {
            if (files == null)
            {
                return;
            }
            LogHelper.Info("Refresh item to Square gui");
            SquareListView.BeginUpdate();
            SquareListView.Items.Clear();
            _squareFiles = files;
            files.ForEach(v =>
            {
                var listViewItem = new ListViewItem(v.FileName);
                // Time is a count of seconds added to a base of 1970-01-01 08:00:00. For example,
                // 0 gives "1970/01/01 08:00:00" and 3600 gives "1970/01/01 09:00:00".
                listViewItem.SubItems.Add(new DateTime(1970, 1, 1, 8, 0, 0).Add(TimeSpan.FromSeconds(v.Time)).ToString("yyyy/MM/dd HH:mm:ss"));
                listViewItem.SubItems.Add(v.From);
                listViewItem.SubItems.Add(v.Message);
                listViewItem.SubItems.Add(v.Comments.Count.ToString());
                SquareListView.Items.Add(listViewItem);
            });
            SquareListView.EndUpdate();
        }

        /// <summary>
        /// Switches the first pane to a new user and lists that user's root.
        /// </summary>
        public async Task UpdateBaiduUser(BaiduNetDiskUser user)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            // Clearing both path fields puts the pane at the root, so BackButton_Click returns at
            // once until a folder is opened.
            _superPath = null;
            _path = null;
            PathComboBox.Text = @"/";
            MainUser = user;
            RefreshItemToGui(await user.GetRootFiles());
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Works like UpdateBaiduUser, but for the OneDrive pane and its own path fields.
        /// </summary>
        public async Task UpdateOneDriveUser(OneDriveUser user)
        {
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            _oneDriveSuperPath = null;
            _oneDrivePath = null;
            OneDrivePathComboBox.Text = @"/";
            MainOneDriveUser = user;
            RefreshItemToGui(await user.GetRootFiles());
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Opens the user selector as a modal dialog; this handler does nothing after it closes.
        /// </summary>
        private void SelectUserButton_Click(object sender, EventArgs e)
        {
            new SelectUser().ShowDialog();
        }

        private void OneDriveSelectUserButton_Click(object sender, EventArgs e)
        {
            new OneDriveUserSelector().ShowDialog();
        }

        /// <summary>
        /// Double-clicking a row opens a folder or acts on a file. For a file, a video on Windows
        /// goes to the external player, a text file of at most 10 MiB on Windows goes to the code
        /// editor, and any other file opens the Download dialog.
        /// </summary>
        private async void FileExplorer_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (FileExplorer.SelectedIndices.Count == 0)
            {
                return;
            }
            // Looks up the first row's text by file name, so when two files share a name, the
            // first match in _guiFiles wins.
            var file = _guiFiles.FirstOrDefault(v => v.FileName == FileExplorer.SelectedItems[0].Text);
            if (file == null)
            {
                return;
            }
            if (!file.Dir)
            {
                if (file.Suffix.EqualsArray(StringTools.VideoSuffix) && Program.Windows)
                {
                    // The player needs the VideoEngine folder; without it the handler stops before
                    // any network call.
                    if (!FileTools.VideoEngineExists())
                    {
                        MessageBox.Show(@"视频引擎不存在");
                        return;
                    }
                    _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                    // A null result from FileLinks aborts the play. The overlay is hidden on both
                    // the failure path and the success path.
                    var links = await MainUser.FileLinks(new[] { file }.ToList());
                    if (links == null)
                    {
                        MessageBox.Show(@"获取下载链接失败 无法播放");
                        _cmd.HideOpaqueLayer();
                        return;
                    }

                    _cmd.HideOpaqueLayer();
                    // The player gets four space-separated fields, each URL-encoded: the links of
                    // the first entry joined with "|" (every "https" replaced by "http"), the file
                    // name, the download path or the literal "null" when watching while
                    // downloading is off, and the video cache path.
                    new Process
                    {
                        StartInfo =
                        {
                            FileName = Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine", "VideoPlayer.exe"),
                            Arguments =
                                string.Join("|", links.First().Value.Select(v => v.Replace("https", "http")))
                                    .UrlEncode() + " " +
                                file.FileName.UrlEncode() + " " +
                                (Config.DefaultConfig.WatchingWhileDownloading
                                    ? Config.DefaultConfig.DownloadPath.UrlEncode()
                                    : "null".UrlEncode()) + " " +
                                Config.DefaultConfig.VedioCachePath.UrlEncode(),
                            WorkingDirectory =
                                Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine")
                        }
                    }.Start();
                }
                else if (file.FileSize <= 1024 * 1024 * 10 && file.Suffix.IsTextSuffix() && Program.Windows)
                {
                    // Reached only for files of at most 1024*1024*10 = 10,485,760 bytes with a
                    // text suffix on Windows. The whole file is fetched into memory and handed to
                    // CodeEditor as bytes.
                    _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                    var links = await MainUser.FileLinks(new List<BaiduNetDiskFile> { file });
                    if (links == null)
                    {
                        MessageBox.Show(@"获取下载链接失败");
                        _cmd.HideOpaqueLayer();
                        return;
                    }
                    // Downloads the first link of the first entry, passing a fixed client string
                    // as the second argument.
                    var code = await new HttpClient().GetBytesAsync(
                        links.Values.First().First(),
                        "netdisk;5.5.2.0;PC;PC-Windows;6.1.7601;WindowsBaiduNetdisk");
                    _cmd.HideOpaqueLayer();
                    new CodeEditor(code).ShowDialog();
                }
                else
                {
                    // Any file that is neither a playable video nor a small text file opens the
                    // Download dialog for that single file.
                    new Download(new[] { file }.ToList()).ShowDialog();
                }
            }
            else
            {
                _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                // Opening a folder makes it the current path and its parent the back target, then
                // loads its children into the view.
                _path = file;
                PathComboBox.Text = _path.Path;
                _superPath = file.GetSuperFile();
                RefreshItemToGui(await file.GetChildrenAsync());
                _cmd.HideOpaqueLayer();
            }
        }

        /// <summary>
        /// Does the same for the cloud pane, but links come from file.GetLinks() and are joined
        /// with "|" without rewriting the scheme.
        /// </summary>
        private async void CloudFileExplorer_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (CloudFileExplorer.SelectedIndices.Count == 0)
            {
                return;
            }
            var file = _guiCloudFiles.FirstOrDefault(v => v.FileName == CloudFileExplorer.SelectedItems[0].Text);
            if (file == null)
            {
                return;
            }
            if (!file.Dir)
            {
                if (file.Suffix.EqualsArray(StringTools.VideoSuffix) && Program.Windows)
                {
                    if (!FileTools.VideoEngineExists())
                    {
                        MessageBox.Show(@"视频引擎不存在");
                        return;
                    }
                    _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                    var links = await file.GetLinks();
                    if (links == null)
                    {
                        MessageBox.Show(@"获取下载链接失败 无法播放");
                        _cmd.HideOpaqueLayer();
                        return;
                    }

                    _cmd.HideOpaqueLayer();
                    new Process
                    {
                        StartInfo =
                        {
                            FileName = Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine", "VideoPlayer.exe"),
                            Arguments =
                                string.Join("|", links)
                                    .UrlEncode() + " " +
                                file.FileName.UrlEncode() + " " +
                                (Config.DefaultConfig.WatchingWhileDownloading
                                    ? Config.DefaultConfig.DownloadPath.UrlEncode()
                                    : "null".UrlEncode()) + " " +
                                Config.DefaultConfig.VedioCachePath.UrlEncode(),
                            WorkingDirectory =
                                Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine")
                        }
                    }.Start();
                }
                else
                {
                    // This uses every selected row, not only the double-clicked one, so a
                    // multi-selection downloads them all.
                    new CloudDownload(GetCloudSelectedFiles()).ShowDialog();
                }
            }
            else
            {
                _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                _cloudPath = file;
                CloudPathComboBox.Text = _cloudPath.Path;
                _cloudSuperPath = file.GetSuperFile();
                RefreshItemToGui(await file.GetChildrenAsync());
                _cmd.HideOpaqueLayer();
            }
        }

        /// <summary>
        /// Does the same for the OneDrive pane, which plays file.DownloadLink directly. No link
        /// fetch is made, so no overlay is shown.
        /// </summary>
        private async void OneDriveFileExplorer_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (OneDriveFileExplorer.SelectedIndices.Count == 0)
            {
                return;
            }
            var file = _guiOneDriveFiles.FirstOrDefault(v => v.FileName == OneDriveFileExplorer.SelectedItems[0].Text);
            if (file == null)
            {
                return;
            }
            if (!file.Folder)
            {
                if (file.Suffix.EqualsArray(StringTools.VideoSuffix) && Program.Windows)
                {
                    if (!FileTools.VideoEngineExists())
                    {
                        MessageBox.Show(@"视频引擎不存在");
                        return;
                    }
                    new Process
                    {
                        StartInfo =
                        {
                            FileName = Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine", "VideoPlayer.exe"),
                            Arguments =
                                file.DownloadLink.UrlEncode() + " " +
                                file.FileName.UrlEncode() + " " +
                                (Config.DefaultConfig.WatchingWhileDownloading
                                    ? Config.DefaultConfig.DownloadPath.UrlEncode()
                                    : "null".UrlEncode()) + " " +
                                Config.DefaultConfig.VedioCachePath.UrlEncode(),
                            WorkingDirectory =
                                Path.Combine(Directory.GetCurrentDirectory(), "VideoEngine")
                        }
                    }.Start();
                }
                else
                {
                    // As in the cloud pane, every selected row is passed to the download dialog.
                    new OneDriveDownload(GetOneDriveSelectedFiles()).ShowDialog();
                }
            }
            else
            {
                _cmd.ShowOpaqueLayer(MainPanel, 125, true);
                _oneDrivePath = file;
                OneDrivePathComboBox.Text = _oneDrivePath.Path;
                _oneDriveSuperPath = file.GetSuperFile();
                RefreshItemToGui(await file.GetChildrenAsync());
                _cmd.HideOpaqueLayer();
            }
        }


        /// <summary>
        /// Maps the selected rows of FileExplorer to files by name. Returns null, not an empty
        /// list, when nothing is selected, and adds a null entry for any row whose text has no
        /// matching file.
        /// </summary>
        private List<BaiduNetDiskFile> GetSelectedFiles()
        {
            if (FileExplorer.SelectedIndices.Count == 0)
            {
                return null;
            }
            var result = new List<BaiduNetDiskFile>();
            for (var i = 0; i < FileExplorer.SelectedIndices.Count; i++)
            {
                result.Add(_guiFiles.FirstOrDefault(v => v.FileName == FileExplorer.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Works like GetSelectedFiles, over _guiCloudFiles; returns null when nothing is selected.
        /// </summary>
        private List<CloudFile> GetCloudSelectedFiles()
        {
            if (CloudFileExplorer.SelectedIndices.Count == 0)
            {
                return null;
            }
            var result = new List<CloudFile>();
            for (var i = 0; i < CloudFileExplorer.SelectedIndices.Count; i++)
            {
                result.Add(_guiCloudFiles.FirstOrDefault(v => v.FileName == CloudFileExplorer.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Works like GetSelectedFiles, over _guiOneDriveFiles; returns null when nothing is
        /// selected.
        /// </summary>
        private List<OneDriveFile> GetOneDriveSelectedFiles()
        {
            if (OneDriveFileExplorer.SelectedIndices.Count == 0)
            {
                return null;
            }
            var result = new List<OneDriveFile>();
            for (var i = 0; i < OneDriveFileExplorer.SelectedIndices.Count; i++)
            {
                result.Add(_guiOneDriveFiles.FirstOrDefault(v => v.FileName == OneDriveFileExplorer.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Matches rows on ShareId, since this view's first column holds the share id rather than a
        /// file name.
        /// </summary>
        private List<CloudShare> GetSelectedCloudShares()
        {
            if (CloudShareList.SelectedIndices.Count == 0)
            {
                return null;
            }
            var result = new List<CloudShare>();
            for (var i = 0; i < CloudShareList.SelectedIndices.Count; i++)
            {
                result.Add(_cloudShares.FirstOrDefault(v => v.ShareId == CloudShareList.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Matches rows on Title against _searchItems, the list stored by the search overload of
        /// RefreshItemToGui.
        /// </summary>
        private List<PancItem> GetSelectedSearchItems()
        {
            if (SearchListView.SelectedIndices.Count == 0)
            {
                return null;
            }
            var result = new List<PancItem>();
            for (var i = 0; i < SearchListView.SelectedIndices.Count; i++)
            {
                result.Add(_searchItems.FirstOrDefault(v => v.Title == SearchListView.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Reads the task ids from the first column of the download list. Unlike the file helpers,
        /// an empty selection gives an empty array, so callers can loop without a null check.
        /// int.Parse throws if a row's text is not an integer.
        /// </summary>
        private IEnumerable<int> GetSelectedTasks()
        {
            if (DownloadListView.SelectedIndices.Count == 0)
            {
                return new int[0];
            }
            var l = new List<int>();
            for (var i = 0; i < DownloadListView.SelectedIndices.Count; i++)
            {
                l.Add(int.Parse(DownloadListView.SelectedItems[i].Text));
            }
            return l.ToArray();
        }
        /// <summary>
        /// SubItems[2] is the third column, because SubItems[0] is the row's own text. These path
        /// strings come back in selection order.
        /// </summary>
        private IEnumerable<string> GetSelectedTaskPaths()
        {
            if (DownloadListView.SelectedIndices.Count == 0)
            {
                return new string[0];
            }
            var l = new List<string>();
            for (var i = 0; i < DownloadListView.SelectedIndices.Count; i++)
            {
                l.Add(DownloadListView.SelectedItems[i].SubItems[2].Text);
            }
            return l.ToArray();
        }
        /// <summary>
        /// Works like GetSelectedTasks, over the upload list.
        /// </summary>
        private IEnumerable<int> GetSelectedUploadTasks()
        {
            if (UploadListView.SelectedIndices.Count == 0)
            {
                return new int[0];
            }
            var l = new List<int>();
            for (var i = 0; i < UploadListView.SelectedIndices.Count; i++)
            {
                l.Add(int.Parse(UploadListView.SelectedItems[i].Text));
            }
            return l.ToArray();
        }

        /// <summary>
        /// Returns an empty list rather than null when nothing is selected, unlike the other
        /// file-selection helpers.
        /// </summary>
        private List<SquareFile> GetSelectedSquareFiles()
        {
            if (SquareListView.SelectedIndices.Count == 0)
            {
                return new List<SquareFile>();
            }
            var result = new List<SquareFile>();
            for (var i = 0; i < SquareListView.SelectedIndices.Count; i++)
            {
                result.Add(_squareFiles.FirstOrDefault(v => v.FileName == SquareListView.SelectedItems[i].Text));
            }
            return result;
        }

        /// <summary>
        /// Fills the copy buffer from the cloud selection. An empty selection leaves the previous
        /// buffer in place.
        /// </summary>
        private void CloudCopy()
        {
            var files = GetCloudSelectedFiles();
            if (files == null)
            {
                return;
            }
            _cloudCopyFiles = files;
        }

        /// <summary>
        /// Copies each buffered file to path + "/" + its file name, awaiting each copy before
        /// starting the next. The buffer is not cleared, so the same files can be pasted again
        /// elsewhere.
        /// </summary>
        private async Task CloudPaste(string path)
        {
            if (_cloudCopyFiles == null)
            {
                return;
            }
            foreach (var i in _cloudCopyFiles)
            {
                await i.Copy(path + "/" + i.FileName);
            }
        }

        /// <summary>
        /// Goes up one level. It loads the parent's children first, then makes the parent current
        /// and its own parent the new back target. With _superPath null, the pane is at the root
        /// and the click does nothing.
        /// </summary>
        private async void BackButton_Click(object sender, EventArgs e)
        {
            if (_superPath == null)
            {
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            RefreshItemToGui(await _superPath.GetChildrenAsync());
            _path = _superPath;
            PathComboBox.Text = _path.Path;
            _superPath = _superPath.GetSuperFile();
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Does the same for the cloud pane's path fields.
        /// </summary>
        private async void CloudBackButton_Click(object sender, EventArgs e)
        {
            if (_cloudSuperPath == null)
            {
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            RefreshItemToGui(await _cloudSuperPath.GetChildrenAsync());
            _cloudPath = _cloudSuperPath;
            CloudPathComboBox.Text = _cloudPath.Path;
            _cloudSuperPath = _cloudSuperPath.GetSuperFile();
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Does the same for the OneDrive pane's path fields.
        /// </summary>
        private async void OneDriveBackButton_Click(object sender, EventArgs e)
        {
            if (_oneDriveSuperPath == null)
            {
                return;
            }
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            RefreshItemToGui(await _oneDriveSuperPath.GetChildrenAsync());
            _oneDrivePath = _oneDriveSuperPath;
            OneDrivePathComboBox.Text = _oneDrivePath.Path;
            _oneDriveSuperPath = _oneDriveSuperPath.GetSuperFile();
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// Cancels the context menu when no row is selected, so its items never receive the null
        /// that GetSelectedFiles returns for an empty selection.
        /// </summary>
        private void ExplorerMenu_Opening(object sender, CancelEventArgs e)
        {
            if (FileExplorer.SelectedIndices.Count == 0)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Opens the Download dialog with every selected file of the first pane.
        /// </summary>
        private void 下载ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new Download(GetSelectedFiles()).ShowDialog();
        }
    }
}
