/*
 * Drives the download, share, upload, cloud-upload and settings dialogs by setting their private
 * controls and calling their click handlers. Each result is then checked through the network APIs,
 * the download manager or the saved config. Network waits use the async Until helper. The
 * signed-in user sits in Program.User, shared with the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.Forms;
using AlsaLix.Forms.Cloud;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.Storage;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Xunit;

namespace AlsaLix.Tests
{
    /// <summary>
    /// The dialogs live on the thread of Ui and are driven through their own handlers; the tests'
    /// own network calls stay off that thread.
    /// </summary>
    public class DialogTests
    {
        private static async Task<BaiduNetDiskUser> SignIn()
        {
            // Signs in only when no earlier test has, and takes the first netdisk account of that
            // user.
            if (Program.User == null) Program.User = await User.Login("demo", "demo123");
            return (await Program.User.GetBaiduUserList()).First();
        }

        private static async Task Until(Func<Task<bool>> condition)
        {
            // The condition is tested before any delay, so it may pass at once. After 600 failed
            // checks 100 ms apart, about 60 seconds, it throws TimeoutException.
            for (var i = 0; !await condition(); i++)
            {
                if (i == 600) throw new TimeoutException("condition not met");
                await Task.Delay(100);
            }
        }

        private static string NewFolder()
        {
            // Each call gives a fresh temp folder, so a test's download task can be told apart by
            // path prefix. The folder is not deleted here.
            var path = Path.Combine(Path.GetTempPath(), "dialogs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public async Task BaiduFolderDownloadMakesOneTaskPerFileThatTheCheckUnpacks()
        {
            var user = await SignIn();
            var docs = (await user.GetRootFiles()).First(v => v.FileName == "docs");
            var readme = (await docs.GetChildrenAsync()).Single();
            var folder = NewFolder();

            Ui.Run(() =>
            {
                Main.MainForm.MainUser = user;
                var form = new Download(new List<BaiduNetDiskFile> {docs});
                // PathTextBox and DownloadButton_Click are non-public members of DownloadForm, so
                // they are reached by reflection.
                const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                ((TextBox) typeof(DownloadForm).GetField("PathTextBox", flags).GetValue(form)).Text = folder;
                typeof(DownloadForm).GetMethod("DownloadButton_Click", flags).Invoke(form, new object[] {null, EventArgs.Empty});
                Ui.Until(() => form.IsDisposed, 60);
            });

            // The task manager is shared, so the task is picked by folder prefix. Single also
            // checks that the one-file folder made exactly one task.
            var task = DownloadTaskManager.Manager.TaskList.Values.Single(v => v.DownloadPath.StartsWith(folder));
            // A folder's file lands under a subfolder named after the folder, first as a .tmp.zip
            // that the check unpacks later.
            Assert.Equal(Path.Combine(folder, "docs", "readme.txt.tmp.zip"), task.DownloadPath);
            Assert.Equal("BaiduNetDisk", task.Data["From"]);
            Assert.Equal(readme.ToString(), task.Data["NetDiskFile"]);
            var unpacked = Path.Combine(folder, "docs", "readme.txt");
            // The task is done once it points at the unpacked file and the zip is gone.
            await Until(() => Task.FromResult(task.DownloadPath == unpacked && File.Exists(unpacked) && !File.Exists(unpacked + ".tmp.zip")));
            Assert.Equal(readme.Md5, await FileTools.GetMd5HashFromFile(unpacked));
        }

        [Fact]
        public void ShareDownloadRefusesAWrongPasswordAndListsWithTheRightOne()
        {
            Ui.Run(() =>
            {
                // "abce" is one letter off "abcd", which the share accepts, so this dialog has to
                // close itself.
                Ui.Answers.Enqueue("abce");
                var refused = new ShareDownload(new BaiduNetDiskShare(1001, 2002, true));
                refused.Show();
                Ui.Until(() => refused.IsDisposed);

                Ui.Answers.Enqueue("abcd");
                var form = new ShareDownload(new BaiduNetDiskShare(1001, 2002, true));
                form.Show();
                var list = Ui.Field<ListView>(form, "FileList");
                Ui.Until(() => list.Items.Count > 0);
                Assert.Equal(new[] {"readme.txt"}, Ui.Texts(list));
                form.Close();
            });
        }

        [Fact]
        public async Task EncryptedUploadStoresTheXoredBytes()
        {
            var user = await SignIn();
            var name = Guid.NewGuid().ToString("N") + ".txt";
            var file = Path.Combine(NewFolder(), name);
            File.WriteAllText(file, "a secret kept from the netdisk");

            Ui.Run(() =>
            {
                var form = new Upload(user, new[] {file}, "/");
                // With EncryptCheckBox set, the stored MD5 must be that of the bytes after
                // FileTools.Crypto, not that of the plain file.
                Ui.Field<CheckBox>(form, "EncryptCheckBox").Checked = true;
                Ui.Call(form, "UploadButton_Click");
            });

            BaiduNetDiskFile stored = null;
            // The assignment inside the lambda keeps the file found on the last poll for the
            // assertion below.
            await Until(async () => (stored = await user.GetFileByPath("/" + name)) != null);
            Assert.Equal(await FileTools.GetMd5Hash(FileTools.Crypto(File.ReadAllBytes(file))), stored.Md5);
        }

        [Fact]
        public async Task CloudUploadEndsWithTheFileInTheCloudFolder()
        {
            var user = await SignIn();
            var name = Guid.NewGuid().ToString("N") + ".bin";
            var file = Path.Combine(NewFolder(), name);
            var bytes = new byte[300000];
            new Random().NextBytes(bytes);
            File.WriteAllBytes(file, bytes);

            Ui.Run(() => Ui.Call(new CloudUploadForm(user, new[] {file}, "/"), "UploadButton_Click"));

            // Uploading to "/" puts the file in the cloud root, so it is looked up there by name.
            await Until(async () => (await Program.User.GetCloudRootFiles()).Any(v => v.FileName == name));
            var cloud = (await Program.User.GetCloudRootFiles()).Single(v => v.FileName == name);
            Assert.Equal(await FileTools.GetMd5Hash(bytes), cloud.Md5);
        }

        [Fact]
        public void SettingSavesAChangedValueAndRefusesAnEmptyFolder()
        {
            var old = Config.DefaultConfig.DownloadThreadNum;
            var oldPath = Config.DefaultConfig.DownloadPath;
            try
            {
                Ui.Run(() =>
                {
                    var form = new Setting();
                    var path = Ui.Field<TextBox>(form, "DownloadPathTextBox");
                    var kept = path.Text;
                    // An empty download folder must be refused: after the save, the config still
                    // holds the old path.
                    path.Text = string.Empty;
                    Ui.Call(form, "SaveButton_Click");
                    Assert.Equal(kept, Config.DefaultConfig.DownloadPath);
                    path.Text = kept;
                    Ui.Field<NumericUpDown>(form, "DownloadThreadNumUpDown").Value = old + 1;
                    Ui.Call(form, "SaveButton_Click");
                });
                // Reading Config.json back proves the new thread count reached the file and not
                // only the in-memory config.
                var saved = JsonConvert.DeserializeObject<Config>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.json")));
                Assert.Equal(old + 1, saved.DownloadThreadNum);
            }
            finally
            {
                // Restoring and saving the old values keeps the change from leaking into later
                // tests.
                Config.DefaultConfig.DownloadThreadNum = old;
                Config.DefaultConfig.DownloadPath = oldPath;
                Config.DefaultConfig.SaveToDefault();
            }
        }
    }
}
