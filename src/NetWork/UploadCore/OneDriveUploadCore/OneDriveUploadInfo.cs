namespace AlsaLix.NetWork.UploadCore.OneDriveUploadCore
{
    /// <summary>
    /// OneDrive 上传的信息, 存入设置的 UploadList 以便续传
    /// </summary>
    internal class OneDriveUploadInfo
    {
        /// <summary> 服务开出的上传会话地址 </summary>
        public string UploadUrl { get; set; }

        public string FilePath { get; set; }

        public long FileSize { get; set; }

        /// <summary> 已传字节数, 各块按序上传, 所以也是下一块的起点 </summary>
        public long UploadedLength { get; set; }
    }
}
