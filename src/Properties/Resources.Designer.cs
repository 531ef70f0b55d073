using System.Drawing;
using System.Globalization;
using System.Resources;

namespace AlsaLix.Properties
{
    /// <summary>
    /// Properties/Resources.resx 的强类型访问
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("AlsaLix.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        private static Bitmap Image(string name) => (Bitmap) ResourceManager.GetObject(name, Culture);

        internal static Bitmap loading => Image("loading");
        internal static Bitmap Apk => Image("Apk");
        internal static Bitmap BT => Image("BT");
        internal static Bitmap Exe => Image("Exe");
        internal static Bitmap File => Image("File");
        internal static Bitmap Folder => Image("Folder");
        internal static Bitmap PPT => Image("PPT");
        internal static Bitmap TXT => Image("TXT");
        internal static Bitmap Zip => Image("Zip");

        internal static string web_not_supported => ResourceManager.GetString("web_not_supported", Culture);
        internal static string user_not_found => ResourceManager.GetString("user_not_found", Culture);
        internal static string login_fail => ResourceManager.GetString("login_fail", Culture);
        internal static string pause_all => ResourceManager.GetString("pause_all", Culture);
        internal static string start_all => ResourceManager.GetString("start_all", Culture);
    }
}
