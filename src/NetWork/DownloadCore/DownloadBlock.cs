using Newtonsoft.Json;

namespace AlsaLix.NetWork.DownloadCore
{
    /// <summary>
    /// 文件的一块: 字节 From 到 To (含), 已下载 CompletedLength 字节
    /// </summary>
    internal class DownloadBlock
    {
        public long From { get; set; }

        public long To { get; set; }

        public long CompletedLength { get; set; }

        [JsonIgnore]
        public bool Downloading { get; set; }

        [JsonIgnore]
        public bool Completed => From + CompletedLength > To;
    }
}
