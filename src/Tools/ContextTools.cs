/*
 * Helpers for the local HTTP listener. One writes a complete reply and closes it; the other reads
 * a POST body as UTF-8 and hands it to PostParameter.Parse.
 */
using System.IO;
using System.Net;
using System.Text;
using AlsaLix.NetWork.Server;

namespace AlsaLix.Tools
{
    internal static class ContextTools
    {
        /// <summary>
        /// 写出答复并关闭连接, 网页跨域调用所以允许任意来源
        /// </summary>
        public static void Close(HttpListenerContext ctx, string body, int status, string contentType)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.AddHeader("Access-Control-Allow-Origin", "*");
            // The length is the UTF-8 byte count, not the character count; e.g. "中" is one
            // character but 3 bytes.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing sends the reply; the response can't be written to afterwards.
            ctx.Response.Close();
        }

        public static PostParameter GetPostInfo(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                return PostParameter.Parse(reader.ReadToEnd());
            }
        }
    }
}
