/*
 * Checks the main window end to end. It is signed in and shown once for all tests, and its tabs
 * are brought forward by setting the TabControl. Actions run by calling the form's own event
 * handlers, and each test then waits for a list to show the expected names. Lists and other
 * controls are read by field name.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.Forms;
using AlsaLix.NetWork;
using Xunit;

namespace AlsaLix.Tests
{
    public class MainTests
    {
        /// <summary>
        /// Main.MainForm is one window shared by every test here, so state left by one test is seen
        /// by the next.
        /// </summary>
        private static Main Form => Main.MainForm;

        private static ListView List(string name) => Ui.Field<ListView>(Form, name);

        /// <summary>
        /// Brings a tab to the front, as a click on it would.
        /// </summary>
        private static void Tab(string page) => Ui.Field<TabControl>(Form, "TabList").SelectedTab = Ui.Field<TabPage>(Form, page);

        private static void Open(string list, string text, string handler)
        {
            Ui.Select(List(list), text);
            // A left button with two clicks makes the arguments of a double-click.
            Ui.Call(Form, handler, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
        }

        /// <summary>
        /// One signed-in window, loaded once: its tabs come filled from the stand-ins.
        /// </summary>
        private static void Loaded()
        {
            // Task.Run keeps the sign-in off the caller's synchronization context, so blocking on
            // Result does not wait on a continuation queued to the blocked thread.
            if (Program.User == null) Program.User = Task.Run(() => User.Login("demo", "demo123")).Result;
            // Only the first test shows the window; later tests reuse it as loaded.
            if (Form.Visible) return;
            Form.Show();
            // Waits for the user, the netdisk, cloud and square lists, and a label starting with
            // 剩余配额 among the offline task list's sibling controls.
            Ui.Until(() => Form.MainUser != null && List("FileExplorer").Items.Count > 0 && List("CloudFileExplorer").Items.Count > 0 && List("SquareListView").Items.Count > 0 && List("CloudOfflineDownloadTaskListView").Parent.Controls.Cast<Control>().Any(v => v.Text.StartsWith("剩余配额")), 60);
        }

        [Fact]
        public void WindowOpensOnTheBaiduRootWithEveryTabFilled()
        {
            Ui.Run(() =>
            {
                Loaded();
                Assert.Contains("docs", Ui.Texts(List("FileExplorer")));
                Assert.Contains("welcome.txt", Ui.Texts(List("CloudFileExplorer")));
                Assert.Contains("square.txt", Ui.Texts(List("SquareListView")));
                // The OneDrive list is not part of the load wait, so it is waited for here.
                Ui.Until(() => List("OneDriveFileExplorer").Items.Count > 0);
                Assert.Contains("hello.txt", Ui.Texts(List("OneDriveFileExplorer")));
            });
        }

        [Fact]
        public void BaiduFolderOpensGoesBackRefreshesAndIsCreatedAndDeleted()
        {
            Ui.Run(() =>
            {
                Loaded();
                Tab("BaiduDisk");
                var files = List("FileExplorer");
                Open("FileExplorer", "docs", "FileExplorer_MouseDoubleClick");
                Ui.Until(() => Ui.Texts(files).SequenceEqual(new[] {"readme.txt"}));
                // Opening docs must also set PathComboBox to "/docs", and going back returns it to
                // "/".
                Assert.Equal("/docs", Ui.Field<ComboBox>(Form, "PathComboBox").Text);
                Ui.Call(Form, "BackButton_Click");
                Ui.Until(() => Ui.Texts(files).Contains("docs"));
                Assert.Equal("/", Ui.Field<ComboBox>(Form, "PathComboBox").Text);

                // A folder made through the API, outside the window, shows up only after the
                // refresh handler.
                Task.Run(() => Form.MainUser.CreateFolderToRoot("made-elsewhere")).Wait();
                Ui.Call(Form, "UpdateFileListButton_Click");
                Ui.Until(() => Ui.Texts(files).Contains("made-elsewhere"));

                Ui.Answers.Enqueue("新目录");
                Ui.Call(Form, "创建文件夹ToolStripMenuItem_Click");
                Ui.Until(() => Ui.Texts(files).Contains("新目录"));
                // Both folders are selected together, so one delete must remove both.
                Ui.Select(files, "新目录", "made-elsewhere");
                Ui.Call(Form, "删除ToolStripMenuItem2_Click");
                Ui.Until(() => !Ui.Texts(files).Contains("新目录") && !Ui.Texts(files).Contains("made-elsewhere"));
            });
        }

        [Fact]
        public void CloudFileIsCopiedIntoAFolder()
        {
            Ui.Run(() =>
            {
                Loaded();
                Tab("CloudTab");
                var files = List("CloudFileExplorer");
                Ui.Select(files, "welcome.txt");
                // The copy is taken before the target folder exists, so it must survive the folder
                // creation and the navigation.
                Ui.Call(Form, "复制ToolStripMenuItem1_Click");
                Ui.Answers.Enqueue("box");
                Ui.Call(Form, "CloudCreateFolderButton_Click");
                Ui.Until(() => Ui.Texts(files).Contains("box"));
                Open("CloudFileExplorer", "box", "CloudFileExplorer_MouseDoubleClick");
                // The path changes first and the folder's listing lands later: paste once it has.
                Ui.Until(() => Ui.Field<ComboBox>(Form, "CloudPathComboBox").Text == "/box" && files.Items.Count == 0);
                Ui.Call(Form, "粘贴ToolStripMenuItem_Click");
                Ui.Until(() => Ui.Texts(files).SequenceEqual(new[] {"welcome.txt"}));
                Ui.Call(Form, "CloudBackButton_Click");
                Ui.Until(() => Ui.Texts(files).Contains("box") && Ui.Texts(files).Contains("welcome.txt"));
            });
        }

        [Fact]
        public void SearchAndSquarePageForwardAndBack()
        {
            Ui.Run(() =>
            {
                Loaded();
                Tab("Search");
                var search = List("SearchListView");
                Ui.Field<TextBox>(Form, "SearchTextbox").Text = "txt";
                Ui.Call(Form, "SearchButton_Click");
                // Searching "txt" gives only notes.txt, and the next page is empty.
                Ui.Until(() => Ui.Texts(search).SequenceEqual(new[] {"notes.txt"}));
                Ui.Call(Form, "SearchNextPageButton_Click");
                Ui.Until(() => search.Items.Count == 0);
                Ui.Call(Form, "SearchPreviousPageButton_Click");
                Ui.Until(() => search.Items.Count > 0);

                Tab("FileSquare");
                var square = List("SquareListView");
                // The square's next page is empty, and going back restores square.txt.
                Ui.Call(Form, "SquareNextPageButton_Click");
                Ui.Until(() => square.Items.Count == 0);
                Ui.Call(Form, "SquareBackPageButton_Click");
                Ui.Until(() => Ui.Texts(square).Contains("square.txt"));
            });
        }
    }
}
