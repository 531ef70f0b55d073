/*
 * Downloads the selected netdisk files: the base class expands folders into local path to file
 * pairs, links are requested from the main user one file at a time, and each file becomes a task
 * through CreateBaiduTask.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.NetWork.BaiduNetDisk;

namespace AlsaLix.Forms
{
    /// <summary>
    /// 下载百度网盘文件, 文件夹下载其中全部文件
    /// </summary>
    internal class Download : DownloadForm
    {
        private readonly List<BaiduNetDiskFile> _files;

        public Download(List<BaiduNetDiskFile> files)
        {
            _files = files;
        }

        protected override async Task<int> DownloadFiles(string path)
        {
            var failed = 0;
            // 逐个获取链接: 不同文件夹中可能有同名文件, 而链接按文件名返回
            foreach (var pair in await GetPathAndFile(_files, path, v => v.FileName, v => v.Dir, v => v.GetChildrenAsync()))
            {
                var links = await Main.MainForm.MainUser.FileLinks(new List<BaiduNetDiskFile> { pair.Value });
                // A null or empty link map counts the file as failed; otherwise only the first
                // entry's links are used, since exactly one file was requested.
                if (links == null || links.Count == 0)
                {
                    failed++;
                    continue;
                }
                await CreateBaiduTask(pair.Key, links.Values.First(), pair.Value);
            }
            return failed;
        }

        /// <summary>
        /// 百度的链接给出只含该文件的 zip, 存为 name.tmp.zip, 由 BaiduNetDiskCheck 解压校验
        /// </summary>
        internal static Task CreateBaiduTask(string path, string[] links, BaiduNetDiskFile file)
        {
            // The file's ToString() text is kept under NetDiskFile in the task data, next to the
            // source tag.
            return CreateTask(links, path + ".tmp.zip", new Dictionary<string, string>
            {
                ["From"] = "BaiduNetDisk",
                ["NetDiskFile"] = file.ToString()
            });
        }
    }
}
