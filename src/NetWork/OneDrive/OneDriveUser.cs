/*
 * Represents a linked OneDrive account. Each request goes through User.GetJson to a /onedrive path
 * carrying this account's Id. Listed files get User set to this account so they can call back into
 * it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;

namespace AlsaLix.NetWork.OneDrive
{
    /// <summary>
    /// 通过四酱云绑定的 OneDrive 账户
    /// </summary>
    internal class OneDriveUser
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public long UsedQuota { get; set; }

        public long TotalQuota { get; set; }

        [JsonIgnore]
        public User User { get; set; }

        public Task<List<OneDriveFile>> GetRootFiles() => GetFilesByPath("/");

        /// <summary>
        /// 失败时为 null
        /// </summary>
        public async Task<List<OneDriveFile>> GetFilesByPath(string path)
        {
            // The path is URL-encoded so slashes and spaces survive the query string.
            var j = await User.GetJson($"/onedrive/list?user={Id}&path={path.UrlEncode()}");
            if (j.Value<int>("errno") != 0) return null;
            var files = j["list"].ToObject<List<OneDriveFile>>();
            files.ForEach(v => v.User = this);
            return files;
        }

        /// <summary>
        /// Root folder creation passes id=root rather than a path.
        /// </summary>
        public Task CreateFolderToRoot(string name) => User.GetJson($"/onedrive/cFolder?user={Id}&id=root&name={name.UrlEncode()}");

        /// <summary>
        /// 上传会话的地址, 文件分段 PUT 到这里; 失败时为 null
        /// </summary>
        public async Task<string> CreateUploadSession(string path)
        {
            var j = await User.GetJson($"/onedrive/uploadSession?user={Id}&path={path.UrlEncode()}");
            return j.Value<int>("errno") != 0 ? null : j.Value<string>("uploadUrl");
        }
    }
}
