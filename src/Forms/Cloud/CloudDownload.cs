using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AlsaLix.NetWork.Cloud;

namespace AlsaLix.Forms.Cloud
{
    /// <summary>
    /// 下载四酱云文件, 文件夹下载其中全部文件
    /// </summary>
    internal class CloudDownload : DownloadForm
    {
        private readonly List<CloudFile> _files;

        public CloudDownload(List<CloudFile> files)
        {
            _files = files;
        }

        protected override async Task<int> DownloadFiles(string path)
        {
            var failed = 0;
            foreach (var pair in await GetPathAndFile(_files, path))
            {
                var links = await pair.Value.GetLinks();
                if (links == null)
                {
                    failed++;
                    continue;
                }
                await CreateTask(links, pair.Key, new Dictionary<string, string> { ["From"] = "Cloud" });
            }
            return failed;
        }

        /// <summary>
        /// 本地路径 -> 文件, 文件夹递归展开并保留相对的文件夹
        /// </summary>
        private static async Task<Dictionary<string, CloudFile>> GetPathAndFile(List<CloudFile> files, string path)
        {
            var ret = new Dictionary<string, CloudFile>();
            Directory.CreateDirectory(path);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file.FileName);
                if (string.IsNullOrEmpty(name) || name == "." || name == "..")
                {
                    continue;
                }
                if (!file.Dir)
                {
                    ret.Add(Path.Combine(path, name), file);
                    continue;
                }
                foreach (var child in await GetPathAndFile(await file.GetChildrenAsync(), Path.Combine(path, name)))
                {
                    ret.Add(child.Key, child.Value);
                }
            }
            return ret;
        }
    }
}
