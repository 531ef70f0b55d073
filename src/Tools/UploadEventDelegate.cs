/*
 * Holds the delegate type through which an upload reports its new state.
 */
using AlsaLix.NetWork.UploadCore;

namespace AlsaLix.Tools
{
    internal class UploadEventDelegate
    {
        public delegate void UploadStateChanged(IUpload sender, UploadStateEnum newState);
    }
}
