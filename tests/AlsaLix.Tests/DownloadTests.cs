/*
 * Exercises the download engine through the shared DownloadTaskManager. A task is built with
 * HttpDownload.CreateTaskInfo, handed to the manager, and watched until its state or path changes.
 * Each test starts from an empty task list and an empty saved download list, so the new task is
 * TaskList[0]. Each test downloads into its own temp folder, which is removed on dispose. Waits
 * spin for up to 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.Storage;
using AlsaLix.Tools;
using Xunit;

namespace AlsaLix.Tests
{
    /// <summary>
    /// 下载引擎, 经由 DownloadTaskManager, 下载种子里的 /data.bin (300 KB)
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// A link the tests expect to fail, used to fault a thread or to show that it goes unused.
        /// </summary>
        private const string BadLink = "http://api.filesquare.example/file/0";
        private static DownloadTaskManager Manager => DownloadTaskManager.Manager;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private BaiduNetDiskUser _baidu;
        private BaiduNetDiskFile _file;

        public DownloadTests()
        {
            Directory.CreateDirectory(_dir);
            Config.DefaultConfig.DownloadList.Clear();
            Manager.ReloadTask();
            // Tests expect created tasks to run on their own. Only the reload test calls
            // StartTask.
            Manager.AutoManager = true;
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Returns false on timeout instead of throwing, so each wait is wrapped in Assert.True.
        /// </summary>
        private static bool Until(Func<bool> done) => SpinWait.SpinUntil(done, 30000);

        private async Task<string[]> CloudLinks()
        {
            // Signs in anew and sets _baidu and _file as a side effect. The links returned are for
            // the cloud copy that shares data.bin's MD5.
            Program.User = await User.Login("demo", "demo123");
            _baidu = (await Program.User.GetBaiduUserList())[0];
            _file = (await _baidu.GetRootFiles()).First(v => v.FileName == "data.bin");
            return await new CloudFile { User = Program.User, Md5 = _file.Md5 }.GetLinks();
        }

        private static HttpDownload Create(DownloadInfo info)
        {
            Manager.CreateTask(info);
            // Index 0 is the new task only because the constructor emptied the list.
            return Manager.TaskList[0];
        }

        private async Task<HttpDownload> CreateCloud(string[] links, int threads, bool oldProgramme, long blockSize)
        {
            return Create(await HttpDownload.CreateTaskInfo(links, Path.Combine(_dir, "data.bin"), threads, oldProgramme,
                new Dictionary<string, string> { ["From"] = "Cloud" }, null, blockSize));
        }

        private static Task<string> Md5(HttpDownload task) => FileTools.GetMd5HashFromFile(task.DownloadPath);

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public async Task BaiduZipFromTwoLinksIsUnpackedAndChecked(bool damaged, bool md5Flag)
        {
            await CloudLinks();
            // 不能算 MD5 时不校验, 任务同样改指解出的文件
            Program.Md5Flag = md5Flag;
            // The netdisk gives two links for data.bin. Its 307200 bytes in 65536-byte blocks make
            // five blocks, the last one 45056 bytes.
            var links = (await _baidu.FileLinks(new List<BaiduNetDiskFile> { _file }))["data.bin"];
            var info = await HttpDownload.CreateTaskInfo(links, Path.Combine(_dir, "data.bin.tmp.zip"), 3, false,
                new Dictionary<string, string> { ["From"] = "BaiduNetDisk", ["NetDiskFile"] = _file.ToString() },
                await _baidu.GetCookies(), 65536);
            // 存下的进度说第三块已下完, 文件里那里却是空的: 解出的文件与网盘上的不符
            if (damaged) info.Blocks[2].CompletedLength = 65536;
            var task = Create(info);

            // The end state is Unknown when MD5 is off, Error when the damaged block breaks the
            // check, and Normal otherwise.
            Assert.True(Until(() => task.FileState == (!md5Flag ? FileStateEnum.Unknown : damaged ? FileStateEnum.Error : FileStateEnum.Normal)));
            Assert.Equal(2, links.Length);
            Assert.Equal(5, info.Blocks.Count);
            // Unpacking moves the task from the .tmp.zip path to data.bin, and the saved download
            // list follows with the same FileState.
            Assert.Equal(Path.Combine(_dir, "data.bin"), task.DownloadPath);
            Assert.Equal(!damaged, _file.Md5 == await Md5(task));
            Assert.False(File.Exists(task.DownloadPath + ".tmp.zip"));
            Assert.Equal(new[] { task.DownloadPath }, Config.DefaultConfig.DownloadList.Select(v => v.FilePath));
            Assert.Equal(task.FileState, Config.DefaultConfig.DownloadList[0].FileState);
        }

        /// <summary>
        /// 一个线程下 4 KB 的块, 有了进度就暂停
        /// </summary>
        private async Task<HttpDownload> StartAndPause()
        {
            // With 4096-byte blocks the 307200-byte file has 75 blocks, so the pause comes before
            // completion.
            var task = await CreateCloud(await CloudLinks(), 1, false, 4096);
            Assert.True(Until(() => task.DownloadPercentage > 0));
            Manager.StopAndSave(0);
            Assert.Equal(DownloadStateEnum.Paused, task.DownloadState);
            Assert.InRange(task.DownloadPercentage, 1, task.Info.ContentLength - 1);
            // A paused task keeps its partial data in a .downloading file next to the target.
            Assert.True(File.Exists(task.DownloadPath + ".downloading"));
            return task;
        }

        [Fact]
        public async Task PausedTaskReloadsAndResumes()
        {
            var task = await StartAndPause();
            // The reloaded task must show the progress saved at the pause. It is then started by
            // hand.
            Manager.AutoManager = false;
            Manager.ReloadTask();
            Assert.Equal(task.DownloadPercentage, Manager.TaskList[0].DownloadPercentage);
            Manager.StartTask(0);
            Manager.AutoManager = true;

            // Completion of this cloud task shows as FileState Unknown. The .downloading file must
            // be gone by then.
            Assert.True(Until(() => Manager.TaskList[0].FileState == FileStateEnum.Unknown));
            Assert.Equal(_file.Md5, await Md5(task));
            Assert.False(File.Exists(task.DownloadPath + ".downloading"));
        }

        [Fact]
        public async Task RemoveWithFileDeletesBothFiles()
        {
            var task = await StartAndPause();
            // Removing with true deletes the target and its .downloading file, and drops the task
            // from both lists.
            await Manager.RemoveTask(0, true);
            Assert.False(File.Exists(task.DownloadPath));
            Assert.False(File.Exists(task.DownloadPath + ".downloading"));
            Assert.Empty(Manager.TaskList);
            Assert.Empty(Config.DefaultConfig.DownloadList);
        }

        [Fact]
        public async Task BrokenLinkFaultsTaskUntilLinksAreRefreshed()
        {
            var good = await CloudLinks();
            // Two threads over a good and a bad link: the bad one is enough to fault the whole
            // task.
            var task = await CreateCloud(new[] { good[0], BadLink }, 2, false, 65536);
            Assert.True(Until(() => task.DownloadState == DownloadStateEnum.Faulted));
            // 像"刷新链接"那样换上好的链接, 再排队
            task.Info.DownloadUrl = task.Url = good;
            task.DownloadState = DownloadStateEnum.Waiting;

            Assert.True(Until(() => task.FileState == FileStateEnum.Unknown));
            Assert.Equal(_file.Md5, await Md5(task));
        }

        [Fact]
        public async Task OldProgrammeIsOneBlockByOneThread()
        {
            // 只有一个线程, 用不到第二个 (坏的) 链接
            var task = await CreateCloud(new[] { (await CloudLinks())[0], BadLink }, 8, true, 65536);
            Assert.True(Until(() => task.FileState == FileStateEnum.Unknown));
            // The old programme ignores the eight requested threads and downloads one block.
            Assert.Single(task.Info.Blocks);
            Assert.Equal(_file.Md5, await Md5(task));
        }
    }
}
