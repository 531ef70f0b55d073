using System.Collections.Generic;

namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore
{
    /// <summary>
    /// 百度网盘上传的信息, 存入设置的 UploadList 以便续传
    /// </summary>
    internal class BaiduNetDiskUploadInfo
    {
        public string FilePath { get; set; }

        /// <summary> 网盘里的完整路径 </summary>
        public string NetDiskPath { get; set; }

        public long FileSize { get; set; }

        /// <summary> 加密上传: 每块经过 FileTools.Crypto </summary>
        public bool Encrypt { get; set; }

        public string Cookies { get; set; }

        /// <summary> precreate 给出, 为空时尚未开始 </summary>
        public string UploadId { get; set; }

        public List<UploadBlock> Blocks { get; set; } = new List<UploadBlock>();
    }
}
