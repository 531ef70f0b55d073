using System;
using AlsaLix.NetWork;

namespace AlsaLix
{
    internal static class Program
    {
        /// <summary> 登录的四酱云账户 </summary>
        public static User User { get; set; }

        /// <summary> 只在 Windows 上为真 </summary>
        public static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary> 本机能否计算 MD5, 决定是否校验下载 </summary>
        public static bool Md5Flag { get; set; }

        [STAThread]
        private static void Main()
        {
            Costura.AssemblyLoader.Attach();
        }
    }
}
