/*
 * Confirmation dialog for uploading local files into one Baidu net disk folder. Clicking upload
 * adds one task per file to the shared upload manager, each with the encrypt choice, and then
 * closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.UploadCore;
using AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 把本地文件上传到百度网盘的文件夹, 可选加密上传
    /// </summary>
    internal class Upload : Form
    {
        private readonly BaiduNetDiskUser _user;
        private readonly string[] _files;
        private readonly string _path;

        private Label MessageLabel;
        private CheckBox EncryptCheckBox;
        private Button UploadButton;

        public Upload(BaiduNetDiskUser user, string[] files, string path)
        {
            InitializeComponent();
            _user = user;
            _files = files;
            _path = path;
            // Shows the file count and target folder, for example "上传 3 个文件到 /docs".
            MessageLabel.Text = $"上传 {files.Length} 个文件到 {path}";
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            foreach (var file in _files)
            {
                // The checkbox is read at click time, so every file in this batch gets the same
                // encrypt setting.
                UploadTaskManager.Manager.AddTask(new BaiduNetDiskUpload(_user, file, _path, EncryptCheckBox.Checked));
            }
            Close();
        }

        private void InitializeComponent()
        {
            this.MessageLabel = new Label();
            this.EncryptCheckBox = new CheckBox();
            this.UploadButton = new Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.AutoSize = true;
            this.MessageLabel.Location = new Point(12, 15);
            // 
            // EncryptCheckBox
            // 
            this.EncryptCheckBox.AutoSize = true;
            this.EncryptCheckBox.Location = new Point(15, 48);
            this.EncryptCheckBox.Text = "加密上传";
            // 
            // UploadButton
            // 
            this.UploadButton.Location = new Point(320, 45);
            this.UploadButton.Size = new Size(75, 25);
            this.UploadButton.Text = "上传";
            this.UploadButton.Click += new EventHandler(this.UploadButton_Click);
            // 
            // Upload
            // 
            this.ClientSize = new Size(407, 82);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.EncryptCheckBox);
            this.Controls.Add(this.UploadButton);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "上传";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
