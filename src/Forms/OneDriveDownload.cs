/*
 * Queues downloads for a list of OneDrive items, where a folder yields all the files inside it.
 * Each item is expanded by GetDownloadPathAndFile into pairs of target path and file, and each
 * pair becomes one task tagged with a From entry of OneDrive.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlsaLix.NetWork.OneDrive;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 下载 OneDrive 文件, 文件夹下载其中全部文件
    /// </summary>
    internal class OneDriveDownload : DownloadForm
    {
        private readonly List<OneDriveFile> _files;

        public OneDriveDownload(List<OneDriveFile> files)
        {
            _files = files;
        }

        protected override async Task<int> DownloadFiles(string path)
        {
            foreach (var file in _files)
            {
                foreach (var pair in await file.GetDownloadPathAndFile(path))
                {
                    await CreateTask(new[] { pair.Value.DownloadLink }, pair.Key,
                        new Dictionary<string, string> { ["From"] = "OneDrive" });
                }
            }
            // Returns 0 as the failure count on every run that completes.
            return 0;
        }
    }
}
