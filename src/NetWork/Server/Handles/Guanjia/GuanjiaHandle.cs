/*
 * Emulates two methods of a download-manager endpoint, picked by the method query value ignoring
 * case. GetVersion answers with a fixed version, and DownloadSelfOwnItems turns a posted file list
 * into a download dialog. Any other method gets "error". For downloads the reply is sent before
 * the list is processed, so lookup failures are reported only through a message box and never
 * reach the web caller.
 */
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace AlsaLix.NetWork.Server.Handles.Guanjia
{
    internal class GuanjiaHandle : IHandle
    {
        public string Method => "guanjia";
        public string[] PostKeys { get; }

        public void Handle(HttpListenerContext ctx, PostParameter post)
        {
            if ("GetVersion".EqualsIgnoreCase(ctx.Request.QueryString["method"]))
            {
                LogHelper.Info("Handle guanjia method: GetVersion");
                ContextTools.Close(ctx, "{\"version\":\"5.5.5.4\"}", 200, "application/json");
                return;
            }

            if ("DownloadSelfOwnItems".EqualsIgnoreCase(ctx.Request.QueryString["method"]))
            {
                LogHelper.Info("Handle guanjia method: DownloadSelfOwnItems");

                // PostKeys is null, so HttpServer has not read the body and post is null; the form
                // is read here instead.
                var p = ContextTools.GetPostInfo(ctx);

                ContextTools.Close(ctx, "{\"info\":\"download item success\"}", 200, "application/json");

                // The filelist form field is itself a JSON object, whose own filelist member holds
                // the array of entries.
                var j = JObject.Parse(p["filelist"]);
                List<BaiduNetDiskFile> list = new List<BaiduNetDiskFile>();
                foreach (var v in JArray.Parse(j["filelist"].ToString()))
                {
                    // Each server_path is looked up for the main user, blocking on the task. One
                    // missing file cancels the whole download after the message box.
                    var file = Forms.Main.MainForm.MainUser.GetFileByPath(v.Value<string>("server_path")).Result;
                    if (file == null)
                    {
                        MessageBox.Show("处理网页请求时出现错误, 可能是当前账户和网页账户不一致");
                        return;
                    }
                    list.Add(file);
                }

                // Same threading split as the share download handler: on Windows, ShowDialog
                // blocks the listener thread until the dialog closes.
                if (Program.Windows)
                {
                    new Forms.Download(list).ShowDialog();
                }
                else
                {
                    Forms.Main.MainForm.Work = () =>
                    {
                        new Forms.Download(list).ShowDialog();
                    };
                }
                return;
            }

            ContextTools.Close(ctx, "error", 200, "application/json");
        }
    }
}
