using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AlsaLix.Controls;

namespace AlsaLix.Forms
{
    internal partial class Main
    {
        /// <summary>
        /// 唯一的主窗口
        /// </summary>
        public static Main MainForm { get; } = new Main();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static T Place<T>(T control, Control parent, string text, int x, int y, int width, int height) where T : Control
        {
            control.Text = text;
            control.Location = new Point(x, y);
            control.Size = new Size(width, height);
            parent.Controls.Add(control);
            return control;
        }

        private static Button AddButton(Button button, Control parent, string text, int x, EventHandler click)
        {
            Place(button, parent, text, x, 6, 90, 28).Click += click;
            return button;
        }

        /// <summary>
        /// 列表占满页面按钮栏以下的部分
        /// </summary>
        private static void AddList(ListView list, Control parent, params ColumnHeader[] columns)
        {
            list.Location = new Point(6, 40);
            list.Size = new Size(parent.ClientSize.Width - 12, parent.ClientSize.Height - 46);
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            list.FullRowSelect = true;
            list.UseCompatibleStateImageBehavior = false;
            list.View = View.Details;
            list.Columns.AddRange(columns);
            foreach (var column in columns) column.Width = 150;
            parent.Controls.Add(list);
        }

        private static ColumnHeader Column(ColumnHeader column, string text)
        {
            column.Text = text;
            return column;
        }

        private static ToolStripMenuItem Item(ToolStripMenuItem item, string text, EventHandler click)
        {
            item.Text = text;
            if (click != null) item.Click += click;
            return item;
        }

        private static TabPage Page(TabPage page, TabControl tabs, string text)
        {
            page.Text = text;
            tabs.TabPages.Add(page);
            page.ClientSize = tabs.DisplayRectangle.Size;
            return page;
        }

