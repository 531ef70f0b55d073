/*
 * Shows the path, size, speed, progress and both states of one HttpDownload in a single label,
 * rebuilt once a second by RefreshTimer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.Tools;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 显示一个下载任务的详情, 每秒刷新
    /// </summary>
    internal class DownloadTaskInfo : Form
    {
        private readonly HttpDownload _task;

        private System.ComponentModel.IContainer components;
        private Label InfoLabel;
        private Timer RefreshTimer;

        public DownloadTaskInfo(HttpDownload task)
        {
            InitializeComponent();
            _task = task;
            // Called once directly so the label is filled at once instead of staying blank until
            // the first tick a second later.
            RefreshTimer_Tick(null, null);
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Size and speed pass through GetFileSizeString, speed gets a per-second suffix, and
            // progress is DownloadPercentage over ContentLength scaled to a percentage with two
            // decimals.
            InfoLabel.Text = $"路径: {_task.DownloadPath}\r\n" +
                             $"大小: {_task.Info.ContentLength.GetFileSizeString()}\r\n" +
                             $"速度: {_task.DownloadSpeed.GetFileSizeString()}/s\r\n" +
                             $"进度: {_task.DownloadPercentage / _task.Info.ContentLength * 100:F2}%\r\n" +
                             $"下载状态: {_task.DownloadState}\r\n" +
                             $"文件状态: {_task.FileState}";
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
            this.InfoLabel = new Label();
            this.RefreshTimer = new Timer(this.components);
            this.SuspendLayout();
            // 
            // InfoLabel
            // 
            this.InfoLabel.Dock = DockStyle.Fill;
            this.InfoLabel.Padding = new Padding(12);
            // 
            // RefreshTimer
            // 
            this.RefreshTimer.Enabled = true;
            this.RefreshTimer.Interval = 1000;
            this.RefreshTimer.Tick += new EventHandler(this.RefreshTimer_Tick);
            // 
            // DownloadTaskInfo
            // 
            this.ClientSize = new Size(480, 170);
            this.Controls.Add(this.InfoLabel);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "任务详情";
            this.ResumeLayout(false);
        }
    }
}
