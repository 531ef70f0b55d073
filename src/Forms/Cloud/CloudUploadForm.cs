/*
 * Uploads local files in two stages: each file is first queued as a netdisk upload to the root
 * folder "/", and once its state reaches Completed it is stored in the cloud folder _path through
 * Program.User.UploadFile, using its size and MD5 hashes. Upload callbacks only write text into
 * _states, and RefreshTimer copies that array into the list's second column every 500 ms. _files,
 * _states and the list rows share one index per file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.UploadCore;
using AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore;
using AlsaLix.Tools;

namespace AlsaLix.Forms.Cloud
{
    /// <summary>
    /// 上传到四酱云: 文件先经上传引擎传到百度网盘的根目录, 完成后按 md5 存入四酱云的文件夹
    /// </summary>
    internal class CloudUploadForm : Form
    {
        private readonly BaiduNetDiskUser _user;
        private readonly string[] _files;
        private readonly string _path;

        /// <summary>
        /// 各文件的状态, 上传线程写入, 由计时器显示到列表
        /// </summary>
        private readonly string[] _states;

        private System.ComponentModel.IContainer components;
        private ListView FileList;
        private ColumnHeader FileNameColumn;
        private ColumnHeader StateColumn;
        private Button UploadButton;
        private Timer RefreshTimer;

        public CloudUploadForm(BaiduNetDiskUser user, string[] files, string path)
        {
            InitializeComponent();
            _user = user;
            _files = files;
            _path = path;
            // One slot per file, matching the list row added below at the same index; each slot
            // stays null until that file reports its first state.
            _states = new string[files.Length];
            foreach (var file in files)
            {
                FileList.Items.Add(Path.GetFileName(file)).SubItems.Add(string.Empty);
            }
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            // Disabled so the same files cannot be queued a second time.
            UploadButton.Enabled = false;
            for (var i = 0; i < _files.Length; i++)
            {
                // Copied so each lambda captures its own index rather than the single loop
                // variable, which would hold _files.Length once the loop ends.
                var index = i;
                var task = new BaiduNetDiskUpload(_user, _files[i], "/", false);
                task.UploadStateChangedEvent += (s, state) => Task_UploadStateChanged(index, state);
                UploadTaskManager.Manager.AddTask(task);
            }
        }

        private async void Task_UploadStateChanged(int index, UploadStateEnum state)
        {
            _states[index] = state.ToString();
            // Only Completed goes on to the cloud step; any other state is just shown as its enum
            // name.
            if (state != UploadStateEnum.Completed)
            {
                return;
            }
            var file = _files[index];
            // The target is _path without trailing slashes plus the file name, so "/a/" and "/a"
            // both give "/a/x.txt"; the second hash is taken with the 262144 argument.
            var error = await Program.User.UploadFile(_path.TrimEnd('/') + "/" + Path.GetFileName(file),
                new FileInfo(file).Length, await FileTools.GetMd5HashFromFile(file, false),
                await FileTools.GetMd5HashFromFile(file, 262144), false, false);
            // A null or empty error string means the cloud step succeeded; otherwise the error
            // text is shown after the failure message.
            _states[index] = string.IsNullOrEmpty(error) ? "上传成功" : "上传失败: " + error;
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            for (var i = 0; i < _states.Length; i++)
            {
                FileList.Items[i].SubItems[1].Text = _states[i];
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.FileList = new ListView();
            this.FileNameColumn = new ColumnHeader();
            this.StateColumn = new ColumnHeader();
            this.UploadButton = new Button();
            this.RefreshTimer = new Timer(this.components);
            this.SuspendLayout();
            // 
            // FileList
            // 
            this.FileList.Columns.AddRange(new ColumnHeader[] {
            this.FileNameColumn,
            this.StateColumn});
            this.FileList.FullRowSelect = true;
            this.FileList.Location = new Point(12, 12);
            this.FileList.Size = new Size(456, 250);
            this.FileList.View = View.Details;
            // 
            // FileNameColumn
            // 
            this.FileNameColumn.Text = "文件名";
            this.FileNameColumn.Width = 250;
            // 
            // StateColumn
            // 
            this.StateColumn.Text = "状态";
            this.StateColumn.Width = 180;
            // 
            // UploadButton
            // 
            this.UploadButton.Location = new Point(393, 272);
            this.UploadButton.Size = new Size(75, 25);
            this.UploadButton.Text = "上传";
            this.UploadButton.Click += new EventHandler(this.UploadButton_Click);
            // 
            // RefreshTimer
            // 
            this.RefreshTimer.Enabled = true;
            this.RefreshTimer.Interval = 500;
            this.RefreshTimer.Tick += new EventHandler(this.RefreshTimer_Tick);
            // 
            // CloudUploadForm
            // 
            this.ClientSize = new Size(480, 309);
            this.Controls.Add(this.FileList);
            this.Controls.Add(this.UploadButton);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "上传到四酱云";
            this.ResumeLayout(false);
        }
    }
}
