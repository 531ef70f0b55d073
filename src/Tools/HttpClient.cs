/*
 * Minimal HTTP client built on HttpWebRequest. Every call goes through Request, which sends an
 * optional form-encoded body with the configured Referer, user agent and cookies, and returns the
 * full reply bytes. The async methods wrap the blocking calls in Task.Run. Error statuses that
 * carry a body are returned like successes, so callers inspect the content.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace AlsaLix.Tools
{
    /// <summary>
    /// 简单的 HTTP 客户端, 答复按 UTF-8 文本返回
    /// </summary>
    internal class HttpClient
    {
        public string Referer { get; set; }

        public Cookies Cookies { get; set; }

        public Task<string> GetStringAsync(string url) => Task.Run(() => Encoding.UTF8.GetString(Request(url, null, null)));

        public Task<string> GetAsync(string url) => GetStringAsync(url);

        public Task<byte[]> GetBytesAsync(string url, string userAgent) => Task.Run(() => Request(url, null, userAgent));

        public Task<string> PostAsync(string url, Dictionary<string, string> post) => Task.Run(() => Post(url, post));

        public string Post(string url, Dictionary<string, string> post)
        {
            // Values are URL-encoded and null becomes empty, while keys are sent as is; e.g. {a:
            // "1", b: null} gives "a=1&b=".
            var body = string.Join("&", post.Select(v => v.Key + "=" + (v.Value ?? string.Empty).UrlEncode()));
            return Encoding.UTF8.GetString(Request(url, Encoding.UTF8.GetBytes(body), null));
        }

        private byte[] Request(string url, byte[] body, string userAgent)
        {
            var req = WebRequest.CreateHttp(url);
            // 30000 ms, i.e. 30 s.
            req.Timeout = 30000;
            if (Referer != null) req.Referer = Referer;
            if (userAgent != null) req.UserAgent = userAgent;
            if (Cookies != null) req.Headers[HttpRequestHeader.Cookie] = Cookies.ToString();
            // Supplying a body switches the request to POST; without one it stays a GET.
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse) req.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // 出错的答复也交给调用者, 由它读 errno
                resp = (HttpWebResponse) e.Response;
            }
            using (resp)
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
