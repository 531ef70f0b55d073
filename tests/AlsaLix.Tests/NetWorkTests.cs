/*
 * Calls the network APIs directly, with no windows: sign-in, netdisk folders, links and shares,
 * cloud folders, shares and MD5-only uploads, the square, share search, offline tasks and
 * OneDrive. One sign-in made by NetWorkFixture is shared by the whole class. Names made by Unique
 * keep tests that create items from clashing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.NetWork;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Offline;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.NetWork.Square;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Xunit;

namespace AlsaLix.Tests
{
    /// <summary>
    /// xUnit builds this once per test class, so the blocking sign-in in the initializer runs once.
    /// </summary>
    public class NetWorkFixture
    {
        internal User User { get; } = User.Login("demo", "demo123").Result;
    }

    /// <summary>
    /// 网盘、四酱云、广场、搜索、离线与 OneDrive, 对着 stubs 里的替身服务器; 名字各不相同, 测试不依赖先后
    /// </summary>
    public class NetWorkTests : IClassFixture<NetWorkFixture>
    {
        public NetWorkTests(NetWorkFixture fixture)
        {
            // xUnit makes a new instance per test, so Program.User is set each time, replacing any
            // user another class left there.
            Program.User = fixture.User;
        }

        /// <summary>
        /// "t" plus the first 8 hex digits of a new GUID, for example t1a2b3c4d.
        /// </summary>
        private static string Unique() => "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Downloads the whole link with no user agent and hashes the bytes, for comparison with a
        /// recorded MD5.
        /// </summary>
        private static async Task<string> Md5Of(string link) => await FileTools.GetMd5Hash(await new HttpClient().GetBytesAsync(link, null));

        private static async Task<BaiduNetDiskUser> Baidu() => (await Program.User.GetBaiduUserList()).Single();

        [Fact]
        public async Task SignInByTokenAndRefusals()
        {
            Assert.Equal("demo", (await User.LoginByToken(Program.User.Token)).Name);
            // An unknown token and a wrong password both give null rather than throwing.
            Assert.Null(await User.LoginByToken("expired"));
            Assert.Null(await User.Login("demo", "wrong"));
        }

        [Fact]
        public async Task BaiduFolderAndItsParent()
        {
            var user = await Baidu();
            var docs = (await user.GetRootFiles()).Single(v => v.FileName == "docs" && v.Dir);
            var readme = (await docs.GetChildrenAsync()).Single();
            Assert.Equal("/docs/readme.txt", readme.Path);
            // GetSuperFile goes up one level per call: readme to /docs, then to the root, whose
            // parent is null.
            var parent = readme.GetSuperFile();
            Assert.Equal("/docs", parent.Path);
            var root = parent.GetSuperFile();
            Assert.Null(root.GetSuperFile());
            Assert.Contains(await root.GetChildrenAsync(), v => v.Path == "/data.bin" && v.FileSize == 307200);
            Assert.Equal(readme.Md5, (await user.GetFileByPath("/docs/readme.txt")).Md5);
            // Cookies the service does not know give a null root list, not an empty one.
            Assert.Null(await new BaiduNetDiskUser("nobody", new Cookies("BDUSS=unknown")).GetRootFiles());
        }

        [Fact]
        public async Task BaiduLinksOfTwoFilesGiveZipsOfThem()
        {
            var root = await (await Baidu()).GetRootFiles();
            // 从 JSON 读回的文件没有 User, 与下载任务里保存的一样
            var files = root.Where(v => v.FileName == "notes.txt" || v.FileName == "photo.png")
                .Select(v => JsonConvert.DeserializeObject<BaiduNetDiskFile>(v.ToString())).ToList();
            // Links come keyed by file name, two per file, even for files read back from JSON.
            var links = await (await Baidu()).FileLinks(files);
            Assert.Equal(2, links.Count);
            Assert.All(links.Values, v => Assert.Equal(2, v.Length));
            var zip = Path.GetTempFileName();
            // The second link serves a zip, and unpacking it must give back the exact photo.
            File.WriteAllBytes(zip, await new HttpClient().GetBytesAsync(links["photo.png"][1], null));
            Assert.True(FileTools.UnZip(zip, zip + ".png"));
            Assert.Equal(files.Single(v => v.FileName == "photo.png").Md5, await FileTools.GetMd5HashFromFile(zip + ".png"));
        }

        [Fact]
        public async Task BaiduCreateAndDeleteFolder()
        {
            var user = await Baidu();
            var name = Unique();
            await user.CreateFolderToRoot(name);
            var folder = (await user.GetRootFiles()).Single(v => v.FileName == name);
            Assert.True(folder.Dir);
            // CreateFolder on a folder makes a child whose path is the folder's path plus the
            // name.
            await folder.CreateFolder("sub");
            Assert.Equal("/" + name + "/sub", (await folder.GetChildrenAsync()).Single().Path);
            await folder.Delete();
            Assert.DoesNotContain(await user.GetRootFiles(), v => v.FileName == name);
        }

        [Fact]
        public async Task BaiduShareNeedsItsPassword()
        {
            var share = new BaiduNetDiskShare(1001, 2002, true);
            // A password-protected share lists nothing without its password and gives no links for
            // a wrong one.
            Assert.Null(await share.GetFiles(null));
            var files = await share.GetFiles("abcd");
            Assert.Equal("readme.txt", files.Single().FileName);
            Assert.Single(await share.FileLinks(files, "abcd"));
            Assert.Null(await share.FileLinks(files, "bad"));
            // Share 1002 is built with false as its third argument and lists with a null password.
            Assert.Equal("notes.txt", (await new BaiduNetDiskShare(1002, 2002, false).GetFiles(null)).Single().FileName);
        }

        [Fact]
        public async Task CloudFolderCopyAndDelete()
        {
            var name = Unique();
            await Program.User.CreateFolderToRoot(name);
            var root = await Program.User.GetCloudRootFiles();
            var folder = root.Single(v => v.FileName == name);
            var welcome = root.Single(v => v.FileName == "welcome.txt");
            await welcome.Copy(folder.Path + "/copy.txt");
            var copy = (await folder.GetChildrenAsync()).Single();
            Assert.Equal(welcome.Md5, copy.Md5);
            Assert.Equal(folder.Path, copy.GetSuperFile().Path);
            // Three steps up from the copy go to its folder, then the cloud root, then null.
            Assert.Null(copy.GetSuperFile().GetSuperFile().GetSuperFile());
            Assert.Equal(welcome.Md5, await Md5Of((await copy.GetLinks()).First()));
            await folder.Delete();
            Assert.DoesNotContain(await Program.User.GetCloudRootFiles(), v => v.FileName == name);
        }

        [Fact]
        public async Task CloudSharesWithAndWithoutPassword()
        {
            var welcome = (await Program.User.GetCloudRootFiles()).Where(v => v.FileName == "welcome.txt").ToList();
            // Share ids are snapshotted first, so only the shares this test makes are checked and
            // removed.
            var before = (await Program.User.GetShareList()).Select(v => v.ShareId).ToList();
            Assert.True(await Program.User.ShareFiles(welcome, null));
            Assert.True(await Program.User.ShareFiles(welcome, "pw12"));
            var made = (await Program.User.GetShareList()).Where(v => !before.Contains(v.ShareId)).ToList();
            // A share made with a null password reports an empty Pass. Ordering puts "" before
            // "pw12".
            Assert.Equal(new[] {"", "pw12"}, made.Select(v => v.Pass).OrderBy(v => v));
            foreach (var share in made) await share.Remove();
            // After removal the list matches the snapshot, order included.
            Assert.Equal(before, (await Program.User.GetShareList()).Select(v => v.ShareId));
        }

        [Fact]
        public async Task CloudTakesOnlyContentItAlreadyHolds()
        {
            var data = (await (await Baidu()).GetRootFiles()).Single(v => v.FileName == "data.bin");
            var name = Unique() + ".bin";
            // Giving the MD5 of content the cloud already holds succeeds with an empty message,
            // and the new file carries that MD5.
            Assert.Equal("", await Program.User.UploadFile("/" + name, data.FileSize, data.Md5, data.Md5, false, false));
            Assert.Equal(data.Md5, (await Program.User.GetCloudRootFiles()).Single(v => v.FileName == name).Md5);
            // An MD5 the cloud does not hold gives a non-empty error text instead of a file.
            Assert.NotEmpty(await Program.User.UploadFile("/" + Unique(), 5, "0123456789abcdef0123456789abcdef", "x", false, false));
        }

        [Fact]
        public async Task SquareShareListSearchLinksAndComment()
        {
            var welcome = (await Program.User.GetCloudRootFiles()).Single(v => v.FileName == "welcome.txt");
            var message = Unique();
            Assert.True(await SquareApi.ShareFile(welcome.Md5, welcome.Size, "welcome.txt", message));
            Assert.Contains(await SquareApi.ListFile(100, 0), v => v.Message == message);
            // ListFile(1, 0) and ListFile(1, 1) must return different single entries.
            Assert.NotEqual((await SquareApi.ListFile(1, 0)).Single().Message, (await SquareApi.ListFile(1, 1)).Single().Message);
            var file = (await SquareApi.SearchFile(message)).Single();
            Assert.Equal(welcome.Md5, await Md5Of((await file.GetLinks()).First()));
            // A successful comment returns an empty string and appears on the next search under
            // the signed-in name.
            Assert.Equal("", await file.Comment("nice"));
            Assert.Contains((await SquareApi.SearchFile(message)).Single().Comments, v => v.Message == "nice" && v.From == "demo");
            // For an MD5 not in the square, commenting fails with a message and the links are
            // null.
            Assert.NotEmpty(await new SquareFile {Md5 = "0123456789abcdef0123456789abcdef"}.Comment("nice"));
            Assert.Null(await new SquareFile {Md5 = "0123456789abcdef0123456789abcdef"}.GetLinks());
        }

        [Fact]
        public async Task ShareSearchByPage()
        {
            // The upper-case query "TXT" still finds notes.txt, whose link carries shareid 1002
            // and uk 2002. Page 1 is empty.
            var item = (await PancApi.Search("TXT", 0)).Single();
            Assert.Equal("notes.txt", item.Title);
            Assert.Equal("http://pan.baidu.com/share/link?shareid=1002&uk=2002", item.Link);
            Assert.Empty(await PancApi.Search("TXT", 1));
        }

        [Fact]
        public async Task OfflineTaskLandsInCloudAndKeysAreRefused()
        {
            var before = await OfflineApi.GetOfflineTaskInfo();
            var welcome = (await Program.User.GetCloudRootFiles()).Single(v => v.FileName == "welcome.txt");
            Assert.Equal("", await OfflineApi.CreateTask((await welcome.GetLinks()).First()));
            var after = await OfflineApi.GetOfflineTaskInfo();
            // Creating a task uses one unit of offline quota.
            Assert.Equal(before.QuotaCount - 1, after.QuotaCount);
            var task = after.List.Last();
            // The new task is the last one listed, is already Completed, and its TotalCount equals
            // the file size.
            Assert.Equal(OfflineTaskState.Completed, task.State);
            Assert.Equal(welcome.Size, task.TotalCount);
            // The finished task puts a file with the task's name and the source MD5 into the cloud
            // root.
            Assert.Contains(await Program.User.GetCloudRootFiles(), v => v.FileName == task.Name && v.Md5 == welcome.Md5);
            Assert.NotEmpty(await OfflineApi.CreateTask("not a link"));
            // Any key is refused with the fixed message 无效的密钥.
            Assert.Equal("无效的密钥", await OfflineApi.UseKey("ANY-KEY"));
        }

        [Fact]
        public async Task OneDriveListCreateFolderAndDelete()
        {
            var user = (await Program.User.GetOneDriveUserList()).Single(v => v.Id == "od1");
            Assert.Equal("demo@onedrive", user.Name);
            Assert.Contains(await user.GetRootFiles(), v => v.FileName == "hello.txt" && !v.Folder);
            // 名字里的空格和 & 须编码后放进删除的地址
            var name = Unique() + " & co";
            await user.CreateFolderToRoot(name);
            var folder = (await user.GetRootFiles()).Single(v => v.FileName == name);
            await folder.CreateFolder("sub");
            Assert.True((await folder.GetChildrenAsync()).Single().Folder);
            await folder.Delete();
            // After the delete, the root is listed through GetFilesByPath("/"), a second way of
            // reading it.
            Assert.DoesNotContain(await user.GetFilesByPath("/"), v => v.FileName == name);
        }
    }
}
