using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace AlsaLix.NetWork.DownloadCore
{
    /// <summary>
    /// 任务信息, 以 JSON 存为 "文件名.downloading", 续传时读回
    /// </summary>
    internal class DownloadInfo
    {
        public string[] DownloadUrl { get; set; }

        public string DownloadPath { get; set; }

        public long ContentLength { get; set; }

        public int ThreadNum { get; set; }

        /// <summary> 每个请求都带的 Cookie 请求头, 可为 null </summary>
        public string Cookies { get; set; }

        public Dictionary<string, string> Data { get; set; }

        public List<DownloadBlock> Blocks { get; set; }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this));
        }
    }
}
