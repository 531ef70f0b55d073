/*
 * Client calls for a shared-file square service reached over HTTP. ShareFile posts a file's md5,
 * size, name and message with the current user's token, and reports success as errno 0. ListFile
 * pages through entries and SearchFile queries them by url-encoded text. Both return null on a
 * nonzero errno and otherwise deserialize each list element into a SquareFile.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.Square
{
    static class SquareApi
    {
        public static async Task<bool> ShareFile(string md5, long size, string fileName, string message)
        {
            var post = new Dictionary<string, string>
            {
                ["md5"] = md5,
                ["size"] = size.ToString(),
                ["fileName"] = fileName,
                ["message"] = message
            };
            // Only errno is inspected; the rest of the reply is ignored.
            return JObject.Parse(await new HttpClient().PostAsync($"http://api.filesquare.example/square/add?token={Program.User.Token}", post)).Value<int>("errno") == 0;
        }

        /// <summary>
        /// num is the page size and page counts from 1 by default; neither is checked here.
        /// </summary>
        public static async Task<List<SquareFile>> ListFile(int num = 100, int page = 1)
        {
            var j = JObject.Parse(await new HttpClient().GetAsync($"http://api.filesquare.example/square/list?num={num}&page={page}"));
            if (j.Value<int>("errno") != 0) return null;
            // Each element is turned back into text and deserialized into a SquareFile, so fields
            // absent from the JSON keep their defaults, such as an empty Comments list.
            return j["list"].Select(v => JsonConvert.DeserializeObject<SquareFile>(v.ToString())).ToList();
        }

        public static async Task<List<SquareFile>> SearchFile(string text, int num = 10)
        {
            var j = JObject.Parse(await new HttpClient().GetAsync($"http://api.filesquare.example/square/search?content={text.UrlEncode()}&num={num}"));
            if (j.Value<int>("errno") != 0) return null;
            return j["list"].Select(v => JsonConvert.DeserializeObject<SquareFile>(v.ToString())).ToList();
        }
    }
}
