/*
 * Exercises the local HTTP server and the helper tools. One HttpServer on port 19384 is started by
 * a static initializer with the crossdomain, echo and video proxy handles. Every server test
 * reaches it through Request, which sends a GET, or a POST when a body is given, optionally with a
 * byte range, and reads the reply as UTF-8. The other tests call PostParameter, PancItem, the
 * string extensions and FileTools directly. Unknown routes and refused requests are expected to
 * answer with the text "error".
 */
using System.IO;
using System.Net;
using System.Text;
using AlsaLix.NetWork;
using AlsaLix.NetWork.Server;
using AlsaLix.NetWork.Server.Handles;
using AlsaLix.NetWork.Server.Handles.Guanjia;
using AlsaLix.Tools;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Xunit;

namespace AlsaLix.Tests
{
    public class ToolsTests
    {
        private class EchoHandle : IHandle
        {
            public string Method => "echo";
            public string[] PostKeys => new[] {"Name"};
            public void Handle(HttpListenerContext ctx, PostParameter post) => ContextTools.Close(ctx, "hello " + post["name"], 200, "text/plain");
        }

        /// <summary>
        /// Static, so the listener starts once, when the class is first used, and every test shares
        /// it; the assembly setting that disables parallel tests keeps them from using it at the
        /// same time.
        /// </summary>
        private static readonly HttpServer Server = StartServer();

        private static HttpServer StartServer()
        {
            var server = new HttpServer("http://localhost:19384/");
            server.Listen();
            server.AddHandle(new Crossdomain());
            server.AddHandle(new EchoHandle());
            server.AddHandle(VideoProxy.Proxy);
            return server;
        }

