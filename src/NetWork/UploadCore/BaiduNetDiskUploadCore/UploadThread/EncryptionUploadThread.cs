/*
 * Upload thread whose byte hook runs each array through FileTools.Crypto instead of the base
 * handling.
 */
using AlsaLix.Tools;

namespace AlsaLix.NetWork.UploadCore.BaiduNetDiskUploadCore.UploadThread
{
    class EncryptionUploadThread : CommonUploadThread
    {
        public override byte[] BytesHandle(byte[] bytes)
        {
            return FileTools.Crypto(bytes);
        }
        /// <summary>
        /// Adds no state; info and block go unchanged to the base.
        /// </summary>
        public EncryptionUploadThread(BaiduNetDiskUploadInfo info, UploadBlock block) : base(info, block)
        {
        }
    }
}
