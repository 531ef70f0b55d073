/*
 * Searches a remote share index and maps each hit to a PancItem. Search URL-encodes the text,
 * requests the given page with a fixed Referer, and deserializes every element of the response's
 * "list" array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.String;

namespace AlsaLix.NetWork
{
    internal class PancApi
    {
        private const string LinkPancSearch = "http://api.filesquare.example/pancSearch?text={0}&page={1}";

        private static HttpClient _client;

        /// <summary>
        /// Each call replaces the shared static client with a new one.
        /// </summary>
        public static async Task<List<PancItem>> Search(string text, int page = 0)
        {
            _client = new HttpClient {Referer = "http://pan.baidu.com/disk/main"};
            var src = await _client.GetStringAsync(Format(LinkPancSearch, text.UrlEncode(), page));
            // A response without a "list" member yields null here, which the callers report as
            // a failed search.
            var json = JObject.Parse(src)["list"]?.Select(v => JsonConvert.DeserializeObject<PancItem>(v.ToString()));
            return json?.ToList();
        }
    }

    internal class PancItem
    {
        /// <summary>
        /// Newtonsoft fills these private fields by their JSON names; the public properties only
        /// read them.
        /// </summary>
        [JsonProperty("title")] private string _title;
        [JsonProperty("shareid")] private string _shareId;
        [JsonProperty("uk")] private string _uk;
        [JsonProperty("size")] private string _size;
        [JsonProperty("date")] private string _date;

        /// <summary>
        /// Title strips HTML tags from the raw title through ReplaceHtmlTag.
        /// </summary>
        public string Title => StringTools.ReplaceHtmlTag(_title, 0);
        public string ShareId => _shareId;
        public string Uk => _uk;
        public string Size => _size;
        public string Date => _date;
        /// <summary>
        /// Link builds a share page address from ShareId and Uk.
        /// </summary>
        public string Link => $"http://pan.baidu.com/share/link?shareid={ShareId}&uk={Uk}";
    }
}
