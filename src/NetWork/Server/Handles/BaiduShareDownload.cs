/*
 * Handles requests that ask the app to open a share for download. The shareid, shareuk and public
 * query values must all be present and parse as long; otherwise the reply is "error". The client
 * gets an ok JSON reply before any dialog opens. A ShareDownload form is then built for a
 * BaiduNetDiskShare whose last argument is true unless public is 1.
 */
using System.Net;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.Server.Handles
{
    internal class BaiduShareDownload : IHandle
    {
        public string Method => "baiduShareDownload";
        /// <summary>
        /// Left null, so HttpServer accepts any HTTP method here and does not read a body.
        /// </summary>
        public string[] PostKeys { get; }
        public void Handle(HttpListenerContext ctx, PostParameter post)
        {
            var param = ctx.Request.QueryString;
            if (param["shareid"] == null || param["shareuk"] == null || param["public"] == null)
            {
                ContextTools.Close(ctx, "error", 200, "application/json");
                return;
            }

            if (!long.TryParse(param["shareid"], out long shareId) || !long.TryParse(param["shareuk"], out long shareUk) ||
                !long.TryParse(param["public"], out long publicShare))
            {
                ContextTools.Close(ctx, "error", 200, "application/json");
                return;
            }

            // Replying first lets the caller finish while the dialog is still open.
            ContextTools.Close(ctx, "{\"message\":\"ok\"}", 200, "application/json");

            // On Windows the dialog is shown on the listener thread itself, which is STA.
            // ShowDialog blocks there, so no other request is served until it closes. Elsewhere
            // the same work is handed to MainForm.Work instead of being run here.
            if (Program.Windows)
            {
                new Forms.ShareDownload(new BaiduNetDiskShare(shareId, shareUk, publicShare != 1)).ShowDialog();
            }
            else
            {
                Forms.Main.MainForm.Work = () =>
                {
                    new Forms.ShareDownload(new BaiduNetDiskShare(shareId, shareUk, publicShare != 1)).ShowDialog();
                };
            }
        }
    }
}
