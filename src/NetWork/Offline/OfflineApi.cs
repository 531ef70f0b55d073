/*
 * Calls the offline-download endpoints as the signed-in Program.User. It can read the task list
 * and quota, submit a link, or redeem a key.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlsaLix.NetWork.Offline
{
    /// <summary>
    /// 离线下载: 服务器替用户下载到四酱云
    /// </summary>
    internal static class OfflineApi
    {
        /// <summary>
        /// 失败时为 null
        /// </summary>
        public static async Task<OfflineTaskInfo> GetOfflineTaskInfo()
        {
            var j = await Program.User.GetJson("/offline/info");
            // The whole response object, not a nested field, is deserialized into OfflineTaskInfo.
            return j.Value<int>("errno") != 0 ? null : j.ToObject<OfflineTaskInfo>();
        }

        /// <summary>
        /// 成功时为空串, 否则为失败原因
        /// </summary>
        public static async Task<string> CreateTask(string link)
        {
            return User.Message(await Program.User.PostJson("/offline/add", new Dictionary<string, string> {["link"] = link}));
        }

        /// <summary>
        /// Reports its result the same way as CreateTask, through User.Message.
        /// </summary>
        public static async Task<string> UseKey(string key)
        {
            return User.Message(await Program.User.PostJson("/offline/key", new Dictionary<string, string> {["key"] = key}));
        }
    }
}
