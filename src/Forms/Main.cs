/*
 * Main window of the desktop client: it shows file lists for the Baidu net disk, the Cloud service
 * and OneDrive, plus share, square and offline-task lists, each filled through a RefreshItemToGui
 * overload picked by the type of the list passed in. Main_Load sets everything up in order: it
 * optionally starts the local HTTP listener, makes sure a Baidu user is bound (logging in through
 * a web dialog if needed), and fills every tab. It then reloads the download and upload tasks. The
 * refresh buttons re-read the current folder, or the root when no folder is set, behind the opaque
 * layer. Baidu thumbnails are fetched off the UI thread after each Baidu refresh and attached to
 * items through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using AlsaLix.Controls;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.NetWork.Offline;
using AlsaLix.NetWork.Server;
using AlsaLix.NetWork.Server.Handles;
using AlsaLix.NetWork.Server.Handles.Guanjia;
using AlsaLix.NetWork.Square;
using AlsaLix.NetWork.UploadCore;
using static AlsaLix.Storage.Config;
using AlsaLix.Tools;
using AlsaLix.Tools.Comparers;
using AlsaLix.Properties;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using ListView = System.Windows.Forms.ListView;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 主窗口
    /// </summary>
    internal partial class Main : Form
    {
        /// <summary>
        /// 导入DLL
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SwitchToThisWindow", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// 用户
        /// </summary>
        public BaiduNetDiskUser MainUser { get; set; }

        /// <summary>
        /// OneDrive用户
        /// </summary>
        public OneDriveUser MainOneDriveUser { get; set; }

        /// <summary>
        /// 要执行的操作
        /// </summary>
        public Action Work { get; set; }

        /// <summary>
        /// 关闭事件
        /// </summary>
        public event Action ProgramCloseEvent;

        /// <summary>
        /// 百度列表
        /// </summary>
        private List<BaiduNetDiskFile> _guiFiles;

        /// <summary>
        /// Cloud列表
        /// </summary>
        private List<CloudFile> _guiCloudFiles;

        /// <summary>
        /// OneDrive文件列表
        /// </summary>
        private List<OneDriveFile> _guiOneDriveFiles;

        /// <summary>
        /// 当前在UI显示的分享列表
        /// </summary>
        private List<CloudShare> _cloudShares;

        /// <summary>
        /// 当前搜索的条目
        /// </summary>
        private List<PancItem> _searchItems;

        /// <summary>
        /// 广场文件
        /// </summary>
        private List<SquareFile> _squareFiles;

        /// <summary>
        /// 是否按修改时间排序, 否则按名称排序
        /// </summary>
        private bool _fileExplorerSort = true;

        /// <summary>
        /// 旧剪切板内容
        /// </summary>
        private string _oldClipboard = string.Empty;

        /// <summary>
        /// 复制的四酱云文件集合
        /// </summary>
        private List<CloudFile> _cloudCopyFiles;

        /// <summary>
        /// 百度当前路径
        /// </summary>
        private BaiduNetDiskFile _path;

        /// <summary>
        /// 百度父级目录
        /// </summary>
        private BaiduNetDiskFile _superPath;

        /// <summary>
        /// 四酱当前路径
        /// </summary>
        private CloudFile _cloudPath;

        /// <summary>
        /// 四酱父级目录
        /// </summary>
        private CloudFile _cloudSuperPath;

        /// <summary> OneDrive当前路径 </summary>
        private OneDriveFile _oneDrivePath;

        /// <summary> OneDrive父级目录 </summary>
        private OneDriveFile _oneDriveSuperPath;

        /// <summary> 当前分享链接 </summary>
        private string _shareUrl = string.Empty;

        /// <summary> 搜索文件名 </summary>
        private string _searchText;

        /// <summary> 搜索的页码 </summary>
        private int _searchPage;

        /// <summary> 广场当前所在的页码 </summary>
        private int _squarePage;

        /// <summary>
        /// 操作遮罩
        /// </summary>
        private readonly OpaqueCommand _cmd = new OpaqueCommand();

        /// <summary>
        /// Designer-managed controls, all created by InitializeComponent; the list views, image
        /// lists and menus below are the ones the refresh methods fill.
        /// </summary>
        private IContainer components;
        private TabControl TabList;
        private TabPage BaiduDisk;
        private DoubleBufferListView FileExplorer;
        private ImageList IconList;
        private TabPage DownloadList;
        private Button UpdateFileListButton;
        private Button SelectUserButton;
        private Panel MainPanel;
        private Button BackButton;
        private DoubleBufferListView DownloadListView;
        private ColumnHeader dId;
        private ColumnHeader dFileName;
        private ColumnHeader dPath;
        private ColumnHeader dSpeed;
        private ColumnHeader xProgress;
        private ColumnHeader xState;
        private ContextMenuStrip ExplorerMenu;
        private ToolStripMenuItem 下载ToolStripMenuItem;
        private System.Windows.Forms.Timer TaskTimer;
        private Button AutoManagerButton;
        private Button SettingButton;
        private Label label1;
        private ComboBox PathComboBox;
        private ContextMenuStrip DownloadMenu;
        private ToolStripMenuItem 暂停ToolStripMenuItem;
        private Button RemoveTaskButton;
        private ToolStripMenuItem 继续ToolStripMenuItem;
        private ToolStripMenuItem 删除ToolStripMenuItem;
        private TabPage CloudTab;
        private DoubleBufferListView CloudFileExplorer;
        private TabControl CloudTabs;
        private TabPage tabPage1;
        private Button CloudBackButton;
        private TabPage tabPage2;
        private Button CloudUpdateButton;
        private Button CloudCreateFolderButton;
        private ComboBox CloudPathComboBox;
        private Label label2;
        private ContextMenuStrip CloudExplorerMenu;
        private ToolStripMenuItem 下载ToolStripMenuItem1;
        private ToolStripMenuItem 删除ToolStripMenuItem1;
        private ToolStripMenuItem 分享ToolStripMenuItem;
        private ToolStripMenuItem 公开分享ToolStripMenuItem;
        private ToolStripMenuItem 加密分享ToolStripMenuItem;
        private DoubleBufferListView CloudShareList;
        private ColumnHeader ShareIdHeader;
        private ColumnHeader ShareUrlHeader;
        private ColumnHeader SharePassHeader;
        private ContextMenuStrip CloudShareListMenu;
        private ToolStripMenuItem 复制ToolStripMenuItem;
        private ToolStripMenuItem 复制链接ToolStripMenuItem;
        private ToolStripMenuItem 复制链接与密码ToolStripMenuItem;
        private ToolStripMenuItem 取消分享ToolStripMenuItem;
        private Button UpdateShareButton;
        private ContextMenuStrip CloudExplorerBlankMenu;
        private ToolStripMenuItem 上传文件ToolStripMenuItem;
        private ToolStripMenuItem 新建文件夹ToolStripMenuItem;
        private ToolStripMenuItem 删除ToolStripMenuItem2;
        private TabPage AboutPage;
        private GroupBox groupBox1;
        private PictureBox pictureBox1;
        private Label label3;
        private Label label4;
        private PictureBox pictureBox2;
        private ToolStripMenuItem 尝试转移到四酱云ToolStripMenuItem;
        private ToolStripMenuItem 复制ToolStripMenuItem1;
        private ToolStripMenuItem 粘贴ToolStripMenuItem;
        private ToolStripMenuItem 打开下载目录ToolStripMenuItem;
        private ToolStripMenuItem 上传到四酱云ToolStripMenuItem;
        private TabPage Search;
        private Button SearchButton;
        private TextBox SearchTextbox;
        private DoubleBufferListView SearchListView;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private Label label5;
        private Button SearchPreviousPageButton;
        private Button SearchNextPageButton;
        private ContextMenuStrip SearchMenu;
        private ToolStripMenuItem 在浏览器打开ToolStripMenuItem;
        private TabPage UploadList;
        private Button PauseUploadButton;
        private Button RemoveUploadButton;
        private DoubleBufferListView UploadListView;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private ColumnHeader columnHeader7;
        private ColumnHeader columnHeader8;
        private ColumnHeader columnHeader9;
        private ColumnHeader columnHeader10;
        private Label label6;
        private ContextMenuStrip ExplorerBlankMenu;
        private ToolStripMenuItem 上传ToolStripMenuItem;
        private ContextMenuStrip UploadMenu;
        private ToolStripMenuItem 暂停ToolStripMenuItem1;
        private ToolStripMenuItem 继续ToolStripMenuItem1;
        private ToolStripMenuItem 删除ToolStripMenuItem3;
        private ToolStripMenuItem 创建文件夹ToolStripMenuItem;
        private ToolStripMenuItem 刷新链接ToolStripMenuItem;
        private Label label7;
        private ColumnHeader xFileState;
        private ColumnHeader eName;
        private ToolStripMenuItem 显示方式ToolStripMenuItem;
        private ToolStripMenuItem 图标ToolStripMenuItem;
        private ToolStripMenuItem 列表ToolStripMenuItem;
        private ColumnHeader eMtime;
        private ColumnHeader eType;
        private ColumnHeader eSize;
        private NotifyIcon NotifyIcon;
        private ContextMenuStrip IconMenu;
        private ToolStripMenuItem 打开主界面ToolStripMenuItem;
        private ToolStripMenuItem 退出程序ToolStripMenuItem;
        private TabPage FileSquare;
        private DoubleBufferListView SquareListView;
        private ColumnHeader columnHeader11;
        private ColumnHeader columnHeader12;
        private ColumnHeader columnHeader13;
        private ColumnHeader columnHeader14;
        private ToolStripMenuItem 文件广场ToolStripMenuItem;
        private Button SquareUpdateButton;
        private Label label8;
        private TextBox SquareSearchTextbox;
        private Button SquareSearchButton;
        private ToolStripMenuItem 分享到文件广场ToolStripMenuItem;
        private ContextMenuStrip SquareMenu;
        private ToolStripMenuItem 下载ToolStripMenuItem2;
        private ToolStripSeparator toolStripSeparator1;
        private ImageList IconList2;
        private System.Windows.Forms.Timer WorkTimer;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem 本次传输完成后自动关机ToolStripMenuItem;
        private Button SquareNextPageButton;
        private Button SquareBackPageButton;
        private ToolStripMenuItem 评论ToolStripMenuItem;
        private ColumnHeader columnHeader15;
        private Label label9;
        private TabPage OneDrivePage;
        private DoubleBufferListView OneDriveFileExplorer;
        private ColumnHeader columnHeader16;
        private ColumnHeader columnHeader17;
        private ColumnHeader columnHeader18;
        private ColumnHeader columnHeader19;
        private ComboBox OneDrivePathComboBox;
        private Label label10;
        private Button OneDriveUpdateButton;
        private Button OneDriveBackButton;
        private Button OneDriveSelectUserButton;
        private ContextMenuStrip OneDriveExplorerMenu;
        private ToolStripMenuItem 下载ToolStripMenuItem3;
        private ContextMenuStrip OneDriveExplorerBlankMenu;
        private ToolStripMenuItem 新建文件夹ToolStripMenuItem1;
        private ToolStripMenuItem 删除ToolStripMenuItem4;
        private ToolStripMenuItem 上传文件ToolStripMenuItem1;
        private TabPage OfflinePage;
        private DoubleBufferListView CloudOfflineDownloadTaskListView;
        private ColumnHeader columnHeader20;
        private ColumnHeader columnHeader21;
        private ColumnHeader columnHeader22;
        private ColumnHeader columnHeader23;
        private ColumnHeader columnHeader24;
        private Label OfflineQuotaLabel;
        private Button OfflineUserKeyButton;
        private Button CreateOfflineTaskButton;
        private Button OfflineUpdateButton;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem 下载加速ToolStripMenuItem;
        private Label label11;

        /// <summary>
        /// 构造函数
        /// </summary>
        private Main()
        {
            // InitializeComponent has to run first, because LoadIcons and the sorter assignment
            // use IconList, IconList2 and FileExplorer, which only exist after it.
            InitializeComponent();

            //跨线程访问UI
            CheckForIllegalCrossThreadCalls = false;

            //加载图标
            LoadIcons();

            //设置列表视图排序类型
            FileExplorer.ListViewItemSorter = new ListViewItemComparer();
        }

        /// <summary>
        /// 加载图标
        /// </summary>
        private void LoadIcons()
        {
            // Both image lists are emptied and refilled with the same eight built-in icons, so the
            // two always offer the same key set; the refresh methods refer to these icons by key,
            // such as "Folder.png".
            IconList.Images.Keys.Clear();
            IconList.Images.Clear();
            IconList.ColorDepth = ColorDepth.Depth32Bit;
            IconList.Images.Add("Apk.png", Resources.Apk);
            IconList.Images.Add("BT.png", Resources.BT);
            IconList.Images.Add("Exe.png", Resources.Exe);
            IconList.Images.Add("File.png", Resources.File);
            IconList.Images.Add("Folder.png", Resources.Folder);
            IconList.Images.Add("PPT.png", Resources.PPT);
            IconList.Images.Add("TXT.png", Resources.TXT);
            IconList.Images.Add("Zip.png", Resources.Zip);

            // Second image list with the identical icon set; keys must match IconList so an
            // ImageKey resolves the same way in either list.
            IconList2.Images.Keys.Clear();
            IconList2.Images.Clear();
            IconList2.ColorDepth = ColorDepth.Depth32Bit;
            IconList2.Images.Add("Apk.png", Resources.Apk);
            IconList2.Images.Add("BT.png", Resources.BT);
            IconList2.Images.Add("Exe.png", Resources.Exe);
            IconList2.Images.Add("File.png", Resources.File);
            IconList2.Images.Add("Folder.png", Resources.Folder);
            IconList2.Images.Add("PPT.png", Resources.PPT);
            IconList2.Images.Add("TXT.png", Resources.TXT);
            IconList2.Images.Add("Zip.png", Resources.Zip);
        }

        /// <summary>
        /// 程序加载
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private async void Main_Load(object sender, EventArgs e)
        {
            // Startup runs strictly in order: listener, Baidu user, root files, the other tabs,
            // OneDrive, MD5 check, task reload. Any early return closes the form before the later
            // steps run.
            LogHelper.Info("Main from loading");

            //设置标题
            Text = $@"AlsaLix V{Application.ProductVersion} -交流群 123456789";

            //记录
            var loadTime = DateTime.Now;

            //加载遮罩
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);

            //监听服务
            if (DefaultConfig.WebDownload || DefaultConfig.RedirectBaiduyunguanjia)
            {
                // On systems without HttpListener support neither web feature is started, and only
                // a message is shown.
                if (HttpListener.IsSupported)
                {
                    // The listener is bound to localhost port 9384; handlers are added after
                    // Listen, so requests that arrive before a handler is registered are not
                    // routed to it.
                    var server = new HttpServer("http://localhost:9384/");
                    server.Listen();

                    //百度云管家监听
                    if (DefaultConfig.RedirectBaiduyunguanjia && Program.Windows)
                    {
                        server.AddHandle(new GuanjiaHandle());
                        server.AddHandle(new Crossdomain());
                        // The helper executable is looked up in the current directory and started
                        // by its relative name, so both depend on the working directory being the
                        // program folder.
                        if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "WebDownloadService.exe")))
                        {
                            Process.Start("WebDownloadService.exe");
                        }
                        else
                        {
                            MessageBox.Show(@"警告: 网页监听模块不存在，将无法监听网页下载");
                        }
                    }

                    //百度外链监听
                    if (DefaultConfig.WebDownload)
                    {
                        // The share-download handler and the shared VideoProxy.Proxy instance are
                        // registered only when WebDownload is enabled.
                        server.AddHandle(new BaiduShareDownload());
                        server.AddHandle(VideoProxy.Proxy);
                    }
                }
                else
                {
                    MessageBox.Show(Resources.web_not_supported);
                }
            }

            //获取关联的百度用户
            var users = await Program.User.GetBaiduUserList();
            //没有百度用户
            if (users.Count == 0)
            {
                MessageBox.Show(Resources.user_not_found);
                LogHelper.Info("User not found, show BaiduLogin form");
                var login = new WebLogin("http://pan.baidu.com", "pan.baidu.com/disk/home");
                login.ShowDialog();
                //登陆失败
                if (!login.Success)
                {
                    LogHelper.Info("Login baidu user Fail");
                    MessageBox.Show(Resources.login_fail);
                    Close();
                    return;
                }
                // The cookies captured by the login dialog are used to bind the user.
                var msg = await Program.User.BindingBaiduUser(login.UserCookies);
                // BindingBaiduUser returns an empty string on success. Any other text is shown as
                // the failure reason; loading continues with a fresh user list if it holds a user.
                if (msg != string.Empty)
                {
                    MessageBox.Show(@"登陆失败: " + msg);
                }
                // The user list is read again after binding; if it is still empty, the form closes
                // without any further setup.
                users = await Program.User.GetBaiduUserList();
                if (users.Count == 0)
                {
                    Close();
                    return;
                }
            }
            //选择第一个用户为主用户
            MainUser = users.First();
            //读取根目录文件信息
            var guiFiles = await MainUser.GetRootFiles();
            // A null root listing is treated as fatal: Baidu users are reloaded, the user is told
            // to restart, and the window closes.
            if (guiFiles == null)
            {
                await Program.User.ReloadBaiduUser();
                MessageBox.Show(@"获取根目录文件失败，请尝试重启程序.");
                Close();
                return;
            }

            //发送文件列表到GUI界面
            RefreshItemToGui(guiFiles);

            RefreshItemToGui(await Program.User.GetCloudRootFiles());

            // The square is loaded with 100 items for _squarePage, which is still 0 at this point.
            RefreshItemToGui(await SquareApi.ListFile(100, _squarePage));

            // Offline task info goes to its own RefreshItemToGui overload in the same way.
            RefreshItemToGui(await OfflineApi.GetOfflineTaskInfo());

            //读取CloudShare
            var result = await Program.User.GetShareList();
            // Unlike the Baidu root, a failed share-list read only shows a message and loading
            // continues.
            if (result != null)
            {
                RefreshItemToGui(result);
            }
            else
            {
                MessageBox.Show(@"获取分享列表失败, 详情请查看日志");
            }

            //获取OneDrive用户
            var oneDriveUsers = await Program.User.GetOneDriveUserList();
            // OneDrive is optional; with no bound OneDrive user, MainOneDriveUser stays null, and
            // OneDriveUpdateButton_Click checks for that.
            if (oneDriveUsers.Count != 0)
            {
                MainOneDriveUser = oneDriveUsers.First();
                RefreshItemToGui(await MainOneDriveUser.GetRootFiles());
            }

            // MD5 support is probed by hashing a one-byte array; an empty result sets Md5Flag
            // false, and the user is warned below that file integrity cannot be checked.
            Program.Md5Flag = await FileTools.GetMd5Hash(new byte[] {15}) != string.Empty;

            //加载任务
            DownloadTaskManager.Manager.ReloadTask();
            UploadTaskManager.Manager.ReloadTask();

            //弹出提示
            if (!Program.Md5Flag)
            {
                MessageBox.Show(@"由于你的系统安全设置 将无法效验文件完整性！");
            }

            //关闭遮罩
            _cmd.HideOpaqueLayer();

            // Load time is logged as milliseconds elapsed since loadTime, for example 1530 for a
            // load of about one and a half seconds.
            LogHelper.Info(@"Load Main Form Completed, Time: " + (DateTime.Now - loadTime).TotalMilliseconds + @"ms");
        }

        /// <summary>
        /// 刷新网盘列表
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private async void UpdateFileListButton_Click(object sender, EventArgs e)
        {
            //加载遮罩
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);
            // A null _path means the user is at the Baidu root, so the root is requested;
            // otherwise only the current folder's children are fetched again.
            var list = _path == null ? await MainUser.GetRootFiles() : await _path.GetChildrenAsync();
            RefreshItemToGui(list);
            //关闭遮罩
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// 刷新Cloud列表
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private async void CloudUpdateButton_Click(object sender, EventArgs e)
        {
            //加载遮罩
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);

            // Same pattern for the Cloud tab: a null _cloudPath re-reads the root, otherwise the
            // current folder.
            var list = _cloudPath == null ? await Program.User.GetCloudRootFiles() : await _cloudPath.GetChildrenAsync();
            //发送文件列表到GUI界面
            RefreshItemToGui(list);
            //关闭遮罩
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// 刷新OneDrive文件列表
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private async void OneDriveUpdateButton_Click(object sender, EventArgs e)
        {
            // Without a bound OneDrive user there is nothing to list, so it returns before showing
            // the opaque layer.
            if (MainOneDriveUser == null)
            {
                MessageBox.Show(@"未绑定任何OneDrive用户，请点击 [切换用户] 按钮绑定");
                return;
            }
            //加载遮罩
            _cmd.ShowOpaqueLayer(MainPanel, 125, true);

            //对应下一步操作
            var list = _oneDrivePath == null ? await MainOneDriveUser.GetRootFiles() : await _oneDrivePath.GetChildrenAsync();
            //发送文件列表到GUI界面
            RefreshItemToGui(list);
            //关闭遮罩
            _cmd.HideOpaqueLayer();
        }

        /// <summary>
        /// 刷新网盘图标
        /// </summary>
        private void RefreshImageToBaiduNetDiskGui()
        {
            // The async lambda runs as a fire-and-forget delegate: the new thread only runs up to
            // the first await, and later steps continue on whatever thread the awaits resume on.
            // That is why UI changes go through Invoke and every failure is caught and logged
            // here.
            new Thread(async () =>
            {
                try
                {
                    // Works on a local copy of _guiFiles so it can tell later whether a newer
                    // refresh has replaced the list.
                    LogHelper.Info("Refresh image to BaiduNetDisk gui");

                    //获取文件列表
                    var list = _guiFiles;
                    //获取Cookies
                    var cookies = await MainUser.GetCookies();
                    //获取缩略图
                    foreach (var file in list)
                    {
                        // Only files whose name is not already an icon key and whose suffix allows
                        // thumbnails are requested; the name check keeps a thumbnail key from
                        // colliding with a built-in icon key.
                        if (!file.FileName.IsIconName() && file.Suffix.IsThumbnailSuffix())
                        {
                            // Requests an 80 by 80 thumbnail for the file's escaped path, sending
                            // the user's cookies and a client identification string.
                            var img = await ($"http://pcsdata.baidu.com/rest/2.0/pcs/thumbnail?app_id=YOUR_APP_ID&method=generate&path={Uri.EscapeDataString(file.Path)}&quality=100&height=80&width=80").GetImageFromUrl(cookies, "netdisk;5.5.2.0;PC;PC-Windows;6.1.7601;WindowsBaiduNetdisk");
                            //可能图片为空
                            if (img == null) continue;
                            //下载过程中刷新界面了 立刻结束
                            if (list != _guiFiles) return;

                            // The thumbnail is stored under the file name as its key, on the
                            // window's thread that also refreshes the list. The next
                            // RefreshItemToGui removes it again because it is not an icon name.
                            Invoke(new Action(() =>
                            {
                                IconList.Images.Add(file.FileName, img);
                                // Every item whose text equals the file name gets the new key, so
                                // items with duplicate names all show the same thumbnail.
                                for (var i = 0; i < FileExplorer.Items.Count; i++)
                                {
                                    var item = FileExplorer.Items[i];
                                    if (item.Text == file.FileName)
                                    {
                                        item.ImageKey = file.FileName;
                                    }
                                }
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Refresh image to BaiduNetDisk gui error", ex);
                }
            }).Start();
        }

        /// <summary>
        /// 发送文件列表到GUI界面 -百度网盘
        /// </summary>
        /// <param name="files">文件列表</param>
        public void RefreshItemToGui(List<BaiduNetDiskFile> files)
        {
            // A null list leaves the current view and _guiFiles unchanged; the thumbnail thread
            // later compares against _guiFiles, so it is assigned before anything else.
            if (files == null) return;
            LogHelper.Info("Refresh item to BaiduNetDisk gui");
            _guiFiles = files;
            //清除资源
            var keys = new string[IconList.Images.Keys.Count];
            IconList.Images.Keys.CopyTo(keys, 0);
            //去除非图标资源
            foreach (var i in keys.Where(i => !i.IsIconName()))
            {
                // Removes the thumbnails stored under file names by the previous refresh; only the
                // built-in icon keys remain.
                IconList.Images.RemoveByKey(i);
            }
            //读取文件列表
            FileExplorer.BeginUpdate();
            FileExplorer.Items.Clear();
            // The current view mode is saved and the list is switched to LargeIcon while it is
            // filled; the saved mode is restored afterwards, so the user's chosen view is kept.
            var view = FileExplorer.View;
            FileExplorer.View = View.LargeIcon;
            files.ForEach(v =>
            {
                var item = new ListViewItem(v.FileName);
                // Modify time is read as seconds added to 1970-01-01 08:00, a fixed UTC+8 epoch; 0
                // shows "1970/01/01 08:00:00" and 86400 shows "1970/01/02 08:00:00".
                item.SubItems.Add((new DateTime(1970, 1, 1, 8, 0, 0) + TimeSpan.FromSeconds(v.ModifyTimeLocal)).ToString(@"yyyy/MM/dd HH:mm:ss"));
                // Folders are labelled as folders; files show their upper-cased suffix, for
                // example "ZIP 文件".
                item.SubItems.Add(v.Dir ? @"文件夹" : v.Suffix.ToUpper() + @" 文件");
                // Folders get no size. Under 1024 bytes the raw byte count is shown, such as "512
                // B"; otherwise kilobytes with digit grouping and no decimals, such as 2,097,152
                // bytes shown as "2,048 KB".
                item.SubItems.Add(v.Dir ? string.Empty : (v.FileSize < 1024 ? v.FileSize + @" B" : (v.FileSize / 1024).ToString(@"###,###") + @" KB"));
                FileExplorer.Items.Add(item);
                // The icon key is set on the item just added: "Folder.png" for folders, otherwise
                // the key that GetIconImage returns for the suffix.
                FileExplorer.Items[FileExplorer.Items.Count - 1].ImageKey = v.Dir ? "Folder.png" : v.Suffix.GetIconImage();
            });
            FileExplorer.View = view;
            //刷新真实图标
            RefreshImageToBaiduNetDiskGui();
            FileExplorer.EndUpdate();
        }

        /// <summary>
        /// 发送文件列表到GUI界面 -Cloud
        /// </summary>
        /// <param name="files">文件列表</param>
        public void RefreshItemToGui(List<CloudFile> files)
        {
            // Null input is ignored, keeping the previous Cloud list and its items.
            if (files == null) return;
            LogHelper.Info("Refresh item to Cloud gui");

            // _guiCloudFiles keeps the same order as the items added below, so an item's index
            // maps to its CloudFile.
            _guiCloudFiles = files;

            //读取文件列表
            CloudFileExplorer.BeginUpdate();
            CloudFileExplorer.Items.Clear();
            // Cloud items carry only the file name and an icon key, with no time, type or size
            // columns.
            files.ForEach(v =>
            {
                CloudFileExplorer.Items.Add(v.FileName);
                CloudFileExplorer.Items[CloudFileExplorer.Items.Count - 1].ImageKey =
                    v.Dir ? @"Folder.png" : v.Suffix.GetIconImage();
            });
            CloudFileExplorer.EndUpdate();
        }

        /// <summary>
        /// 发送文件列表到GUI界面 -OneDrive
        /// </summary>
        /// <param name="files">文件列表</param>
        public void RefreshItemToGui(List<OneDriveFile> files)
        {
            // Null input is ignored, so a failed OneDrive fetch keeps the previous list.
            if (files == null) return;
            LogHelper.Info("Refresh item to OneDrive gui");

            _guiOneDriveFiles = files;

            //读取文件列表
            OneDriveFileExplorer.BeginUpdate();
            OneDriveFileExplorer.Items.Clear();

            // OneDrive entries use the Folder flag instead of Dir to pick the folder icon; the
            // list order matches _guiOneDriveFiles.
            files.ForEach(v =>
            {
                OneDriveFileExplorer.Items.Add(v.FileName);
                OneDriveFileExplorer.Items[OneDriveFileExplorer.Items.Count - 1].ImageKey = v.Folder ? @"Folder.png" : v.Suffix.GetIconImage();
            });
            OneDriveFileExplorer.EndUpdate();
        }

        /// <summary>
        /// 发送文件列表到GUI
        /// </summary>
        /// <param name="shares"></param>
        public void RefreshItemToGui(List<CloudShare> shares)
        {
            // Null input leaves the share list as it was; Main_Load shows its own message for that
            // case.
            if (shares == null) return;
            LogHelper.Info("Refresh item to CloudShare gui");
            CloudShareList.BeginUpdate();
            CloudShareList.Items.Clear();
            _cloudShares = shares;
            // Each share becomes one row, with ShareId as the item text and the link and password
            // as sub-items, in the order of the header columns.
            shares.ForEach(v =>
            {
                var item = new ListViewItem {Text = v.ShareId};
                item.SubItems.Add(v.Link);
                item.SubItems.Add(v.Pass);
                CloudShareList.Items.Add(item);
            });
            CloudShareList.EndUpdate();
        }
    }
}
