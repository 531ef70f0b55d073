/*
 * Holds one entry of a Baidu list response, filled by Json.NET, and passes folder work to the
 * owning BaiduNetDiskUser. That User must be set before GetChildrenAsync, Delete or CreateFolder
 * is called. GetSuperFile builds the parent folder from the path alone, without a request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;

namespace AlsaLix.NetWork.BaiduNetDisk
{
    /// <summary>
    /// 百度网盘文件, 字段同百度列表接口
    /// </summary>
    internal class BaiduNetDiskFile
    {
        [JsonProperty("fs_id")]
        public long FsId { get; set; }

        [JsonProperty("server_filename")]
        public string FileName { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// The response gives the directory flag as a number. Dir reads 1 as true and any other
        /// value as false, and writes back 1 or 0.
        /// </summary>
        [JsonProperty("isdir")]
        private int _isDir;

        [JsonProperty("local_mtime")]
        public long ModifyTimeLocal { get; set; }

        [JsonProperty("size")]
        public long FileSize { get; set; }

        [JsonProperty("md5")]
        public string Md5 { get; set; }

        [JsonIgnore]
        public bool Dir
        {
            get => _isDir == 1;
            set => _isDir = value ? 1 : 0;
        }

        [JsonIgnore]
        public string Suffix => FileName.Split('.').Last();

        [JsonIgnore]
        public BaiduNetDiskUser User { get; set; }

        public Task<List<BaiduNetDiskFile>> GetChildrenAsync() => User.GetFiles(Path);

        /// <summary>
        /// 上一级文件夹, 根目录 "/" 没有
        /// </summary>
        public BaiduNetDiskFile GetSuperFile()
        {
            if (Path == "/") return null;
            var path = Path.GetSuperPath();
            return new BaiduNetDiskFile {FileName = path.Split('/').Last(), Path = path, Dir = true, User = User};
        }

        public Task Delete() => User.Delete(Path);

        /// <summary>
        /// Trimming the trailing slash keeps the root from giving a double slash: "/" plus "a"
        /// gives "/a".
        /// </summary>
        public Task CreateFolder(string name) => User.CreateFolder(Path.TrimEnd('/') + "/" + name);

        public override string ToString() => JsonConvert.SerializeObject(this);
    }
}
