/*
 * Streams registered videos to local players. VideoProxy is a single shared instance reached
 * through Proxy. It picks an IVideoProxy by the key query value and runs it on a background thread
 * so the listener loop keeps serving. HttpVideoProxy fetches VideoUrl with a set user agent and
 * forwards any Range header. It then copies type, length and Content-Range back while streaming
 * the body.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.Tools;

namespace AlsaLix.NetWork.Server.Handles
{
    internal class VideoProxy : IHandle
    {
        public string Method => "videoproxy";
        public string[] PostKeys { get; }

        public static VideoProxy Proxy { get; } = new VideoProxy();

        /// <summary>
        /// Proxies registered through AddProxy, unique by Key; this class never removes entries.
        /// </summary>
        private List<IVideoProxy> _proxies = new List<IVideoProxy>();
        // 本地视频播放
        private VideoProxy()
        {
            
        }

        public void Handle(HttpListenerContext ctx, PostParameter post)
        {
            // A request with no key query value matches only a proxy whose Key is null.
            var proxy = _proxies.FirstOrDefault(v => v.Key == ctx.Request.QueryString["key"]);
            if (proxy == null)
            {
                ContextTools.Close(ctx, "error", 200, "application/json");
                return;
            }

            // Handle returns right away; the proxy thread owns ctx and must close or abort its
            // response.
            new Thread(() =>
            {
                proxy.Handle(ctx);
            }) { IsBackground = true }.Start();
        }

        public void AddProxy(IVideoProxy proxy)
        {
            // A second proxy with an existing key is ignored, so the first registered URL stays in
            // use.
            if (_proxies.All(v => v.Key != proxy.Key)) _proxies.Add(proxy);
        }
    }

    class HttpVideoProxy : IVideoProxy
    {
        public string VideoUrl { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko";
        public string Key { get; set; }
        /// <summary>
        /// Any failure, including an 8-second timeout on the upstream request or a malformed Range,
        /// is logged and the client response is aborted.
        /// </summary>
        public void Handle(HttpListenerContext ctx)
        {
            try
            {
                var req = WebRequest.CreateHttp(VideoUrl);
                req.UserAgent = UserAgent;
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;

                ctx.Response.StatusCode = 200;

                long start = 0, end = 0;
                if (ctx.Request.Headers.AllKeys.Any(v => v.EqualsIgnoreCase("Range")))
                {
                    // Example: "bytes=100-199" gives range "100-199", start 100 and rangeEnd
                    // "199", so the call is AddRange(100, 199). "bytes=500-" leaves rangeEnd empty
                    // and requests from 500 to the end. A suffix form such as "bytes=-500" makes
                    // long.Parse throw and ends in the catch.
                    var range = ctx.Request.Headers.Get("Range").Split('=').Last();
                    start = long.Parse(range.Split('-').First());
                    var rangeEnd = range.Split('-').Last();

                    LogHelper.Info(range);

                    if (string.IsNullOrEmpty(rangeEnd))
                        req.AddRange(start);
                    else
                    {
                        req.AddRange(start, long.Parse(rangeEnd));
                        end = long.Parse(rangeEnd);
                    }

                    // Any request carrying a Range header is answered with 206.
                    ctx.Response.StatusCode = 206;
                }

                var resp = (HttpWebResponse)req.GetResponse();
                using (var stream = resp.GetResponseStream())
                {
                    if (end == 0) end = resp.ContentLength;
                    ctx.Response.ContentType = resp.ContentType;
                    ctx.Response.ContentLength64 = resp.ContentLength;
                    // Content-Range is copied from upstream so the player sees the byte window it
                    // was sent.
                    ctx.Response.Headers.Add("Content-Range", resp.Headers.Get("Content-Range"));
                    ctx.Response.Headers.Add("Accept-Ranges", "bytes");

                    var output = ctx.Response.OutputStream;
                    // Copies in 1024-byte chunks with a flush after each, so the player receives
                    // data as it arrives.
                    var buffer = new byte[1024];
                    var read = stream.Read(buffer, 0, buffer.Length);
                    while (read > 0)
                    {
                        output.Write(buffer, 0, read);
                        output.Flush();
                        read = stream.Read(buffer, 0, buffer.Length);
                    }
                    output.Close();
                }
                ctx.Response.Close();
            }
            catch (System.Exception e)
            {
                LogHelper.Error("Http video proxy error", e);
                ctx.Response.Abort();
            }
        }
    }
}
