/*
 * Settings dialog that edits the shared DefaultConfig. The constructor copies each stored value
 * into its control. Saving refuses blank paths, writes every control back, persists the config
 * through SaveToDefault and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using static AlsaLix.Storage.Config;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 设置: 编辑 DefaultConfig 并保存
    /// </summary>
    internal class Setting : Form
    {
        private TextBox DownloadPathTextBox;
        private TextBox VedioCachePathTextBox;
        private NumericUpDown DownloadThreadNumUpDown;
        private NumericUpDown DownloadParallelTaskUpDown;
        private NumericUpDown FirstDownloadUpDown;
        private NumericUpDown AutoRestartUpDown;
        private CheckBox WebDownloadCheckBox;
        private CheckBox RedirectCheckBox;
        private CheckBox WatchingCheckBox;
        private CheckBox AutoClearCacheCheckBox;
        private CheckBox UserOldProgrammeCheckBox;
        private CheckBox ListenClipboardCheckBox;
        private Button SaveButton;

        /// <summary>
        /// InitializeComponent has to run first, because the control fields stay null until it
        /// creates them.
        /// </summary>
        public Setting()
        {
            InitializeComponent();
            DownloadPathTextBox.Text = DefaultConfig.DownloadPath;
            VedioCachePathTextBox.Text = DefaultConfig.VedioCachePath;
            // Setting a NumericUpDown Value outside its range throws ArgumentOutOfRangeException,
            // so a stored thread count of 0 or 65 fails here, since the range is 1 to 64. The
            // parallel-task box sets no Maximum, so it keeps the control's default of 100.
            DownloadThreadNumUpDown.Value = DefaultConfig.DownloadThreadNum;
            DownloadParallelTaskUpDown.Value = DefaultConfig.DownloadParallelTask;
            FirstDownloadUpDown.Value = DefaultConfig.FirstDownload;
            AutoRestartUpDown.Value = DefaultConfig.AutoRestart;
            WebDownloadCheckBox.Checked = DefaultConfig.WebDownload;
            RedirectCheckBox.Checked = DefaultConfig.RedirectBaiduyunguanjia;
            WatchingCheckBox.Checked = DefaultConfig.WatchingWhileDownloading;
            AutoClearCacheCheckBox.Checked = DefaultConfig.AutoClearCache;
            UserOldProgrammeCheckBox.Checked = DefaultConfig.UserOldProgramme;
            ListenClipboardCheckBox.Checked = DefaultConfig.ListenClipboard;
        }

        /// <summary>
        /// Every field is written to DefaultConfig before SaveToDefault runs, so the file holds the
        /// full new set of values.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only path cancels the save, and none of the values are
            // written.
            if (string.IsNullOrWhiteSpace(DownloadPathTextBox.Text) || string.IsNullOrWhiteSpace(VedioCachePathTextBox.Text))
            {
                MessageBox.Show("路径不能为空");
                return;
            }
            DefaultConfig.DownloadPath = DownloadPathTextBox.Text;
            DefaultConfig.VedioCachePath = VedioCachePathTextBox.Text;
            // NumericUpDown.Value is a decimal, so it is cast to the type of each config field.
            // AutoRestart is a long so it can hold the 1000000000 maximum.
            DefaultConfig.DownloadThreadNum = (int)DownloadThreadNumUpDown.Value;
            DefaultConfig.DownloadParallelTask = (int)DownloadParallelTaskUpDown.Value;
            DefaultConfig.FirstDownload = (int)FirstDownloadUpDown.Value;
            DefaultConfig.AutoRestart = (long)AutoRestartUpDown.Value;
            DefaultConfig.WebDownload = WebDownloadCheckBox.Checked;
            DefaultConfig.RedirectBaiduyunguanjia = RedirectCheckBox.Checked;
            DefaultConfig.WatchingWhileDownloading = WatchingCheckBox.Checked;
            DefaultConfig.AutoClearCache = AutoClearCacheCheckBox.Checked;
            DefaultConfig.UserOldProgramme = UserOldProgrammeCheckBox.Checked;
            DefaultConfig.ListenClipboard = ListenClipboardCheckBox.Checked;
            // Persists first and closes after, so the form only closes once the save call has
            // returned.
            DefaultConfig.SaveToDefault();
            Close();
        }

        /// <summary>
        /// The labels are not stored in fields and are added straight to Controls. The y + 3 offset
        /// lowers the text so it lines up with the 23-pixel input on the same row, for example a
        /// label at 15 draws at 18.
        /// </summary>
        private void AddLabel(string text, int x, int y)
        {
            var label = new Label { AutoSize = true, Location = new Point(x, y + 3), Text = text };
            this.Controls.Add(label);
        }

        /// <summary>
        /// Lays out three rows of labelled inputs, three rows of two checkboxes and the save
        /// button. The label rows sit 32 pixels apart, starting at 15.
        /// </summary>
        private void InitializeComponent()
        {
            this.DownloadPathTextBox = new TextBox();
            this.VedioCachePathTextBox = new TextBox();
            this.DownloadThreadNumUpDown = new NumericUpDown();
            this.DownloadParallelTaskUpDown = new NumericUpDown();
            this.FirstDownloadUpDown = new NumericUpDown();
            this.AutoRestartUpDown = new NumericUpDown();
            this.WebDownloadCheckBox = new CheckBox();
            this.RedirectCheckBox = new CheckBox();
            this.WatchingCheckBox = new CheckBox();
            this.AutoClearCacheCheckBox = new CheckBox();
            this.UserOldProgrammeCheckBox = new CheckBox();
            this.ListenClipboardCheckBox = new CheckBox();
            this.SaveButton = new Button();
            this.SuspendLayout();
            AddLabel("下载路径", 12, 15);
            AddLabel("视频缓存路径", 12, 47);
            AddLabel("下载线程数", 12, 79);
            AddLabel("同时下载任务数", 210, 79);
            AddLabel("优先下载(MB以下)", 12, 111);
            AddLabel("低于(B/s)自动重启", 210, 111);
            // 
            // DownloadPathTextBox
            // 
            this.DownloadPathTextBox.Location = new Point(120, 15);
            this.DownloadPathTextBox.Size = new Size(280, 23);
            // 
            // VedioCachePathTextBox
            // 
            this.VedioCachePathTextBox.Location = new Point(120, 47);
            this.VedioCachePathTextBox.Size = new Size(280, 23);
            // 
            // DownloadThreadNumUpDown
            // 
            this.DownloadThreadNumUpDown.Location = new Point(120, 79);
            this.DownloadThreadNumUpDown.Maximum = 64;
            this.DownloadThreadNumUpDown.Minimum = 1;
            this.DownloadThreadNumUpDown.Size = new Size(70, 23);
            // 
            // DownloadParallelTaskUpDown
            // 
            this.DownloadParallelTaskUpDown.Location = new Point(330, 79);
            this.DownloadParallelTaskUpDown.Minimum = 1;
            this.DownloadParallelTaskUpDown.Size = new Size(70, 23);
            // 
            // FirstDownloadUpDown
            // 
            this.FirstDownloadUpDown.Location = new Point(120, 111);
            this.FirstDownloadUpDown.Maximum = 1000000;
            this.FirstDownloadUpDown.Size = new Size(70, 23);
            // 
            // AutoRestartUpDown
            // 
            this.AutoRestartUpDown.Location = new Point(330, 111);
            this.AutoRestartUpDown.Maximum = 1000000000;
            this.AutoRestartUpDown.Size = new Size(70, 23);
            // 
            // WebDownloadCheckBox
            // 
            this.WebDownloadCheckBox.AutoSize = true;
            this.WebDownloadCheckBox.Location = new Point(12, 145);
            this.WebDownloadCheckBox.Text = "监听网页下载";
            // 
            // RedirectCheckBox
            // 
            this.RedirectCheckBox.AutoSize = true;
            this.RedirectCheckBox.Location = new Point(210, 145);
            this.RedirectCheckBox.Text = "接管百度云管家";
            // 
            // WatchingCheckBox
            // 
            this.WatchingCheckBox.AutoSize = true;
            this.WatchingCheckBox.Location = new Point(12, 175);
            this.WatchingCheckBox.Text = "边下边播";
            // 
            // AutoClearCacheCheckBox
            // 
            this.AutoClearCacheCheckBox.AutoSize = true;
            this.AutoClearCacheCheckBox.Location = new Point(210, 175);
            this.AutoClearCacheCheckBox.Text = "自动清理缓存";
            // 
            // UserOldProgrammeCheckBox
            // 
            this.UserOldProgrammeCheckBox.AutoSize = true;
            this.UserOldProgrammeCheckBox.Location = new Point(12, 205);
            this.UserOldProgrammeCheckBox.Text = "使用旧下载方案";
            // 
            // ListenClipboardCheckBox
            // 
            this.ListenClipboardCheckBox.AutoSize = true;
            this.ListenClipboardCheckBox.Location = new Point(210, 205);
            this.ListenClipboardCheckBox.Text = "监听剪贴板";
            // 
            // SaveButton
            // 
            this.SaveButton.Location = new Point(325, 240);
            this.SaveButton.Size = new Size(75, 30);
            this.SaveButton.Text = "保存";
            this.SaveButton.Click += new EventHandler(this.SaveButton_Click);
            // 
            // Setting
            // 
            this.ClientSize = new Size(412, 282);
            this.Controls.AddRange(new Control[] {
            this.DownloadPathTextBox, this.VedioCachePathTextBox, this.DownloadThreadNumUpDown,
            this.DownloadParallelTaskUpDown, this.FirstDownloadUpDown, this.AutoRestartUpDown,
            this.WebDownloadCheckBox, this.RedirectCheckBox, this.WatchingCheckBox, this.AutoClearCacheCheckBox,
            this.UserOldProgrammeCheckBox, this.ListenClipboardCheckBox, this.SaveButton});
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "设置";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
