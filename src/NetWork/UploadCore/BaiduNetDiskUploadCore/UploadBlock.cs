namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore
{
    /// <summary>
    /// 文件的一块 [From, To), Id 即 superfile2 的 partseq
    /// </summary>
    internal class UploadBlock
    {
        public int Id { get; set; }

        public long From { get; set; }

        public long To { get; set; }

        /// <summary> 上传后服务器给出的块 MD5, create 时按序提交 </summary>
        public string Md5 { get; set; }

        public bool Completed { get; set; }
    }
}
