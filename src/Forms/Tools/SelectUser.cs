/*
 * Lists the bound Baidu users and hands the chosen one to the main window. The add button runs a
 * web login, binds the cookies it returns and reloads the list. The _users list and the rows are
 * filled together, so a row index selects its user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AlsaLix.NetWork.BaiduNetDisk;

namespace AlsaLix.Forms.Tools
{
    /// <summary>
    /// 列出绑定的百度用户, 通过登录页绑定新用户, 把选中的用户交给主窗口
    /// </summary>
    internal class SelectUser : Form
    {
        private ListView UserList;
        private ColumnHeader User;
        private Button AddButton;
        private Button SelectButton;

        /// <summary>
        /// 与列表的行一一对应
        /// </summary>
        private List<BaiduNetDiskUser> _users = new List<BaiduNetDiskUser>();

        public SelectUser()
        {
            InitializeComponent();
        }

        private async void SelectUser_Load(object sender, EventArgs e)
        {
            // Replaces both the list and the rows, which keeps their indexes matched.
            _users = await Program.User.GetBaiduUserList();
            UserList.Items.Clear();
            _users.ForEach(v => UserList.Items.Add(v.Name));
        }

        private async void AddButton_Click(object sender, EventArgs e)
        {
            var login = new WebLogin("http://pan.baidu.com", "pan.baidu.com/disk/home");
            login.ShowDialog();
            if (!login.Success)
            {
                MessageBox.Show("登陆失败");
                return;
            }
            // Binding succeeds when the result string is null or empty, and any other text is
            // shown as the error.
            var result = await Program.User.BindingBaiduUser(login.UserCookies);
            if (!string.IsNullOrEmpty(result))
            {
                MessageBox.Show("绑定失败: " + result);
                return;
            }
            // Calls the load handler again so the new user shows up in the list.
            SelectUser_Load(sender, e);
        }

        private async void SelectButton_Click(object sender, EventArgs e)
        {
            if (UserList.SelectedIndices.Count != 1)
            {
                MessageBox.Show("请选择用户");
                return;
            }
            // The index is read before Close, while the list is still loaded.
            var user = _users[UserList.SelectedIndices[0]];
            // The form closes before the main window update is awaited.
            Close();
            await Main.MainForm.UpdateBaiduUser(user);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectUser));
            this.UserList = new ListView();
            this.User = new ColumnHeader();
            this.AddButton = new Button();
            this.SelectButton = new Button();
            this.SuspendLayout();
            // 
            // UserList
            // 
            this.UserList.Columns.AddRange(new ColumnHeader[] {
            this.User});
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
            this.User.Width = 372;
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
            // SelectUser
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
            this.Name = "SelectUser";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "选择用户";
            this.Load += new EventHandler(this.SelectUser_Load);
            this.ResumeLayout(false);
        }
    }
}
