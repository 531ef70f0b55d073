/*
 * Holds one entry of the shared-file square with its comments, and makes the per-file calls keyed
 * by Md5. GetLinks fetches the link list for the file, and Comment posts a comment under the
 * current user's token. Both read errno from the JSON reply to tell success from failure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlsaLix.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.NetWork.Square
{
    class SquareFile
    {
        /// <summary>
        /// Starts empty, so an entry without comments still gives a usable list.
        /// </summary>
        public List<CommentsInfo> Comments { get; set; } = new List<CommentsInfo>();

        public string FileName { get; set; }
        /// <summary>
        /// Text after the last dot, or the whole name when there is none.
        /// </summary>
        public string Suffix => FileName.Split('.').Last();
        public string Md5 { get; set; }
        public long Time { get; set; }
        public string Message { get; set; }
        public string From { get; set; }

        public async Task<string[]> GetLinks()
        {
            var j = JObject.Parse(await new HttpClient().GetAsync($"http://api.filesquare.example/square/link?md5={Md5}"));
            // A nonzero errno gives null rather than an empty array, so callers must check for it.
            if (j.Value<int>("errno") != 0) return null;
            return JsonConvert.DeserializeObject<List<string>>(j["links"].ToString()).ToArray();
        }

        /// <summary>
        /// Returns the server's message on failure and an empty string on success, so an empty
        /// result means the comment was accepted.
        /// </summary>
        public async Task<string> Comment(string message)
        {
            var post = new Dictionary<string, string>
            {
                ["comment"] = message
            };
            var j = JObject.Parse(await new HttpClient().PostAsync($"http://api.filesquare.example/square/comment?token={Program.User.Token}&md5={Md5}", post));
            if (j.Value<int>("errno") != 0) return j.Value<string>("message");
            return string.Empty;
        }
    }

    /// <summary>
    /// One comment as deserialized with its SquareFile: author, text and a numeric time.
    /// </summary>
    class CommentsInfo
    {
        public string From { get; set; }
        public string Message { get; set; }
        public long Time { get; set; }
    }
}
