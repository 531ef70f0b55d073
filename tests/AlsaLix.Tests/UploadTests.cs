/*
 * Drives uploads end to end through the singleton UploadTaskManager, logging in to a demo account
 * and checking by MD5 the files that land in Baidu and OneDrive storage. The constructor empties
 * the saved upload list and reloads the manager, so each test starts with no tasks and its first
 * task is id 0. With AutoManager on, added tasks run without a Start call. NewFile makes the
 * temporary files and Dispose deletes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.UploadCore;
using AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore;
using AlsaLix.NetWork.UploadCore.OneDriveUploadCore;
using AlsaLix.Storage;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlsaLix.Tests
{
    /// <summary>
    /// 上传引擎, 经 UploadTaskManager 对着替身服务
    /// </summary>
    public class UploadTests : IDisposable
    {
        private static UploadTaskManager Manager => UploadTaskManager.Manager;

        private readonly List<string> _files = new List<string>();

        public UploadTests()
        {
            Config.DefaultConfig.UploadList.Clear();
            Manager.ReloadTask();
            Manager.AutoManager = true;
        }

        public void Dispose() => _files.ForEach(File.Delete);

        private string NewFile(int size)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            var bytes = new byte[size];
            // Seeding Random with the size gives the same contents for a given size on every run.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            _files.Add(path);
            return path;
        }

        private static async Task<User> Login() => await User.Login("demo", "demo123");

        private static async Task<BaiduNetDiskUser> Baidu() => (await (await Login()).GetBaiduUserList()).First();

        private static void WaitFor(IUpload task, UploadStateEnum state)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then asserts, so a timeout
            // reports the state actually reached.
            for (var i = 0; i < 300 && task.State != state; i++) Thread.Sleep(100);
            Assert.Equal(state, task.State);
        }

        private static string Md5(byte[] bytes) => FileTools.GetMd5Hash(bytes).Result;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task BaiduUploadOfSeveralBlocksArrivesInTheFolder(bool encrypt)
        {
            var user = await Baidu();
            var file = NewFile(300000);
            // 300000 bytes in 65536-byte blocks makes five blocks, four full and one of 37856
            // bytes, so the upload spans several blocks.
            Manager.AddTask(new BaiduNetDiskUpload(user, file, "/up/", encrypt, 65536));
            WaitFor(Manager.TaskList[0], UploadStateEnum.Completed);
            var bytes = File.ReadAllBytes(file);
            var got = await user.GetFileByPath("/up/" + Path.GetFileName(file));
            // When encrypting, the stored file is expected to hold Crypto of the bytes, so its MD5
            // is compared with that.
            Assert.Equal(Md5(encrypt ? FileTools.Crypto(bytes) : bytes), got.Md5);
        }

        [Fact]
        public async Task PausedUploadResumesFromTheSettings()
        {
            var user = await Baidu();
            var file = NewFile(2000000);
            Manager.AutoManager = false;
            // 2000000 bytes in 16384-byte blocks on one thread makes 123 blocks, since 2000000 /
            // 16384 is rounded up, so the pause lands partway through.
            var task = new BaiduNetDiskUpload(user, file, "/", false, 16384) { ThreadNum = 1 };
            Manager.AddTask(task);
            // The busy wait that follows makes sure some progress is recorded before pausing.
            Manager.Start(0);
            while (task.UploadPercentage == 0) Thread.Sleep(5);
            Manager.Pause(0);
            Assert.Equal(UploadStateEnum.Paused, task.State);
            // 如重启后: 任务由设置重建, 保留已传的块
            Manager.ReloadTask();
            // The reloaded task is rebuilt from settings; its progress, measured against FileSize,
            // must be above zero and below the full size, showing that the finished blocks were
            // kept.
            var reloaded = Manager.TaskList[0];
            Assert.InRange(reloaded.UploadPercentage, 1, task.FileSize - 1);
            Manager.Start(0);
            WaitFor(reloaded, UploadStateEnum.Completed);
            Assert.Equal(Md5(File.ReadAllBytes(file)), (await user.GetFileByPath("/" + Path.GetFileName(file))).Md5);
        }

        [Fact]
        public async Task OneDriveUploadArrivesWhole()
        {
            var od = (await (await Login()).GetOneDriveUserList()).First();
            var file = NewFile(6 * 1024 * 1024);
            Manager.AddTask(new OneDriveUpload(od, file, "/"));
            WaitFor(Manager.TaskList[0], UploadStateEnum.Completed);
            var got = (await od.GetRootFiles()).Single(v => v.FileName == Path.GetFileName(file));
            // The uploaded file is downloaded again through its link and compared by MD5 with the
            // source.
            Assert.Equal(Md5(File.ReadAllBytes(file)), Md5(await new HttpClient().GetBytesAsync(got.DownloadLink, null)));

            // 源文件已不在: 任务失败, 不再一直重试
            var gone = NewFile(10);
            var failing = new OneDriveUpload(od, gone, "/");
            // The file is deleted after the task is constructed and before it is queued.
            File.Delete(gone);
            Manager.AddTask(failing);
            WaitFor(failing, UploadStateEnum.Faulted);
        }

        [Fact]
        public async Task RemoveRenumbersTheRest()
        {
            var user = await Baidu();
            Manager.AutoManager = false;
            var files = new[] { NewFile(10), NewFile(11), NewFile(12) };
            foreach (var f in files) Manager.AddTask(new BaiduNetDiskUpload(user, f, "/", false));
            // Removing the middle task shifts the last one down: ids become 0 and 1, the third
            // file maps to 1, and the removed path gives -1.
            Manager.Remove(1);
            Assert.Equal(new[] { 0, 1 }, Manager.TaskList.Keys);
            Assert.Equal(1, Manager.GetTaskIdByPath(files[2]));
            Assert.Equal(-1, Manager.GetTaskIdByPath(files[1]));
            // 设置里的列表同样去掉这一项, 顺序与任务号一致
            Assert.Equal(new[] { files[0], files[2] }, Config.DefaultConfig.UploadList.Select(v => v.Info.Value<string>("FilePath")));
        }
    }
}
