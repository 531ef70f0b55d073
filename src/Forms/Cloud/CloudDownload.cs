/*
 * Downloads the given cloud files: the base class's GetPathAndFile expands folders into local path
 * to file pairs, then each file is asked for its links and queued as a task tagged From=Cloud.
 */
using System.Collections.Generic;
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
            foreach (var pair in await GetPathAndFile(_files, path, v => v.FileName, v => v.Dir, v => v.GetChildrenAsync()))
            {
                var links = await pair.Value.GetLinks();
                // A file whose links come back null is counted as failed and skipped, and the loop
                // goes on to the next file.
                if (links == null)
                {
                    failed++;
                    continue;
                }
                await CreateTask(links, pair.Key, new Dictionary<string, string> { ["From"] = "Cloud" });
            }
            return failed;
        }
    }
}