        internal static string Request(string url, string post = null, long from = -1, long to = -1)
        {
            var req = WebRequest.CreateHttp(url);
            // AddRange(from, to) asks for an inclusive byte range, while AddRange(from) asks for
            // everything from that offset to the end; with neither argument set the request has no
            // range.
            if (to >= 0) req.AddRange(from, to);
            else if (from >= 0) req.AddRange(from);
            if (post != null)
            {
                req.Method = "POST";
                using (var writer = new StreamWriter(req.GetRequestStream())) writer.Write(post);
            }
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        [Fact]
        public void ServerRoutesToItsHandleAndRefusesOthers()
        {
            Assert.Contains("*.baidu.com", Request("http://localhost:19384/crossdomain.xml"));
            Assert.Equal("error", Request("http://localhost:19384/nothing?a=1"));
            // The body is the percent-encoded UTF-8 form of the expected name, so the reply only
            // matches if the post is decoded as UTF-8; EchoHandle declares "Name" but reads
            // "name", which relies on case-free lookup.
            Assert.Equal("hello 四酱", Request("http://localhost:19384/echo?x=1", "name=%E5%9B%9B%E9%85%B1"));
            Assert.Equal("error", Request("http://localhost:19384/echo?x=1"));
            Assert.Equal("error", Request("http://localhost:19384/echo?x=1", "other=1"));
        }

        [Fact]
        public void VideoProxyAnswersRangesOfItsVideo()
        {
            const string content = "Welcome to the cloud of the demo account.\n";
            var md5 = FileTools.GetMd5Hash(Encoding.UTF8.GetBytes(content)).Result;
            // The video address ends in the MD5 of the content, and the proxy is expected to fetch
            // it and pass its bytes through under key k1.
            VideoProxy.Proxy.AddProxy(new HttpVideoProxy {Key = "k1", VideoUrl = "http://api.filesquare.example/file/" + md5});
            Assert.Equal(content, Request("http://localhost:19384/videoproxy?key=k1"));
            // The range 3 to 7 is inclusive, so five bytes come back, matching Substring(3, 5);
            // the open range from 8 returns the rest.
            Assert.Equal(content.Substring(3, 5), Request("http://localhost:19384/videoproxy?key=k1", null, 3, 7));
            Assert.Equal(content.Substring(8), Request("http://localhost:19384/videoproxy?key=k1", null, 8));
            Assert.Equal("error", Request("http://localhost:19384/videoproxy?key=none"));
        }

        [Fact]
        public void PostParameterKeepsFirstKeyIgnoringCase()
        {
            // Keys are kept in lower case and the first value wins: A=1 is kept and a=2 dropped,
            // while %20 decodes to a space.
            var post = PostParameter.Parse("A=1&a=2&b=x%20y");
            Assert.Equal(new[] {"a", "b"}, post.Keys);
            Assert.Equal("1", post["A"]);
            Assert.Equal("x y", post["b"]);
            Assert.True(post.ContainsKey(new[] {"A", "B"}));
            Assert.False(post.ContainsKey(new[] {"a", "c"}));
            Assert.Null(post["c"]);
        }

        [Fact]
        public void SearchTitleLosesItsTags()
        {
            // The title holds highlight tags and an HTML entity; Title is expected without the
            // tags and with &amp; as &, and Link is built from shareid and uk.
            var item = JsonConvert.DeserializeObject<PancItem>("{\"title\":\"<em>四酱</em> 合集 &amp; 更多\",\"shareid\":\"1\",\"uk\":\"2\"}");
            Assert.Equal("四酱 合集 & 更多", item.Title);
            Assert.Equal("http://pan.baidu.com/share/link?shareid=1&uk=2", item.Link);
        }

        [Fact]
        public void StringRules()
        {
            // With false as the last argument, a string matches if it contains any entry: a*b
            // holds an asterisk, ab holds neither.
            Assert.True("a*b".EqualsArray(new[] {"\\", "*"}, false));
            Assert.False("ab".EqualsArray(new[] {"\\", "*"}, false));
            Assert.True("MP4".EqualsArray(StringTools.VideoSuffix));
            Assert.False("a.mp4".EqualsArray(StringTools.VideoSuffix));
            Assert.Equal("localhost:9384/videoproxy", "http://localhost:9384/videoproxy?key=1".GetMatch("//", "\\?"));
            Assert.Equal("/a", "/a/b".GetSuperPath());
            Assert.Equal("/", "/a".GetSuperPath());
            Assert.Equal("x y", "?code=x+y&s=1".GetQueryString()["code"]);
            Assert.Null("?s=1".GetQueryString()["code"]);
            Assert.Equal("Zip.png", "RAR".GetIconImage());
            Assert.True("Folder.png".IsIconName());
            Assert.False("photo.png".IsIconName());
            Assert.Equal("https://pan.baidu.com/s/1abc", StringTools.GetUrl("看 https://pan.baidu.com/s/1abc 密码"));
        }

        [Fact]
        public void FileRules()
        {
            // Hashing only the first 3 bytes of a file holding abcdef gives the same digest as
            // abc, and the call with true is expected to return upper-case hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileTools.GetMd5Hash(Encoding.ASCII.GetBytes("abc")).Result);
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abcdef");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileTools.GetMd5HashFromFile(path, 3).Result);
            Assert.Equal("E80B5017098950FC58AAD83C8C14978E", FileTools.GetMd5HashFromFile(path, true).Result);

            var zip = path + ".zip";
            using (var file = ZipFile.Create(zip))
            {
                file.BeginUpdate();
                file.Add(path, "inner.txt");
                file.CommitUpdate();
            }
            // UnZip writes the single entry's content to the output path; given a plain text file
            // it returns false rather than throwing.
            Assert.True(FileTools.UnZip(zip, path + ".out"));
            Assert.Equal("abcdef", File.ReadAllText(path + ".out"));
            Assert.False(FileTools.UnZip(path, path + ".bad"));

            var bytes = Encoding.ASCII.GetBytes("block");
            // Crypto changes the bytes, and applying it twice restores them.
            Assert.NotEqual(bytes, FileTools.Crypto(bytes));
            Assert.Equal(bytes, FileTools.Crypto(FileTools.Crypto(bytes)));
        }
    }
}
