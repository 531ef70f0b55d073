/*
 * Reads a Baidu share without a login. The share id, uk and password go into each query string.
 * The root listing comes from share/list. Download links use the same fid list and response
 * parsing that BaiduNetDiskUser uses.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.BaiduNetDisk
{
    /// <summary>
    /// 百度网盘分享, 不需要登录
    /// </summary>
    internal class BaiduNetDiskShare
    {
        public BaiduNetDiskShare(long shareId, long uk, bool needsPassword)
        {
            ShareId = shareId;
            Uk = uk;
            NeedsPassword = needsPassword;
        }

        public long ShareId { get; }

        public long Uk { get; }

        public bool NeedsPassword { get; }

        /// <summary>
        /// The password is URL-encoded so characters such as &amp; or = cannot split the query.
        /// </summary>
        private string Query(string password) => $"shareid={ShareId}&uk={Uk}&pwd={password.UrlEncode()}";

        /// <summary>
        /// 分享根目录的文件, 密码错误时为 null
        /// </summary>
        public async Task<List<BaiduNetDiskFile>> GetFiles(string password)
        {
            var j = JObject.Parse(await new HttpClient().GetStringAsync($"{BaiduNetDiskUser.Pan}/share/list?dir=&{Query(password)}"));
            // Files listed here have no User set, so their folder methods cannot be used on them.
            return j.Value<int>("errno") != 0 ? null : j["list"].ToObject<List<BaiduNetDiskFile>>();
        }

        public async Task<Dictionary<string, string[]>> FileLinks(List<BaiduNetDiskFile> files, string password)
        {
            return BaiduNetDiskUser.Links(files, await new HttpClient().PostAsync(
                $"{BaiduNetDiskUser.Pan}/share/download?{Query(password)}", BaiduNetDiskUser.FidList(files)));
        }
    }
}
