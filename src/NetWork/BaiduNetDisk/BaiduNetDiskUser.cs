/*
 * Works with a Baidu account through its cookies. Each call builds a new HttpClient carrying those
 * cookies and targets an endpoint under Pan. Listed files get User set to this object, so they can
 * call back into GetFiles, Delete and CreateFolder. Download links come from posting the files'
 * fs_id list and mapping the returned dlink entries back to file names; BaiduNetDiskShare reuses
 * both static helpers for this.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.BaiduNetDisk
{
    /// <summary>
    /// 绑定在四酱云账户上的百度网盘用户, 以它的 Cookie 访问网盘
    /// </summary>
    internal class BaiduNetDiskUser
    {
        internal const string Pan = "http://pan.baidu.com";

        private readonly Cookies _cookies;

        public BaiduNetDiskUser(string name, Cookies cookies)
        {
            Name = name;
            _cookies = cookies;
        }

        public string Name { get; }

        /// <summary>
        /// A new client is built on each access, so requests share only the cookies object.
        /// </summary>
        private HttpClient Client => new HttpClient {Cookies = _cookies};

        public Task<Cookies> GetCookies() => Task.FromResult(_cookies);

        /// <summary>
        /// 失败时为 null
        /// </summary>
        public Task<List<BaiduNetDiskFile>> GetRootFiles() => GetFiles("/");

        internal async Task<List<BaiduNetDiskFile>> GetFiles(string dir)
        {
            var src = await Client.GetStringAsync($"{Pan}/api/list?dir={dir.UrlEncode()}");
            var j = JObject.Parse(src);
            if (j.Value<int>("errno") != 0)
            {
                LogHelper.Error("list error: " + src);
                return null;
            }
            var files = j["list"].ToObject<List<BaiduNetDiskFile>>();
            files.ForEach(v => v.User = this);
            return files;
        }

        public async Task<BaiduNetDiskFile> GetFileByPath(string path)
        {
            // Lists the parent folder and picks the entry whose Path matches exactly. The result
            // is null when the listing fails or nothing matches.
            return (await GetFiles(path.GetSuperPath()))?.FirstOrDefault(v => v.Path == path);
        }

        /// <summary>
        /// 文件名到下载链接, 失败时为 null; 只用到 FsId 与 FileName, 所以反序列化出的文件也行
        /// </summary>
        public async Task<Dictionary<string, string[]>> FileLinks(List<BaiduNetDiskFile> files)
        {
            return Links(files, await Client.PostAsync($"{Pan}/api/download", FidList(files)));
        }

        public Task CreateFolderToRoot(string name) => CreateFolder("/" + name);

        internal Task CreateFolder(string path) =>
            Client.PostAsync($"{Pan}/api/create", new Dictionary<string, string> {["path"] = path, ["isdir"] = "1"});

        internal Task Delete(string path) =>
            Client.PostAsync($"{Pan}/api/filemanager?opera=delete",
                new Dictionary<string, string> {["filelist"] = JsonConvert.SerializeObject(new[] {path})});

        internal static Dictionary<string, string> FidList(List<BaiduNetDiskFile> files) =>
            new Dictionary<string, string> {["fidlist"] = JsonConvert.SerializeObject(files.Select(v => v.FsId))};

        /// <summary>
        /// dlink 在 d.pcs 与 pcs 两个域名上都能下载, 所以每个文件有两个链接
        /// </summary>
        internal static Dictionary<string, string[]> Links(List<BaiduNetDiskFile> files, string src)
        {
            var j = JObject.Parse(src);
            if (j.Value<int>("errno") != 0)
            {
                LogHelper.Error("get links error: " + src);
                return null;
            }
            return j["dlink"].ToDictionary(v => files.First(f => f.FsId == v.Value<long>("fs_id")).FileName,
                v => new[] {v.Value<string>("dlink"), v.Value<string>("dlink").Replace("://d.pcs.", "://pcs.")});
        }
    }
}
