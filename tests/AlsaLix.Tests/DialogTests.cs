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
    /// The dialogs are built but never shown: their handlers are called as a click would.
    /// </summary>
    public class DialogTests
    {
        /// <summary>
        /// Unshown forms have no message loop: awaits must not return to one.
        /// </summary>
        static DialogTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

        private static async Task<BaiduNetDiskUser> SignIn()
        {
            if (Program.User == null) Program.User = await User.Login("demo", "demo123");
            return (await Program.User.GetBaiduUserList()).First();
        }

        private static T Field<T>(object form, string name) =>
            (T) form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static object Call(object form, string name, params object[] args) =>
            form.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

        private static void Click(object form, string handler) => Call(form, handler, null, EventArgs.Empty);

        private static async Task Until(Func<Task<bool>> condition)
        {
            for (var i = 0; !await condition(); i++)
            {
                if (i == 600) throw new TimeoutException("condition not met");
                await Task.Delay(100);
            }
        }

        private static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "dialogs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public async Task BaiduFolderDownloadMakesOneTaskPerFileThatTheCheckUnpacks()
        {
            var user = await SignIn();
            Main.MainForm.MainUser = user;
            var docs = (await user.GetRootFiles()).First(v => v.FileName == "docs");
            var readme = (await docs.GetChildrenAsync()).Single();
            var folder = NewFolder();

            Assert.Equal(0, await (Task<int>) Call(new Download(new List<BaiduNetDiskFile> {docs}), "DownloadFiles", folder));

            var task = DownloadTaskManager.Manager.TaskList.Values.Single(v => v.DownloadPath.StartsWith(folder));
            Assert.Equal(Path.Combine(folder, "docs", "readme.txt.tmp.zip"), task.DownloadPath);
            Assert.Equal("BaiduNetDisk", task.Data["From"]);
            Assert.Equal(readme.ToString(), task.Data["NetDiskFile"]);
            var unpacked = Path.Combine(folder, "docs", "readme.txt");
            await Until(() => Task.FromResult(File.Exists(unpacked) && !File.Exists(task.DownloadPath)));
            Assert.Equal(readme.Md5, await FileTools.GetMd5HashFromFile(unpacked));
        }

        [Fact]
        public async Task ShareDownloadRefusesAWrongPasswordAndListsWithTheRightOne()
        {
            var form = new ShareDownload(new BaiduNetDiskShare(1001, 2002, true));
            var list = Field<ListView>(form, "FileList");

            Assert.False(await (Task<bool>) Call(form, "ListFiles", "abce"));
            Assert.Empty(list.Items);
            Assert.True(await (Task<bool>) Call(form, "ListFiles", "abcd"));
            Assert.Equal("readme.txt", list.Items.Cast<ListViewItem>().Single().Text);
        }

        [Fact]
        public async Task EncryptedUploadStoresTheXoredBytes()
        {
            var user = await SignIn();
            var name = Guid.NewGuid().ToString("N") + ".txt";
            var file = Path.Combine(NewFolder(), name);
            File.WriteAllText(file, "a secret kept from the netdisk");
            var form = new Upload(user, new[] {file}, "/");
            Field<CheckBox>(form, "EncryptCheckBox").Checked = true;

            Click(form, "UploadButton_Click");

            BaiduNetDiskFile stored = null;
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

            Click(new CloudUploadForm(user, new[] {file}, "/"), "UploadButton_Click");

            await Until(async () => (await Program.User.GetCloudRootFiles()).Any(v => v.FileName == name));
            var cloud = (await Program.User.GetCloudRootFiles()).Single(v => v.FileName == name);
            Assert.Equal(await FileTools.GetMd5Hash(bytes), cloud.Md5);
        }

        [Fact]
        public void SettingSavesAChangedValue()
        {
            var old = Config.DefaultConfig.DownloadThreadNum;
            var form = new Setting();
            Field<NumericUpDown>(form, "DownloadThreadNumUpDown").Value = old + 1;
            try
            {
                Click(form, "SaveButton_Click");
                var saved = JsonConvert.DeserializeObject<Config>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.json")));
                Assert.Equal(old + 1, saved.DownloadThreadNum);
            }
            finally
            {
                Config.DefaultConfig.DownloadThreadNum = old;
                Config.DefaultConfig.SaveToDefualt();
            }
        }
    }
}
