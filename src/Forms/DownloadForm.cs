/*
 * Base for download windows: the user picks a target folder, prefilled from
 * DefaultConfig.DownloadPath, and the download button awaits the subclass's DownloadFiles, reports
 * how many files got no links, then closes. Subclasses use GetPathAndFile to map remote files and
 * folders to local paths, and CreateTask to hand each file's links to DownloadTaskManager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.NetWork;
using AlsaLix.NetWork.DownloadCore;
using static AlsaLix.Storage.Config;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 下载窗口的共同部分: 选择下载到的文件夹, 点击下载后建立任务
    /// </summary>
    internal abstract class DownloadForm : Form
    {
        private Panel PathPanel;
        private Label PathLabel;
        private TextBox PathTextBox;
        private Button BrowseButton;
        private Button DownloadButton;

        protected DownloadForm()
        {
            InitializeComponent();
            PathTextBox.Text = DefaultConfig.DownloadPath;
        }

        /// <summary>
        /// 为选中的文件在 path 下建立任务, 返回获取链接失败的文件数
        /// </summary>
        protected abstract Task<int> DownloadFiles(string path);

        protected static async Task CreateTask(string[] links, string path, Dictionary<string, string> data)
        {
            // Task info is built from the links with the configured thread count and option, the
            // caller's data and the 10485760 argument, then registered with the shared manager.
            var info = await HttpDownload.CreateTaskInfo(links, path, DefaultConfig.DownloadThreadNum,
                DefaultConfig.UserOldProgramme, data, null, 10485760);
            DownloadTaskManager.Manager.CreateTask(info);
        }

        /// <summary>
        /// 本地路径 -> 文件, 文件夹递归展开并保留相对的文件夹
        /// </summary>
        protected static async Task<Dictionary<string, T>> GetPathAndFile<T>(List<T> files, string path,
            Func<T, string> fileName, Func<T, bool> dir, Func<T, Task<List<T>>> children)
        {
            var ret = new Dictionary<string, T>();
            // Creates the target folder, and each subfolder on recursion, before any task is
            // queued; a folder that already exists is left as it is.
            Directory.CreateDirectory(path);
            foreach (var file in files)
            {
                // Only the last path segment is kept, and empty, "." or ".." names are skipped, so
                // a name like "../x" maps to "x" under path.
                var name = Path.GetFileName(fileName(file));
                if (string.IsNullOrEmpty(name) || name == "." || name == "..")
                {
                    continue;
                }
                if (!dir(file))
                {
                    // Add throws if two entries map to the same local path.
                    ret.Add(Path.Combine(path, name), file);
                    continue;
                }
                // Folders recurse with their own name appended, e.g. folder "a" holding "b.txt"
                // under D:\dl yields the key D:\dl\a\b.txt.
                foreach (var child in await GetPathAndFile(await children(file), Path.Combine(path, name), fileName, dir, children))
                {
                    ret.Add(child.Key, child.Value);
                }
            }
            return ret;
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            var dialog = new FolderBrowserDialog { SelectedPath = PathTextBox.Text };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                PathTextBox.Text = dialog.SelectedPath;
            }
        }

        private async void DownloadButton_Click(object sender, EventArgs e)
        {
            // Disabled before awaiting so a second click cannot create the tasks twice.
            DownloadButton.Enabled = false;
            var failed = await DownloadFiles(PathTextBox.Text);
            if (failed > 0)
            {
                MessageBox.Show($"{failed} 个文件获取下载链接失败");
            }
            Close();
        }

        private void InitializeComponent()
        {
            this.PathPanel = new Panel();
            this.PathLabel = new Label();
            this.PathTextBox = new TextBox();
            this.BrowseButton = new Button();
            this.DownloadButton = new Button();
            this.PathPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // PathPanel
            // 
            this.PathPanel.Controls.Add(this.PathLabel);
            this.PathPanel.Controls.Add(this.PathTextBox);
            this.PathPanel.Controls.Add(this.BrowseButton);
            this.PathPanel.Controls.Add(this.DownloadButton);
            this.PathPanel.Dock = DockStyle.Bottom;
            this.PathPanel.Size = new Size(480, 80);
            // 
            // PathLabel
            // 
            this.PathLabel.AutoSize = true;
            this.PathLabel.Location = new Point(12, 15);
            this.PathLabel.Text = "下载到";
            // 
            // PathTextBox
            // 
            this.PathTextBox.Location = new Point(65, 12);
            this.PathTextBox.Size = new Size(320, 23);
            // 
            // BrowseButton
            // 
            this.BrowseButton.Location = new Point(393, 11);
            this.BrowseButton.Size = new Size(75, 25);
            this.BrowseButton.Text = "浏览";
            this.BrowseButton.Click += new EventHandler(this.BrowseButton_Click);
            // 
            // DownloadButton
            // 
            this.DownloadButton.Location = new Point(393, 45);
            this.DownloadButton.Size = new Size(75, 25);
            this.DownloadButton.Text = "下载";
            this.DownloadButton.Click += new EventHandler(this.DownloadButton_Click);
            // 
            // DownloadForm
            // 
            this.ClientSize = new Size(480, 80);
            this.Controls.Add(this.PathPanel);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "下载";
            this.PathPanel.ResumeLayout(false);
            this.PathPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
