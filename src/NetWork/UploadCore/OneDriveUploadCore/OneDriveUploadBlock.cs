/*
 * Describes one block of a OneDrive upload as a byte range with completion and in-progress flags.
 */
namespace AlsaLix.NetWork.UploadCore.OneDriveUploadCore
{
    /// <summary>
    /// 文件的一块 [From, To)
    /// </summary>
    internal class OneDriveUploadBlock
    {
        public long From { get; set; }

        public long To { get; set; }

        public bool Completed { get; set; }

        public bool Uploading { get; set; }
    }
}
