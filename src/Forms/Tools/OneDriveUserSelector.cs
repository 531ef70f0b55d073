/*
 * Lists the OneDrive accounts bound to the current program user, lets the user bind another
 * account through a web sign-in, and hands the chosen account to the main form. The list view and
 * _users are both filled from Program.User.GetOneDriveUserList. A selected row is matched back to
 * _users by the Id text in its third column, so both must list the same accounts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.Tools;

namespace AlsaLix.Forms.Tools
{
    public class OneDriveUserSelector : Form
    {
        private System.ComponentModel.IContainer components;
        private ListView UserList;
        private ColumnHeader User;
        private Button AddButton;
        private Button SelectButton;
        private ColumnHeader Id;
        private ColumnHeader Quota;

        /// <summary>
        /// Holds the account objects behind the rows; selection looks them up here by Id, not by
        /// row index.
        /// </summary>
        private readonly List<OneDriveUser> _users = new List<OneDriveUser>();
        public OneDriveUserSelector()
        {
            InitializeComponent();
        }

        private async void OneDriveUserSelector_Load(object sender, EventArgs e)
        {
            UserList.Items.Clear();
            (await Program.User.GetOneDriveUserList()).ForEach(v =>
            {
                _users.Add(v);
                var item = new ListViewItem(v.Name);
                // Quota column shows used and total size as "used/total", each formatted by
                // GetFileSizeString.
                item.SubItems.Add(v.UsedQuota.GetFileSizeString() + "/" + v.TotalQuota.GetFileSizeString());
                item.SubItems.Add(v.Id);
                UserList.Items.Add(item);
            });
        }

        private async void AddButton_Click(object sender, EventArgs e)
        {
            var login = new WebLogin("https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id=YOUR_CLIENT_ID&scope=Files.ReadWrite.All User.Read Mail.Read offline_access&response_type=code&state=12345&redirect_uri=https://login.microsoftonline.com/common/oauth2/nativeclient", "/common/oauth2/nativeclient");
            // ShowDialog blocks until the sign-in window closes, so Success and SuccessUrl are
            // read only after it.
            login.ShowDialog();
            if (!login.Success)
            {
                MessageBox.Show("登陆失败");
                return;
            }
            var url = new Uri(login.SuccessUrl);
            // The authorization code comes from the redirect URL's query and is sent for binding;
            // a non-empty return value is treated as the error text.
            var result = await Program.User.BindingOneDriveUser(url.Query.GetQueryString()["code"]);
            if (!login.SuccessUrl.Contains("code") || !string.IsNullOrEmpty(result))
            {
                MessageBox.Show("绑定失败: " + result);
                LogHelper.Info("Debug: OneDrive binding failed");
                return;
            }
            // After a successful bind, both the view and _users are cleared and rebuilt so their
            // entries stay matched.
            UserList.Items.Clear();
            _users.Clear();
            (await Program.User.GetOneDriveUserList()).ForEach(v =>
            {
                _users.Add(v);
                var item = new ListViewItem(v.Name);
                item.SubItems.Add(v.UsedQuota.GetFileSizeString() + "/" + v.TotalQuota.GetFileSizeString());
                item.SubItems.Add(v.Id);
                UserList.Items.Add(item);
            });
        }

        private async void SelectButton_Click(object sender, EventArgs e)
        {
            // MultiSelect is off, so any count other than one means no row is selected.
            if (UserList.SelectedIndices.Count != 1)
            {
                MessageBox.Show("请选择用户");
                return;
            }

            // SubItems[2] is the Id column; First throws if no stored account has that Id.
            var user = _users.First(v => v.Id == UserList.SelectedItems[0].SubItems[2].Text);
            // The window closes before the main form's update is awaited, so the update finishes
            // after this form is gone.
            Close();
            await Main.MainForm.UpdateOneDriveUser(user);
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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(OneDriveUserSelector));
            this.UserList = new ListView();
            this.User = new ColumnHeader();
            this.Quota = new ColumnHeader();
            this.Id = new ColumnHeader();
            this.AddButton = new Button();
            this.SelectButton = new Button();
            this.SuspendLayout();
            // 
            // UserList
            // 
            this.UserList.Columns.AddRange(new ColumnHeader[] {
            this.User,
            this.Quota,
            this.Id});
            this.UserList.FullRowSelect = true;
            this.UserList.Location = new Point(12, 12);
            this.UserList.MultiSelect = false;
            this.UserList.Name = "UserList";
            this.UserList.Size = new Size(377, 253);
            this.UserList.TabIndex = 1;
            this.UserList.UseCompatibleStateImageBehavior = false;
            this.UserList.View = View.Details;
            // 
            // User
            // 
            this.User.Text = "用户名";
            this.User.Width = 122;
            // 
            // Quota
            // 
            this.Quota.Text = "用量";
            this.Quota.Width = 169;
            // 
            // Id
            // 
            this.Id.Text = "账户ID";
            this.Id.Width = 81;
            // 
            // AddButton
            // 
            this.AddButton.Location = new Point(12, 281);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new Size(75, 35);
            this.AddButton.TabIndex = 3;
            this.AddButton.Text = "添加用户";
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += new EventHandler(this.AddButton_Click);
            // 
            // SelectButton
            // 
            this.SelectButton.Location = new Point(314, 281);
            this.SelectButton.Name = "SelectButton";
            this.SelectButton.Size = new Size(75, 35);
            this.SelectButton.TabIndex = 4;
            this.SelectButton.Text = "选择";
            this.SelectButton.UseVisualStyleBackColor = true;
            this.SelectButton.Click += new EventHandler(this.SelectButton_Click);
            // 
            // OneDriveUserSelector
            // 
            this.AutoScaleDimensions = new SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(401, 328);
            this.Controls.Add(this.SelectButton);
            this.Controls.Add(this.AddButton);
            this.Controls.Add(this.UserList);
            this.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.Name = "OneDriveUserSelector";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "选择用户";
            this.Load += new EventHandler(this.OneDriveUserSelector_Load);
            this.ResumeLayout(false);
        }
    }
}
