/*
 * Holds one cloud share as the server returned it. Remove cancels the share through User by
 * ShareId, so User must be set first.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AlsaLix.NetWork.Cloud
{
    /// <summary>
    /// 四酱云分享, Pass 为空即公开分享
    /// </summary>
    internal class CloudShare
    {
        public string ShareId { get; set; }

        public string Link { get; set; }

        public string Pass { get; set; }

        [JsonIgnore]
        public User User { get; set; }

        public Task Remove() => User.GetJson("/cloud/unshare?shareId=" + ShareId);
    }
}
