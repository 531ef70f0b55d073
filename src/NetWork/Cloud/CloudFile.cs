/*
 * Describes a file in the cloud storage reached through User.GetJson. Listing, links, copy, delete
 * and folder creation are each one GET to a /cloud path built from this file's Path or Md5.
 * GetSuperFile derives the parent folder from the path without a request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;

namespace AlsaLix.NetWork.Cloud
{
    /// <summary>
    /// 四酱云文件, 内容按 MD5 保存
    /// </summary>
    internal class CloudFile
    {
        public string FileName { get; set; }

        public string Suffix => FileName.Split('.').Last();

        public bool Dir { get; set; }

        public string Path { get; set; }

        public string Md5 { get; set; }

        public long Size { get; set; }

        [JsonIgnore]
        public User User { get; set; }

        public Task<List<CloudFile>> GetChildrenAsync() => User.GetCloudFiles(Path);

        /// <summary>
        /// 上一级文件夹, 根目录 "/" 没有
        /// </summary>
        public CloudFile GetSuperFile()
        {
            if (Path == "/") return null;
            var path = Path.GetSuperPath();
            return new CloudFile {FileName = path.Split('/').Last(), Path = path, Dir = true, User = User};
        }

        /// <summary>
        /// 失败时为 null
        /// </summary>
        public async Task<string[]> GetLinks()
        {
            var j = await User.GetJson("/cloud/link?md5=" + Md5);
            // Links are looked up by content MD5, not by path, so files with identical content get
            // the same answer.
            return j.Value<int>("errno") != 0 ? null : j["links"].ToObject<string[]>();
        }

        public Task Copy(string path) => User.GetJson($"/cloud/copy?path={Path.UrlEncode()}&to={path.UrlEncode()}");

        public Task Delete() => User.GetJson("/cloud/delete?path=" + Path.UrlEncode());

        /// <summary>
        /// The trailing slash is trimmed so the root yields "/name" rather than "//name" before
        /// encoding.
        /// </summary>
        public Task CreateFolder(string name) => User.GetJson("/cloud/folder?path=" + (Path.TrimEnd('/') + "/" + name).UrlEncode());
    }
}
