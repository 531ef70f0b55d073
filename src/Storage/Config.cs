/*
 * Holds all settings as one object, loaded lazily from Config.json beside the program and written
 * back whole by SaveToDefault. The upload manager locks this same instance while it edits
 * UploadList and saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlsaLix.NetWork.DownloadCore;
using AlsaLix.NetWork.UploadCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlsaLix.Storage
{
    /// <summary>
    /// 设置, 以 JSON 保存在程序目录的 Config.json
    /// </summary>
    internal class Config
    {
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.json");

        private static Config _defaultConfig;

        /// <summary>
        /// The first access runs Load; later accesses return the same instance.
        /// </summary>
        public static Config DefaultConfig => _defaultConfig ?? (_defaultConfig = Load());

        /// <summary> 四酱云账户的登录凭据 </summary>
        public string Token { get; set; } = string.Empty;

        /// <summary> 监听网页下载 </summary>
        public bool WebDownload { get; set; } = true;

        /// <summary> 接管百度云管家 </summary>
        public bool RedirectBaiduyunguanjia { get; set; }

        public string DownloadPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Download");

        public bool WatchingWhileDownloading { get; set; }

        public string VedioCachePath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");

        public bool AutoClearCache { get; set; }

        /// <summary> 小于此大小 (MB) 的任务优先下载, 0 为关闭 </summary>
        public int FirstDownload { get; set; }

        /// <summary>
        /// Also caps the number of simultaneous uploads in UploadTaskManager.
        /// </summary>
        public int DownloadParallelTask { get; set; } = 2;

        /// <summary> 速度低于此值 (字节/秒) 的任务自动重启, 0 为关闭 </summary>
        public long AutoRestart { get; set; }

        public List<DownloadItem> DownloadList { get; set; } = new List<DownloadItem>();

        public int DownloadThreadNum { get; set; } = 8;

        /// <summary> 旧方案: 单线程单块下载 </summary>
        public bool UserOldProgramme { get; set; }

        public bool ListenClipboard { get; set; } = true;

        /// <summary> 上传任务, 顺序即上传管理器的任务号 </summary>
        public List<UploadItem> UploadList { get; set; } = new List<UploadItem>();

        private static Config Load()
        {
            // A missing file, or content that deserializes to null, gives defaults. Properties
            // absent from the file keep their initializers.
            var config = File.Exists(ConfigPath)
                ? JsonConvert.DeserializeObject<Config>(File.ReadAllText(ConfigPath)) ?? new Config()
                : new Config();
            // Creating the folders on every load lets later code assume they exist;
            // CreateDirectory does nothing when a folder is already there.
            Directory.CreateDirectory(config.DownloadPath);
            Directory.CreateDirectory(config.VedioCachePath);
            return config;
        }

        public void SaveToDefault()
        {
            // Monitor locks are reentrant, so UploadTaskManager can call this while already
            // holding the lock on the same instance.
            lock (this)
            {
                // The whole object, including the token and both task lists, is rewritten each
                // time.
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
        }
    }

    internal class DownloadItem
    {
        public string FilePath { get; set; }

        public FileStateEnum FileState { get; set; }
    }

    internal class UploadItem
    {
        /// <summary> IUpload.Type, 决定 Info 的类型 </summary>
        public string Type { get; set; }

        public UploadStateEnum State { get; set; }

        /// <summary>
        /// ReloadTask converts this to OneDriveUploadInfo or BaiduNetDiskUploadInfo depending on
        /// Type.
        /// </summary>
        public JObject Info { get; set; }
    }
}