        private void InitializeComponent()
        {
            components = new Container();
            MainPanel = new Panel();
            TabList = new TabControl();
            BaiduDisk = new TabPage();
            FileExplorer = new DoubleBufferListView();
            eName = new ColumnHeader();
            eMtime = new ColumnHeader();
            eType = new ColumnHeader();
            eSize = new ColumnHeader();
            IconList = new ImageList(components);
            IconList2 = new ImageList(components);
            UpdateFileListButton = new Button();
            SelectUserButton = new Button();
            BackButton = new Button();
            label1 = new Label();
            PathComboBox = new ComboBox();
            ExplorerMenu = new ContextMenuStrip(components);
            下载ToolStripMenuItem = new ToolStripMenuItem();
            删除ToolStripMenuItem2 = new ToolStripMenuItem();
            尝试转移到四酱云ToolStripMenuItem = new ToolStripMenuItem();
            分享到文件广场ToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            ExplorerBlankMenu = new ContextMenuStrip(components);
            上传ToolStripMenuItem = new ToolStripMenuItem();
            创建文件夹ToolStripMenuItem = new ToolStripMenuItem();
            显示方式ToolStripMenuItem = new ToolStripMenuItem();
            图标ToolStripMenuItem = new ToolStripMenuItem();
            列表ToolStripMenuItem = new ToolStripMenuItem();
            CloudTab = new TabPage();
            CloudTabs = new TabControl();
            tabPage1 = new TabPage();
            tabPage2 = new TabPage();
            CloudFileExplorer = new DoubleBufferListView();
            CloudBackButton = new Button();
            CloudUpdateButton = new Button();
            CloudCreateFolderButton = new Button();
            label2 = new Label();
            CloudPathComboBox = new ComboBox();
            CloudExplorerMenu = new ContextMenuStrip(components);
            下载ToolStripMenuItem1 = new ToolStripMenuItem();
            删除ToolStripMenuItem1 = new ToolStripMenuItem();
            分享ToolStripMenuItem = new ToolStripMenuItem();
            公开分享ToolStripMenuItem = new ToolStripMenuItem();
            加密分享ToolStripMenuItem = new ToolStripMenuItem();
            复制ToolStripMenuItem1 = new ToolStripMenuItem();
            文件广场ToolStripMenuItem = new ToolStripMenuItem();
            CloudExplorerBlankMenu = new ContextMenuStrip(components);
            上传文件ToolStripMenuItem = new ToolStripMenuItem();
            新建文件夹ToolStripMenuItem = new ToolStripMenuItem();
            粘贴ToolStripMenuItem = new ToolStripMenuItem();
            CloudShareList = new DoubleBufferListView();
            ShareIdHeader = new ColumnHeader();
            ShareUrlHeader = new ColumnHeader();
            SharePassHeader = new ColumnHeader();
            UpdateShareButton = new Button();
            CloudShareListMenu = new ContextMenuStrip(components);
            复制ToolStripMenuItem = new ToolStripMenuItem();
            复制链接ToolStripMenuItem = new ToolStripMenuItem();
            复制链接与密码ToolStripMenuItem = new ToolStripMenuItem();
            取消分享ToolStripMenuItem = new ToolStripMenuItem();
            OneDrivePage = new TabPage();
            OneDriveFileExplorer = new DoubleBufferListView();
            columnHeader16 = new ColumnHeader();
            columnHeader17 = new ColumnHeader();
            columnHeader18 = new ColumnHeader();
            columnHeader19 = new ColumnHeader();
            OneDrivePathComboBox = new ComboBox();
            label10 = new Label();
            OneDriveUpdateButton = new Button();
            OneDriveBackButton = new Button();
            OneDriveSelectUserButton = new Button();
            OneDriveExplorerMenu = new ContextMenuStrip(components);
            下载ToolStripMenuItem3 = new ToolStripMenuItem();
            删除ToolStripMenuItem4 = new ToolStripMenuItem();
            OneDriveExplorerBlankMenu = new ContextMenuStrip(components);
            新建文件夹ToolStripMenuItem1 = new ToolStripMenuItem();
            上传文件ToolStripMenuItem1 = new ToolStripMenuItem();
            Search = new TabPage();
            SearchTextbox = new TextBox();
            SearchButton = new Button();
            SearchPreviousPageButton = new Button();
            SearchNextPageButton = new Button();
            label5 = new Label();
            SearchListView = new DoubleBufferListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            columnHeader3 = new ColumnHeader();
            columnHeader4 = new ColumnHeader();
            SearchMenu = new ContextMenuStrip(components);
            在浏览器打开ToolStripMenuItem = new ToolStripMenuItem();
            FileSquare = new TabPage();
            SquareListView = new DoubleBufferListView();
            columnHeader11 = new ColumnHeader();
            columnHeader12 = new ColumnHeader();
            columnHeader13 = new ColumnHeader();
            columnHeader14 = new ColumnHeader();
            columnHeader15 = new ColumnHeader();
            SquareUpdateButton = new Button();
            SquareBackPageButton = new Button();
            SquareNextPageButton = new Button();
            label8 = new Label();
            SquareSearchTextbox = new TextBox();
            SquareSearchButton = new Button();
            label9 = new Label();
            SquareMenu = new ContextMenuStrip(components);
            下载ToolStripMenuItem2 = new ToolStripMenuItem();
            评论ToolStripMenuItem = new ToolStripMenuItem();
            OfflinePage = new TabPage();
            CloudOfflineDownloadTaskListView = new DoubleBufferListView();
            columnHeader20 = new ColumnHeader();
            columnHeader21 = new ColumnHeader();
            columnHeader22 = new ColumnHeader();
            columnHeader23 = new ColumnHeader();
            columnHeader24 = new ColumnHeader();
            OfflineUpdateButton = new Button();
            CreateOfflineTaskButton = new Button();
            OfflineUserKeyButton = new Button();
            OfflineQuotaLabel = new Label();
            label11 = new Label();
            DownloadList = new TabPage();
            DownloadListView = new DoubleBufferListView();
            dId = new ColumnHeader();
            dFileName = new ColumnHeader();
            dPath = new ColumnHeader();
            dSpeed = new ColumnHeader();
            xProgress = new ColumnHeader();
            xState = new ColumnHeader();
            xFileState = new ColumnHeader();
            AutoManagerButton = new Button();
            SettingButton = new Button();
            RemoveTaskButton = new Button();
            label7 = new Label();
            DownloadMenu = new ContextMenuStrip(components);
            暂停ToolStripMenuItem = new ToolStripMenuItem();
            继续ToolStripMenuItem = new ToolStripMenuItem();
            删除ToolStripMenuItem = new ToolStripMenuItem();
            刷新链接ToolStripMenuItem = new ToolStripMenuItem();
            打开下载目录ToolStripMenuItem = new ToolStripMenuItem();
            上传到四酱云ToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            UploadList = new TabPage();
            UploadListView = new DoubleBufferListView();
            columnHeader5 = new ColumnHeader();
            columnHeader6 = new ColumnHeader();
            columnHeader7 = new ColumnHeader();
            columnHeader8 = new ColumnHeader();
            columnHeader9 = new ColumnHeader();
            columnHeader10 = new ColumnHeader();
            PauseUploadButton = new Button();
            RemoveUploadButton = new Button();
            label6 = new Label();
            UploadMenu = new ContextMenuStrip(components);
            暂停ToolStripMenuItem1 = new ToolStripMenuItem();
            继续ToolStripMenuItem1 = new ToolStripMenuItem();
            删除ToolStripMenuItem3 = new ToolStripMenuItem();
            AboutPage = new TabPage();
            groupBox1 = new GroupBox();
            pictureBox1 = new PictureBox();
            pictureBox2 = new PictureBox();
            label3 = new Label();
            label4 = new Label();
            NotifyIcon = new NotifyIcon(components);
            IconMenu = new ContextMenuStrip(components);
            打开主界面ToolStripMenuItem = new ToolStripMenuItem();
            本次传输完成后自动关机ToolStripMenuItem = new ToolStripMenuItem();
            退出程序ToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            toolStripSeparator4 = new ToolStripSeparator();
            下载加速ToolStripMenuItem = new ToolStripMenuItem();
            TaskTimer = new Timer(components);
            WorkTimer = new Timer(components);
            SuspendLayout();

            // Main
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 620);
            Font = new Font("微软雅黑", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            Load += Main_Load;
            FormClosing += Main_FormClosing;
            Resize += Main_Resize;
            MainPanel.Size = ClientSize;
            MainPanel.Dock = DockStyle.Fill;
            Controls.Add(MainPanel);
            TabList.Size = ClientSize;
            TabList.Dock = DockStyle.Fill;
            MainPanel.Controls.Add(TabList);
            IconList.ImageSize = new Size(20, 20);
            IconList2.ImageSize = new Size(48, 48);

            // 百度网盘
            Page(BaiduDisk, TabList, "百度网盘");
            AddButton(BackButton, BaiduDisk, "返回上级", 6, BackButton_Click);
            AddButton(UpdateFileListButton, BaiduDisk, "刷新", 102, UpdateFileListButton_Click);
            AddButton(SelectUserButton, BaiduDisk, "切换用户", 198, SelectUserButton_Click);
            Place(label1, BaiduDisk, "路径:", 300, 12, 40, 20);
            Place(PathComboBox, BaiduDisk, "/", 340, 9, 400, 25).KeyPress += PathComboBox_KeyPress;
            AddList(FileExplorer, BaiduDisk, Column(eName, "文件名"), Column(eMtime, "修改时间"), Column(eType, "类型"), Column(eSize, "大小"));
            FileExplorer.AllowDrop = true;
            FileExplorer.LargeImageList = IconList;
            FileExplorer.SmallImageList = IconList;
            FileExplorer.MouseDoubleClick += FileExplorer_MouseDoubleClick;
            FileExplorer.MouseUp += FileExplorer_MouseUp;
            FileExplorer.ColumnClick += FileExplorer_ColumnClick;
            FileExplorer.DragEnter += FileExplorer_DragEnter;
            FileExplorer.DragDrop += FileExplorer_DragDrop;
            ExplorerMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(下载ToolStripMenuItem, "下载", 下载ToolStripMenuItem_Click),
                Item(删除ToolStripMenuItem2, "删除", 删除ToolStripMenuItem2_Click),
                toolStripSeparator1,
                Item(尝试转移到四酱云ToolStripMenuItem, "尝试转移到四酱云", 尝试转移到四酱云ToolStripMenuItem_Click),
                Item(分享到文件广场ToolStripMenuItem, "分享到文件广场", 分享到文件广场ToolStripMenuItem_Click)
            });
            ExplorerMenu.Opening += ExplorerMenu_Opening;
            显示方式ToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                Item(图标ToolStripMenuItem, "图标", 图标ToolStripMenuItem_Click),
                Item(列表ToolStripMenuItem, "列表", 列表ToolStripMenuItem_Click)
            });
            ExplorerBlankMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(上传ToolStripMenuItem, "上传", 上传ToolStripMenuItem_Click),
                Item(创建文件夹ToolStripMenuItem, "创建文件夹", 创建文件夹ToolStripMenuItem_Click),
                Item(显示方式ToolStripMenuItem, "显示方式", null)
            });

            // 四酱云
            Page(CloudTab, TabList, "四酱云");
            CloudTabs.Size = CloudTab.ClientSize;
            CloudTabs.Dock = DockStyle.Fill;
            CloudTab.Controls.Add(CloudTabs);
            Page(tabPage1, CloudTabs, "文件");
            AddButton(CloudBackButton, tabPage1, "返回上级", 6, CloudBackButton_Click);
            AddButton(CloudUpdateButton, tabPage1, "刷新", 102, CloudUpdateButton_Click);
            AddButton(CloudCreateFolderButton, tabPage1, "新建文件夹", 198, CloudCreateFolderButton_Click);
            Place(label2, tabPage1, "路径:", 300, 12, 40, 20);
            Place(CloudPathComboBox, tabPage1, "/", 340, 9, 400, 25).KeyPress += PathComboBox_KeyPress;
            AddList(CloudFileExplorer, tabPage1);
            CloudFileExplorer.View = View.LargeIcon;
            CloudFileExplorer.AllowDrop = true;
            CloudFileExplorer.LargeImageList = IconList2;
            CloudFileExplorer.MouseDoubleClick += CloudFileExplorer_MouseDoubleClick;
            CloudFileExplorer.MouseUp += CloudFileExplorer_MouseUp;
            CloudFileExplorer.KeyDown += CloudFileExplorer_KeyDown;
            CloudFileExplorer.DragEnter += CloudFileExplorer_DragEnter;
            CloudFileExplorer.DragDrop += CloudFileExplorer_DragDrop;
            分享ToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                Item(公开分享ToolStripMenuItem, "公开分享", 公开分享ToolStripMenuItem_Click),
                Item(加密分享ToolStripMenuItem, "加密分享", 加密分享ToolStripMenuItem_Click)
            });
            CloudExplorerMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(下载ToolStripMenuItem1, "下载", 下载ToolStripMenuItem1_Click),
                Item(删除ToolStripMenuItem1, "删除", 删除ToolStripMenuItem1_Click),
                Item(复制ToolStripMenuItem1, "复制", 复制ToolStripMenuItem1_Click),
                Item(分享ToolStripMenuItem, "分享", null),
                Item(文件广场ToolStripMenuItem, "分享到文件广场", 文件广场ToolStripMenuItem_Click)
            });
            CloudExplorerBlankMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(上传文件ToolStripMenuItem, "上传文件", 上传文件ToolStripMenuItem_Click),
                Item(新建文件夹ToolStripMenuItem, "新建文件夹", 新建文件夹ToolStripMenuItem_Click),
                Item(粘贴ToolStripMenuItem, "粘贴", 粘贴ToolStripMenuItem_Click)
            });
            Page(tabPage2, CloudTabs, "分享");
            AddButton(UpdateShareButton, tabPage2, "刷新", 6, UpdateShareButton_Click);
            AddList(CloudShareList, tabPage2, Column(ShareIdHeader, "分享ID"), Column(ShareUrlHeader, "链接"), Column(SharePassHeader, "密码"));
            CloudShareList.ContextMenuStrip = CloudShareListMenu;
            复制ToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[]
            {
                Item(复制链接ToolStripMenuItem, "复制链接", 复制链接ToolStripMenuItem_Click),
                Item(复制链接与密码ToolStripMenuItem, "复制链接与密码", 复制链接与密码ToolStripMenuItem_Click)
            });
            CloudShareListMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(复制ToolStripMenuItem, "复制", null),
                Item(取消分享ToolStripMenuItem, "取消分享", 取消分享ToolStripMenuItem_Click)
            });
            CloudShareListMenu.Opening += CloudShareListMenu_Opening;

            // OneDrive
            Page(OneDrivePage, TabList, "OneDrive");
            AddButton(OneDriveBackButton, OneDrivePage, "返回上级", 6, OneDriveBackButton_Click);
            AddButton(OneDriveUpdateButton, OneDrivePage, "刷新", 102, OneDriveUpdateButton_Click);
            AddButton(OneDriveSelectUserButton, OneDrivePage, "切换用户", 198, OneDriveSelectUserButton_Click);
            Place(label10, OneDrivePage, "路径:", 300, 12, 40, 20);
            Place(OneDrivePathComboBox, OneDrivePage, "/", 340, 9, 400, 25).KeyPress += PathComboBox_KeyPress;
            AddList(OneDriveFileExplorer, OneDrivePage, Column(columnHeader16, "文件名"), Column(columnHeader17, "修改时间"), Column(columnHeader18, "类型"), Column(columnHeader19, "大小"));
            OneDriveFileExplorer.View = View.LargeIcon;
            OneDriveFileExplorer.LargeImageList = IconList2;
            OneDriveFileExplorer.MouseDoubleClick += OneDriveFileExplorer_MouseDoubleClick;
            OneDriveFileExplorer.MouseUp += OneDriveFileExplorer_MouseUp;
            OneDriveExplorerMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(下载ToolStripMenuItem3, "下载", 下载ToolStripMenuItem3_Click),
                Item(删除ToolStripMenuItem4, "删除", 删除ToolStripMenuItem4_Click)
            });
            OneDriveExplorerBlankMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(新建文件夹ToolStripMenuItem1, "新建文件夹", 新建文件夹ToolStripMenuItem1_Click),
                Item(上传文件ToolStripMenuItem1, "上传文件", 上传文件ToolStripMenuItem1_Click)
            });

            // 搜索
            Page(Search, TabList, "分享搜索");
            Place(SearchTextbox, Search, string.Empty, 6, 9, 300, 25).KeyPress += SearchTextbox_KeyPress;
            AddButton(SearchButton, Search, "搜索", 312, SearchButton_Click);
            AddButton(SearchPreviousPageButton, Search, "上一页", 408, SearchPreviousPageButton_Click);
            AddButton(SearchNextPageButton, Search, "下一页", 504, SearchNextPageButton_Click);
            Place(label5, Search, "双击结果打开分享", 610, 12, 200, 20);
            AddList(SearchListView, Search, Column(columnHeader1, "标题"), Column(columnHeader2, "链接"), Column(columnHeader3, "大小"), Column(columnHeader4, "日期"));
            SearchListView.ContextMenuStrip = SearchMenu;
            SearchListView.MouseDoubleClick += SearchListView_MouseDoubleClick;
            SearchListView.SizeChanged += SearchListView_SizeChanged;
            SearchMenu.Items.Add(Item(在浏览器打开ToolStripMenuItem, "在浏览器打开", 在浏览器打开ToolStripMenuItem_Click));
            SearchMenu.Opening += SearchMenu_Opening;

            // 文件广场
            Page(FileSquare, TabList, "文件广场");
            AddButton(SquareUpdateButton, FileSquare, "刷新", 6, SquareUpdateButton_Click);
            AddButton(SquareBackPageButton, FileSquare, "上一页", 102, SquareBackPageButton_Click);
            AddButton(SquareNextPageButton, FileSquare, "下一页", 198, SquareNextPageButton_Click);
            Place(label8, FileSquare, "搜索:", 300, 12, 40, 20);
            Place(SquareSearchTextbox, FileSquare, string.Empty, 340, 9, 250, 25);
            AddButton(SquareSearchButton, FileSquare, "搜索", 596, SquareSearchButton_Click);
            Place(label9, FileSquare, "右键下载或评论", 700, 12, 200, 20);
            AddList(SquareListView, FileSquare, Column(columnHeader11, "文件名"), Column(columnHeader12, "时间"), Column(columnHeader13, "分享者"), Column(columnHeader14, "留言"), Column(columnHeader15, "评论"));
            SquareListView.ContextMenuStrip = SquareMenu;
            SquareMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(下载ToolStripMenuItem2, "下载", 下载ToolStripMenuItem2_Click),
                Item(评论ToolStripMenuItem, "评论", 评论ToolStripMenuItem_Click)
            });
            SquareMenu.Opening += SquareMenu_Opening;

            // 离线下载
            Page(OfflinePage, TabList, "离线下载");
            AddButton(OfflineUpdateButton, OfflinePage, "刷新", 6, OfflineUpdateButton_Click);
            AddButton(CreateOfflineTaskButton, OfflinePage, "新建任务", 102, CreateOfflineTaskButton_Click);
            AddButton(OfflineUserKeyButton, OfflinePage, "使用密钥", 198, OfflineUserKeyButton_Click);
            Place(label11, OfflinePage, "离线任务完成后存入四酱云", 300, 12, 200, 20);
            Place(OfflineQuotaLabel, OfflinePage, string.Empty, 510, 12, 400, 20);
            AddList(CloudOfflineDownloadTaskListView, OfflinePage, Column(columnHeader20, "名称"), Column(columnHeader21, "链接"), Column(columnHeader22, "状态"), Column(columnHeader23, "进度"), Column(columnHeader24, "速度"));

            // 下载列表
            Page(DownloadList, TabList, "下载列表");
            AddButton(AutoManagerButton, DownloadList, Properties.Resources.pause_all, 6, AutoManagerButton_Click);
            AddButton(RemoveTaskButton, DownloadList, "清空列表", 102, RemoveTaskButton_Click);
            AddButton(SettingButton, DownloadList, "设置", 198, SettingButton_Click);
            Place(label7, DownloadList, "右键任务暂停、继续、删除", 300, 12, 300, 20);
            AddList(DownloadListView, DownloadList, Column(dId, "ID"), Column(dFileName, "文件名"), Column(dPath, "路径"), Column(dSpeed, "速度"), Column(xProgress, "进度"), Column(xState, "状态"), Column(xFileState, "文件状态"));
            DownloadListView.ContextMenuStrip = DownloadMenu;
            DownloadListView.MouseDoubleClick += DownloadListView_MouseDoubleClick;
            DownloadListView.SizeChanged += DownloadListView_SizeChanged;
            DownloadMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(暂停ToolStripMenuItem, "暂停", 暂停ToolStripMenuItem_Click),
                Item(继续ToolStripMenuItem, "继续", 继续ToolStripMenuItem_Click),
                Item(删除ToolStripMenuItem, "删除", 删除ToolStripMenuItem_Click),
                Item(刷新链接ToolStripMenuItem, "刷新链接", 刷新链接ToolStripMenuItem_Click),
                toolStripSeparator3,
                Item(打开下载目录ToolStripMenuItem, "打开下载目录", 打开下载目录ToolStripMenuItem_Click),
                Item(上传到四酱云ToolStripMenuItem, "上传到四酱云", 上传到四酱云ToolStripMenuItem_Click)
            });
            DownloadMenu.Opening += DownloadMenu_Opening;

            // 上传列表
            Page(UploadList, TabList, "上传列表");
            AddButton(PauseUploadButton, UploadList, "全部暂停", 6, PauseUploadButton_Click);
            AddButton(RemoveUploadButton, UploadList, "清空列表", 102, RemoveUploadButton_Click);
            Place(label6, UploadList, "右键任务暂停、继续、删除", 300, 12, 300, 20);
            AddList(UploadListView, UploadList, Column(columnHeader5, "ID"), Column(columnHeader6, "文件名"), Column(columnHeader7, "路径"), Column(columnHeader8, "速度"), Column(columnHeader9, "进度"), Column(columnHeader10, "状态"));
            UploadListView.ContextMenuStrip = UploadMenu;
            UploadMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(暂停ToolStripMenuItem1, "暂停", 暂停ToolStripMenuItem1_Click),
                Item(继续ToolStripMenuItem1, "继续", 继续ToolStripMenuItem1_Click),
                Item(删除ToolStripMenuItem3, "删除", 删除ToolStripMenuItem3_Click)
            });

            // 关于
            Page(AboutPage, TabList, "关于");
            Place(groupBox1, AboutPage, "AlsaLix", 20, 20, 500, 200);
            Place(pictureBox1, groupBox1, string.Empty, 20, 30, 48, 48).Image = Properties.Resources.Folder;
            Place(pictureBox2, groupBox1, string.Empty, 20, 90, 48, 48).Image = Properties.Resources.File;
            Place(label3, groupBox1, "百度网盘、四酱云、OneDrive 客户端", 80, 40, 400, 20);
            Place(label4, groupBox1, "多线程下载与上传, 网页下载监听 (端口 9384)", 80, 100, 400, 20);

            // 托盘
            IconMenu.Items.AddRange(new ToolStripItem[]
            {
                Item(打开主界面ToolStripMenuItem, "打开主界面", 打开主界面ToolStripMenuItem_Click),
                toolStripSeparator2,
                Item(本次传输完成后自动关机ToolStripMenuItem, "本次传输完成后自动关机", null),
                toolStripSeparator4,
                Item(退出程序ToolStripMenuItem, "退出程序", 退出程序ToolStripMenuItem_Click)
            });
            本次传输完成后自动关机ToolStripMenuItem.CheckOnClick = true;
            下载加速ToolStripMenuItem.Text = "下载加速";
            NotifyIcon.ContextMenuStrip = IconMenu;
            NotifyIcon.Icon = SystemIcons.Application;
            NotifyIcon.Text = "AlsaLix";
            NotifyIcon.Visible = true;
            NotifyIcon.MouseDoubleClick += NotifyIcon_MouseDoubleClick;
            NotifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;

            TaskTimer.Interval = 1000;
            TaskTimer.Tick += TaskTimer_Tick;
            TaskTimer.Enabled = true;
            WorkTimer.Interval = 500;
            WorkTimer.Tick += WorkTimer_Tick;
            WorkTimer.Enabled = true;
            ResumeLayout(false);
        }
    }
}
