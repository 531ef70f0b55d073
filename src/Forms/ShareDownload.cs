/*
 * Lists the files in a Baidu share as checked rows and downloads the rows that stay checked. On
 * load it asks for the share password if one is needed, then fetches the file list, and it closes
 * the form if that fails. The download step requests links for the checked files using the stored
 * password, and it queues one Baidu task per file that got a link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.Forms.Tools;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.Tools;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 列出百度分享的文件, 下载勾选的文件
    /// </summary>
    internal class ShareDownload : DownloadForm
    {
        private readonly BaiduNetDiskShare _share;
        /// <summary>
        /// Keeps the password that last listed the share, because FileLinks needs it again.
        /// </summary>
        private string _password = string.Empty;
        /// <summary>
        /// Index i matches row i of FileList, because both are filled in the same loop.
        /// </summary>
        private List<BaiduNetDiskFile> _files = new List<BaiduNetDiskFile>();

        private ListView FileList;
        private ColumnHeader FileNameColumn;
        private ColumnHeader SizeColumn;

        public ShareDownload(BaiduNetDiskShare share)
        {
            InitializeComponent();
            _share = share;
        }

        private async void ShareDownload_Load(object sender, EventArgs e)
        {
            var password = string.Empty;
            if (_share.NeedsPassword)
            {
                var input = new InputForm("请输入分享密码", "提示", string.Empty);
                input.ShowDialog();
                password = input.Input;
            }
            // A null file list, such as from a wrong password, shows an error and closes the form.
            if (!await ListFiles(password))
            {
                MessageBox.Show(_share.NeedsPassword ? "密码错误" : "获取分享文件失败");
                Close();
            }
        }

        /// <summary>
        /// 密码被拒时为 false
        /// </summary>
        private async Task<bool> ListFiles(string password)
        {
            var files = await _share.GetFiles(password);
            if (files == null)
            {
                return false;
            }
            // The password and the list are stored only after a successful fetch.
            _password = password;
            _files = files;
            FileList.Items.Clear();
            foreach (var file in files)
            {
                var item = new ListViewItem(file.FileName) { Checked = true };
                item.SubItems.Add(file.Dir ? "文件夹" : file.FileSize.GetFileSizeString());
                FileList.Items.Add(item);
            }
            return true;
        }

        protected override async Task<int> DownloadFiles(string path)
        {
            // Picks files by row index, which relies on _files and FileList.Items keeping the same
            // order.
            var files = _files.Where((v, i) => FileList.Items[i].Checked).ToList();
            var links = await _share.FileLinks(files, _password);
            // If no links come back, every selected file counts as failed. For example, 3 checked
            // files return 3.
            if (links == null)
            {
                return files.Count;
            }
            var failed = 0;
            // The target folder is created before any task is queued into it.
            Directory.CreateDirectory(path);
            foreach (var file in files)
            {
                // Links are looked up by file name, and a file with no link is counted as failed.
                if (!links.ContainsKey(file.FileName))
                {
                    failed++;
                    continue;
                }
                await Download.CreateBaiduTask(Path.Combine(path, file.FileName), links[file.FileName], file);
            }
            return failed;
        }

        private void InitializeComponent()
        {
            this.FileList = new ListView();
            this.FileNameColumn = new ColumnHeader();
            this.SizeColumn = new ColumnHeader();
            this.SuspendLayout();
            // 
            // FileList
            // 
            this.FileList.CheckBoxes = true;
            this.FileList.Columns.AddRange(new ColumnHeader[] {
            this.FileNameColumn,
            this.SizeColumn});
            this.FileList.FullRowSelect = true;
            this.FileList.Location = new Point(12, 12);
            this.FileList.Size = new Size(456, 280);
            this.FileList.View = View.Details;
            // 
            // FileNameColumn
            // 
            this.FileNameColumn.Text = "文件名";
            this.FileNameColumn.Width = 330;
            // 
            // SizeColumn
            // 
            this.SizeColumn.Text = "大小";
            this.SizeColumn.Width = 100;
            // 
            // ShareDownload
            // 
            this.ClientSize = new Size(480, 380);
            this.Controls.Add(this.FileList);
            this.Text = "分享下载";
            this.Load += new EventHandler(this.ShareDownload_Load);
            this.ResumeLayout(false);
        }
    }
}
