using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.NetWork.Square;
using AlsaLix.Tools;
using Timer = System.Threading.Timer;

namespace AlsaLix.Forms
{
    internal partial class Main
    {

    }
}
