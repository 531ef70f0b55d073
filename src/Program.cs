/*
 * Entry point that attaches the embedded-assembly loader and then logs the user in before showing
 * the main window. A saved token is tried first. If it is missing or rejected, two input dialogs
 * ask for the name and the password, and a successful password login stores the new token in the
 * settings. If that login fails too, the process ends after a message box.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlsaLix.Forms.Tools;
using AlsaLix.NetWork;
using AlsaLix.Storage;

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
            // 须在用到内嵌程序集的任何类型之前挂上
            Costura.AssemblyLoader.Attach();
            Start();
        }

        /// <summary>
        /// NoInlining keeps Start, whose body uses types from embedded assemblies, from being
        /// compiled into Main before Attach runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var token = Config.DefaultConfig.Token;
            // Task.Run(...).Result blocks until the async login finishes; a null or empty token
            // skips the call.
            var user = string.IsNullOrEmpty(token) ? null : Task.Run(() => User.LoginByToken(token)).Result;
            if (user == null)
            {
                var name = new InputForm("请输入用户名", "登录四酱云", string.Empty);
                name.ShowDialog();
                var password = new InputForm("请输入密码", "登录四酱云", string.Empty);
                password.ShowDialog();
                user = Task.Run(() => User.Login(name.Input, password.Input)).Result;
                if (user == null)
                {
                    MessageBox.Show("登录失败");
                    return;
                }
                Config.DefaultConfig.Token = user.Token;
                Config.DefaultConfig.SaveToDefault();
            }

            // Set before Application.Run so that forms can read Program.User.
            User = user;
            Application.Run(Forms.Main.MainForm);
        }
    }
}
