/*
 * Client for the account service's HTTP API, covering login, bound net disk and OneDrive accounts,
 * cloud file listing, sharing and instant upload. Every instance call goes through GetJson or
 * PostJson, which add the session token with Url and parse the reply as JSON; an errno of 0 means
 * success. List calls return null on a nonzero errno. Binding and upload calls use Message to turn
 * the reply into an empty string or the server's message. Items fetched from the cloud get their
 * User set to this instance so each item can make its own calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.NetWork.BaiduNetDisk;
using AlsaLix.NetWork.Cloud;
using AlsaLix.NetWork.OneDrive;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork
{
    /// <summary>
    /// 四酱云账户
    /// </summary>
    internal class User
    {
        private const string Api = "http://api.filesquare.example";

        public string Token { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 登录失败时为 null
        /// </summary>
        public static async Task<User> Login(string name, string password)
        {
            // The reply is parsed even when the HTTP status is an error, because HttpClient hands
            // error bodies back as well.
            var j = JObject.Parse(await new HttpClient().PostAsync(Api + "/user/login",
                new Dictionary<string, string> {["name"] = name, ["password"] = password}));
            if (j.Value<int>("errno") != 0) return null;
            return new User {Token = j.Value<string>("token"), Name = j.Value<string>("name")};
        }

        /// <summary>
        /// Token 已失效时为 null
        /// </summary>
        public static async Task<User> LoginByToken(string token)
        {
            // A throwaway User carries the token so that GetJson can add it to the request.
            var j = await new User {Token = token}.GetJson("/user/info");
            if (j.Value<int>("errno") != 0) return null;
            return new User {Token = token, Name = j.Value<string>("name")};
        }

        public async Task<List<BaiduNetDiskUser>> GetBaiduUserList()
        {
            var j = await GetJson("/baidu/users");
            if (j.Value<int>("errno") != 0) return null;
            // Each entry's cookie string is wrapped in Cookies for later requests.
            return j["list"].Select(v => new BaiduNetDiskUser(v.Value<string>("name"), new Cookies(v.Value<string>("cookies")))).ToList();
        }

        /// <summary>
        /// 成功时为空串, 否则为失败原因
        /// </summary>
        public async Task<string> BindingBaiduUser(Cookies cookies)
        {
            return Message(await PostJson("/baidu/bind", new Dictionary<string, string> {["cookies"] = cookies.ToString()}));
        }

        public async Task ReloadBaiduUser()
        {
            // The reply is not checked.
            await GetJson("/baidu/reload");
        }

        public Task<List<CloudFile>> GetCloudRootFiles() => GetCloudFiles("/");

        internal async Task<List<CloudFile>> GetCloudFiles(string path)
        {
            var j = await GetJson("/cloud/list?path=" + path.UrlEncode());
            if (j.Value<int>("errno") != 0) return null;
            var files = j["list"].ToObject<List<CloudFile>>();
            files.ForEach(v => v.User = this);
            return files;
        }

        public async Task<List<CloudShare>> GetShareList()
        {
            var j = await GetJson("/cloud/shares");
            if (j.Value<int>("errno") != 0) return null;
            var shares = j["list"].ToObject<List<CloudShare>>();
            shares.ForEach(v => v.User = this);
            return shares;
        }

        public async Task<List<OneDriveUser>> GetOneDriveUserList()
        {
            var j = await GetJson("/onedrive/users");
            if (j.Value<int>("errno") != 0) return null;
            var users = j["list"].ToObject<List<OneDriveUser>>();
            users.ForEach(v => v.User = this);
            return users;
        }

        /// <summary>
        /// 用 OneDrive 登录页给出的授权码绑定, 成功时为空串
        /// </summary>
        public async Task<string> BindingOneDriveUser(string code)
        {
            return Message(await GetJson("/onedrive/bind?code=" + code.UrlEncode()));
        }

        /// <summary>
        /// 分享文件, pass 为空即公开分享
        /// </summary>
        public async Task<bool> ShareFiles(List<CloudFile> files, string pass)
        {
            var post = new Dictionary<string, string>
            {
                ["paths"] = JsonConvert.SerializeObject(files.Select(v => v.Path)),
                ["pass"] = pass
            };
            return (await PostJson("/cloud/share", post)).Value<int>("errno") == 0;
        }

        public async Task CreateFolderToRoot(string name)
        {
            // For example, the name "docs" sends the path "/docs", URL-encoded.
            await GetJson("/cloud/folder?path=" + ("/" + name).UrlEncode());
        }

        /// <summary>
        /// 秒传: 云端 (网盘或四酱云) 已有同样 MD5 的内容时直接得到文件, 成功时为空串
        /// </summary>
        public async Task<string> UploadFile(string path, long size, string contentMd5, string sliceMd5, bool encrypted, bool overwrite)
        {
            var post = new Dictionary<string, string>
            {
                ["path"] = path,
                ["size"] = size.ToString(),
                ["contentMd5"] = contentMd5,
                ["sliceMd5"] = sliceMd5
            };
            return Message(await PostJson("/cloud/upload", post));
        }

        /// <summary>
        /// A new HttpClient is made for each call. Failures that produce no reply propagate to the
        /// awaiting caller.
        /// </summary>
        internal async Task<JObject> GetJson(string path) => JObject.Parse(await new HttpClient().GetStringAsync(Url(path)));

        internal async Task<JObject> PostJson(string path, Dictionary<string, string> post) =>
            JObject.Parse(await new HttpClient().PostAsync(Url(path), post));

        /// <summary>
        /// Example: {"errno":0} gives "", and {"errno":2,"message":"x"} gives "x".
        /// </summary>
        internal static string Message(JObject j) => j.Value<int>("errno") == 0 ? string.Empty : j.Value<string>("message");

        /// <summary>
        /// Example: "/cloud/list?path=%2F" gets "&amp;token=T" appended, while "/user/info" gets
        /// "?token=T". The token is appended as is, without encoding.
        /// </summary>
        private string Url(string path) => Api + path + (path.Contains("?") ? "&" : "?") + "token=" + Token;
    }
}
