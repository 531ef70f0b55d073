/*
 * Event arguments carrying the new download state or file state that HttpDownload raises.
 */
using System;

namespace AlsaLix.NetWork.DownloadCore
{
    internal class StateChangedArgs : EventArgs
    {
        public DownloadStateEnum NewState { get; set; }
    }

    internal class FileStateChangedArgs : EventArgs
    {
        public FileStateEnum NewState { get; set; }
    }
}
